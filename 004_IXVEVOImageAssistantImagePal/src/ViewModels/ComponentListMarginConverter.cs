/*
 * WPF one-way converter that sets a margin from a DataGrid column. The left inset is the column's
 * desired width, with 30 below it; any other value gets a fixed 100 left inset and no bottom
 * margin.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public sealed class ComponentListMarginConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Thickness margin = new Thickness(100, 0, 0, 0);

            if (value is DataGridColumn col)
            {
                // The cast drops the fractional part, so a desired width of 87.6 gives a left
                // inset of 87.
                int i = (int)col.Width.DesiredValue;
                margin = new Thickness(i, 0, 0, 30);
            }
            return margin;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
