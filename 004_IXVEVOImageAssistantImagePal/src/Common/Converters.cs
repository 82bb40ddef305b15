using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Text;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// If the string is "0" or missing, return Visibility.Visible. Otherwise, return Visibility.Collapsed
    /// </summary>
    public sealed class OnZeroStringCountVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// the parameters for the converter. Normal means when count is 0, visible, other wise collapse.
        /// Inverted means when count is 0, collapse, other wise visible.
        /// </summary>
        private enum Parameters
        {
            Normal,
            Inverted
        }

        /// <summary>
        /// Convert the string count value to visibility
        /// </summary>
        /// <param name="value">the value to be converted</param>
        /// <param name="targetType">the target type to be converted</param>
        /// <param name="parameter">the parameter to apply the converter</param>
        /// <param name="culture">the current culture</param>
        /// <returns>the visibility type which should be applied</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Parameters param = Parameters.Normal;
            if (parameter != null)
            {
                // The parameter must be the exact string "Normal" or "Inverted". Enum.Parse is
                // case-sensitive here and throws ArgumentException for any other name, and the
                // cast throws for a non-string parameter.
                param = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            }

            var retVal = param == Parameters.Normal ? Visibility.Collapsed : Visibility.Visible;
            if (value != null)
            {
                var sValue = value as string;
                // Only the exact string "0" counts as zero. An int 0, "00", " 0" and any other
                // non-string value all take the non-zero result.
                if (sValue == null || !sValue.Equals("0"))
                    return retVal;
            }

            // Reached for a null value as well as for "0", so a missing count is shown the same
            // way as a zero count.
            retVal = param == Parameters.Normal ? Visibility.Visible : Visibility.Collapsed;
            return retVal;
        }

        /// <summary>
        /// ConvertBack is forbidden, only for oneway binding.
        /// </summary>
        /// <param name="value">value to be converted</param>
        /// <param name="targetType">taget type to convert to</param>
        /// <param name="parameter">the parameter to apply the converter</param>
        /// <param name="culture">info of the current culture</param>
        /// <returns>never returns the call should have thrown an exception</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A converter which converts a string value to one of the strings displayed for recommendation install type column.
    /// </summary>
    public sealed class RecommendationToInstallTypeConverter : IValueConverter
    {
        /// <summary>
        /// Convert the recommendation or update info to the install type text
        /// </summary>
        /// <param name="value">the value to be converted</param>
        /// <param name="targetType">the target type to be converted</param>
        /// <param name="parameter">the parameter to apply the converter</param>
        /// <param name="culture">the current culture</param>
        /// <returns>the install type string</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strType = string.Empty;
            ViewModels.Recommendation rec = value as ViewModels.Recommendation;

            if (rec != null)
            {
                if (string.IsNullOrEmpty(rec.SoftpaqName))
                {
                    strType = string.Empty;
                }
                else
                {
                    // DPB only gives INF, SSM only gives SILENT, both give BOTH and neither gives
                    // NONE. The ExtendedUpdateInfo branch below keeps the same mapping.
                    strType = (rec.SoftpaqDPBCompliantVisibility == Visibility.Visible) ?
                                    ((rec.SoftpaqSSMCompliantVisibility == Visibility.Visible)
                                        ? Resources.Strings.INSTALL_TYPE_BOTH
                                        : Resources.Strings.INSTALL_TYPE_INF) :
                                    ((rec.SoftpaqSSMCompliantVisibility == Visibility.Visible)
                                        ? Resources.Strings.INSTALL_TYPE_SILENT
                                        : Resources.Strings.INSTALL_TYPE_NONE);
                }
            }
            else
            {
                var extInfo = value as ViewModels.ExtendedUpdateInfo;
                if (extInfo != null)
                {
                    if (string.IsNullOrEmpty(extInfo.Id))
                    {
                        strType = string.Empty;
                    }
                    else
                    {
                        // Each flag is true only when its text is "true" in any letter case. Other
                        // text such as "1" or "yes" counts as false. Both DPBCompliant and
                        // SSMCompliant must be non-null for ToLower to run.
                        strType = (extInfo.DPBCompliant.ToLower().Equals("true")) ?
                                    (extInfo.SSMCompliant.ToLower().Equals("true")
                                        ? Resources.Strings.INSTALL_TYPE_BOTH
                                        : Resources.Strings.INSTALL_TYPE_INF) :
                                     (extInfo.SSMCompliant.ToLower().Equals("true")
                                        ? Resources.Strings.INSTALL_TYPE_SILENT
                                        : Resources.Strings.INSTALL_TYPE_NONE);
                    }
                }
            }

            // Null, other types and items without a name or Id all give an empty string, so the
            // column cell stays blank.
            return strType;
        }

        /// <summary>
        /// ConvertBack is forbidden, only for oneway binding.
        /// </summary>
        /// <param name="value">value to be converted</param>
        /// <param name="targetType">taget type to convert to</param>
        /// <param name="parameter">the parameter to apply the converter</param>
        /// <param name="culture">info of the current culture</param>
        /// <returns>never returns the call should have thrown an exception</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A converter handling the icon path in the import panel softpaq list conversion according to release type
    /// </summary>
    public class ReleaseTypeToPathConverter : IValueConverter
    {
        /// <summary>
        /// the parameters for the converter. Rainbow means every release type gets its icon.
        /// Critical means only critical releases get an icon.
        /// </summary>
        private enum Parameters
        {
            Rainbow,
            Critical
        }

        /// <summary>
        /// Convert the release type value to the icon path
        /// </summary>
        /// <param name="value">the value to be converted</param>
        /// <param name="targetType">the target type to be converted</param>
        /// <param name="parameter">the parameter to apply the converter</param>
        /// <param name="culture">the current culture</param>
        /// <returns>the icon geometry which should be applied</returns>
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            System.Windows.Media.Geometry iconPath = null;
            // With no parameter only "Critical" gets an icon. "Recommended" and "Routine" need the
            // Rainbow parameter.
            Parameters param = Parameters.Critical;
            if (parameter != null)
            {
                param = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            }

            // The value must be a non-null string, because both the cast and the Equals call below
            // depend on it.
            string sValue = (string)value;
            if (sValue.Equals("Critical", StringComparison.CurrentCultureIgnoreCase))
            {
                // TryFindResource returns null when the key is missing, and the cast passes that
                // null through. A resource of another type makes the cast throw.
                // Application.Current.MainWindow must already be set when this runs.
                iconPath = (System.Windows.Media.Geometry)Application.Current.MainWindow
                    .TryFindResource("Warning");
            }

            else if (param != Parameters.Critical)
            { // this part shouldn't show in softpaq lists since we only have softpaq list with critical mode.
                if (sValue.Equals("Recommended", StringComparison.CurrentCultureIgnoreCase))
                    iconPath = (System.Windows.Media.Geometry)Application.Current.MainWindow
                        .TryFindResource("OutOfDateIcon");

                else if (sValue.Equals("Routine", StringComparison.CurrentCultureIgnoreCase))
                    iconPath = (System.Windows.Media.Geometry)Application.Current.MainWindow
                        .TryFindResource("InfoIcon");
            }
            // Null when nothing matched, so no icon is drawn for that row.
            return iconPath;
        }

        /// <summary>
        /// ConvertBack is forbidden, only for oneway binding.
        /// </summary>
        /// <param name="value">value to be converted</param>
        /// <param name="targetType">taget type to convert to</param>
        /// <param name="parameter">the parameter to apply the converter</param>
        /// <param name="culture">info of the current culture</param>
        /// <returns>never returns the call should have thrown an exception</returns>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A converter handling the icon color in the import panel softpaq list conversion according to release type
    /// </summary>
    public class ReleaseTypeToColorConverter : IValueConverter
    {
        /// <summary>
        /// the parameters for the converter. Rainbow mean the reccommend type or default. Critial mean critial overrides it.
        /// </summary>
        private enum Parameters
        {
            Rainbow,
            Critical,
            CriticalText
        }

        /// <summary>
        /// Convert the release type value to the icon color
        /// </summary>
        /// <param name="value">the value to be converted</param>
        /// <param name="targetType">the target type to be converted</param>
        /// <param name="parameter">the parameter to apply the converter</param>
        /// <param name="culture">the current culture</param>
        /// <returns>the brush which should be applied</returns>
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            System.Windows.Media.SolidColorBrush iconColor = null;
            // With no parameter only "Critical" gets a colour. CriticalText matches the same way
            // as Critical and only changes the fallback below.
            Parameters param = Parameters.Critical;
            if (parameter != null)
            {
                param = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            }

            // The value must be a non-null string, as in ReleaseTypeToPathConverter.
            string sValue = (string)value;
            // Color of the "Critical - Fair" UI element
            if (sValue.Equals("Critical", StringComparison.CurrentCultureIgnoreCase))
                iconColor = (System.Windows.Media.SolidColorBrush)Application.Current.MainWindow
                .TryFindResource("FairStatusColor");

            else if (param == Parameters.Rainbow)
            {
                if (sValue.Equals("Recommended", StringComparison.CurrentCultureIgnoreCase))
                    iconColor = (System.Windows.Media.SolidColorBrush)Application.Current.MainWindow
                        .TryFindResource("OutOfDateColor");

                else if (sValue.Equals("Routine", StringComparison.CurrentCultureIgnoreCase))
                    iconColor = (System.Windows.Media.SolidColorBrush)Application.Current.MainWindow
                        .TryFindResource("HpBlue");
            }

            // If we haven't found a match for brush, default to transparent or opaque when we want to know the text color
            if (iconColor == null)
            {
                // The fallback also applies when a named resource is missing, because
                // TryFindResource then returns null.
                if(param == Parameters.CriticalText)
                {
                    // This is opaque black, so the text stays readable for rows that are not
                    // critical.
                    iconColor = new System.Windows.Media.SolidColorBrush()
                    {
                        Color = System.Windows.Media.Color.FromArgb(255, 0, 0, 0)
                    };
                }
                else
                {
                    // Alpha 0 makes the brush fully transparent. The icon is hidden but still
                    // keeps its space in the layout.
                    iconColor = new System.Windows.Media.SolidColorBrush()
                    {
                        Color = System.Windows.Media.Color.FromArgb(0, 0, 0, 0)
                    };
                }

            }

            return iconColor;
        }

        /// <summary>
        /// ConvertBack is forbidden, only for oneway binding.
        /// </summary>
        /// <param name="value">value to be converted</param>
        /// <param name="targetType">taget type to convert to</param>
        /// <param name="parameter">the parameter to apply the converter</param>
        /// <param name="culture">info of the current culture</param>
        /// <returns>never returns the call should have thrown an exception</returns>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A converter handling the install note in the import panel softpaq list conversion according to the solution content type
    /// </summary>
    public class ContentTypeToNoteConverter : IValueConverter
    {
        /// <summary>
        /// Convert the content type value to the install note
        /// </summary>
        /// <param name="value">the content type</param>
        /// <param name="targetType">the target type to be converted</param>
        /// <param name="parameter">the parameter to apply the converter</param>
        /// <param name="culture">the current culture</param>
        /// <returns>the tooltip string</returns>
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var toolTip = new StringBuilder();

            // Only a boxed ContentType is handled. Null and every other type give an empty note.
            if (value is ViewModels.Solution.ContentType)
            {
                var type = (ViewModels.Solution.ContentType)value;
                // Only the Uwp flag adds text. A value that has Uwp combined with other flags
                // still gets the note, and a value without Uwp returns the empty builder text.
                if (type.HasFlag(ViewModels.Solution.ContentType.Uwp))
                    toolTip.Append(Resources.Strings.INSTALL_NOTES_UWP);
                return toolTip.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// ConvertBack is forbidden, only for oneway binding.
        /// </summary>
        /// <param name="value">value to be converted</param>
        /// <param name="targetType">taget type to convert to</param>
        /// <param name="parameter">the parameter to apply the converter</param>
        /// <param name="culture">info of the current culture</param>
        /// <returns>never returns the call should have thrown an exception</returns>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// If the content type has the input type flag, return Visibility.Visible. Otherwise, return Visibility.Hidden
    /// </summary>
    public sealed class ContentTypeToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Convert the content type flag value to visibility
        /// </summary>
        /// <param name="value">the content type flag value to be converted</param>
        /// <param name="targetType">the target type to be converted</param>
        /// <param name="parameter">the parameter to apply the converter</param>
        /// <param name="culture">the current culture</param>
        /// <returns>the visibility type which should be applied</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden keeps the element's layout space, unlike Collapsed. Values that are not a
            // ContentType, including null, stay hidden.
            Visibility visibility = Visibility.Hidden;
            if (value is ViewModels.Solution.ContentType)
            {
                var type = (ViewModels.Solution.ContentType)value;
                var param = ViewModels.Solution.ContentType.Unknown;
                if (parameter != null)
                {
                    // Enum.Parse accepts a comma-separated list of ContentType names, such as "A,
                    // B", and combines them. An unknown name throws ArgumentException.
                    param = (ViewModels.Solution.ContentType)Enum.Parse(typeof(ViewModels.Solution.ContentType), (string)parameter);
                }

                // HasFlag is true only when every bit of param is also set in type. With a
                // combined parameter, all of its flags must be present.
                if (type.HasFlag(param))
                {
                    visibility = Visibility.Visible;
                }
            }
            
            return visibility;
        }

        /// <summary>
        /// ConvertBack is forbidden, only for oneway binding.
        /// </summary>
        /// <param name="value">value to be converted</param>
        /// <param name="targetType">taget type to convert to</param>
        /// <param name="parameter">the parameter to apply the converter</param>
        /// <param name="culture">info of the current culture</param>
        /// <returns>never returns the call should have thrown an exception</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
