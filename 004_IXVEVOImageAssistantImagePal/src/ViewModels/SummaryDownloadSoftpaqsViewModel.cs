/*
 * Summary tab for the softpaq download workflow: SaveResults only opens the HTML report under the
 * download title and adds no cards, and SetDisplayData shows or hides the tab while keeping its
 * content collapsed.
 */
using System.Windows;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class SummaryDownloadSoftpaqsViewModel : SummaryBaseViewModel
    {
        public override void SaveResults(ResultsHTML s, string targetConfig, string baseConfig)
        {
            s.BeginHTML(Strings.DOWNLOAD_SOFTPAQS, true);
        }

        public override void SetDisplayData(bool showData = true)
        {
            UiVisibility = showData ? Visibility.Visible : Visibility.Collapsed;
            ContentVisibility = Visibility.Collapsed;
        }
    }
}
