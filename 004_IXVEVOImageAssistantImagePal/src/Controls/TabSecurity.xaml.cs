using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Interaction logic for TabSecurity.xaml
    /// </summary>
    public partial class TabSecurity : UserControl
    {
        public TabSecurity()
        {
            InitializeComponent();
        }

        // Set max height of the dgSecuritySettings to half of the content height
        private void OnSizeChanged(object sender, RoutedEventArgs e)
        {
            // With content 800 high, the grid is capped at 400, leaving the other half for the
            // rest.
            dgSecuritySettings.MaxHeight = theContent.ActualHeight / 2.0;
        }
    }
}
