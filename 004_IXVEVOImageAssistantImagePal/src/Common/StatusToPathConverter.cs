/*
 * WPF value converters that turn numeric status codes, booleans, strings, lists and comparison
 * results into geometries, brushes, visibilities and text for XAML bindings. Most converters read
 * a string ConverterParameter and parse it with Enum.Parse against a private Parameters enum to
 * pick a mode, so the names in XAML must match the enum member names exactly. Geometries and
 * brushes are looked up by key through Application.Current.MainWindow.TryFindResource, so the main
 * window must exist at binding time, and a missing key gives null. Several ConvertBack methods
 * throw, so bindings using those converters must be one-way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Markup;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Maps an int status to a Geometry icon; the mode chosen by ConverterParameter decides which
    /// statuses get an icon and which return null, so that nothing is drawn.
    /// </summary>
    public class StatusToPathConverter : IValueConverter
    {
        /// <summary>
        /// Mode names accepted as ConverterParameter; the string must match a member name or be a
        /// number, or Enum.Parse throws.
        /// </summary>
        private enum Parameters
        {
            Normal = 0,
            Critical = 1,
            Filter = 2,
            CircleWarning=3,
        }
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Geometry path = null;

            // Without a parameter the converter falls back to Normal, which yields an icon for
            // every status.
            Parameters style = Parameters.Normal;
            if (parameter != null)
            {
                // The parameter is cast to string, so a non-string parameter throws
                // InvalidCastException before parsing.
                style = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            }

            // The value must be a boxed int; null or another type throws here, unlike
            // StatusToColorConverter, which checks for null first.
            int status = (int)value;
            switch (style)
            {
                case Parameters.Critical:
                path = GetOnlyCriticalIcon(status);
                    break;
                case Parameters.Normal:
                    path = GetCircleOrCriticalIcon(status);
                    break;
                case Parameters.Filter:
                    path = GetFilterIcon(status);
                    break;
                case Parameters.CircleWarning:
                    path = GetCircleWarningIcon(status);
                    break;

            }

            // Stays null for a numeric parameter with no matching case, such as "7".
            return path;
        }

        /// <summary>
        /// Warning icon for the friendly-warning, critical and OTHER statuses; any other status
        /// returns null, which hides the icon rather than showing a placeholder.
        /// </summary>
        private Geometry GetOnlyCriticalIcon(int status)
        {
            Geometry path = null;
            if (status == (int)CommLib.Constants.CVAState.FRIENDLY_WARNING
               || status == (int)CommLib.Constants.CVAState.CRITICAL
               || status == (int)Hardware.HardwareCodeChecker.CVAState.OTHER)
            {
                path = (Geometry)Application.Current.MainWindow.TryFindResource("Warning");
            }
             return path;
        }
        /// <summary>
        /// Same status set as GetOnlyCriticalIcon but uses the CircleWarningIcon resource, so the
        /// two modes differ only in the shape drawn.
        /// </summary>
        private Geometry GetCircleWarningIcon(int status)
        {
            Geometry path = null;
            if (status == (int)CommLib.Constants.CVAState.FRIENDLY_WARNING
               || status == (int)CommLib.Constants.CVAState.CRITICAL
               || status == (int)Hardware.HardwareCodeChecker.CVAState.OTHER)
            {
                path = (Geometry)Application.Current.MainWindow.TryFindResource("CircleWarningIcon");
            }
            return path;
        }

        /// <summary>
        /// The only path mode with no null branch: warning statuses get the Warning geometry and
        /// every other status gets CircleShape2, so a THE_SAME status, for example, draws the
        /// circle.
        /// </summary>
        private Geometry GetCircleOrCriticalIcon(int status)
        {
            Geometry path =null ;
            if (status == (int)CommLib.Constants.CVAState.FRIENDLY_WARNING
               || status == (int)CommLib.Constants.CVAState.CRITICAL
               || status == (int)Hardware.HardwareCodeChecker.CVAState.OTHER)
            {
                path = (Geometry)Application.Current.MainWindow.TryFindResource("Warning");
            }
            else
            {
                path = (Geometry)Application.Current.MainWindow.TryFindResource("CircleShape2");
            }
            return path;
        }
        /// <summary>
        /// Chooses one icon per comparison status. REFERENCE and REFERENCE_ONLY share one icon, and
        /// the three warning-like states share Warning. Statuses not listed return null.
        /// </summary>
        private Geometry GetFilterIcon(int status)
        {
            Geometry path = null;
            switch (status)
            {
                case (int)Hardware.HardwareCodeChecker.CVAState.TARGET_ONLY:
                    path = (Geometry)Application.Current.MainWindow.TryFindResource("TargetIcon");
                    break;
                case (int)Hardware.HardwareCodeChecker.CVAState.REFERENCE:
                case (int)Hardware.HardwareCodeChecker.CVAState.REFERENCE_ONLY:
                    path = (Geometry)Application.Current.MainWindow.TryFindResource("ReferenceImageIcon");
                    break;
                case (int)Hardware.HardwareCodeChecker.CVAState.THE_SAME:
                    path = (Geometry)Application.Current.MainWindow.TryFindResource("TheSameIcon");
                    break;
                case (int)Hardware.HardwareCodeChecker.CVAState.OUTOFDATE:
                    path = (Geometry)Application.Current.MainWindow.TryFindResource("OutOfDateIcon");
                    break;
                case (int)Hardware.HardwareCodeChecker.CVAState.FRIENDLY_WARNING:
                case (int)Hardware.HardwareCodeChecker.CVAState.OTHER:
                case (int)Hardware.HardwareCodeChecker.CVAState.CRITICAL:
                    path = (Geometry)Application.Current.MainWindow.TryFindResource("Warning");
                    break;
                case (int)Hardware.HardwareCodeChecker.CVAState.DIFFERENT:
                    path = (Geometry)Application.Current.MainWindow.TryFindResource("DifferentIcon");
                    break;

            }
            return path;
            }
        /// <summary>
        /// A TwoWay binding on this converter throws as soon as the target pushes a value back.
        /// </summary>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    /// <summary>
    /// Maps an int status to a SolidColorBrush; statuses a mode does not handle keep the opaque
    /// black default that is passed into each helper.
    /// </summary>
    public class StatusToColorConverter : IValueConverter
    {
        /// <summary>
        /// Mode names for ConverterParameter; when no parameter is given the default is
        /// CriticalOutOfDate, not the zero member Rainbow.
        /// </summary>
        private enum Parameters
        {
            Rainbow = 0,
            CriticalOutOfDate = 1,
            CircleWarning=2,
            Critical=3,
        }
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Opaque black fallback; each helper receives it and returns it unchanged when the
            // status matches none of its cases.
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x00, 0x00));
            Parameters para = Parameters.CriticalOutOfDate;
            if (parameter != null)
            {
                para = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            }
            // A null value skips the mode dispatch entirely and returns the black brush; a
            // non-null value that is not an int still throws at the cast.
            if (value != null)
            {
                int state = (int)value;

                switch (para)
                {
                    case Parameters.Rainbow:
                        brush = GetAllColorBrush(state, brush);
                        break;
                    case Parameters.Critical:
                        brush = GetCriticalColorBrush(state, brush);
                        break;
                    case Parameters.CircleWarning:
                        brush = GetCircleWarningBrush(state, brush);
                        break;
                    default:
                        // The default branch also catches any numeric parameter outside the named
                        // members.
                        brush = GetOnlyWarningOutOfDateBrush(state, brush);// Parameters.CriticalOutOfDate
                        break;
                }
            }
            return brush;
        }

        /// <summary>
        /// Warning colour for the friendly-warning, critical and warning statuses; everything else
        /// keeps the incoming brush.
        /// </summary>
        private SolidColorBrush GetCriticalColorBrush(int status, SolidColorBrush brush)
        {
            if (status == (int)CommLib.Constants.CVAState.FRIENDLY_WARNING
                      || status == (int)CommLib.Constants.CVAState.CRITICAL
                      || status == (int)CommLib.Constants.CVAState.WARNING)
            {
                brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("WarningColor");
            }
            return brush;
        }

        /// <summary>
        /// Two groups: warning-like statuses get WarningColor and OUTOFDATE gets OutOfDateColor;
        /// the rest pass through as the caller's default.
        /// </summary>
        private SolidColorBrush GetOnlyWarningOutOfDateBrush(int status, SolidColorBrush brush)
        {
            switch (status)
            {
                case (int)CommLib.Constants.CVAState.CRITICAL:
                case (int)CommLib.Constants.CVAState.WARNING:
                case (int)CommLib.Constants.CVAState.FRIENDLY_WARNING:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("WarningColor");
                    break;
                case (int)CommLib.Constants.CVAState.OUTOFDATE:

                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("OutOfDateColor");
                    break;

            }
            return brush;
        }
        /// <summary>
        /// Gives each comparison state its own colour. Warning-like states share FairStatusColor
        /// here rather than WarningColor, so Rainbow and CriticalOutOfDate colour the same warning
        /// differently.
        /// </summary>
        private SolidColorBrush GetAllColorBrush(int status, SolidColorBrush brush)
        {
            switch (status)
            {
                // This label comes from the Hardware enum while the others come from CommLib; the
                // switch compares raw ints, so its value must differ from every other label or the
                // switch will not compile.
                case (int)Hardware.HardwareCodeChecker.CVAState.OTHER:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("DisabledTextGrayBrush");
                    break;
                case (int)CommLib.Constants.CVAState.TARGET_ONLY:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("TargetImageOnlyColor");
                    break;
                case (int)CommLib.Constants.CVAState.REFERENCE:
                case (int)CommLib.Constants.CVAState.REFERENCE_ONLY:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("ReferenceImageOnlyColor");
                    break;
                case (int)CommLib.Constants.CVAState.THE_SAME:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("TheSameColor");
                    break;
                case (int)CommLib.Constants.CVAState.DIFFERENT:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("DifferentColor");
                    break;
                case (int)CommLib.Constants.CVAState.CRITICAL:
                case (int)CommLib.Constants.CVAState.WARNING:
                case (int)CommLib.Constants.CVAState.FRIENDLY_WARNING:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("FairStatusColor");
                    break;
                case (int)CommLib.Constants.CVAState.OUTOFDATE:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("OutOfDateColor");
                    break;

            }
            return brush;
        }

        /// <summary>
        /// Same status set as GetCriticalColorBrush but with PoorStatusColor; other statuses keep
        /// the incoming brush.
        /// </summary>
        private SolidColorBrush GetCircleWarningBrush(int status, SolidColorBrush brush)
        {
            if (status == (int)CommLib.Constants.CVAState.FRIENDLY_WARNING
                || status == (int)CommLib.Constants.CVAState.CRITICAL
                || status == (int)CommLib.Constants.CVAState.WARNING)
            {
                brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("PoorStatusColor");
            }
            return brush;
        }
        
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }

    /// <summary>
    /// Maps a bool or bool? to Visibility in three modes. Normal shows true, False shows false, and
    /// ThreeState differs from Normal only when the value is null.
    /// </summary>
    public sealed class BoolVisibilityConverter : IValueConverter
    {
        private enum Parameters
        {
            Normal = 0,
            ThreeState = 1,
            False=2,
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Collapsed is the starting point, so a non-null value that is not a bool ends up
            // Collapsed in Normal and ThreeState modes and Visible in False mode.
            Visibility visibility = Visibility.Collapsed;
            Parameters mode = Parameters.Normal;
            if (parameter != null)
            {
                mode = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            }

            if (value != null)
            {
                // Boxing a bool? that has a value produces a boxed bool, so the (bool) unbox below
                // succeeds whenever either test passes.
                if (value is bool || (value is bool? && ((bool?)value).HasValue))
                {
                    visibility = (bool)value ? Visibility.Visible : Visibility.Collapsed;
                }

                if (mode == Parameters.False)
                {
                    // False mode flips the result: true becomes Collapsed and false becomes
                    // Visible.
                    visibility = visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            else
            {
                // Null reads as Collapsed only in Normal mode; ThreeState and False both show the
                // element when the value is missing.
                visibility = mode == Parameters.Normal ? Visibility.Collapsed : Visibility.Visible;
            }

            return visibility;
        }

        /// <summary>
        /// Ignores the parameter, so the result is the same in every mode: Visible maps to true,
        /// and Hidden, Collapsed or a non-Visibility value map to false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool back = false;
            if (value != null && value is Visibility)
            {
                back = (Visibility)value == Visibility.Visible ? true : false;

            }
            return back;
        }
    }

    /// <summary>
    /// Two-way bool-to-Visibility converter whose direction can be flipped with the parameter
    /// "Inverted".
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class InvertableBooleanToVisibilityConverter : IValueConverter
    {
        private enum Parameters
        {
            Normal,
            Inverted
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a non-null bool; the unbox cast throws otherwise.
            bool boolValue = (bool)value;

            Parameters visibility = Parameters.Normal;
            // Unlike ConvertBack, Convert accepts a missing or non-string parameter and treats it
            // as Normal.
            if (parameter != null)
            {
                string stringValue = parameter as string;
                if (stringValue != null)
                {
                    visibility = (Parameters)Enum.Parse(typeof(Parameters), stringValue);
                }
            }

            if (visibility == Parameters.Inverted)
                return !boolValue ? Visibility.Visible : Visibility.Collapsed;
            else
                return boolValue ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility visibility = (Visibility)value;

            // ConvertBack needs a parameter string naming a mode, or the cast and parse throw;
            // Hidden and Collapsed both count as not visible.
            if ((Parameters)Enum.Parse(typeof(Parameters), (string)parameter) == Parameters.Inverted)
                return visibility != Visibility.Visible;
            else
                return visibility == Visibility.Visible;
        }
    }

    /// <summary>
    /// Treats a string as true only when it equals "true" ignoring case, so "True" and "TRUE" show
    /// the element while "yes" or "1" do not.
    /// </summary>
    [ValueConversion(typeof(string), typeof(Visibility))]
    public class InvertableBooleanStringToVisibilityConverter : IValueConverter
    {
        private enum Parameters
        {
            Normal,
            Inverted
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value throws here because ToLower is called on it; ToLower uses the current
            // culture.
            bool boolValue = ((string)value).ToLower().Equals("true");

            // The parameter is required; Enum.Parse throws on null or an unknown name.
            if ((Parameters)Enum.Parse(typeof(Parameters), (string)parameter) == Parameters.Inverted)
                return !boolValue ? Visibility.Visible : Visibility.Collapsed;
            else
                return boolValue ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Produces lowercase "true" or "false", which Convert reads back the same way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility visibility = (Visibility)value;

            if ((Parameters)Enum.Parse(typeof(Parameters), (string)parameter) == Parameters.Inverted)
                return visibility == Visibility.Visible ? "false" : "true";
            else
                return visibility == Visibility.Visible ? "true" : "false";
        }
    }

    /// <summary>
    /// Visible when the string has at least one character: "a" gives Visible, while "" or null
    /// gives Collapsed. Inverted mode reverses both results.
    /// </summary>
    [ValueConversion(typeof(string), typeof(Visibility))]
    public class InvertableNullStringToVisibilityConverter : IValueConverter
    {
        private enum Parameters
        {
            Normal,
            Inverted
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool boolValue = !string.IsNullOrEmpty((string)value);

            if ((Parameters)Enum.Parse(typeof(Parameters), (string)parameter) == Parameters.Inverted)
                return !boolValue ? Visibility.Visible : Visibility.Collapsed;
            else
                return boolValue ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns the text "true" or "false" rather than the original string, since the emptiness
        /// test does not keep the content.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility visibility = (Visibility)value;

            if ((Parameters)Enum.Parse(typeof(Parameters), (string)parameter) == Parameters.Inverted)
                return visibility == Visibility.Visible ? "false" : "true";
            else
                return visibility == Visibility.Visible ? "true" : "false";
        }
    }

    /// <summary>
    /// Reverse direction of InvertableBooleanToVisibilityConverter: it takes a Visibility and
    /// returns a bool, and the parameter is required in both methods.
    /// </summary>
    [ValueConversion(typeof(Visibility), typeof(bool))]
    public class InvertableVisibilityToBooleanConverter : IValueConverter
    {
        private enum Parameters
        {
            Normal,
            Inverted
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a Visibility; Hidden and Collapsed both give false in Normal mode.
            Visibility visibility = (Visibility)value;

            if ((Parameters)Enum.Parse(typeof(Parameters), (string)parameter) == Parameters.Inverted)
                return visibility != Visibility.Visible;
            else
                return visibility == Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool boolValue = (bool)value;

            // The hidden side is always Collapsed, never Hidden.
            if ((Parameters)Enum.Parse(typeof(Parameters), (string)parameter) == Parameters.Inverted)
                return !boolValue ? Visibility.Visible : Visibility.Collapsed;
            else
                return boolValue ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Lays out OS names as two columns of fixed width in a single string.
    /// </summary>
    public sealed class OSListToStringConverter : IValueConverter
    {
        /// <summary>
        /// Public, static and mutable, so changing it affects every instance and every later
        /// conversion.
        /// </summary>
        public static int MaxOSNameWidth = 50;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            // Only a List<Models.OSInfo> is accepted; other collection types and null yield an
            // empty string.
            List<Models.OSInfo> OSInfos = value as List<Models.OSInfo>;
            if(OSInfos!=null)
            {
                Models.OSInfo[] osArray = OSInfos.ToArray();
                for (int index = 0; index < osArray.Length; index++)
                {
                    // Each name is padded to MaxOSNameWidth characters, and longer names are not
                    // cut, so they push the second column to the right. A null Name throws at
                    // PadRight.
                    stringBuilder.AppendFormat("{0}", osArray[index].Name.PadRight(MaxOSNameWidth));
                    // Separator after each name: index 0, 2, 4 and so on are followed by a space,
                    // and odd indexes by a newline. Three names A, B and C give A padded, a space,
                    // B padded, a newline, then C padded, with nothing after the last name.
                    int result = (index + 1) % 2;
                    if (index != osArray.Length - 1)
                    {
                        if (result == 0)
                            stringBuilder.Append("\n");
                        else
                            stringBuilder.Append(" ");
                    }
                }
            }
            return stringBuilder.ToString();
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Joins the non-empty values of a MultiBinding into one space-separated string.
    /// </summary>
    public sealed class MultiValueToStringConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string text = string.Empty;

            if (values != null)
            {
                foreach (var obj in values)
                {
                    // Null values and values whose ToString is empty are skipped, so they leave no
                    // double space.
                    string objAsStr = obj == null ? string.Empty : obj.ToString();

                    if (string.IsNullOrEmpty(objAsStr))
                    {
                        continue;
                    }

                    // Each piece is prefixed with a space, so the result starts with one: the
                    // values "a", null and 3 give " a 3". No values, or a null array, give an
                    // empty string.
                    text += $" {objAsStr}";
                }
            }

            return text;
        }

        public object[] ConvertBack(object values, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Reports whether any ExtendedUpdateInfo in an observable collection is selected, or whether
    /// any is downloaded, depending on the parameter.
    /// </summary>
    public sealed class ExtendedUpdateInfoCollectionToBoolConverter : IValueConverter
    {
        private enum Parameters
        {
            AnySelected,
            AnyDownloaded
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ObservableCollection<ViewModels.ExtendedUpdateInfo> updates = value as ObservableCollection<ViewModels.ExtendedUpdateInfo>;

            // Null, or any value that is not an ObservableCollection of ExtendedUpdateInfo,
            // returns false before the parameter is read, so a missing parameter throws only when
            // a real collection is bound.
            if(updates == null)
            {
                return false;
            }

            // The parameter must be "AnySelected", "AnyDownloaded" or a number; other names make
            // Enum.Parse throw.
            Parameters valueKind = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            switch (valueKind)
            {
                case Parameters.AnySelected:
                    var filteredEnum = updates.Where(i => i.IsSelected);
                    // Count() enumerates every matching item; an empty collection, or one with no
                    // selected item, gives false.
                    return filteredEnum != null && filteredEnum.Count() > 0;
                case Parameters.AnyDownloaded:
                    var filteredEnumDown = updates.Where(i => i.IsDownloaded);
                    return filteredEnumDown != null && filteredEnumDown.Count() > 0;
            }

            // Reached only for a numeric parameter that matches neither member, such as "5", which
            // yields true.
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Colours an overall comparison result; the integer parameter acts as a threshold that hides
    /// the Warning and Error states.
    /// </summary>
    public sealed class SummaryStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Fully transparent fallback with alpha 0, returned when the threshold filters out a
            // Warning or Error.
            var convertedBrushes = new SolidColorBrush(Color.FromArgb(0x00, 0x00, 0x00, 0x00));

            int alert = 0;
            int parsedParam;
            // A missing or non-numeric parameter leaves alert at 0, which lets every state show; a
            // non-string parameter throws at the cast.
            if (parameter != null && int.TryParse((string)parameter, out parsedParam))
            {
                alert = parsedParam;
            }

            // The value must be non-null, or the unbox cast throws.
            ViewModels.CompareResultOverallType compareKind = (ViewModels.CompareResultOverallType)value;

            switch (compareKind)
            {
                case ViewModels.CompareResultOverallType.Good:
                    convertedBrushes = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("GoodStatusColor");
                    break;
                case ViewModels.CompareResultOverallType.Warning:
                    // Warning shows only for alert values below 3. Parameter "2" colours Warning
                    // with FairStatusColor but leaves Error transparent, and "3" hides both.
                    if(alert < 3)
                    {
                        convertedBrushes = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("FairStatusColor");
                    }
                    break;
                case ViewModels.CompareResultOverallType.Error:
                    // Error is hidden from alert 2 upward, one step before Warning; Good is never
                    // filtered.
                    if(alert < 2)
                    {
                        convertedBrushes = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("PoorStatusColor");
                    }
                    break;
                case ViewModels.CompareResultOverallType.NotCompared:
                // NotCompared and any undefined enum value share UnknownStatusColor.
                default:
                    convertedBrushes = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("UnknownStatusColor");
                    break;
            }

            return convertedBrushes;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }

    /// <summary>
    /// Turns an overall comparison result into a label taken from the Strings resources.
    /// </summary>
    public sealed class SummaryStatusToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strTextForStatus = null;
            // The value must be non-null, or the unbox cast throws.
            ViewModels.CompareResultOverallType compareKind = (ViewModels.CompareResultOverallType)value;

            switch (compareKind)
            {
                case ViewModels.CompareResultOverallType.Good:
                    strTextForStatus = Resources.Strings.GOOD;
                    break;
                case ViewModels.CompareResultOverallType.Warning:
                    strTextForStatus = Resources.Strings.FAIR;
                    break;
                case ViewModels.CompareResultOverallType.Error:
                    strTextForStatus = Resources.Strings.POOR;
                    break;
                // NotCompared and undefined values both read as UNKNOWN, so every value maps to
                // some resource string.
                case ViewModels.CompareResultOverallType.NotCompared:
                default:
                    strTextForStatus = Resources.Strings.UNKNOWN;
                    break;
            }

            return strTextForStatus;
        }

        /// <summary>
        /// A TwoWay binding on this converter throws as soon as the target pushes a value back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
