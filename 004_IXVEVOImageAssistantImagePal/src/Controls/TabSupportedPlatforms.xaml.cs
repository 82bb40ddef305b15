/*
 * Code-behind for the supported platforms tab, a plain UserControl whose constructor only loads
 * its XAML.
 */
using System.Windows.Controls;


namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Interaction logic for TabSupportedPlatforms.xaml
    /// </summary>
    public partial class TabSupportedPlatforms : UserControl
    {
        public TabSupportedPlatforms()
        {
            InitializeComponent();
        }
    }
}
