using System.Windows;
using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    ///     Interaction logic for GetDriversControls.xaml
    /// </summary>
    public partial class GetDriversControls
    {
        public GetDriversControls()
        {
            // As in the other workflow controls, the view model is set before InitializeComponent,
            // and TcWrkflowTabs is read after it.
            WorkflowViewModel = Locator.WfGetDriversViewModel;
            
         InitializeComponent();
            BaseTcWrkflowTabs = TcWrkflowTabs;

        }

        /// <summary>
        ///     UI for when user collapses step 1 to let them search for platforms
        /// </summary>
        public override void ExpanderCollapsed(object sender, RoutedEventArgs e)
        {
            if (sender is Expander)
            {
                // Collapsing shows the collapsed message and hides the step content; expanding
                // reverses both. Events from non-Expander senders change nothing.
                ViewModelLocator locator = ViewModelLocator.Locator;
                locator.WfGetDriversViewModel.CollapsedMessageVisibility = Visibility.Visible;
                locator.WfGetDriversViewModel.StepVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        ///     UI for when the user expands their search results after clicking Step 1
        /// </summary>
        public override void ExpanderExpanded(object sender, RoutedEventArgs e)
        {
            if (sender is Expander)
            {
                ViewModelLocator locator = ViewModelLocator.Locator;
                locator.WfGetDriversViewModel.CollapsedMessageVisibility = Visibility.Collapsed;
                locator.WfGetDriversViewModel.StepVisibility = Visibility.Visible;
            }
        }

    }
}
