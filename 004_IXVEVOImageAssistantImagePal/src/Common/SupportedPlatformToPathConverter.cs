/*
 * Maps an integer platform-family code to an icon Geometry, looked up by key in the main window's
 * resources, for use in bindings. A non-int value, an unknown code or a missing resource produces
 * null. The converter is one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// convert platform family to its icon geometry
    /// </summary>
    public class SupportedPlatformToPathConverter : IValueConverter
    {
        /// <summary>
        /// Only the numeric values matter, because Convert compares the bound int against them; for
        /// example, 1 selects the RetailSolutionsIcon key.
        /// </summary>
        private enum Family
        {
            BusinessNotebooks = 2,
            BusinessPcs = 3,
            Workstations = 4,
            RetailPc = 1,
            VrPc = 5
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Geometry rt = null;
            // Only a boxed int matches this pattern, so a long or a numeric string returns null.
            if (value is int iv)
            {
                switch (iv)
                {
                    case (int)Family.BusinessNotebooks:
                        // TryFindResource returns null for a missing key. A resource that exists
                        // but is not a Geometry makes the cast throw.
                        rt = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("BusinessNotebooksIcon");
                        break;
                    case (int)Family.BusinessPcs:
                        rt = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("BusinessPcsIcon");
                        break;
                    case (int)Family.Workstations:
                        rt = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("WorkstationsIcon");
                        break;
                    case (int)Family.RetailPc:
                        rt = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("RetailSolutionsIcon");
                        break;
                    case (int)Family.VrPc:
                        rt = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("VrIcon");
                        break;
                    default:
                        break;
                }
            }
            return rt;
        }

        /// <summary>
        /// n/a
        /// </summary>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter is one-way; converting back always throws.
            throw new NotSupportedException();
        }
    }
}
