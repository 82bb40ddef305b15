/*
 * Code-behind for the image analysis workflow control. It takes its workflow view model from the
 * shared locator and hides the BIOS settings tab when the application setting asks for that. It
 * passes its tab control to the base class, which uses it to track and restore the selected tab.
 * It overrides the base expander handlers so that the detailed selections grid and the summary
 * grid swap visibility as the analysis expander opens and closes.
 */
using System.Windows;
using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.Contracts;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Interaction logic for AnalyzeImageControl.xaml
    /// </summary>
    public partial class AnalyzeImageControl
    {

        public AnalyzeImageControl()
        {
            // Assigned before InitializeComponent so the view model is already in place for any
            // handler that fires while the XAML loads.
            WorkflowViewModel = Locator.WfAnalyzeImageViewModel;

            InitializeComponent();

            // The BIOS tab content's parent TabItem is collapsed, so the whole tab header
            // disappears, not just its content.
            if (Properties.Settings.Default.SkipBIOSSettings)
            {
                // Hide the BIOS Settings Tab
                ((TabItem)TabBIOSSettings.Parent).Visibility = Visibility.Collapsed;
            }

            // TcWrkflowTabs only exists after InitializeComponent. The base class needs this
            // reference to record and restore the selected tab index.
            BaseTcWrkflowTabs = TcWrkflowTabs;


            // make sure the grid that displays the user's selections is hidden until the expander is collapsed
            gdSelctionsAnalysisSummary.Visibility = Visibility.Collapsed;

            // the analysis step starts expanded
            ExpanderAnalysis.IsExpanded = true;
        }

        #region expander method overrides

        public override void ExpanderCollapsed(object sender, RoutedEventArgs e)
        {
            if (sender is Expander)
            {
                // The named grids can still be null if the expander raises this event before those
                // elements have been created.
                if (gdSelctionsAnalysis != null)
                {
                    gdSelctionsAnalysis.Visibility = Visibility.Collapsed;
                }

                if (gdSelctionsAnalysisSummary != null)
                {
                    gdSelctionsAnalysisSummary.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Mirror of ExpanderCollapsed: the detail grid is shown and the summary is hidden.
        /// </summary>
        public override void ExpanderExpanded(object sender, RoutedEventArgs e)
        {
            if (sender is Expander)
            {
                if (gdSelctionsAnalysis != null)
                {
                    gdSelctionsAnalysis.Visibility = Visibility.Visible;
                }

                if (gdSelctionsAnalysisSummary != null)
                {
                    gdSelctionsAnalysisSummary.Visibility = Visibility.Collapsed;
                }
            }
        }
        #endregion

    }
}
