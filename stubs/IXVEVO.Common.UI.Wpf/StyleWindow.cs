// Stands in for IXVEVO.Common.UI.Wpf.StyleWindow (HP library, not in this repo): a Window whose ApplicationIcon
// is the window's icon.
using System.Windows;
using System.Windows.Media.Imaging;

namespace IXVEVO.Common.UI.Wpf
{
    public class StyleWindow : Window
    {
        public static readonly DependencyProperty ApplicationIconProperty = DependencyProperty.Register(
            nameof(ApplicationIcon), typeof(BitmapSource), typeof(StyleWindow),
            new PropertyMetadata(null, (d, e) => ((Window)d).Icon = (BitmapSource)e.NewValue));

        public BitmapSource ApplicationIcon
        {
            get { return (BitmapSource)GetValue(ApplicationIconProperty); }
            set { SetValue(ApplicationIconProperty, value); }
        }
    }
}
