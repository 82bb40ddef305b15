/*
 * Turns a bound softpaq id into the recommendations grouped under it. It reads them from the
 * RecommendationComponentDictionary of the locator's RecommendationsAnalyzeImage view model. A
 * value that is not an int, is not positive, or is not in the dictionary gives a new empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public sealed class SoftpaqIdViewToComponentListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            List<Recommendation> reccommendationsInSameSoftpaq = new List<Recommendation>();

            if (value is int)
            {
                int softpaqId = (int)value;
                if (softpaqId > 0 && ViewModelLocator.Locator.RecommendationsAnalyzeImage.RecommendationComponentDictionary.TryGetValue(softpaqId, out AnalyzeImageSoftpaqViewDictionaryEntry recommendationsWithSoftpaqIdView))
                {
                    // Returns the entry's own Items list, so the view binds to the same list
                    // object the dictionary holds.
                    return recommendationsWithSoftpaqIdView.Items;
                }
            }

            return reccommendationsInSameSoftpaq;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
