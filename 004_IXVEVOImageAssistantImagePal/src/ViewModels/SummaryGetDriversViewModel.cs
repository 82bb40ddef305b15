/*
 * Summary tab for the driver-pack workflow. SaveResults opens the HTML report under the
 * create-driver-pack title and writes one product card, whose two-column table of product name and
 * OS version is filled with rows from WfGetDriversViewModel's selected product; SetDisplayData
 * only toggles the tab and keeps its content collapsed.
 */
using System.Windows;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class SummaryGetDriversViewModel : SummaryBaseViewModel
    {
        public override void SaveResults(ResultsHTML s, string targetConfig, string baseConfig)
        {
            WfGetDriversViewModel wfGetDriversVm = ViewModelLocator.Locator.WfGetDriversViewModel;

            s.BeginHTML(Strings.CREATE_DRIVER_PACK, true);

            s.StartCard(Strings.LIST_HDR_PRODUCT, "");
            s.StartTable(new string[]{Strings.HP_PRODUCT_NAME_LABEL, Strings.OS_VERSION});
            s.WriteLine(wfGetDriversVm.GetSelectedProductInfoHTML());
            s.EndTable();
            s.EndCard();
        }
        public override void SetDisplayData(bool showData = true)
        {
            UiVisibility = showData ? Visibility.Visible : Visibility.Collapsed;
            ContentVisibility = Visibility.Collapsed;
        }
    }
}
