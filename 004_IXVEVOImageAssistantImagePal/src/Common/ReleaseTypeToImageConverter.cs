/*
 * Two one-way WPF value converters. The first maps a release-type string to an asset image path,
 * and the second maps a downloaded flag to a named style from the application resources. Both
 * ConvertBack methods throw NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;


namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// ReleaseTypeToImage DriverManager/UpdateWindow style converter
    /// Critical = YellowBangSmall, Recommended = OldSmall, Routine = InfoSmall
    /// </summary>
    public class ReleaseTypeToImageConverter : IValueConverter
    {
        #region ** methods
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string imagePath = string.Empty;

            // The value must be a non-null string; any string that matches none of the three names
            // yields an empty path.
            string status = (string)value;

            // The match ignores case under the current culture, so "critical" and "CRITICAL" also
            // match.
            if (status.Equals("Critical", StringComparison.CurrentCultureIgnoreCase))
            {
                imagePath = @"Assets\YellowBangSmall.png";
            }
            else if (status.Equals("Recommended", StringComparison.CurrentCultureIgnoreCase))
            {
                imagePath = @"Assets\OldSmall.png";
            }
            else if (status.Equals("Routine", StringComparison.CurrentCultureIgnoreCase))
            {
                imagePath = @"Assets\InfoSmall.png";
            }
            return imagePath;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }

    /// <summary>
    /// DriverManagerWindow
    /// convert downloaded state to style name
    /// downloaded = RecommendLegends, not downloaded = Legends
    /// </summary>
    public class DownloadedToImageStyleConverter : IValueConverter
    {
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Style st;
            // The value must be a boxed bool, or the unboxing throws.
            var isDownloaded = (Boolean)value;
            // FindResource throws when a key is missing; the catch below turns that into a null
            // style.
            try
            {
                if (isDownloaded)
                {
                    st = Application.Current.FindResource(@"RecommendLegends") as Style;
                }
                else
                {
                    st = Application.Current.FindResource(@"Legends") as Style;
                }
            }
            catch (Exception)
            {
                st = null;
            }
            return st;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
