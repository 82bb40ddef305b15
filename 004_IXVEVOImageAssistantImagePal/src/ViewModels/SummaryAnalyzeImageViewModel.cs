/*
 * Builds the image-analysis summary tab from results held by the other analysis view models,
 * reached through ViewModelLocator. SetDisplayData pulls a SummaryDisplay from each area (system
 * info, security, software, QFEs, BIOS settings, devices, firmware), folds their OverallResult
 * values into one quality rating, takes security from the security center alone, and sets the
 * visibility flags the view binds to. SaveResults writes the same areas into an HTML report card
 * by card, using the ratings stored by the last SetDisplayData(true). The three commands forward
 * clicks on the BIOS counts to the BIOS settings view model.
 */
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using TRBIOSSettings = IXVEVO.ImageAssistant.ImagePal.Common.TR.TRBIOSSettings;
using TRDevices = IXVEVO.ImageAssistant.ImagePal.Common.TR.TRDevices;
using TRFirmware = IXVEVO.ImageAssistant.ImagePal.Common.TR.TRFirmware;
using TRQFEs = IXVEVO.ImageAssistant.ImagePal.Common.TR.TRQFEs;
using TRSecurityCenter = IXVEVO.ImageAssistant.ImagePal.Common.TR.TRSecurityCenter;
using TRService = IXVEVO.ImageAssistant.ImagePal.Common.TR.TRService;
using TRSoftwareInstalled = IXVEVO.ImageAssistant.ImagePal.Common.TR.TRSoftwareInstalled;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class SummaryAnalyzeImageViewModel : SummaryBaseViewModel
    {
        #region Summary members

        private TRSystemInfo.SummaryDisplay _systemInfoSummaryDisplay;
        private TRSecurityCenter.SummaryDisplay _securityCenter;
        private TRSoftwareInstalled.SummaryDisplay _installedSoftware;
        private TRQFEs.SummaryDisplay _installedQfes;
        private TRBIOSSettings.SummaryDisplay _biosSettings;
        private TRDevices.SummaryDisplay _devicesInfo;
        private TRFirmware.SummaryDisplay _firmwareInfo;
        /// <summary>
        /// Highest OverallResult found across the quality areas in SetDisplayData; the report's
        /// overall results card shows it beside _overallSecurity.
        /// </summary>
        private CompareResultOverallType _overallQuality;
        private CompareResultOverallType _overallSecurity;
        private Visibility _qfeVisibility = Visibility.Collapsed;
        private Visibility _securityWindowsVisibility = Visibility.Collapsed;
        /// <summary>
        /// Left at the enum default, Visibility.Visible, unless the constructor finds
        /// SkipBIOSSettings set; nothing else in this class changes it.
        /// </summary>
        private Visibility _biosSettingsVisibility;

        public ICommand ClickBiosSettingsMismatchedCommand { get; }
        public ICommand ClickBiosSettingsAddedCommand { get; }
        public ICommand ClickBiosSettingsMissingCommand { get; }

        public SummaryAnalyzeImageViewModel()
        {
            // For the tab, the skip setting is read only here, at construction, while SaveResults
            // rereads it on every call.
            if (Settings.Default.SkipBIOSSettings)
            {
                BiosSettingsVisibility = Visibility.Collapsed;
            }
            // Each command passes null as the first argument to SelectItem and sets a different
            // trailing boolean to true: the second for mismatched, the third for added, the fourth
            // for missing.
            ClickBiosSettingsMismatchedCommand = new RelayCommand(() =>
            {
                ViewModelLocator.AnalyzeImageBiosSettings.SelectItem(null, true);
            });
            ClickBiosSettingsAddedCommand = new RelayCommand(() =>
            { 
                ViewModelLocator.AnalyzeImageBiosSettings.SelectItem(null, false, true);
            });
            ClickBiosSettingsMissingCommand = new RelayCommand(() =>
            {
                ViewModelLocator.AnalyzeImageBiosSettings.SelectItem(null, false, false, true);
            });
        }

        /// <summary>
        /// With showData false, no summaries or ratings are refreshed and the previous values stay,
        /// the QFE and content areas collapse, yet the tab itself is still made visible and
        /// selected.
        /// </summary>
        public override void SetDisplayData(bool showData = true)
        {
            if ( showData )
            {
                Logger.Default.WriteLine("Setting up Summary Tab information");
                // The system-info summary takes the BIOS settings collection as input; security,
                // QFEs and BIOS are summarized for WorkFlowType.AnalyzeImage, while software,
                // devices and firmware use the inherited _workflowCtrl.
                SystemInfoSummaryDisplay = SystemInfo.GetSummary(WorkFlowType.AnalyzeImage,
                    ViewModelLocator.AnalyzeImageBiosSettings.BiosSettings);
                SecurityCenter = ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.GetSummary(WorkFlowType.AnalyzeImage);
                InstalledSoftware =
                    ViewModelLocator.AnalyzeImageSoftware.SoftwareInstalled.GetSummary(_workflowCtrl);
                InstalledQfes = ViewModelLocator.AnalyzeImageQfes.Qfes.GetSummary(WorkFlowType.AnalyzeImage);
                BiosSettings =
                    ViewModelLocator.AnalyzeImageBiosSettings.BiosSettings.GetSummary(WorkFlowType.AnalyzeImage);
                DevicesInfo = ViewModelLocator.AnalyzeImageDrivers.DevicesInfo.GetSummary(_workflowCtrl);
                FirmwareInfo = ViewModelLocator.AnalyzeImageFirmware.Firmware.GetSummary(_workflowCtrl);

                // Start at Good and raise the rating to any area's OverallResult that compares
                // greater, so the result is the maximum by enum order; e.g. if devices report a
                // value above Good and firmware one above that, firmware's value wins. The order
                // of the checks does not change the outcome.
                OverallQuality = CompareResultOverallType.Good;
                if (ViewModelLocator.AnalyzeImageDrivers.DevicesInfo.OverallResult > OverallQuality)
                {
                    OverallQuality = ViewModelLocator.AnalyzeImageDrivers.DevicesInfo.OverallResult;
                }
                if (ViewModelLocator.AnalyzeImageSoftware.SoftwareInstalled.OverallResult > OverallQuality )
                {
                    OverallQuality = ViewModelLocator.AnalyzeImageSoftware.SoftwareInstalled.OverallResult;
                }

                // QFE results count toward quality only when the reference's FromHP flag is false,
                // the same condition that drives QfeVisibility and the QFE section in SaveResults.
                if (TRService.Default.ReferenceGeneralInfo.FromHP == false &&
                    ViewModelLocator.AnalyzeImageQfes.Qfes.OverallResult > OverallQuality)
                {
                    OverallQuality = ViewModelLocator.AnalyzeImageQfes.Qfes.OverallResult;
                }

                if (ViewModelLocator.AnalyzeImageBiosSettings.BiosSettings.OverallResult > OverallQuality)
                {
                    OverallQuality = ViewModelLocator.AnalyzeImageBiosSettings.BiosSettings.OverallResult;
                }
                if ( SystemInfo.OverallResult > OverallQuality )
                {
                    OverallQuality = SystemInfo.OverallResult;
                }
                if (ViewModelLocator.AnalyzeImageFirmware.Firmware.OverallResult > OverallQuality)
                {
                    OverallQuality = ViewModelLocator.AnalyzeImageFirmware.Firmware.OverallResult;
                }
                // Security is not folded in with the quality areas; it copies the security
                // center's result directly.
                OverallSecurity = ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.OverallResult;
                // Only ever set to Visible here, and only on a showData pass; a later call with
                // showData false leaves it as it was.
                SecurityWindowsVisibility = Visibility.Visible;
            }
            QfeVisibility = showData && TRService.Default.ReferenceGeneralInfo.FromHP == false ? Visibility.Visible : Visibility.Collapsed;
            ContentVisibility = showData ? Visibility.Visible : Visibility.Collapsed;
            UiVisibility = Visibility.Visible;
            IsSelected = true;
        }

        public TRSystemInfo.SummaryDisplay SystemInfoSummaryDisplay
        {
            get => _systemInfoSummaryDisplay;
            // Each property setter goes through Set with its own backing field and an expression
            // naming the property, so bindings are notified by that name.
            set => Set(() => SystemInfoSummaryDisplay, ref _systemInfoSummaryDisplay, value);
        }
        public TRSecurityCenter.SummaryDisplay SecurityCenter
        {
            get => _securityCenter;
            set => Set(() => SecurityCenter, ref _securityCenter, value);
        }
        public TRSoftwareInstalled.SummaryDisplay InstalledSoftware
        {
            get => _installedSoftware;
            set => Set(() => InstalledSoftware, ref _installedSoftware, value);
        }
        public TRQFEs.SummaryDisplay InstalledQfes
        {
            get => _installedQfes;
            set => Set(() => InstalledQfes, ref _installedQfes, value);
        }
        public TRBIOSSettings.SummaryDisplay BiosSettings
        {
            get => _biosSettings;
            set => Set(() => BiosSettings, ref _biosSettings, value);
        }
        public TRDevices.SummaryDisplay DevicesInfo
        {
            get => _devicesInfo;
            set => Set(() => DevicesInfo, ref _devicesInfo, value);
        }
        public TRFirmware.SummaryDisplay FirmwareInfo
        {
            get => _firmwareInfo;
            set => Set(() => FirmwareInfo, ref _firmwareInfo, value);
        }
        public CompareResultOverallType OverallQuality
        {
            get => _overallQuality;
            set => Set(() => OverallQuality, ref _overallQuality, value);
        }
        public CompareResultOverallType OverallSecurity
        {
            get => _overallSecurity;
            set => Set(() => OverallSecurity, ref _overallSecurity, value);
        }
        public Visibility QfeVisibility
        {
            get => _qfeVisibility;
            set => Set(() => QfeVisibility, ref _qfeVisibility, value);
        }

        public Visibility SecurityWindowsVisibility
        {
            get => _securityWindowsVisibility;
            set => Set(() => SecurityWindowsVisibility, ref _securityWindowsVisibility, value);
        }

        public Visibility BiosSettingsVisibility
        {
            get => _biosSettingsVisibility;
            set => Set(() => BiosSettingsVisibility, ref _biosSettingsVisibility, value);
        }

        public override void SaveResults(ResultsHTML s, string targetConfig, string baseConfig)
        {
            // Any null link in the chain to the target computer name yields an empty string
            // instead of an exception.
            var computerName = ViewModelLocator.MainViewModel?.CurrentWorkFlow?.TargetInfo?.ComputerName ?? string.Empty;
            s.BeginHTML(computerName, true);

            // Cards are written in a fixed order, and each StartCard or StartResourcesTable is
            // closed by its matching End call before the next one opens.
            s.StartCard(Strings.SYSTEM_INFORMATION, "");
            s.ConfigurationSources(Strings.LIST_HDR_TARGET_CONFIG2, targetConfig, Strings.LIST_HDR_REFERENCE_CONFIG2, baseConfig);
            // Uses the ratings stored by the last SetDisplayData(true); if none ran, the fields
            // still hold their default values.
            s.OverallResults(OverallQuality, OverallSecurity);
            s.EndCard();
            
            s.StartCard(Strings.PLATFORM_DETAILS, "");
            s.StartResourcesTable();
            s.WriteLine(SystemInfo.ResultsInHtml);
            s.EndResourcesTable();
            s.EndCard();

            s.StartCard(Strings.DRIVERS_AND_SOFTWARE, "");

            s.AddCardSubSectionLabel(Strings.DRIVERS);
            s.StartResourcesTable();
            s.WriteLine(ViewModelLocator.AnalyzeImageDrivers.DevicesInfo.ResultsInHtml);
            s.EndResourcesTable();

            s.AddCardSubSectionLabel(Strings.SOFTWARE);
            s.StartResourcesTable();
            s.WriteLine(ViewModelLocator.AnalyzeImageSoftware.SoftwareInstalled.ResultsInHtml);
            s.EndResourcesTable();

            // The QFE sub-section is left out under the same FromHP condition that keeps QFEs out
            // of OverallQuality.
            if (TRService.Default.ReferenceGeneralInfo.FromHP == false)
            {
                s.AddCardSubSectionLabel(Strings.QFES);
                s.StartResourcesTable();
                s.WriteLine(ViewModelLocator.AnalyzeImageQfes.Qfes.ResultsInHtml);
                s.EndResourcesTable();
            }

            s.EndCard();

            s.StartCard(Strings.SECURITY_SETTINGS, "");

            s.AddCardSubSectionLabel(Strings.WINDOWS);
            s.StartResourcesTable();
            s.WriteLine(ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.ResultsInHtml);
            s.EndResourcesTable();
            // The BIOS security rows come from the security center's second HTML result, not from
            // the BIOS settings view model.
            s.AddCardSubSectionLabel(Strings.BIOS);
            s.StartResourcesTable();
            s.WriteLine(ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.ResultsInHtml2);
            s.EndResourcesTable();
            s.EndCard();

            s.StartCard(Strings.BIOS_AND_FIRMWARE, "");
            // Only the BIOS configuration sub-section depends on the skip setting; the Firmware
            // sub-section below is always written, so this card always has content.
            if (Properties.Settings.Default.SkipBIOSSettings == false)
            {

                s.AddCardSubSectionLabel(Strings.BIOS_CONFIGURATION);
                s.StartResourcesTable();
                s.WriteLine(ViewModelLocator.AnalyzeImageBiosSettings.BiosSettings.ResultsInHtml);
                s.EndResourcesTable();
            }

            s.AddCardSubSectionLabel(Strings.FIRMWARE);
            s.StartResourcesTable();
            s.WriteLine(ViewModelLocator.AnalyzeImageFirmware.Firmware.ResultsInHtml);
            s.EndResourcesTable();
            s.EndCard();
        }
        #endregion
    }
}
