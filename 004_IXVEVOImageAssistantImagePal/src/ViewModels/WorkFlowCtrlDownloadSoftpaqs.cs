/*
 * Runs the download-softpaqs workflow as a batch of DownloadCompletedMsg messages, each carrying
 * one ReferenceFileRequest. OnDoAnalysis uses _analysisStarted to call AnalysisBegin and create a
 * fresh RecommendationsList once per batch. It analyzes each request whose target and reference
 * XML are both present and stores a snapshot of that request's recommendations and advisories. The
 * message flagged IsLast triggers FinishAnalysis, which copies the stored snapshots into the
 * updates list, shows the recommendations tab and calls AnalysisEnd. OnSelected and
 * SetTabsDisplaydata decide which of the result tabs are visible.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using static IXVEVO.ImageAssistant.ImagePal.Common.BackgroundJob;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Contracts;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Views;
using IXVEVO.Manageability.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using TR = IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Models;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class WorkFlowCtrlDownloadSoftpaqs : WorkFlowCtrl
    {
        /// <summary>
        /// Name of the TRConfiguration source whose Id is HPDotCom, looked up when a batch starts;
        /// it is logged and passed to every DoAnalysis call in that batch.
        /// </summary>
        private string _baseSourceText;
        /// <summary>
        /// Becomes true once the current batch has begun and is cleared by the IsFirst message, so
        /// AnalysisBegin and the list reset happen once per batch.
        /// </summary>
        private bool _analysisStarted;
        
        /// <summary>
        /// Only the advisories, recommendations and summary view models go into
        /// _resultTabsViewModels; the other tab view models are assigned but not added to that
        /// list.
        /// </summary>
        public WorkFlowCtrlDownloadSoftpaqs(Views.MainWindow mainWnd) : base(WorkFlowType.DownloadSoftpaqs, mainWnd)
        {
            WorkflowViewModel = Locator.WfDownloadSoftpaqsViewModel;
            WorkflowViewModel.WorkflowControl = this;
            Messenger.Default.Register<WfDownloadSoftpaqsViewModel.DownloadCompletedMsg>(this, OnDoAnalysis);
            DriversViewModel = Locator.DownloadSoftPaqsDrivers;
            AdvisoriesViewModel = Locator.DownloadSoftPaqsAdvisories;
            SecurityViewModel = Locator.DownloadSoftPaqsSecurity;
            FirmwareViewModel = Locator.DownloadSoftPaqsFirmware;
            BiosSettingsViewModel = Locator.DownloadSoftPaqsBiosSettings;
            QfeViewModel = Locator.DownloadSoftPaqsQfes;
            SoftwareViewModel = Locator.DownloadSoftPaqsSoftware;
            RecommendationsViewModel = Locator.RecommendationsDownloadSoftpaqs;
            SummaryViewModel = Locator.SummaryDownloadSoftPaqs;
            _resultTabsViewModels.Add(AdvisoriesViewModel);
            _resultTabsViewModels.Add(RecommendationsViewModel);
            _resultTabsViewModels.Add(SummaryViewModel);
        }        

        /// <summary>
        /// With saved products selected and a completed analysis, only the recommendations and
        /// advisories tabs are shown. Otherwise all tabs are collapsed; when showing, the summary
        /// tab alone is made visible and is selected unless the supported-platforms tab is
        /// selected, and hiding falls through to the base class.
        /// </summary>
        public override void OnSelected(bool show = true)
        {
            WfDownloadSoftpaqsViewModel _wfDownloadSoftpaqsViewModel = (WfDownloadSoftpaqsViewModel)WorkflowViewModel;

            if ((_wfDownloadSoftpaqsViewModel.UserSavedProductListHasSelectedItems) && (show) && (AnalysisCompleted))
            {
                SetTabsVisibility(Visibility.Collapsed);
                SetTabsVisibility(Visibility.Visible, RecommendationsViewModel, AdvisoriesViewModel);
                AdvisoriesViewModel.UiVisibility = Visibility.Visible;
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
        /// Empty override, so errors reported here are neither shown nor logged by this class.
        /// </summary>
        protected override void HandleGetConfigFromHPError(Exception e, BackgroundJob.ErrorEnum errorCode, string errMsgTitle)
        {
        }

        /// <summary>
        /// Recommendations and summary always receive opposite display flags, so showing
        /// recommendation data turns summary data off and vice versa; when showing, recommended
        /// items are checked before the base class runs.
        /// </summary>
        public override void SetTabsDisplaydata(bool showData = true)
        {
            RecommendationsViewModel.SetDisplayData(showData);
            SummaryViewModel.SetDisplayData(!showData);
            if (showData)
                RecommendationsViewModel.Recommendations.CheckRecommendedItems(true);
            
            base.SetTabsDisplaydata(showData);
        }

        /// <summary>
        /// For every table except system info, the reference view gets the row filter "False" (from
        /// false.ToString()), an ADO.NET filter expression that matches no rows, so the reference
        /// view shows nothing.
        /// </summary>
        protected override void OnGetDataView(TR.TRBase TR, DataView dvTarget, DataView dvReference)
        {
            if (dvReference != null && !(TR is TRSystemInfo))
                dvReference.RowFilter = false.ToString();
        }

        internal override void TargetReferenceKey(TRKey targetRefKey)
        {
        }

        /// <summary>
        /// Example batch of three valid messages: the first (IsFirst) clears _analysisStarted,
        /// calls AnalysisBegin, creates the list and runs with MergeDT false. The second and third
        /// run with MergeDT true. The third (IsLast) adds its snapshot, and FinishAnalysis then
        /// commits all three.
        /// </summary>
        private void OnDoAnalysis(WfDownloadSoftpaqsViewModel.DownloadCompletedMsg dlMsg)
        {
            WfDownloadSoftpaqsViewModel _wfDownloadSoftpaqsViewModel;
            ExtendedRecommendations remItem;
            if (dlMsg.IsFirst)
                _analysisStarted = false;
            
            // A request without target or reference XML is not analyzed. The internet-connection
            // popup appears only on the first message of a batch, and only when there is no
            // connection, no repository, and not both local reference and local KB in use.
            if (dlMsg.Request.XmlReference == null || dlMsg.Request.XmlTarget == null)
            {
                {
                    if (!WebDownloadJob.HasInternetConnection(Properties.Settings.Default.ProxyURL, Properties.Settings.Default.ProxyPort) && (!Properties.Settings.Default.UseRepository))
                        if (!((Properties.Settings.Default.UseLocalRef == true) && Properties.Settings.Default.UseLocalKB == true))
                            if (dlMsg.IsFirst) PopupMsg.Show(Strings.ERR_INTERNET_CONNECTION_REQUIRED, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Asterisk, ExitCodeType.NoInternetConnection);
                }
                // If the last message has no XML but earlier messages were analyzed, the batch is
                // still finished so their snapshots reach the updates list; if nothing was
                // analyzed, no finish step runs.
                if (dlMsg.IsLast && _analysisStarted)
                    FinishAnalysis((WfDownloadSoftpaqsViewModel)this.WorkflowViewModel);
                return;
            }
            // Looked up only when a batch starts; if no source has the HPDotCom Id,
            // _baseSourceText keeps its previous value.
            if (!_analysisStarted)
            {                
                foreach (TRConfiguration.Info info in TRConfiguration.Sources)
                {
                    if (info.Id == TRConfiguration.Source.HPDotCom)
                    {
                        _baseSourceText = info.Name;
                        break;
                    }
                }
                Logger.Default.WriteLine("{0}: '{1}'", Strings.LIST_HDR_REFERENCE_CONFIG2, _baseSourceText);
                AnalysisBegin();                
            }

            base.Analyze();
            
            // MergeDT is set true for every request and turned back to false only for the first
            // request of a batch, just before _analysisStarted is set.
            AdvisoriesViewModel.Advisories.MergeDT = true;
            _wfDownloadSoftpaqsViewModel = (WfDownloadSoftpaqsViewModel)this.WorkflowViewModel;
            if(!_analysisStarted)
            {
                // Replacing the list here drops the snapshots from any earlier batch.
                _wfDownloadSoftpaqsViewModel.RecommendationsList = new List<ExtendedRecommendations>();
                AdvisoriesViewModel.Advisories.MergeDT = false;
                _analysisStarted = true;
                
            }
            SetTabsVisibility(Visibility.Collapsed, SummaryViewModel);
            SummaryViewModel.IsSelected = false;
            // DoAnalysis fills the tab view models that the next call reads, so the snapshot is
            // taken immediately, before the next message's analysis refills them.
            DoAnalysis(TRConfiguration.Source.FilePath, TRConfiguration.Source.HPDotCom, dlMsg.Request.XmlTarget, dlMsg.Request.XmlReference, dlMsg.Request.XmlReferenceCDS, _baseSourceText, WorkFlowType.DownloadSoftpaqs);
            remItem = GetExtendedRecommendationsFromExistingTabs(dlMsg.Request);
            _wfDownloadSoftpaqsViewModel.RecommendationsList.Add(remItem);
            
            if (dlMsg.IsLast)
            {                
                FinishAnalysis(_wfDownloadSoftpaqsViewModel);
            }
        }

        /// <summary>
        /// Called for the IsLast message. Snapshots go into the updates list first; then the tabs
        /// switch to recommendations, the Solutions.Downloaded handler is attached, and AnalysisEnd
        /// comes last.
        /// </summary>
        private void FinishAnalysis(WfDownloadSoftpaqsViewModel wfDownloadSoftpaqsViewModel)
        {
            foreach (ExtendedRecommendations item in wfDownloadSoftpaqsViewModel.RecommendationsList)
            {
                wfDownloadSoftpaqsViewModel.AddRecommendationsToUpdatesList(item);
            }
            RecommendationsViewModel.SetRecommendationTabVisibility(true);                
            AdvisoriesViewModel.SetDisplayData();
            Solutions.Downloaded += wfDownloadSoftpaqsViewModel.Solutions_Downloaded;
            SetTabsVisibility(Visibility.Collapsed, SummaryViewModel);
            SummaryViewModel.IsSelected = false;
            RecommendationsViewModel.IsSelected = true;
            OnCollapsed();
            AnalysisEnd();
        }

        public override string DefaultReportName()
        {
            // The suffix uses a 12-hour hour (hh) with no AM/PM marker and is appended directly to
            // the localized DOWNLOAD_SOFTPAQS string.
            return Strings.DOWNLOAD_SOFTPAQS + System.DateTime.Now.ToString(".yyyyMMdd.hhmmss");
        }

        /// <summary>
        /// Builds an independent copy of the current results. Recommendations are cloned, and the
        /// advisories table is copied with DataTable.Clone, which copies only the schema, followed
        /// by ImportRow for each row. OSName gets " [name] " per OS, so OS names A and B give " [A]
        /// [B] " with two spaces between them.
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
            // When the advisories tab has no table, TRAdvisory stays as newly constructed.
            if (Locator.DownloadSoftPaqsAdvisories.Advisories?.DT != null)
            {
                extRec.TRAdvisory.DT = Locator.DownloadSoftPaqsAdvisories.Advisories.DT.Clone();
                foreach (DataRow row in Locator.DownloadSoftPaqsAdvisories.Advisories.DT.Rows)
                    extRec.TRAdvisory.DT.ImportRow(row);
            }
            return extRec;
        }
        /// <summary>
        /// Reads the TRKey from the given XML for the download-softpaqs workflow, returns it
        /// through imageRefKey, and delegates to the overload taking that key, which also supplies
        /// cdsRef.
        /// </summary>
        protected override StreamReader GetConfigFromHP(StreamReader otherXML, out 
            TRKey imageRefKey, out StreamReader cdsRef)
        {
            TRKey.Get(otherXML, out imageRefKey, WorkFlowType.DownloadSoftpaqs);
            return GetConfigFromHP(imageRefKey, out cdsRef);
            
        }

        /// <summary>
        /// Clears results: recommendations stop displaying data, every tab is collapsed, and the
        /// advisories table is set to null before it is redisplayed.
        /// </summary>
        private void ResetTabs()
        {
            if (RecommendationsViewModel != null)
                ((RecommendationsDownloadSoftpaqsViewModel)RecommendationsViewModel).SetDisplayData(false);
            SetTabsVisibility(Visibility.Collapsed);
            if (AdvisoriesViewModel != null)
            {
                AdvisoriesViewModel.Advisories.DT = null;
                AdvisoriesViewModel.SetDisplayData();
            }
        }

        private void OnUserSavedProductListHasChanged(NotificationMessage obj)
        {
            // Dispatcher.CurrentDispatcher belongs to the calling thread, so a call from another
            // thread queues ResetTabs on the UI dispatcher asynchronously, while a call on the UI
            // thread resets at once.
            if (System.Windows.Threading.Dispatcher.CurrentDispatcher != System.Windows.Application.Current.Dispatcher)
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    ResetTabs();
                }));
            else
                ResetTabs();
        }
    }
}
