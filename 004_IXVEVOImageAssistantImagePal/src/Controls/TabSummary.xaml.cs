using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Views;
using System.Windows.Controls;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Base for summary tabs; derived constructors must assign ViewModel and MainWindow, since this
    /// class never does.
    /// </summary>
    public abstract class TabSummary : UserControl
    {
        public SummaryBaseViewModel ViewModel { get; protected set; }

        /// <summary>
        /// Main window of application
        /// </summary>
        public MainWindow MainWindow { get; protected set; }

        /// <summary>
        /// Locator to access ViewModels
        /// </summary>
        protected static ViewModelLocator ViewModelLocator = ViewModelLocator.Locator;
    }
}
