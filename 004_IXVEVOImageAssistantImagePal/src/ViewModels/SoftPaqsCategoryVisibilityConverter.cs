/*
 * Shows or collapses a category section depending on whether it holds any missing or out-of-date
 * recommendations. It uses the same parameter names, category filter and compare-result tests as
 * SoftPaqsCategoryCountConverter, whatever the recommendation type. It returns Visible when the
 * count is above zero and Collapsed otherwise. No parameter, or a value that is not a collection
 * of Recommendation, collapses the section.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public sealed class SoftPaqsCategoryVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Same member names as in SoftPaqsCategoryCountConverter, so one parameter string can
        /// drive both a count and its section's visibility.
        /// </summary>
        enum Parameter
        {
            NotSet,
            MissingDrivers,
            OutOfDateDrivers,
            MissingSoftware,
            OutOfDateSoftware,
            OutOfDateFirmware,
            MissingFirmware,
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Parameter p = Parameter.NotSet;
            int cnt = 0;

            if (parameter != null)
            {
                // Case-sensitive; an unknown name throws ArgumentException instead of collapsing
                // the section.
                p = (Parameter)Enum.Parse(typeof(Parameter), (string)parameter);
            }

            ObservableCollection<Recommendation> x = value as ObservableCollection<Recommendation>;

            if (x != null)
            {
                // Empty by default so that NotSet, or any parameter without a category case, ends
                // with cnt 0.
                IEnumerable<Recommendation> y = new List<Recommendation>();

                switch (p)
                {
                    case Parameter.MissingDrivers:
                    case Parameter.OutOfDateDrivers:
                        y = x.Where(r => r.CategoryInt == RecommendationCategory.Drivers);
                        break;
                    case Parameter.MissingSoftware:
                    case Parameter.OutOfDateSoftware:
                        y = x.Where(r => r.CategoryInt == RecommendationCategory.Software);
                        break;
                    case Parameter.OutOfDateFirmware:
                    case Parameter.MissingFirmware:
                        y = x.Where(r => r.CategoryInt == RecommendationCategory.Firmware);
                        break;
                }
			
                // This switch applies the compare-result test to the category chosen above, so
                // each parameter combines one of each.
                switch (p)
                {
                    case Parameter.MissingDrivers:
                    case Parameter.MissingSoftware:
                    case Parameter.MissingFirmware:
                        cnt = y.Count(r => r.ImageId == CompareResultType.YellowBang || r.ImageId == CompareResultType.OnlyInBase);
                        break;

                    case Parameter.OutOfDateDrivers:
                    case Parameter.OutOfDateSoftware:
                    case Parameter.OutOfDateFirmware:
                        // Example: with two software items, one OutOfDate and one OnlyInBase,
                        // OutOfDateSoftware gives cnt 1 and Visible. If neither item is OutOfDate,
                        // cnt is 0 and the result is Collapsed.
                        cnt = y.Count(r => r.ImageId == CompareResultType.OutOfDate);
                        break;
                }
            }

            return (cnt > 0) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
