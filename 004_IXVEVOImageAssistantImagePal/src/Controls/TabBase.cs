using System.Windows.Controls;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// A result tab of a workflow. Its DataContext is the tab's view model (a TRBaseViewModel or the supported platforms);
    /// BaseFeatureControl recognises the workflow tabs by this type.
    /// </summary>
    public class TabBase : TabItem
    {
    }
}
