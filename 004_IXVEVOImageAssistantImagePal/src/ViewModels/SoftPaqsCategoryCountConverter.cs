/*
 * Counts recommendations for a category badge. The string parameter picks drivers, software or
 * firmware and whether missing or out-of-date items are counted. Missing means ImageId is
 * YellowBang or OnlyInBase; out of date means OutOfDate. Recommendation type is not checked. The
 * count comes back as a boxed int, and there is no reverse conversion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public sealed class SoftPaqsCategoryCountConverter : IValueConverter
    {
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

            if (parameter != null)
            {
                // Case-sensitive; a name not in Parameter, such as the critical variants that
                // IconVisibilityConverter accepts, throws ArgumentException.
                p = (Parameter)Enum.Parse(typeof(Parameter), (string)parameter);
            }

            ObservableCollection<Recommendation> x = value as ObservableCollection<Recommendation>;

            if (x != null)
            {
                // Stays empty when no category case matches, so the count stays zero.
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

                // Each parameter pairs one category from the first switch with one compare-result
                // test from this switch.
                switch (p)
                {
                    case Parameter.MissingDrivers:
                    case Parameter.MissingSoftware:
                    case Parameter.MissingFirmware:
                        // Example: driver items with ImageIds YellowBang, OnlyInBase and OutOfDate
                        // give 2 for MissingDrivers and 1 for OutOfDateDrivers.
                        return y.Count(r => r.ImageId == CompareResultType.YellowBang || r.ImageId == CompareResultType.OnlyInBase);

                    case Parameter.OutOfDateDrivers:
                    case Parameter.OutOfDateSoftware:
                    case Parameter.OutOfDateFirmware:
                        return y.Count(r => r.ImageId == CompareResultType.OutOfDate);
                }
            }

            // Reached for NotSet and for a value that is null or not an ObservableCollection of
            // Recommendation.
            return 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
