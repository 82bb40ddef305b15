/*
 * Routes clicks on the image analysis summary to the matching detail item. The constructor takes
 * the main window and the summary view model from the shared static locator. Each click handler
 * reads the FromHP flag of the reference's general info. When the flag is true, the
 * recommendations view model selects the first item in one recommendation category. When it is
 * false, the view model for that area gets SelectItem with null. The flag is read on every click,
 * so the route follows whichever reference is loaded at that moment.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    /// <summary>
    /// Interaction logic for TabSummaryAnalysis.xaml
    /// </summary>
    public partial class TabSummaryAnalysis : TabSummary
    {
        public TabSummaryAnalysis()
        {
            InitializeComponent();

            // The as cast leaves MainWindow null instead of throwing when the application's main
            // window is some other type.
            MainWindow = Application.Current.MainWindow as Views.MainWindow;
            // ViewModel is declared as the base SummaryBaseViewModel, and here it holds the
            // locator's SummaryAnalyzeImage instance.
            ViewModel = ViewModelLocator.SummaryAnalyzeImage;
        }

        #region Components functions must be placed in ImagePal/ImagePal/Resources/AnalyzeImage/Components.xaml

        #region Common components

        private void OnClickMissingAndOutOfDateSoftware(object sender, RoutedEventArgs routedEventArgs)
        {
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                // Accessories and Firmware are passed as the exception list for the Software
                // selection, while the other handlers pass null there.
                var exceptCategories = new List<RecommendationCategory>() { RecommendationCategory.Accessories, RecommendationCategory.Firmware};
                ViewModelLocator.RecommendationsAnalyzeImage.SelectFirstItemInCategoryFunc(RecommendationCategory.Software, exceptCategories);
            }
            else
            {
                ViewModelLocator.AnalyzeImageSoftware.SelectItem(null);
            }
        }

        private void OnClickMissingAndOutOfDateDrivers(object sender, RoutedEventArgs routedEventArgs)
        {
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                ViewModelLocator.RecommendationsAnalyzeImage.SelectFirstItemInCategoryFunc(RecommendationCategory.Drivers, null);
            }
            else
            {
                ViewModelLocator.AnalyzeImageDrivers.SelectItem(null);
            }
        }

        private void OnClickBiosOutOfDate(object sender, RoutedEventArgs routedEventArgs)
        {
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                ViewModelLocator.RecommendationsAnalyzeImage.SelectFirstItemInCategoryFunc(RecommendationCategory.BIOS, null);
            }
            else
            {
                // The BIOS settings view model is the only one here given a second argument, true.
                ViewModelLocator.AnalyzeImageBiosSettings.SelectItem(null, true);
            }
        }

        private void OnClickMissingQfes(object sender, RoutedEventArgs routedEventArgs)
        {
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                ViewModelLocator.RecommendationsAnalyzeImage.SelectFirstItemInCategoryFunc(RecommendationCategory.QFEs, null);
            }
            else
            {
                ViewModelLocator.AnalyzeImageQfes.SelectItem(null);
            }
        }

        #endregion Common components

        #region Platform Security

        private void OnClickBiosSetupPasswordNotSet(object sender, RoutedEventArgs routedEventArgs)
        {
            // There is no fallback branch, so when FromHP is false this click does nothing.
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                ViewModelLocator.RecommendationsAnalyzeImage.SelectFirstItemInCategoryFunc(RecommendationCategory.BIOSSettings, null);
            }
        }

        private void OnClickOutOfDateFirmware(object sender, RoutedEventArgs routedEventArgs)
        {
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                ViewModelLocator.RecommendationsAnalyzeImage.SelectFirstItemInCategoryFunc(RecommendationCategory.Firmware, null);
            }
            else
            {
                ViewModelLocator.AnalyzeImageFirmware.SelectItem(null);
            }
        }

        #endregion Platform Security

        #endregion Components
    }
}
