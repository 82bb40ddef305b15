using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Input;
using IXVEVO.ImageAssistant.ImagePal.Properties;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Interaction logic for CfgSettingsProxyControl.xaml
    /// </summary>
    public partial class CfgSettingsProxyControl : UserControl
    {
        public CfgSettingsProxyControl()
        {
            InitializeComponent();

            // always show the password as asteriks
            if (!string.IsNullOrEmpty(Settings.Default.ProxyPassword))
            {
                // pb.Password then holds this placeholder, not the stored proxy password; an empty
                // or null setting leaves the box empty.
                pb.Password = "HPIA";       // don't care what this has; just needs to be something that shows asteriks
            }
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Marking the input handled drops any text containing a character outside 0-9, so only
            // digits are typed in.
            Regex regex = new Regex("[^0-9]"); // regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
