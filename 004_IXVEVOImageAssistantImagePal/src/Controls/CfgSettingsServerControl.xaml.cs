using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.Properties;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Interaction logic for CfgSettingsServerControl.xaml
    /// </summary>
    public partial class CfgSettingsServerControl : UserControl
    {
        public CfgSettingsServerControl()
        {
            InitializeComponent();

            // always show the password as asteriks
            if (!string.IsNullOrEmpty(Settings.Default.DownloadPass))
            {
                // pb.Password then holds this placeholder, not the stored download password; an
                // empty or null setting leaves the box empty.
                pb.Password = "HPIA";       // don't care what this has; just needs to be something that shows asteriks
            }
        }
    }
}
