/*
 * Carries an OS filter choice: a target, the selected OS and index, and a compliant-platforms
 * flag.
 */
namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    public class OSFilterSelectionMessage
    {
        public object Target { get; set; }
        public Models.OSInfo SelectedOS { get; set; }
        public int SelectedIndex { get; set; }
        public bool ShowDPBCompliantPlatforms { get; set; }
    }
}
