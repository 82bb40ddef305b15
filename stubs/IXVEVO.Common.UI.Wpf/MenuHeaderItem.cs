// Stands in for IXVEVO.Common.UI.Wpf.ModernMenu.MenuHeaderItem (HP library, not in this repo): a header item of
// the side menu tree.
using System.Windows.Controls;

namespace IXVEVO.Common.UI.Wpf.ModernMenu
{
    public class MenuHeaderItem : TreeViewItem
    {
    }
}
