/*
 * Groups recommendations that share one softpaq for display. Visibility always starts collapsed,
 * and Items is either a new empty list or the list the caller supplied.
 */
using System.Collections.Generic;
using System.Windows;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class AnalyzeImageSoftpaqViewDictionaryEntry
    {

        public Visibility Visibility { get; set; }
        public List<Recommendation> Items { get; set; }

        public AnalyzeImageSoftpaqViewDictionaryEntry()
        {
            Visibility = Visibility.Collapsed;
            Items = new List<Recommendation>();
        }

        public AnalyzeImageSoftpaqViewDictionaryEntry(List<Recommendation> recommendationsInSameSoftpaq)
        {
            Visibility = Visibility.Collapsed;
            // The caller's list is stored itself, not copied, so later changes to that list show
            // through Items.
            Items = recommendationsInSameSoftpaq;
        }
    }
}
