/*
 * Runs the analyze-image workflow. The constructor takes each result-tab view model from the
 * locator, adds all nine to _resultTabsViewModels and subscribes to filter-change messages.
 * Analyze clears old results, loads the target and reference configurations, checks that they can
 * be compared, runs the analysis and then selects the summary tab. A filter change builds one
 * filter string and sends it to the grid tabs, but only after every grid's data table exists. Some
 * reference-file lookup failures on "10.0" OS versions get their own messages; all other failures
 * go to the base class.
 */
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using static IXVEVO.ImageAssistant.ImagePal.Common.BackgroundJob;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Controls;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Views;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels {
    public class WorkFlowCtrlAnalyzeImage : WorkFlowCtrl
    {
        /// <summary>
        /// When non-empty, this value replaces the release id of the next valid key passed to
        /// TargetReferenceKey, which clears it after each call.
        /// </summary>
        private string _nextWin10Release;

        public WorkFlowCtrlAnalyzeImage(MainWindow mainWnd) : base(WorkFlowType.AnalyzeImage, mainWnd)
        {
            WorkflowViewModel = Locator.WfAnalyzeImageViewModel;
            WorkflowViewModel.WorkflowControl = this;
            
            AdvisoriesViewModel = Locator.AnalyzeImageAdvisories;
            BiosSettingsViewModel = Locator.AnalyzeImageBiosSettings;
            DriversViewModel = Locator.AnalyzeImageDrivers;
            FirmwareViewModel = Locator.AnalyzeImageFirmware;
            QfeViewModel = Locator.AnalyzeImageQfes;
            RecommendationsViewModel = Locator.RecommendationsAnalyzeImage;
            SecurityViewModel = Locator.AnalyzeImageSecurity;
            SoftwareViewModel = Locator.AnalyzeImageSoftware;
            SummaryViewModel = Locator.SummaryAnalyzeImage;
            _resultTabsViewModels.Add(AdvisoriesViewModel);
            _resultTabsViewModels.Add(BiosSettingsViewModel);
            _resultTabsViewModels.Add(DriversViewModel);
            _resultTabsViewModels.Add(FirmwareViewModel);
            _resultTabsViewModels.Add(QfeViewModel);
            _resultTabsViewModels.Add(RecommendationsViewModel);
            _resultTabsViewModels.Add(SecurityViewModel);
            _resultTabsViewModels.Add(SoftwareViewModel);
            _resultTabsViewModels.Add(SummaryViewModel);
            // Every NotificationMessage sent with FilterChangeNotificationToken is routed to
            // HandleCompareFilterChange for this instance.
            Messenger.Default.Register<NotificationMessage>(this, TRBaseViewModel.FilterChangeNotificationToken, HandleCompareFilterChange);
        }

        /// <summary>
        /// The three tab arguments are not read; the method only attaches the shared CmpFilter to
        /// the grid view models.
        /// </summary>
        public void SetTabs(TabSummary tabSummary, TabRecommendation tabRecommendations, TabAdvisory tabAdvisory)
        {
            SetCompareFilterDataContext();
        }
        
        public override void OnSelected(bool show = true)
        {
            if (show && AnalysisCompleted) {
                SetTabsVisibility(Visibility.Visible, new TRBaseViewModel[] { });
                // When the reference general info comes from HP, the QFE tab is collapsed;
                // otherwise the array holds only null.
                SetTabsVisibility(Visibility.Collapsed, new[] { TRService.Default.ReferenceGeneralInfo.FromHP ? QfeViewModel : null });
                AdvisoriesViewModel.UiVisibility = Visibility.Visible;
                DriversViewModel.UiVisibility = Visibility.Visible;
                SoftwareViewModel.UiVisibility = Visibility.Visible;
            }
            else {
                // If the workflow is being hidden or no analysis has completed, these three tabs
                // are collapsed and the base class handles the rest.
                AdvisoriesViewModel.UiVisibility = Visibility.Collapsed;
                DriversViewModel.UiVisibility = Visibility.Collapsed;
                SoftwareViewModel.UiVisibility = Visibility.Collapsed;
                base.OnSelected(show);
            }
        }

        protected override void HandleGetConfigFromHPError(Exception e, ErrorEnum errorCode, string errMsgTitle)
        {
            // The special path needs all five conditions: no local reference, no repository, the
            // file was not found, the OS version starts with "10.0" and a release id exists.
            if (!Settings.Default.UseLocalRef 
                && !Settings.Default.UseRepository 
                && errorCode == ErrorEnum.ERROR_FILE_NOT_FOUND 
                && TRKey.Current.OSVersion.StartsWith("10.0") 
                && !string.IsNullOrEmpty(TRKey.Current.ReleaseId)) {
                // DisplayVersion is preferred when present, and ReleaseId is used otherwise.
                string win10Release = string.IsNullOrEmpty(TRKey.Current.DisplayVersion) ? TRKey.Current.ReleaseId : TRKey.Current.DisplayVersion;
                // For a supported platform the user is told support is coming; otherwise they are
                // offered the supported-platforms list.
                if (SupportedPlatforms.IsSupported(TRKey.Current, WorkFlowType.AnalyzeImage, true)) {
                    PopupMsg.Show(string.Format(Strings.OS_SUPPORT_COMING, win10Release), errMsgTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk, ExitCodeType.ReferenceFileUnsupportedWin10Release);
                }
                else {
                    if (PopupMsg.Show(string.Format(Strings.ERR_CANT_FIND_IMAGE_HP_SHOW_PLATFORMS_FMT4, 
                        win10Release),
                        errMsgTitle, MessageBoxButton.YesNo, MessageBoxImage.Question,
                        ExitCodeType.ReferenceFileUnsupportedWin10Release) == MessageBoxResult.Yes) {
                        // Raising the Click routed event on the menu item reuses that item's
                        // handler to open the list.
                        MainWnd.menuSupportedPlatforms.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    }
                }
            }
            else {
                base.HandleGetConfigFromHPError(e, errorCode, errMsgTitle);
            }
        }

        private void HandleCompareFilterChange(NotificationMessage obj)
        {
            // A filter change that arrives before all seven grids have data tables, for example
            // before the first analysis fills them, is ignored.
            if (this.DriversViewModel.DevicesInfo.DT == null || SoftwareViewModel.SoftwareInstalled.DT == null || 
                    SummaryViewModel.SystemInfo.DT == null || QfeViewModel.Qfes.DT == null ||
                    FirmwareViewModel.Firmware.DT == null || BiosSettingsViewModel.BiosSettings.DT == null || 
                    AdvisoriesViewModel.Advisories.DT == null)
                return;
            this.UpdateCompareFilterViews(obj.Sender);
        }

        public override void SetCompareFilterDataContext()
        {
            // The five filterable grids share one CmpFilter instance. Advisories is not assigned
            // it here but still receives the generated string in UpdateCompareFilterViews.
            this.DriversViewModel.Filter = CmpFilter;
            SoftwareViewModel.Filter = CmpFilter;
            QfeViewModel.Filter = CmpFilter;
            FirmwareViewModel.Filter = CmpFilter;
            BiosSettingsViewModel.Filter = CmpFilter;
        }

        public override void UpdateCompareFilterViews(object sender = null)
        {
            Logger.Default.WriteLine("Updating grid filters");
            Logger.Default.Indent(true);
            // The filter string is generated once, with the sender passed through, and the same
            // string is applied to all six grids.
            string f = CmpFilter.Generate(sender);
            this.DriversViewModel.SetDisplayData(f);
            SoftwareViewModel.SetDisplayData(f);
            QfeViewModel.SetDisplayData(f);
            FirmwareViewModel.SetDisplayData(f);
            BiosSettingsViewModel.SetDisplayData(f);
            AdvisoriesViewModel.SetDisplayData(f);
            Logger.Default.Indent(false);
            Logger.Default.WriteLine("Grid filters update completed");
        }

        public override void SetTabsDisplaydata(bool showData = true)
        {
            // With showData false, no grid tab is refreshed; only the summary and the base class
            // are updated.
            if (showData) {
                RecommendationsViewModel.SetDisplayData(true);
                DriversViewModel.SetDisplayData();
                SoftwareViewModel.SetDisplayData();
                QfeViewModel.SetDisplayData();
                SecurityViewModel.SetDisplayData();
                FirmwareViewModel.SetDisplayData();
                BiosSettingsViewModel.SetDisplayData();
                AdvisoriesViewModel.SetDisplayData();
            }
            // The summary gets this controller before it builds its display data.
            SummaryViewModel.SetWorkFlowCtrl(this);
            SummaryViewModel.SetDisplayData(showData);
            base.SetTabsDisplaydata(showData);
        }

        internal override void TargetReferenceKey(TRKey targetRefKey) {
            // The pending release is applied only to a non-null, valid key. It is cleared in every
            // case, so it affects at most one call.
            if (!String.IsNullOrEmpty(_nextWin10Release) && targetRefKey != null && targetRefKey.IsValid) {
                targetRefKey.ReleaseId = _nextWin10Release;
            }
            _nextWin10Release = null;
        }

        public override void Analyze()
        {
            // Old rows are cleared before base.Analyze so results from an earlier run do not mix
            // with the new ones.
            ClearDisplayData();
            base.Analyze();
            WfAnalyzeImageViewModel workflowViewModel = (WfAnalyzeImageViewModel)this.WorkflowViewModel;
            Logger.Default.WriteLine("{0}: '{1}'", Strings.LIST_HDR_TARGET_CONFIG2, workflowViewModel.TargetText);
            Logger.Default.WriteLine("{0}: '{1}'", Strings.LIST_HDR_REFERENCE_CONFIG2, workflowViewModel.ReferenceText);
            StreamReader curSwReader, curHwReader, curBiosReader;
            TRConfiguration.Source srcTgt, srcRef;
            // The trimmed reference text is used for loading, while DoAnalysis receives the
            // untrimmed text. If loading fails, the analysis stops here.
            if (!LoadTargetBaseConfigs(out curSwReader, out curHwReader, out curBiosReader, out srcTgt, out srcRef, workflowViewModel.ReferenceText.Trim(), true))
                return;
            string msgOut;
            // Only the software and hardware readers are checked. A failure shows an error with
            // the FailedOperation exit code and ends the analysis.
            if (!TRService.Default.CanCompare(curSwReader, curHwReader, Strings.ERR_CANCOMPARE_FMT2, out msgOut)) {
                PopupMsg.Show(msgOut, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Hand, ExitCodeType.FailedOperation);
                return;
            }
            DoAnalysis(srcTgt, srcRef, curSwReader, curHwReader, curBiosReader, 
                workflowViewModel.ReferenceText, WorkFlowType.Unknown);
            // Selecting the summary tab brings the results into view once DoAnalysis returns.
            SummaryViewModel.IsSelected = true;
        }

        private void ClearDisplayData()
        {
            // The null-conditional chains handle view models or tables that do not exist yet.
            // Recommendations clears both its table rows and its Items collection.
            RecommendationsViewModel?.Recommendations?.DT?.Rows?.Clear();
            RecommendationsViewModel?.Recommendations?.Items?.Clear();
            DriversViewModel?.DevicesInfo?.DT?.Rows?.Clear();
            SoftwareViewModel?.SoftwareInstalled?.DT?.Rows?.Clear();
            QfeViewModel?.Qfes?.DT?.Rows?.Clear();
            SecurityViewModel?.SecurityCenter?.DT?.Rows?.Clear();
            FirmwareViewModel?.Firmware?.DT?.Rows?.Clear();
            BiosSettingsViewModel?.BiosSettings?.DT?.Rows?.Clear();
            AdvisoriesViewModel?.Advisories?.DT?.Rows?.Clear();
            // Advisories is the only tab whose display data is rebuilt right after clearing.
            AdvisoriesViewModel?.SetDisplayData();
            // A forced collection reclaims the memory of the rows that were just dropped before
            // the next load.
            GC.Collect();
        }
    }
}
