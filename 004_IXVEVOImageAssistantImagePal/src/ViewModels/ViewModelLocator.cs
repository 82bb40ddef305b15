using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Contracts;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Services;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Keys for the per-workflow lookups below. SimpleIoc keeps one cached instance per type
        /// and key, so each workflow gets its own Drivers, Security, Firmware, BIOS settings, QFE,
        /// Software and Advisories view model. The unkeyed GetSoftwareViewModel is another instance
        /// again, separate from all four keyed ones. Changing a key's text gives bindings a fresh
        /// instance under the new key.
        /// </summary>
        private const string analyzeImage = "AnalyzeImage";
        private const string migrateOS = "MigrateOS";
        private const string downloadSoftPaqs = "DownloadSoftPaqs";
        private const string getDrivers = "GetDrivers";

        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
            // Registered under the interface. GetInstance<IMainViewModel> builds a MainViewModel
            // on first use and returns that same instance afterwards.
            SimpleIoc.Default.Register<IMainViewModel, MainViewModel>();

            // Type-only registrations build nothing here. SimpleIoc constructs each view model on
            // its first GetInstance, filling constructor parameters from other registrations, and
            // returns the cached instance from then on.
            SimpleIoc.Default.Register<EditMyProductsViewModel>();

            // These derive from WfBaseViewModel, whose static Locator field reads the "Locator"
            // application resource the first time that type is used. Resolving one of them before
            // that resource exists leaves the field null.
            SimpleIoc.Default.Register<WfAnalyzeImageViewModel>();
            SimpleIoc.Default.Register<WfDownloadSoftpaqsViewModel>();
            SimpleIoc.Default.Register<WfGetDriversViewModel>();

            SimpleIoc.Default.Register<CfgSettingsMainViewModel>();
            SimpleIoc.Default.Register<CfgSettingsDownloadViewModel>();
            SimpleIoc.Default.Register<CfgSettingsUnpackViewModel>();
            SimpleIoc.Default.Register<CfgSettingsProxyViewModel>();
            SimpleIoc.Default.Register<CfgSettingsServerViewModel>();
            SimpleIoc.Default.Register<CfgSettingsThreadViewModel>();

            SimpleIoc.Default.Register<GetSolutionAnalyzeImageViewModel>();
            SimpleIoc.Default.Register<GetSolutionDownloadSoftpaqsViewModel>();
            SimpleIoc.Default.Register<GetSolutionGetDriversViewModel>();

            // Advisories
            SimpleIoc.Default.Register<AdvisoriesViewModel>();

            // Summary view model for the Analyze Image work flow.
            SimpleIoc.Default.Register<SummaryAnalyzeImageViewModel>();

            // Recommendations
            RegisterRecommendationsViewModels();
            
            // Drivers
            SimpleIoc.Default.Register<DriversViewModel>();

            // Security
            SimpleIoc.Default.Register<SecurityViewModel>();

            // Firmware
            SimpleIoc.Default.Register<FirmwareViewModel>();

            // BIOS Settings
            SimpleIoc.Default.Register<BiosSettingsViewModel>();

            // QFEs
            SimpleIoc.Default.Register<QfeViewModel>();

            // Software
            SimpleIoc.Default.Register<SoftwareViewModel>();

            // Summaries
            SimpleIoc.Default.Register<SummaryDownloadSoftpaqsViewModel>();
            SimpleIoc.Default.Register<SummaryGetDriversViewModel>();

            SimpleIoc.Default.Register<NoninteractiveProgressWindowViewModel>();

            // SimpleIoc throws when a factory for the type is already registered. This check lets
            // the locator be constructed more than once without failing.
            if (!SimpleIoc.Default.IsRegistered<SupportedPlatformsViewModel>())
            {
                // The factory passes a new SupportedPlatformsService explicitly, so the container
                // never has to resolve that constructor parameter itself.
                SimpleIoc.Default.Register(() => new SupportedPlatformsViewModel(new SupportedPlatformsService()));
            }
        }

        /// <summary>
        /// Registers the three recommendations view models with factories. Each one is guarded like
        /// the supported platforms registration, so a repeated call does not throw.
        /// </summary>
        private void RegisterRecommendationsViewModels()
        {
            if (!SimpleIoc.Default.IsRegistered<RecommendationsAnalyzeImageViewModel>())
            {
                // Every instance this factory builds gets its own DownloadSolutionServiceEx, so
                // the three recommendations view models never share a service object.
                SimpleIoc.Default.Register(() =>
                    new RecommendationsAnalyzeImageViewModel(new DownloadSolutionServiceEx()));
            }

            if (!SimpleIoc.Default.IsRegistered<RecommendationsDownloadSoftpaqsViewModel>())
            {
                SimpleIoc.Default.Register(() =>
                    new RecommendationsDownloadSoftpaqsViewModel(new DownloadSolutionServiceEx()));
            }

            if (!SimpleIoc.Default.IsRegistered<RecommendationsGetDriversViewModel>())
            {
                SimpleIoc.Default.Register(() =>
                    new RecommendationsGetDriversViewModel(new DownloadSolutionServiceEx()));
            }
        }

        /// <summary>
        /// Get the ViewModelLocator defined in App.xaml
        /// </summary>
        public static ViewModelLocator Locator => Application.Current.Resources["Locator"] as ViewModelLocator;

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public IMainViewModel MainViewModel => SimpleIoc.Default.GetInstance<IMainViewModel>();

        /// <summary>
        /// Gets the GetSoftware property.
        /// </summary>
        public SoftwareViewModel GetSoftwareViewModel => SimpleIoc.Default.GetInstance<SoftwareViewModel>();

        /// <summary>
        /// Gets the EditMyProducts property.
        /// </summary>
        public EditMyProductsViewModel EditMyProductsViewModel => SimpleIoc.Default.GetInstance<EditMyProductsViewModel>();

        /// <summary>
        /// Gets the WfAnalyzeImage property.
        /// </summary>
        public WfAnalyzeImageViewModel WfAnalyzeImageViewModel => SimpleIoc.Default.GetInstance<WfAnalyzeImageViewModel>();

        /// <summary>
        /// Gets the WfDownloadSoftpaqs property.
        /// </summary>
        public WfDownloadSoftpaqsViewModel WfDownloadSoftpaqsViewModel => SimpleIoc.Default.GetInstance<WfDownloadSoftpaqsViewModel>();

        /// <summary>
        /// Gets the WfGetDrivers property.
        /// </summary>
        public WfGetDriversViewModel WfGetDriversViewModel => SimpleIoc.Default.GetInstance<WfGetDriversViewModel>();

        /// <summary>
        /// Gets the CfgSettingsMain property.
        /// </summary>
        public CfgSettingsMainViewModel CfgSettingsMain => SimpleIoc.Default.GetInstance<CfgSettingsMainViewModel>();

        /// <summary>
        /// Gets the CfgSettingsDownload property.
        /// </summary>
        public CfgSettingsDownloadViewModel CfgSettingsDownload => SimpleIoc.Default.GetInstance<CfgSettingsDownloadViewModel>();

        /// <summary>
        /// Gets the CfgSettingsUnpack property.
        /// </summary>
        public CfgSettingsUnpackViewModel CfgSettingsUnpack => SimpleIoc.Default.GetInstance<CfgSettingsUnpackViewModel>();

        /// <summary>
        /// Gets the CfgSettingsProxy property.
        /// </summary>
        public CfgSettingsProxyViewModel CfgSettingsProxy => SimpleIoc.Default.GetInstance<CfgSettingsProxyViewModel>();

        /// <summary>
        /// Gets the CfgSettingsServer property.
        /// </summary>
        public CfgSettingsServerViewModel CfgSettingsServer => SimpleIoc.Default.GetInstance<CfgSettingsServerViewModel>();

        /// <summary>
        /// Gets the CfgSettingsThread property.
        /// </summary>
        public CfgSettingsThreadViewModel CfgSettingsThread => SimpleIoc.Default.GetInstance<CfgSettingsThreadViewModel>();

        /// <summary>
        /// Gets the GetSolutionAnalyzeImage property.
        /// </summary>
        public GetSolutionAnalyzeImageViewModel GetSolutionAnalyzeImage => SimpleIoc.Default.GetInstance<GetSolutionAnalyzeImageViewModel>();

        /// <summary>
        /// Gets the GetSolutionDownloadSoftpaqs property.
        /// </summary>
        public GetSolutionDownloadSoftpaqsViewModel GetSolutionDownloadSoftpaqs => SimpleIoc.Default.GetInstance<GetSolutionDownloadSoftpaqsViewModel>();

        /// <summary>
        /// Gets the GetSolutionGetDrivers property.
        /// </summary>
        public GetSolutionGetDriversViewModel GetSolutionGetDrivers => SimpleIoc.Default.GetInstance<GetSolutionGetDriversViewModel>();

        /// <summary>
        /// Gets the AnalyzeImage advisories view model.
        /// </summary>
        public AdvisoriesViewModel AnalyzeImageAdvisories => SimpleIoc.Default.GetInstance<AdvisoriesViewModel>(analyzeImage);

        /// <summary>
        /// Gets the MigrateOS advisories view model.
        /// </summary>
        public AdvisoriesViewModel OSMigrateAdvisories => SimpleIoc.Default.GetInstance<AdvisoriesViewModel>(migrateOS);

        /// <summary>
        /// Gets the DownloadSoftPaqs advisories view model.
        /// </summary>
        public AdvisoriesViewModel DownloadSoftPaqsAdvisories => SimpleIoc.Default.GetInstance<AdvisoriesViewModel>(downloadSoftPaqs);

        /// <summary>
        /// Gets the GetDrivers advisories view model.
        /// </summary>
        public AdvisoriesViewModel GetDriversAdvisories => SimpleIoc.Default.GetInstance<AdvisoriesViewModel>(getDrivers);

        /// <summary>
        /// Gets the AnalyzeImage summary view model.
        /// </summary>
        public SummaryAnalyzeImageViewModel SummaryAnalyzeImage => SimpleIoc.Default.GetInstance<SummaryAnalyzeImageViewModel>();

        /// <summary>
        /// Gets the DownloadSoftPaqs summary view model.
        /// </summary>
        public SummaryBaseViewModel SummaryDownloadSoftPaqs => SimpleIoc.Default.GetInstance<SummaryDownloadSoftpaqsViewModel>();

        /// <summary>
        /// Gets the GetDrivers summary view model.
        /// </summary>
        public SummaryBaseViewModel SummaryGetDrivers => SimpleIoc.Default.GetInstance<SummaryGetDriversViewModel>();

        /// <summary>
        /// Gets the AnalyzeImage recommendations view model.
        /// </summary>
        public RecommendationsAnalyzeImageViewModel RecommendationsAnalyzeImage => SimpleIoc.Default.GetInstance<RecommendationsAnalyzeImageViewModel>();

        /// <summary>
        /// Gets the DownloadSoftpaqs recommendations view model.
        /// </summary>
        public RecommendationsDownloadSoftpaqsViewModel RecommendationsDownloadSoftpaqs => SimpleIoc.Default.GetInstance<RecommendationsDownloadSoftpaqsViewModel>();

        /// <summary>
        /// Gets the GetDrivers recommendations view model.
        /// </summary>
        public RecommendationsGetDriversViewModel RecommendationsGetDrivers => SimpleIoc.Default.GetInstance<RecommendationsGetDriversViewModel>();

        /// <summary>
        /// Gets the AnalyzeImage Drivers view model.
        /// </summary>
        public DriversViewModel AnalyzeImageDrivers => SimpleIoc.Default.GetInstance<DriversViewModel>(analyzeImage);

        /// <summary>
        /// Gets the MigrateOS Drivers view model.
        /// </summary>
        public DriversViewModel OSMigrateDrivers => SimpleIoc.Default.GetInstance<DriversViewModel>(migrateOS);

        /// <summary>
        /// Gets the DownloadSoftPaqs Drivers view model.
        /// </summary>
        public DriversViewModel DownloadSoftPaqsDrivers => SimpleIoc.Default.GetInstance<DriversViewModel>(downloadSoftPaqs);

        /// <summary>
        /// Gets the GetDrivers Drivers view model.
        /// </summary>
        public DriversViewModel GetDriversDrivers => SimpleIoc.Default.GetInstance<DriversViewModel>(getDrivers);

        /// <summary>
        /// Gets the AnalyzeImage security view model.
        /// </summary>
        public SecurityViewModel AnalyzeImageSecurity => SimpleIoc.Default.GetInstance<SecurityViewModel>(analyzeImage);

        /// <summary>
        /// Gets the MigrateOS security view model.
        /// </summary>
        public SecurityViewModel OSMigrationSecurity => SimpleIoc.Default.GetInstance<SecurityViewModel>(migrateOS);

        /// <summary>
        /// Gets the DownloadSoftPaqs security view model.
        /// </summary>
        public SecurityViewModel DownloadSoftPaqsSecurity => SimpleIoc.Default.GetInstance<SecurityViewModel>(downloadSoftPaqs);

        /// <summary>
        /// Gets the GetDrivers security view model.
        /// </summary>
        public SecurityViewModel GetDriversSecurity => SimpleIoc.Default.GetInstance<SecurityViewModel>(getDrivers);

        /// <summary>
        /// Gets the AnalyzeImage firmware view model.
        /// </summary>
        public FirmwareViewModel AnalyzeImageFirmware => SimpleIoc.Default.GetInstance<FirmwareViewModel>(analyzeImage);

        /// <summary>
        /// Gets the MigrateOS firmware view model.
        /// </summary>
        public FirmwareViewModel OSMigrationFirmware => SimpleIoc.Default.GetInstance<FirmwareViewModel>(migrateOS);

        /// <summary>
        /// Gets the DownloadSoftPaqs firmware view model.
        /// </summary>
        public FirmwareViewModel DownloadSoftPaqsFirmware => SimpleIoc.Default.GetInstance<FirmwareViewModel>(downloadSoftPaqs);

        /// <summary>
        /// Gets the GetDrivers firmware view model.
        /// </summary>
        public FirmwareViewModel GetDriversFirmware => SimpleIoc.Default.GetInstance<FirmwareViewModel>(getDrivers);

        /// <summary>
        /// Gets the AnalyzeImage BIOS Settings view model.
        /// </summary>
        public BiosSettingsViewModel AnalyzeImageBiosSettings => SimpleIoc.Default.GetInstance<BiosSettingsViewModel>(analyzeImage);

        /// <summary>
        /// Gets the MigrateOS BIOS Settings view model.
        /// </summary>
        public BiosSettingsViewModel OSMigrationBiosSettings => SimpleIoc.Default.GetInstance<BiosSettingsViewModel>(migrateOS);

        /// <summary>
        /// Gets the DownloadSoftPaqs BIOS Settings view model.
        /// </summary>
        public BiosSettingsViewModel DownloadSoftPaqsBiosSettings => SimpleIoc.Default.GetInstance<BiosSettingsViewModel>(downloadSoftPaqs);

        /// <summary>
        /// Gets the GetDrivers BIOS Settings view model.
        /// </summary>
        public BiosSettingsViewModel GetDriversBiosSettings => SimpleIoc.Default.GetInstance<BiosSettingsViewModel>(getDrivers);

        /// <summary>
        /// Gets the AnalyzeImage QFEs view model.
        /// </summary>
        public QfeViewModel AnalyzeImageQfes => SimpleIoc.Default.GetInstance<QfeViewModel>(analyzeImage);

        /// <summary>
        /// Gets the MigrateOS QFEs view model.
        /// </summary>
        public QfeViewModel OSMigrationQfes => SimpleIoc.Default.GetInstance<QfeViewModel>(migrateOS);

        /// <summary>
        /// Gets the DownloadSoftPaqs QFEs view model.
        /// </summary>
        public QfeViewModel DownloadSoftPaqsQfes => SimpleIoc.Default.GetInstance<QfeViewModel>(downloadSoftPaqs);

        /// <summary>
        /// Gets the GetDrivers QFEs view model.
        /// </summary>
        public QfeViewModel GetDriversQfes => SimpleIoc.Default.GetInstance<QfeViewModel>(getDrivers);

        /// <summary>
        /// Gets the AnalyzeImage Software view model.
        /// </summary>
        public SoftwareViewModel AnalyzeImageSoftware => SimpleIoc.Default.GetInstance<SoftwareViewModel>(analyzeImage);

        /// <summary>
        /// Gets the MigrateOS Software view model.
        /// </summary>
        public SoftwareViewModel OSMigrateSoftware => SimpleIoc.Default.GetInstance<SoftwareViewModel>(migrateOS);

        /// <summary>
        /// Gets the DownloadSoftPaqs Software view model.
        /// </summary>
        public SoftwareViewModel DownloadSoftPaqsSoftware => SimpleIoc.Default.GetInstance<SoftwareViewModel>(downloadSoftPaqs);

        /// <summary>
        /// Gets the GetDrivers Software view model.
        /// </summary>
        public SoftwareViewModel GetDriversSoftware => SimpleIoc.Default.GetInstance<SoftwareViewModel>(getDrivers);

        /// <summary>
        /// Gets the Supported Platforms view model.
        /// </summary>
        public SupportedPlatformsViewModel SupportedPlatforms => SimpleIoc.Default.GetInstance<SupportedPlatformsViewModel>();

        /// <summary>
        /// Gets the Noninteractive Progress window view model.
        /// </summary>
        public NoninteractiveProgressWindowViewModel NoninteractiveProgressWindowViewModel => SimpleIoc.Default.GetInstance<NoninteractiveProgressWindowViewModel>();

        /// <summary>
        /// Cleans up all the resources.
        /// </summary>
        public static void Cleanup()
        {
        }
    }
}
