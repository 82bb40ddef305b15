using System.Windows;
using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Common;



namespace IXVEVO.ImageAssistant.ImagePal.Views
{
    public partial class CfgSettingsMainWindow : Window
    {
        public CfgSettingsMainWindow() : base()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // This is a hack to get around the rendering problem of the tab control with a virtual scroll bar.
            // It doesn't happen until the tab has been selected at least once.
            // Here we are programmatically selecting each one to initialize it, picking the left most one at the end
            for (int loop = 1; loop < tabControl.Items.Count; ++loop)
            {
                tabControl.SelectedIndex = loop;
                tabControl.UpdateLayout();
            }
            tabControl.SelectedIndex = 0;
        }
    }   // end class
}
