/*
 * Runs the create-driver-pack workflow, constructed with WorkFlowType.OSMigration, from a single
 * DriverPackDoAnalysisMessage that carries all selected ReferenceFileRequests. OnDoAnalysis stores
 * the list in selectedReferenceFiles, then calls AnalysisBegin, Analyze and AnalysisEnd in order
 * on the same thread. Analyze runs DoAnalysis for each request that has both XML files and copies
 * every result tab's table into an ExtendedRecommendations snapshot. Each snapshot goes into
 * RecommendationsList and the updates list at once. A "ClearCreateDriverPackAdvisories"
 * notification collapses the tabs and resets the advisories, and OnGetDataView turns merging on
 * for every reference after the first.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using TR = IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class WorkFlowCtrlGetDrivers : WorkFlowCtrl
    {
        /// <summary>
        /// Set by OnDoAnalysis and enumerated by Analyze, so Analyze needs a
        /// DriverPackDoAnalysisMessage to have arrived first.
        /// </summary>
        private List<ReferenceFileRequest> selectedReferenceFiles;
        private Views.MainWindow mainWindow;

        public WorkFlowCtrlGetDrivers(Views.MainWindow mainWnd) : base(WorkFlowType.OSMigration, mainWnd)
        {
            WorkflowViewModel = Locator.WfGetDriversViewModel;
            WorkflowViewModel.WorkflowControl = this;
            mainWindow = mainWnd;
            Messenger.Default.Register<DriverPackDoAnalysisMessage>(this, OnDoAnalysis);
            // Registers for every NotificationMessage; OnReceivedNotification acts on one
            // notification string and ignores all others.
            Messenger.Default.Register<NotificationMessage>(this, OnReceivedNotification);
            DriversViewModel = Locator.GetDriversDrivers;
            AdvisoriesViewModel = Locator.GetDriversAdvisories;
            SecurityViewModel = Locator.GetDriversSecurity;
            FirmwareViewModel = Locator.GetDriversFirmware;
            BiosSettingsViewModel = Locator.GetDriversBiosSettings;
            QfeViewModel = Locator.GetDriversQfes;
            SoftwareViewModel = Locator.GetDriversSoftware;
            RecommendationsViewModel = Locator.RecommendationsGetDrivers;
            SummaryViewModel = Locator.SummaryGetDrivers;
            // Only the advisories, recommendations and summary view models are added to
            // _resultTabsViewModels.
            _resultTabsViewModels.Add(AdvisoriesViewModel);
            _resultTabsViewModels.Add(RecommendationsViewModel);
            _resultTabsViewModels.Add(SummaryViewModel);
        }

        /// <summary>
        /// Collapses all tabs. The summary tab is shown and selected again only when a tab was
        /// previously selected and this controller is the current workflow, so an inactive workflow
        /// stays hidden.
        /// </summary>
        private void OnReceivedNotification(NotificationMessage obj)
        {
            if (obj.Notification == "ClearCreateDriverPackAdvisories")
            {
                SetTabsVisibility(Visibility.Collapsed);
                if (LastSelectedTab != null && Locator.MainViewModel.CurrentWorkFlow == this)
                {
                    SetTabsVisibility(Visibility.Visible, SummaryViewModel);
                    SummaryViewModel.IsSelected = true;
                }
                // Advisories are reset and redisplayed only when both the view model and its table
                // holder exist.
                if (AdvisoriesViewModel != null && AdvisoriesViewModel.Advisories != null)
                {
                    AdvisoriesViewModel.Advisories.Reset();
                    AdvisoriesViewModel.SetDisplayData();
                }
            }
        }

        public void Loaded(Views.MainWindow mainWnd)
        {            
            
        }

        /// <summary>
        /// Depends only on IsAnalysisCompleted, and the advisories tab's UiVisibility is not set
        /// here on the completed path. Otherwise, showing leaves just the summary tab visible,
        /// selected unless the supported-platforms tab is selected, and hiding defers to the base
        /// class.
        /// </summary>
        public override void OnSelected(bool show = true)
        {
            WfGetDriversViewModel _wfGetDriverViewModel = (WfGetDriversViewModel)WorkflowViewModel;
            if (show && WorkflowViewModel.IsAnalysisCompleted)
            {
                SetTabsVisibility(Visibility.Collapsed);
                SetTabsVisibility(Visibility.Visible, RecommendationsViewModel, AdvisoriesViewModel);
                
            }
            else
            {
                SetTabsVisibility(Visibility.Collapsed);
                AdvisoriesViewModel.UiVisibility = Visibility.Collapsed;
                if (show)
                {
                    SetTabsVisibility(show ? Visibility.Visible : Visibility.Collapsed, SummaryViewModel);
                    SummaryViewModel.IsSelected = !WfBaseViewModel.IsSupportedPlatformsTabSelected;
                }
                else
                    base.OnSelected(false);
            }

        }

        /// <summary>
        /// Does nothing when condition is false; when true, it reinitializes the workflow view
        /// model and resets and redisplays the advisories if their holder exists.
        /// </summary>
        private void ConditionalReset(bool condition)
        {
            WfGetDriversViewModel _wfGetDriverViewModel = (WfGetDriversViewModel)WorkflowViewModel;
            if (condition)
            {
                _wfGetDriverViewModel.Initialize();
                if (AdvisoriesViewModel.Advisories != null)
                {
                    AdvisoriesViewModel.Advisories.Reset();                    
                    AdvisoriesViewModel.SetDisplayData();
                }
            }
        }

        /// <summary>
        /// All requests are analyzed synchronously between AnalysisBegin and AnalysisEnd; the new
        /// list replaces any previous selection.
        /// </summary>
        private void OnDoAnalysis(DriverPackDoAnalysisMessage msg)
        {
            selectedReferenceFiles = msg.Requests;
            AnalysisBegin();
            Analyze();
            AnalysisEnd();
        }
       
        

        /// <summary>
        /// Results from the previous run are dropped, because RecommendationsList is replaced
        /// before the loop.
        /// </summary>
        public override void Analyze()
        {
            string refConfigName = String.Empty;
            SetTabsVisibility(Visibility.Collapsed, SummaryViewModel);
            SummaryViewModel.IsSelected = false;
            TRConfiguration.Source refSource = TRConfiguration.Source.HPDotCom;
            
            // If no source has the HPDotCom Id, refConfigName stays empty, and that empty name is
            // logged and passed to DoAnalysis.
            foreach (TRConfiguration.Info info in TRConfiguration.Sources)
            {
                if (info.Id == TRConfiguration.Source.HPDotCom)
                {
                    refConfigName = info.Name;
                    break;
                }
            }

            base.Analyze();
            Logger.Default.WriteLine("{0}: '{1}'", Strings.LIST_HDR_REFERENCE_CONFIG2, refConfigName);
            WfGetDriversViewModel _wfGetDriverViewModel = (WfGetDriversViewModel)WorkflowViewModel;
            _wfGetDriverViewModel.RecommendationsList = new List<ExtendedRecommendations>();
            // The wait cursor covers the whole loop and the event subscription, and the using
            // block releases it even if an analysis throws.
            using (WaitCursor c = new WaitCursor())
            {
                
                foreach (ReferenceFileRequest req in selectedReferenceFiles)
                {
                    // Requests missing target or reference XML are skipped without a message. With
                    // requests A (both files), B (no reference) and C (both files), the list ends
                    // with snapshots for A and C, in that order. Each snapshot enters both lists
                    // right away rather than at the end.
                    if(req.XmlTarget != null && req.XmlReference != null)
                    {
                        // DoAnalysis is passed WorkFlowType.DownloadSoftpaqs here, not this
                        // controller's OSMigration type.
                        DoAnalysis(TRConfiguration.Source.FilePath, refSource, req.XmlTarget, req.XmlReference, req.XmlReferenceCDS, refConfigName, WorkFlowType.DownloadSoftpaqs);
                        ExtendedRecommendations remItem = GetExtendedRecommendationsFromExistingTabs(req);
                        _wfGetDriverViewModel.RecommendationsList.Add(remItem);
                        _wfGetDriverViewModel.AddRecommendationsToUpdatesList(remItem);
                    }                    
                }
                // The handler is attached after the loop, once per Analyze call.
                Solutions.Downloaded += _wfGetDriverViewModel.Solutions_Downloaded;
            }
            RecommendationsViewModel.IsSelected = true;
        }

        public override string DefaultReportName()
        {
            return Strings.CREATE_DRIVER_PACK + System.DateTime.Now.ToString(".yyyyMMdd.hhmmss");
        }

        /// <summary>
        /// Copies the recommendations and advisories, plus system info, installed software, QFEs,
        /// BIOS settings, devices and firmware. Each table is copied with DataTable.Clone (schema
        /// only) plus ImportRow per row, so the snapshot keeps its rows when the next request's
        /// DoAnalysis refills the tabs. A table whose holder or DT is null leaves its TR object as
        /// newly constructed.
        /// </summary>
        private ExtendedRecommendations GetExtendedRecommendationsFromExistingTabs(ReferenceFileRequest item)
        {
            ExtendedRecommendations extRec = new ExtendedRecommendations();
            extRec.Recommendations = RecommendationsViewModel.Recommendations.Clone();
            extRec.ProductName = item.ProductName;
            extRec.SystemID = item.SystemId;
            extRec.OSName = String.Empty;
            foreach (OSInfo OSEntry in item.SupportedOSList)
                extRec.OSName += String.Format(" [{0}] ", OSEntry.Name);
            extRec.TRKey = item.ReferenceKey;
            extRec.TRAdvisory = new TR.TRAdvisory();
            if (Locator.GetDriversAdvisories.Advisories?.DT != null)
            {
                extRec.TRAdvisory.DT = Locator.GetDriversAdvisories.Advisories.DT.Clone();
                foreach (DataRow row in Locator.GetDriversAdvisories.Advisories.DT.Rows)
                    extRec.TRAdvisory.DT.ImportRow(row);
            }
            extRec.TRSystemInfo = new TR.TRSystemInfo();
            // System info and advisories are read through Locator, and the rest through this
            // controller's properties, which the constructor set from Locator.
            if (Locator.SummaryGetDrivers.SystemInfo != null && Locator.SummaryGetDrivers.SystemInfo.DT != null)
            {
                extRec.TRSystemInfo.DT = Locator.SummaryGetDrivers.SystemInfo.DT.Clone();
                foreach (DataRow row in Locator.SummaryGetDrivers.SystemInfo.DT.Rows)
                    extRec.TRSystemInfo.DT.ImportRow(row);
            }
            extRec.TRSoftwareInstalled = new TR.TRSoftwareInstalled();
            if (SoftwareViewModel.SoftwareInstalled != null && SoftwareViewModel.SoftwareInstalled.DT != null)
            {
                extRec.TRSoftwareInstalled.DT = SoftwareViewModel.SoftwareInstalled.DT.Clone();
                foreach (DataRow row in SoftwareViewModel.SoftwareInstalled.DT.Rows)
                    extRec.TRSoftwareInstalled.DT.ImportRow(row);
            }

            extRec.TRQFEs = new TR.TRQFEs();
            if (QfeViewModel.Qfes != null && QfeViewModel.Qfes.DT != null)
            {
                extRec.TRQFEs.DT = QfeViewModel.Qfes.DT.Clone();
                foreach (DataRow row in QfeViewModel.Qfes.DT.Rows)
                    extRec.TRQFEs.DT.ImportRow(row);
            }

            extRec.TRBIOSSettings = new TR.TRBIOSSettings();
            if (BiosSettingsViewModel.BiosSettings != null && BiosSettingsViewModel.BiosSettings.DT != null)
            {
                extRec.TRBIOSSettings.DT = BiosSettingsViewModel.BiosSettings.DT.Clone();
                foreach (DataRow row in BiosSettingsViewModel.BiosSettings.DT.Rows)
                    extRec.TRBIOSSettings.DT.ImportRow(row);
            }

            extRec.TRDevices = new TR.TRDevices();
            if (DriversViewModel.DevicesInfo != null && DriversViewModel.DevicesInfo.DT != null)
            {
                extRec.TRDevices.DT = DriversViewModel.DevicesInfo.DT.Clone();
                foreach (DataRow row in DriversViewModel.DevicesInfo.DT.Rows)
                    extRec.TRDevices.DT.ImportRow(row);
            }
            
            extRec.TRFirmware = new TR.TRFirmware();
            if (FirmwareViewModel.Firmware != null && FirmwareViewModel.Firmware.DT != null)
            {
                extRec.TRFirmware.DT = FirmwareViewModel.Firmware.DT.Clone();
                foreach (DataRow row in FirmwareViewModel.Firmware.DT.Rows)
                    extRec.TRFirmware.DT.ImportRow(row);
            }
            return extRec;
        }

        /// <summary>
        /// The recommendations tab is selected and the summary hidden whether or not data is shown;
        /// with showData, recommended items are checked and advisories redisplayed before the base
        /// class runs.
        /// </summary>
        public override void SetTabsDisplaydata(bool showData = true)
        {
            RecommendationsViewModel.SetDisplayData(showData);
            SetTabsVisibility(Visibility.Collapsed, SummaryViewModel);
            SummaryViewModel.IsSelected = false;
            RecommendationsViewModel.IsSelected = true;

            if (showData)
            {
                RecommendationsViewModel.Recommendations.CheckRecommendedItems(true);
                AdvisoriesViewModel.SetDisplayData();                
            }
            base.SetTabsDisplaydata(showData);
        }

        protected override void OnGetDataView(TR.TRBase TR, DataView dvTarget, DataView dvReference)
        {
            // MergeDT is false only for the first reference (MultiRefsCurrentIdx 0) and true for
            // index 1, 2 and so on.
            TR.MergeDT = MultiRefsCurrentIdx == 0 ? false : true;
        }        
    }
}
