/*
 * A view model for a recommendations tab that lets the user pick update packages, downloads them
 * and writes an HTML readme report about the job. OnGetSolutions shows the selection dialog and
 * merges the selected recommendations from the workflow view model. It then downloads them through
 * the inherited DownloadSolutionSrv, hands the results to ProcessDownloadedSolutions for the
 * report and marks the downloaded items. OnGetCVAs later downloads again, but only items already
 * marked downloaded. DownloadSPList is a separate path that fetches packages listed by number in a
 * text file and can extract them. Most state comes from ViewModelLocator singletons and
 * Settings.Default rather than from fields of this class.
 */
namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.IO;
    using IXVEVO.ImageAssistant.ImagePal.Common;
    using IXVEVO.ImageAssistant.ImagePal.Common.TR;
    using IXVEVO.ImageAssistant.ImagePal.Controls;
    using IXVEVO.ImageAssistant.ImagePal.Interfaces;
    using IXVEVO.ImageAssistant.ImagePal.Models;
    using IXVEVO.ImageAssistant.ImagePal.Properties;
    using IXVEVO.ImageAssistant.ImagePal.Reports;
    using IXVEVO.ImageAssistant.ImagePal.Resources;
    using IXVEVO.ImageAssistant.ImagePal.Views;
    using IXVEVO.ImageAssistant.ImagePal.ViewModels;
    using GalaSoft.MvvmLight.Command;

    public class RecommendationsDownloadSoftpaqsViewModel : RecommendationsBaseViewModel
    {
        /// <summary>
        /// Builds the RecommendationsSoftpaqs model from the UseFTP and UseAWS settings, and
        /// records the report type so the base class knows which HTML report class this tab
        /// produces.
        /// </summary>
        public RecommendationsDownloadSoftpaqsViewModel(IDownloadSolutionService downloadSolutionService) : base(downloadSolutionService)
        {
            Recommendations = new RecommendationsSoftpaqs(Settings.Default.UseFTP, Settings.Default.UseAWS);
            SolutionHtmlReportType = typeof(SolutionsHTMLReportDownloadSoftpaqs);
        }

        /// <summary>
        /// The grid behind the update-all listing; while it is null, SaveResults writes no packages
        /// card.
        /// </summary>
        public DataGrid DgUpdateAllSoftpaqs { get; set; }

        /// <summary>
        /// Appends this tab's part of a saved results report, and writes nothing unless
        /// Recommendations.ResultsInHtml is non-empty. A selected-products card always comes first,
        /// and its rows come from the workflow view model.
        /// </summary>
        public override void SaveResults(ResultsHTML s)
        {
            if (!string.IsNullOrEmpty(Recommendations.ResultsInHtml))
            {
                var vmSoftpaqDownload = ViewModels.ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel;

                // Selected products

                s.StartCard(Strings.SDM_SELECTED_PRODUCTS);
                s.StartTable(new string[] { Strings.HP_PRODUCT_NAME_LABEL, Strings.OS_VERSION });
                s.WriteLine(vmSoftpaqDownload.GetSelectedProductsHTML());
                s.EndTable();
                s.EndCard();

                if (DgUpdateAllSoftpaqs != null) // Update All
                {
                    s.StartCard(Strings.TAB_SOFTPAQS, "", true);
                    List<DataGridColumn> selectedColumns;
                    DataGridColumn col;
                    // GetReportHeadersArray fills selectedColumns and col as out values, so it
                    // must run before ResultsInHtml, which needs both to emit rows that match the
                    // headers.
                    s.StartTable(vmSoftpaqDownload.GetReportHeadersArray(DgUpdateAllSoftpaqs, out selectedColumns, out col, true, false), false);
                    s.WriteLine(vmSoftpaqDownload.ResultsInHtml(selectedColumns, col));
                    s.EndTable();
                    s.EndCard();
                }
            }
        }

        /// <summary>
        /// Writes the readme HTML for a finished download job, optionally writes the install-all
        /// script and opens the report. Any exception along the way is logged and shown in a popup
        /// with the FailedOperation exit code, so this method does not throw to its caller.
        /// </summary>
        protected override void ProcessDownloadedSolutions(string appTitle, string reportTitle, string downloadFolder, List<SolutionSoftpaq> successfullyDownloaded, List<SolutionSoftpaq> failedToDownload, Solutions.JobOperation jobOperation, string systemInfoSummaryHtml = null, bool useDefaultDownloadFolder = false)
        {
            SolutionSoftpaq[] solutions = null;
            try
            {
                var sLocator = ViewModels.ViewModelLocator.Locator;
                var vmSoftpaqDownload = sLocator.WfDownloadSoftpaqsViewModel;
                // The timestamp in the file name makes each run's default readme a new file; it is
                // only used when no ReportFilePath setting is present.
                var defaultReportFileName = $"Readme ({DateTime.Now:yyyyMMdd HHmmss}).html";

                // When the configured report folder can't be obtained, the report goes next to the
                // downloaded files.
                if(!CfgSettings.Default.GetReportFolder(out string reportFolder, useEffectiveDownloadFolder: false))
                {
                    reportFolder = downloadFolder;
                }

                var reportFilePath = string.IsNullOrEmpty(Settings.Default.ReportFilePath) ?
                                                Path.Combine(reportFolder, defaultReportFileName) : Settings.Default.ReportFilePath;
                

                using (var fs = new FileStream(reportFilePath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    // OpenOrCreate keeps an existing file's bytes, so the length is cut to zero
                    // first; otherwise a shorter new report would leave the tail of an older one
                    // after the closing tags.
                    fs.SetLength(0);
                    using (var s = HtmlReportWriter(fs))
                    {
                        s.BeginHTML(reportTitle, true, downloadFolder);
                        // The summary string only decides whether the selected-products card is
                        // written; the rows themselves are always taken from the workflow view
                        // model.
                        if (!string.IsNullOrEmpty(systemInfoSummaryHtml))
                        {
                            // Selected devices
                            s.StartCard(Strings.SDM_SELECTED_PRODUCTS);
                            s.StartTable(new string[] { Strings.HP_PRODUCT_NAME_LABEL, Strings.OS_VERSION });
                            s.WriteLine(vmSoftpaqDownload.GetSelectedProductsHTML());
                            s.EndTable();
                            s.EndCard();
                        }

                        // Add Downladed solutions table
                        s.StartCard(Strings.SUCCESSFULLY_DOWNLOADED, "", true);
                        s.DownloadedCustomSolutions(successfullyDownloaded);
                        // The array returned here is the one passed to the install-all script
                        // below, so it has to be collected while the report is being written.
                        solutions = s.SuccessfullyDownloadedSolutions(successfullyDownloaded, jobOperation);
                        s.EndCard();

                        // Add Failed To download  table
                        s.FailedDownloadedSolutions(failedToDownload);

                        // Add Downloading Return Code table
                        if (jobOperation != Solutions.JobOperation.DownloadAndInstall)
                        {
                            s.DownloadedSolutionsReturnCodes(successfullyDownloaded);
                        }

                        s.StartCard(Strings.ADVISORIES, "", true, false);
                        s.StartTable(new string[] { Strings.LIST_HDR_TYPE, Strings.LAST_UPDATED, Strings.LIST_HDR_TITLE });
                        var av = sLocator.DownloadSoftPaqsAdvisories;
                        var advisory = av.Advisories;

                        // Each advisory row is read by column name with direct casts, so a missing
                        // column or a DBNull value throws and ends in the catch below; the empty
                        // table is still closed when there are no advisories.
                        if (advisory != null && advisory.DT != null)
                        {
                            foreach (DataRow row in advisory.DT.Rows)
                            {
                                s.TableRowStart();
                                s.TableCellStart((string)row["Type"]);
                                s.TableCellEnd();
                                s.TableCellStart((string)row["LastUpdatedFormatted"]);
                                s.TableCellEnd();
                                var url = ((CDSPlusDoc)row["CDSDoc"]).WebLink();
                                s.TableCellLink((string)row["Title"], url);
                                s.TableCellEnd();
                                s.TableRowEnd();
                            }
                        }

                        s.EndTable();
                        s.EndCard();
                        // The install script and the viewer launch come after EndHTML, so they see
                        // the finished report.
                        s.EndHTML();

                        // Should we create Install script?
                        if (DownloadSolutionSrv.CreateInstallAllScript)
                        {
                            DownloadSolutionSrv.DoCreateInstallAllScript(solutions, jobOperation, downloadFolder);
                        }

                        // In silent mode no viewer is launched, so unattended runs do not open a
                        // window.
                        if (!Settings.Default.Silent)
                        {
                            Logger.Default.WriteLine("Launching Get Solutions results using default HTML viewer");
                            Process.Start(reportFilePath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default.HandledException(e);
                PopupMsg.Show(e.Message, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error, ExitCodeType.FailedOperation);
            }
        }

        /// <summary>
        /// Runs the full get-solutions flow for this tab. Downloading is attempted only when a
        /// repository is in use or the service reports it can download. Exceptions are logged and
        /// swallowed, so the completion line is always written.
        /// </summary>
        public override void OnGetSolutions()
        {
            Logger.Default.WriteLine("TabRecommendationSofpaqs.OnGetSolutions started.");
            try
            {
                if (Settings.Default.UseRepository || DownloadSolutionSrv.CanDownload())
                {
                    var mainWin = (MainWindow)Application.Current.MainWindow;
                    var wfGetSolutions = new GetSolutionDownloadSoftpaqsWnd(Settings.Default.DownloadFolder) {
                        Owner = (Settings.Default.Silent ? null : (MainWindow)Application.Current.MainWindow) };
                    wfGetSolutions.ViewModel.Initialize(AppParam.Action, Recommendations.IsBIOSAdminPasswordRequired());
                    wfGetSolutions.ShowDialog();

                    var vmWfGetSolutions = ViewModels.ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel;
                    // An empty request list after the dialog closes ends the application with the
                    // NoRecommendationsSelected exit code.
                    if (vmWfGetSolutions.DownloadRequestList.Count < 1)
                    {
                        PopupMsg.ExitApp(ExitCodeType.NoRecommendationsSelected);
                    }
                    else
                    {
                        // GoDownload comes from the dialog's view model. The dictionary built next
                        // throws on duplicate request Ids, and that exception ends in the outer
                        // catch, where it is only logged.
                        if (wfGetSolutions.ViewModel.GoDownload)
                        {
                            // Get selected updates
                            var filteredUpdatesList = vmWfGetSolutions.DownloadRequestList.ToDictionary(r => r.Id);

                            // Merge what's selected on viewmodel collection into one Recommendations object
                            var rvList = vmWfGetSolutions.RecommendationsList;
                            // Merging happens on the object returned by Clone, and not on
                            // rvList[0].Recommendations itself; with an empty or null list nothing
                            // is downloaded.
                            Recommendations selectedRecommendations = (rvList != null && rvList.Count > 0) ? rvList[0].Recommendations.Clone() : null;

                            if (selectedRecommendations != null)
                            {
                                // The remaining list entries are merged in order. Every merged
                                // item is then flagged as selected only when its SolutionUriText,
                                // lowercased, is one of the request Ids, so items with empty text
                                // are always deselected.
                                for (int i = 1; i < rvList.Count; i++)
                                {
                                    selectedRecommendations.Merge(rvList[i].Recommendations);
                                }

                                // Update Recommendations to be downloaded with selected items
                                foreach (var rec in selectedRecommendations.Items)
                                {
                                    // Compare item in viewmodel collecton with one to be downloaded, set selected 
                                    rec.IsSelected = !string.IsNullOrEmpty(rec.SolutionUriText) &&
                                                                          filteredUpdatesList.Keys.Contains(rec.SolutionUriText.ToLower());
                                }

                                // An empty DownloadFolder setting falls back to the workflow view
                                // model's default folder; nothing is downloaded if the folder
                                // can't be created.
                                var downloadFolder = string.IsNullOrEmpty(Settings.Default.DownloadFolder) ? ViewModels.WfDownloadSoftpaqsViewModel.DefaultDownloadFolder : Settings.Default.DownloadFolder;
                                if (DownloadSolutionSrv.CreateFolder(downloadFolder))
                                {
                                    List<SolutionSoftpaq> downloadedSolutions = null;
                                    List<SolutionSoftpaq> failedToDownloadSolutions = null;

                                    if (DownloadSolutionSrv.DownloadSolutions(selectedRecommendations, downloadFolder,
                                                                              wfGetSolutions.ViewModel.JobOperation,
                                                                              ref downloadedSolutions,
                                                                              ref failedToDownloadSolutions,
                                                                              false, wfGetSolutions.ViewModel.BIOSAdminPassword, true))
                                    {
                                        // Builds the product and OS summary as HTML. Each product
                                        // name is followed by one indented line per OS and a
                                        // trailing "<br>".
                                        var spInfo = new StringBuilder();
                                        foreach (var product in vmWfGetSolutions.SelectedOnlyUserSavedProductList)
                                        {
                                            spInfo.AppendFormat("{0}", product.Name);
                                            if (product.OSList != null)
                                            {
                                                foreach (OSInfo os in product.OSList)
                                                {
                                                    spInfo.AppendFormat("<br>&nbsp;&nbsp;&nbsp;{0}", os.Name);
                                                }
                                            }

                                            spInfo.Append("<br>");
                                        }

                                        // Drops the final 4-character "<br>"; for example
                                        // "A<br>&nbsp;&nbsp;&nbsp;X<br>" becomes
                                        // "A<br>&nbsp;&nbsp;&nbsp;X". With no products the builder
                                        // is empty and nothing is removed.
                                        if (spInfo.Length >= 4)
                                        {
                                            spInfo.Remove(spInfo.Length - 4, 4);
                                        }

                                        ProcessDownloadedSolutions(Strings.APP_TITLE, Strings.DOWNLOAD_SOFTPAQS, downloadFolder, downloadedSolutions,
                                                                   failedToDownloadSolutions, wfGetSolutions.ViewModel.JobOperation, spInfo.ToString());
                                    }

                                    // This runs whether or not DownloadSolutions reported success.
                                    // It sets IsDownloaded on the request entry for each selected
                                    // item that has a DownloadedPath, and OnGetCVAs relies on that
                                    // flag.
                                    foreach (var rec in selectedRecommendations.Items)
                                    {
                                        ExtendedUpdateInfo selectedUpdate;
                                        // IsSelected can only be true here when SolutionUriText
                                        // was non-empty, so the ToLower call cannot meet a null.
                                        if (rec.IsSelected && filteredUpdatesList.TryGetValue(rec.SolutionUriText.ToLower(), out selectedUpdate))
                                        {
                                            SolutionSoftpaq solution = Solutions.GetSolution(rec);
                                            if (solution != null && !string.IsNullOrEmpty(solution.DownloadedPath))
                                            {
                                                selectedUpdate.IsDownloaded = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default.HandledException(e);
            }
            Logger.Default.WriteLine("TabRecommendationSofpaqs.OnGetSolutions completed.");
        }

        /// <summary>
        /// Makes both visibility properties Visible and calls the display callback with true, if
        /// one is set.
        /// </summary>
        public void SetDisplayDataOnSelectedOrReset()
        {
            UiVisibility = Visibility.Visible;
            Logger.Default.WriteLine("Setting up SDM Tab information");
            ContentVisibility = Visibility.Visible;
            SetDisplayDataFunc?.Invoke(true);
        }

        /// <summary>
        /// Starts by collapsing the UI and clearing HasData, so a call with showData false leaves
        /// the tab hidden and empty. With true, it rebuilds RecommendationsSource from the system,
        /// security, software, firmware, QFE, BIOS settings and driver view models, then marks the
        /// tab selected before the callback runs.
        /// </summary>
        public override void SetDisplayData(bool showData = true)
        {
            UiVisibility = Visibility.Collapsed;
            ContentVisibility = Visibility.Collapsed;
            HasData = false;
            if (showData)
            {
                Logger.Default.WriteLine("Setting up Manage Update All Updates Tab information");
                IsUpdated = false;
                HasData = true;
                RecommendationsSource = Recommendations.SetInfo(
                ViewModelLocator.SummaryDownloadSoftPaqs.SystemInfo,
                ViewModelLocator.DownloadSoftPaqsSecurity.SecurityCenter,
                ViewModelLocator.DownloadSoftPaqsSoftware.SoftwareInstalled,
                ViewModelLocator.DownloadSoftPaqsFirmware.Firmware,
                ViewModelLocator.DownloadSoftPaqsQfes.Qfes,
                ViewModelLocator.DownloadSoftPaqsBiosSettings.BiosSettings,
                ViewModelLocator.DownloadSoftPaqsDrivers.DevicesInfo);

                IsSelected = true;
            }
            SetDisplayDataFunc?.Invoke(showData);
        }

        /// <summary>
        /// Downloads packages by number from the list file named in AppParam.SPListFile. The
        /// package, its .cva and its .html go into sDownloadFolder, and each package is unpacked
        /// under sUnpackFolder when the action is DownloadAndExtract. Failures don't stop the loop;
        /// each one overwrites Environment.ExitCode, so the last failure decides the final code.
        /// Errors opening the list file are not caught here.
        /// </summary>
        public void DownloadSPList(string sDownloadFolder, string sUnpackFolder)
        {
            // One HTTP job, configured from Settings.Default, is reused for every file in the
            // list.
            var httpJob = new GetHttpFilesJob(null, null);
            httpJob.SetConnectionInfo(Settings.Default);

            using (var spListFile = new FileStream(AppParam.SPListFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The UTF-8 reader also detects a byte order mark, so a marked file in another
                // Unicode encoding is read correctly.
                var reader = new StreamReader(spListFile, System.Text.Encoding.UTF8, true);

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int spNumber;
                    // Only five- or six-digit numbers are accepted; for example 9999 or 1000000
                    // goes to the invalid-number branch, and so does a blank line.
                    if (int.TryParse(line, out spNumber) && spNumber >= 10000 && spNumber <= 999999)   // valid SP number range
                    {
                        string spFileName, cvaFileName, htmlFileName;
                        spFileName = Softpaq.Filenames(line, out cvaFileName, out htmlFileName);

                        string spUrl, cvaUrl, htmlUrl;
                        // HTTP URLs are used unless the UseFTP setting is on.
                        spUrl = Softpaq.Uri(line, out cvaUrl, out htmlUrl, useHttp: !Settings.Default.UseFTP);
                        var spDownloadPath = Path.Combine(sDownloadFolder, spFileName);
                        // The local .cva and .html paths are the package path with its extension
                        // swapped. The cvaFileName and htmlFileName values only appear in log
                        // messages.
                        var cvaDownloadPath = Path.ChangeExtension(spDownloadPath, ".cva");
                        var htmlDownloadPath = Path.ChangeExtension(spDownloadPath, ".html");

                        var spDownloadInfoArr = new SPDownloadInfo[]{new SPDownloadInfo(spFileName, spUrl, spDownloadPath),
                                                                     new SPDownloadInfo(cvaFileName, cvaUrl, cvaDownloadPath),
                                                                     new SPDownloadInfo(htmlFileName, htmlUrl, htmlDownloadPath)};
                        foreach (var spDownloadInfo in spDownloadInfoArr)
                        {
                            try
                            {
                                // FileMode.Create replaces any file already at that path before
                                // the download starts.
                                using (var outputFile = new FileStream(spDownloadInfo.sDownloadPath, FileMode.Create))
                                {
                                    if (!httpJob.Download(spDownloadInfo.sURL, outputFile))
                                    {
                                        Logger.Default.Error(string.Format("Failed to download softpaq file '{0}'.", spDownloadInfo.sShortName));
                                        Environment.ExitCode = (int)ExitCodeType.FailedDownloadControlVA;
                                    }
                                    else
                                    {
                                        spDownloadInfo.IsDownloaded = true;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Default.Error(string.Format("Exception downloading softpaq file '{0}' - {1}.", spDownloadInfo.sShortName, e.Message));
                                Environment.ExitCode = (int)ExitCodeType.FailedDownloadControlVA;
                            }
                        }

                        // Extraction depends only on the package itself, entry 0 of the array; a
                        // failed .cva or .html download does not prevent it.
                        if (AppParam.Action == Solutions.JobOperation.DownloadAndExtract && spDownloadInfoArr[0].IsDownloaded)
                        {
                            // create full path to extracted sp content
                            // spNumber is integer, number of digits is determined by the number itself.
                            // to make sure making six digital, using line directly in following statements
                            var spFolderName = "sp" + line;
                            var spUnpackFolder = Path.Combine(sUnpackFolder, spFolderName);
                            // The Softpaq is built from the local path of the downloaded package.
                            // A failed extraction is logged and sets FailedExtractSoftpaq, but the
                            // remaining numbers are still processed.
                            var outputSp = new Softpaq(spDownloadInfoArr[0].sDownloadPath);
                            if (!outputSp.Extract(spUnpackFolder))
                            {
                                Logger.Default.Error(string.Format("Failed to extract softpaq '{0}' to '{1}'", spFolderName, spUnpackFolder));
                                Environment.ExitCode = (int)ExitCodeType.FailedExtractSoftpaq;
                            }
                        }
                    }
                    else
                    {
                        // Processing goes on with the next line after an invalid one, so one bad
                        // entry does not skip the rest of the list.
                        Logger.Default.Error(string.Format("Invalid softpaq number in SPList file: '{0}'.", line));
                        Environment.ExitCode = (int)ExitCodeType.FailedReadSoftpaqList;
                    }
                }
            }
        }

        /// <summary>
        /// Repeats the merge of the workflow view model's recommendations, then downloads as
        /// DownloadOnly. It selects only items whose request entry is marked IsDownloaded and whose
        /// solution can be resolved. The download result is not checked, and exceptions are only
        /// logged.
        /// </summary>
        public void OnGetCVAs()
        {
            try
            {
                if (Settings.Default.UseRepository || DownloadSolutionSrv.CanDownload())
                {
                    var vmSoftpaqDownload = ViewModels.ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel;

                    // Get selected updates
                    var filteredUpdatesList = vmSoftpaqDownload.GetFilteredUpdatesList(false).ToDictionary(r => r.Id);

                    // Merge what's selected on viewmodel collection into one Recommendations object
                    var rvList = vmSoftpaqDownload.RecommendationsList;
                    Recommendations selectedRecommendations = (rvList != null && rvList.Count > 0) ? rvList[0].Recommendations.Clone() : null;

                    if (selectedRecommendations != null)
                    {
                        for (int i = 1; i < rvList.Count; i++)
                        {
                            selectedRecommendations.Merge(rvList[i].Recommendations);
                        }

                        // Update Recommendations to be downloaded with selected items
                        foreach (var rec in selectedRecommendations.Items)
                        {
                            // Every item starts deselected, so an item that fails any of the
                            // following checks is not downloaded again.
                            rec.IsSelected = false;
                            ExtendedUpdateInfo selectedUpdate;
                            if (!string.IsNullOrEmpty(rec.SolutionUriText) &&
                                filteredUpdatesList.TryGetValue(rec.SolutionUriText.ToLower(), out selectedUpdate) && selectedUpdate.IsDownloaded)
                            {
                                if (Solutions.GetSolution(rec) != null)
                                {
                                    rec.IsSelected = true;
                                }
                            }
                        }

                        // This uses the same fallback folder rule as OnGetSolutions, so both calls
                        // work on the same location.
                        var downloadFolder = string.IsNullOrEmpty(Settings.Default.DownloadFolder) ? WfDownloadSoftpaqsViewModel.DefaultDownloadFolder
                                                    : Settings.Default.DownloadFolder;

                        List<SolutionSoftpaq> downloadedSolutions = null;
                        List<SolutionSoftpaq> failedToDownloadSolutions = null;
                        DownloadSolutionSrv.DownloadSolutions(selectedRecommendations, downloadFolder,
                                Solutions.JobOperation.DownloadOnly, ref downloadedSolutions, ref failedToDownloadSolutions,
                                true, null, true);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default.HandledException(e);
            }
        }

        /// <summary>
        /// Entries for the component multi-select combo box. The same static array is returned to
        /// every instance.
        /// </summary>
        public IEnumerable<ComboBoxMultiSelectControl.Item> SelectComponentItems
        {
            get
            {
                return _selectComponentItems;
            }
        }

        /// <summary>
        /// The All and None entries are exclusive; Separator entries split the list into supersede,
        /// release-type, compliance and unattended, and UWP groups.
        /// </summary>
        private static readonly ComboBoxMultiSelectControl.Item[] _selectComponentItems = new ComboBoxMultiSelectControl.Item[]
        {
            new ComboBoxMultiSelectControl.Item{ Text = Strings.SELECT_COMPONENTS_ALL, IsExclusive = true},
            new ComboBoxMultiSelectControl.Item{ Text = Strings.SELECT_COMPONENTS_NONE, IsExclusive = true},
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item{ Text = Strings.SOFTPAQ_SUPERSEDE},
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item{ Text = Strings.CRITICAL},
            new ComboBoxMultiSelectControl.Item{ Text = Strings.RECOMMENDED},
            new ComboBoxMultiSelectControl.Item{ Text = Strings.RELEASE_TYPE_ROUTINE},
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item{ Text = Strings.LIST_HDR_DPB_COMPLIANT},
            new ComboBoxMultiSelectControl.Item{ Text = Strings.SELECT_COMPONENTS_UNATTENDED},
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item{ Text = Strings.SELECT_COMPONENTS_UWP},
        };

        /// <summary>
        /// One file to fetch in DownloadSPList: the display name used in log messages, the source
        /// URL and the local target path. IsDownloaded stays false unless the download returns
        /// true.
        /// </summary>
        internal class SPDownloadInfo
        {
            public string sShortName;
            public string sURL;
            public string sDownloadPath;
            public bool IsDownloaded;

            public SPDownloadInfo(string shortName, string url, string downloadPath)
            {
                sShortName = shortName;
                sURL = url;
                sDownloadPath = downloadPath;
                IsDownloaded = false;
            }
        }
    }
}
