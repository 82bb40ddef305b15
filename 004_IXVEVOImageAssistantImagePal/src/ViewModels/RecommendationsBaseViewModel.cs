/*
 * Shared base for view models that list recommendations, let the user select components, and
 * download solutions for them. Code outside the class supplies behaviour through the public
 * delegate properties for selection, display and CSV export. The constructor's commands route user
 * actions to TabRecommendation, which applies per-category checks. Subclasses implement
 * SaveResults, OnGetSolutions and SetDisplayData and set SolutionHtmlReportType. After a download,
 * ProcessDownloadedSolutions writes an HTML report, can create an install-all script through the
 * download service, and opens the report unless the Silent setting is on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Navigation;
using GalaSoft.MvvmLight.Command;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Controls;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Reports;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Views;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using static IXVEVO.ImageAssistant.ImagePal.ViewModels.RecommendationsAnalysis;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{

    public abstract class RecommendationsBaseViewModel : TRBaseViewModel
    {
        public delegate void ExportToCSV();
        public delegate void SelectRecommendationDelegate(Recommendation recommendation);
        public delegate void SelectRecommendationIndexDelegate(int index);
        public delegate void SelectFirstItemInCategoryDelegate(RecommendationCategory category, List<RecommendationCategory> alternateList = null);
        public delegate void SetDisplayDataDelegate(bool showdata);
        public delegate void SetDisplayDataCompareFilterDelegate(CompareFilter filter);

        /// <summary>
        /// Static, so it is read from ViewModelLocator.Locator once when the class is initialized
        /// and shared by every instance.
        /// </summary>
        protected static ViewModelLocator ViewModelLocator = ViewModelLocator.Locator;
        public TabRecommendation TabRecommendation { get; set; }
        /// <summary>
        /// Assigned by subclasses; RequestNavigate and HandleSilentOperations dereference it, so it
        /// must be set before they run.
        /// </summary>
        public Recommendations Recommendations { get; protected set; }
        public SelectFirstItemInCategoryDelegate SelectFirstItemInCategoryFunc { get; set; }
        public SelectRecommendationDelegate SelectRecommendationFunc { get; set; }
        public SelectRecommendationIndexDelegate SelectRecommendationIndexFunc { get; set; }
        public SetDisplayDataDelegate SetDisplayDataFunc { get; set; }
		public SetDisplayDataCompareFilterDelegate SetDisplayDataCompareFilterFunc { get; set; }

        public ICommand GetSolutionsCommand { get; }
        public ICommand SelectUnselectAllCommand { get; }
        public ICommand SelectComponentChangedCommand { get; protected set; }
        public ICommand RecommendationUrlNavigateCommand { get; }


        public IDownloadSolutionService DownloadSolutionSrv { get; }

        /// <summary>
        /// OnExportToCsv calls this without a null check, so it must be assigned before an export
        /// is triggered.
        /// </summary>
        public ExportToCSV ExportToCSVMethod { get; set; }

        /// <summary>
        /// Backing field for the download button caption; it starts as the localized DOWNLOAD
        /// string.
        /// </summary>
        string _getSolutionsText = Strings.DOWNLOAD;
        Visibility _noDataLabelVisibility = Visibility.Collapsed;
        public Visibility NoDataLabelVisibility
        {
            get { return _noDataLabelVisibility; }
            set { Set(() => NoDataLabelVisibility, ref _noDataLabelVisibility, value); }
        }


        bool _canGetSolutions = false;
        public bool CanGetSolutions
        {
            get { return _canGetSolutions; }
            set { Set(() => CanGetSolutions, ref _canGetSolutions, value); }
        }

        public string GetSolutionsText
        {
            get { return _getSolutionsText; }
            set { Set(() => GetSolutionsText, ref _getSolutionsText, value); }
        }
        protected bool IsUpdated = false;

        /// <summary>
        /// Nullable to allow an indeterminate three-state value; OnSelectUnselectAll treats null as
        /// false.
        /// </summary>
        bool? _selectAllState = null;
        public bool? SelectAllState
        {
            get { return _selectAllState; }
            set { Set(() => SelectAllState, ref _selectAllState, value); }
        }

        bool _selectAllEnabled = false;
        public bool SelectAllEnabled
        {
            get { return _selectAllEnabled; }
            set { Set(() => SelectAllEnabled, ref _selectAllEnabled, value); }
        }

        ICollectionView _recommendationsCollectionView;
        public ICollectionView RecommendationsSource
        {
            get { return _recommendationsCollectionView; }
            set { Set(() => RecommendationsSource, ref _recommendationsCollectionView, value); }
        }

        public string SelectComponentPrompt
        {
            get { return Strings.SELECT_COMPONENTS_TO_DOWNLOAD_APPLY; }
        }

        /// <summary>
        /// HtmlReportWriter builds the report from this type only when it derives from
        /// SolutionsHTMLReport; otherwise the base report class is used.
        /// </summary>
        protected Type SolutionHtmlReportType;

        protected RecommendationsBaseViewModel(IDownloadSolutionService downloadSolutionService)
                                                        : base(true)
        {
            DownloadSolutionSrv = downloadSolutionService;
            // The second argument is MvvmLight's keepTargetAlive flag; false means each command
            // holds its handler only weakly.
            GetSolutionsCommand = new RelayCommand(OnGetSolutions, false);
            SelectUnselectAllCommand = new RelayCommand(OnSelectUnselectAll, false);
            SelectComponentChangedCommand = new RelayCommand<object>(OnSelectComponentChanged, false);
            RecommendationUrlNavigateCommand = new RelayCommand<object>(OnRecommendationUrlNavigateCommand, false);
        }

        public void OnSelectUnselectAll()
        {
            // An indeterminate state is resolved to false, so the action then unchecks every
            // category.
            if(!SelectAllState.HasValue)
            {
                SelectAllState = false;
            }

            string[] categories = RecommendationCategoryList.ToArray();

            // Every category in RecommendationCategoryList gets the same check value. The group
            // checkboxes are refreshed once, after all categories are set.
            foreach (var c in categories)
            {
                TabRecommendation.CheckAllCategoryItems(c, SelectAllState.Value, false);
            }
            TabRecommendation.UpdateGroupCheckBoxes();           
        }

        protected virtual void OnSelectComponentChanged(object sender)
        {
            TabRecommendation.SelectComponentsSelectionChanged(sender, null);
        }

        /// <summary>
        /// The button's Tag decides the target: a CDSPlusDoc gives its web link, and a non-empty
        /// string is used as is. Other tags, and senders that are not buttons, do nothing.
        /// </summary>
        protected virtual void OnRecommendationUrlNavigateCommand(object sender)
        {
            if (sender is Button button)
            {
                if (button.Tag is CDSPlusDoc cdsDoc)
                {
                    string uri = cdsDoc.WebLink();
                    if (!String.IsNullOrEmpty(uri))
                    {
                        RequestNavigate(sender, new RequestNavigateEventArgs(new Uri(uri), null));
                    }
                }
                else if (button.Tag is string uri && !string.IsNullOrEmpty(uri))
                {
                    if (WebDownloadJob.IsUriRelative(uri))
                    {
                        uri = "https://" + uri;
                    }
                    RequestNavigate(sender, new RequestNavigateEventArgs(new Uri(uri), null));
                }
            }
        }

        /// <summary>
        /// AddProtocolToURI adjusts the address using the UseFTP setting before the shell opens it.
        /// Any exception from starting the process is caught, and the only effect is that Handled
        /// stays false.
        /// </summary>
        protected void RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            bool success = true;
            try
            {
                Process.Start(new ProcessStartInfo(Recommendations.AddProtocolToURI(e.Uri.ToString(), Properties.Settings.Default.UseFTP)));
            }
            catch
            {
                success = false;
            }

            e.Handled = success;
        }

        public class SelectComponentItem
        {
            public string Label { get; set; }
            public string Image { get; set; }
        }

        /// <summary>
        /// IsSubclassOf excludes the type itself. A type equal to SolutionsHTMLReport therefore
        /// also falls through to the base report, created with a null second argument.
        /// </summary>
        protected virtual SolutionsHTMLReport HtmlReportWriter(FileStream fs)
        {
            if(SolutionHtmlReportType.IsSubclassOf(typeof(SolutionsHTMLReport)))
            {
                // Activator needs a public constructor that takes the FileStream; without one it
                // throws MissingMethodException. When this is reached from
                // ProcessDownloadedSolutions, that exception is caught there.
                return (SolutionsHTMLReport)System.Activator.CreateInstance(SolutionHtmlReportType, fs);
            }

            return new SolutionsHTMLReport(fs, null);
        }

        public override void OnExportToCsv()
        {
            ExportToCSVMethod();
        }

        public override void SetDisplayData(string filters)
        {
        }
        public abstract void SaveResults(ResultsHTML sw);
        public abstract void OnGetSolutions();
        public abstract void SetDisplayData(bool showData = true);
        /// <summary>
        /// Marks this view model selected. If the items view is missing or empty, the application
        /// exits with NoRecommendations. Otherwise all items are unchecked, and each category in
        /// AppParam.Categories is checked when AppParam.Selections contains All. Returns true only
        /// in that second case.
        /// </summary>
        internal virtual bool HandleSilentOperations(object sender)
        {
            bool ret = false;
            IsSelected = true;

            // ItemsView must be a ListCollectionView, or this cast throws.
            if (Recommendations.ItemsView == null || ((ListCollectionView)Recommendations.ItemsView).Count < 1)
            {
                // A status message is sent only when a workflow is active, and it is sent before
                // the exit.
                if(ViewModelLocator.MainViewModel.CurrentWorkFlow != null)
                {
                    OperationStatusMessage.Send(SubOperationType.DownloadSoftpaq, LastOperationStatusType.Success, "ERR_NO_RECOMMENDATIONS_SELECTED", ViewModelLocator.MainViewModel.CurrentWorkFlow);
                }
                PopupMsg.ExitApp(ExitCodeType.NoRecommendations);
            }
            else
            {
                // Clearing first leaves every unlisted category unchecked. When Selections lacks
                // All, nothing ends up checked and true is still returned.
                Recommendations.CheckAll(false);

                if (AppParam.Selections.Contains(SelectComponentsOption.All) && AppParam.Categories != null)
                {
                    foreach (RecommendationCategory category in AppParam.Categories)
                    {
                        Recommendations.Check(category, true);
                    }
                }
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Writes the results report in a fixed order. A platform card comes first when summary
        /// HTML is given, then custom, successful and failed downloads, then return codes, then an
        /// advisories card. Only after that come the optional install-all script and opening the
        /// report.
        /// </summary>
        protected virtual void ProcessDownloadedSolutions(string appTitle, string reportTitle, string downloadFolder, List<SolutionSoftpaq> successfullyDownloaded, List<SolutionSoftpaq> failedToDownload, Solutions.JobOperation jobOperation, string systemInfoSummaryHtml = null, bool useDefaultDownloadFolder = false)
        {
            try
            {
                string fn;
                // ResultFilePath returns the full report path and passes the file name out through
                // fn, which BeginHTML uses.
                string path = CfgSettings.Default.ResultFilePath(downloadFolder, out fn, true, useDefaultDownloadFolder);

                using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    // OpenOrCreate does not truncate, so this clears an older, longer report;
                    // without it, that report's tail would remain after the new content.
                    fs.SetLength(0);

                    using (SolutionsHTMLReport sw = HtmlReportWriter(fs))
                    {
                        sw.BeginHTML(reportTitle, true, fn);

                        if (!string.IsNullOrEmpty(systemInfoSummaryHtml))
                        {
                            sw.StartCard(Strings.PLATFORM_DETAILS, "", false, true);
                            sw.StartResourcesTableAnalyze();
                            sw.WriteLine(systemInfoSummaryHtml);
                            sw.EndResourcesTable();
                            sw.EndCard();
                        }

                        sw.DownloadedCustomSolutions(successfullyDownloaded);

                        // The install-all script is built later from the solutions returned here.
                        var solutions = sw.SuccessfullyDownloadedSolutions(successfullyDownloaded, jobOperation);

                        sw.FailedDownloadedSolutions(failedToDownload);

                        // Return codes are listed only when the operation is not
                        // DownloadAndInstall.
                        if (jobOperation != Solutions.JobOperation.DownloadAndInstall)
                        {
                            sw.DownloadedSolutionsReturnCodes(successfullyDownloaded);
                        }

                        // The advisories card and header are always written. Rows are added only
                        // when the advisories view is visible and has a data table; otherwise the
                        // table stays empty.
                        sw.StartCard(Strings.ADVISORIES, "", true, false);
                        sw.StartTable(new string[] { Strings.LIST_HDR_TYPE, Strings.LAST_UPDATED, Strings.LIST_HDR_TITLE });
                        var vml = ViewModelLocator.Locator;
                        TRAdvisory advisories = vml.AnalyzeImageAdvisories.Advisories;
                        if (advisories != null && advisories.DT != null && vml.AnalyzeImageAdvisories.UiVisibility == Visibility.Visible)
                        {
                            // Each row needs string Type, LastUpdatedFormatted and Title values
                            // and a CDSPlusDoc in CDSDoc. Any other type makes a cast throw, which
                            // ends the report through the catch below.
                            foreach (DataRow row in advisories.DT.Rows)
                            {
                                sw.TableRowStart();

                                sw.TableCellStart((string)row["Type"]);
                                sw.TableCellEnd();

                                sw.TableCellStart((string)row["LastUpdatedFormatted"]);
                                sw.TableCellEnd();

                                string item = ((CDSPlusDoc)row["CDSDoc"]).WebLink();

                                sw.TableCellLink((string)row["Title"], item);
                                sw.TableCellEnd();
                                sw.TableRowEnd();
                            }
                        }
                        sw.EndTable();
                        sw.EndCard();

                        sw.EndHTML();

                        if (DownloadSolutionSrv.CreateInstallAllScript)
                        {
                            DownloadSolutionSrv.DoCreateInstallAllScript(solutions, jobOperation, downloadFolder);
                        }

                        // When the Silent setting is on, the report is not opened in the default
                        // HTML viewer.
                        if (!Properties.Settings.Default.Silent)
                        {
                            Logger.Default.WriteLine("Launching Get Solutions results using default HTML viewer");
                            Process.Start(path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, from resolving the path to launching the viewer, is logged and then
                // shown as an error popup with FailedOperation.
                Logger.Default.HandledException(ex);
                PopupMsg.Show(ex.Message, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error, ExitCodeType.FailedOperation);
            }
        }
    }

}
