/*
 * Runs the get-drivers recommendations tab: it shows the recommendation data, lets the user pick
 * softpaqs, downloads them, and writes an HTML readme report into the download folder.
 * OnGetSolutions opens the selection dialog and merges recommendations from every list entry. It
 * marks the chosen items, downloads them inside a GetDrivers configuration scope, and then calls
 * ProcessDownloadedSolutions to build the report. The report splits downloaded drivers into
 * DPB-compliant and non-compliant cards, then adds the download results and advisories. Shared
 * state is reached through ViewModelLocator, mainly WfGetDriversViewModel, which holds the
 * download request list, the selected product and OS, and the recommendations lists.
 */
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Controls;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Reports;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Views;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using static global::IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class RecommendationsGetDriversViewModel : RecommendationsBaseViewModel
    {
        /// <summary>
        /// Builds the recommendations model from the UseFTP and UseAWS settings and sets the report
        /// type to the softpaq download report. It also subscribes to the clear-selection message
        /// so that clearing the multi-select combo resets this tab's data flag.
        /// </summary>
        public RecommendationsGetDriversViewModel(IDownloadSolutionService downloadSolutionService) : base(downloadSolutionService)
        {
            Recommendations = new RecommendationsGetDrivers(Properties.Settings.Default.UseFTP, Properties.Settings.Default.UseAWS);
            SolutionHtmlReportType = typeof(SolutionsHTMLReportDownloadSoftpaqs);
            // The MvvmLight token limits this handler to NotificationMessages sent with the token
            // "GetDriverClearSelectComponentMultiSelect"; other NotificationMessages do not reach
            // it.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<GalaSoft.MvvmLight.Messaging.NotificationMessage>(this, "GetDriverClearSelectComponentMultiSelect", OnClearSelectComponentsMultiSelect);
        }

        /// <summary>
        /// Only clears HasData; the recommendations model and visibility properties are left as
        /// they are.
        /// </summary>
        private void OnClearSelectComponentsMultiSelect(GalaSoft.MvvmLight.Messaging.NotificationMessage obj)
        {
            HasData = false;
        }

        /// <summary>
        /// Grid read by SaveResults for column headers and sort order; while it is null,
        /// SaveResults writes nothing.
        /// </summary>
        public DataGrid DgUpdateAllSoftpaqs { get; set; }

        /// <summary>
        /// A single static array backs the combo box for every instance of this view model, so
        /// changing an entry here affects all of them.
        /// </summary>
        static readonly Item[] _selectComponentItems = new Item[]
                {
                   new Item() { Text = Strings.SELECT_COMPONENTS_ALL, IsExclusive = true },  // exclusive element (deselect others when selected)
                   new Item() { Text = Strings.SELECT_COMPONENTS_NONE, IsExclusive = true }, // exclusive element (deselect others when selected)
                   ComboBoxMultiSelectControl.Separator,                                          // separator in the combo box
                   new Item() { Text = Strings.CRITICAL },                                        // the actual selection options
                   new Item() { Text = Strings.RECOMMENDED },
                   new Item() { Text = Strings.RELEASE_TYPE_ROUTINE },
                   ComboBoxMultiSelectControl.Separator,
                   new Item() { Text = Strings.LIST_HDR_DPB_COMPLIANT },
                   new Item() { Text = Strings.SELECT_COMPONENTS_UNATTENDED }
                };
        public IEnumerable<Item> SelectComponentItems
        {
            get { return _selectComponentItems; }
        }

        /// <summary>
        /// Appends the softpaq grid as a card holding one table. GetReportHeadersArray reads the
        /// headers and sorted column from the grid, and ResultsInHtml renders the rows using that
        /// same header list and sort column.
        /// </summary>
        public override void SaveResults(ResultsHTML s)
        {
            var vmGetDrivers = ViewModelLocator.Locator.WfGetDriversViewModel;

            // Returns before any card is started, so the output never holds a half-open card.
            if (DgUpdateAllSoftpaqs is null) return;
            // Download Task History
            s.StartCard(Strings.TAB_SOFTPAQS);
            s.StartTable(vmGetDrivers.GetReportHeadersArray(DgUpdateAllSoftpaqs, out var gridHeaders, out var sortedCol));
            s.WriteLine(vmGetDrivers.ResultsInHtml(gridHeaders, sortedCol));
            s.EndTable();
            s.EndCard();
        }

        /// <summary>
        /// Writes "&lt;ArchiveBaseName&gt;Readme.html" into the download folder. Any exception from
        /// file or report writing is logged and shown in a popup with the FailedOperation exit
        /// code, not rethrown.
        /// </summary>
        protected override void ProcessDownloadedSolutions(string appTitle, string reportTitle, string downloadFolder, List<SolutionSoftpaq> successfullyDownloaded, List<SolutionSoftpaq> failedToDownload, Solutions.JobOperation jobOperation, string systemInfoSummaryHtml = null, bool useDefaultDownloadFolder = false)
        {
            // Assigned only by SuccessfullyDownloadedSolutions; DoCreateInstallAllScript later
            // receives this value.
            SolutionSoftpaq[] installableSoftpaqs = null;
            try
            {
                var vmGetDrivers = ViewModelLocator.WfGetDriversViewModel;
                var readmeFilename = $"{vmGetDrivers.ArchiveBaseName}Readme.html";
                var reportFilePath = System.IO.Path.Combine(downloadFolder, readmeFilename);
                // OpenOrCreate keeps an existing file, so the SetLength(0) below is what truncates
                // it; without it, a shorter report would leave old bytes after its end.
                using (var stream = new System.IO.FileStream(reportFilePath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write))
                {
                    stream.SetLength(0);
                    using (var rpt = HtmlReportWriter(stream))
                    {
                        // HTML Start and App Banner
                        rpt.BeginHTML(reportTitle, true, downloadFolder);

                        // The product card is written only when summary HTML is passed, but its
                        // row comes from GetSelectedProductInfoHTML, not from
                        // systemInfoSummaryHtml itself.
                        if (!string.IsNullOrEmpty(systemInfoSummaryHtml))
                        {
                            rpt.StartCard(Strings.LIST_HDR_PRODUCT, "", false);
                            rpt.StartTable(new string[] { Strings.HP_PRODUCT_NAME_LABEL, Strings.OS_VERSION });
                            rpt.WriteLine(vmGetDrivers.GetSelectedProductInfoHTML());

                            rpt.EndTable();
                            rpt.EndCard();
                        }

                        // need to wrap the individual dt tables in "cards" instead of having one large table
                        try
                        {
                            // Driver-pack cards are only written for DownloadAndExtract. Any
                            // exception inside them is swallowed by the empty catch, so the rest
                            // of the report is still written.
                            if (jobOperation == Solutions.JobOperation.DownloadAndExtract)
                            {
                                // Drivers are split by IsDPBCompliant: compliant ones go to the
                                // driver-pack card and the rest to the non-driver-pack card;
                                // non-driver softpaqs appear in neither.
                                var customDPDriverSols = new List<SolutionSoftpaq>(successfullyDownloaded.Where(s => s.IsDriver && s.IsDPBCompliant));
                                if (customDPDriverSols != null && customDPDriverSols.Count > 0)
                                {
                                    CreateDriverPackReport(rpt, customDPDriverSols, downloadFolder, vmGetDrivers.SelectedProduct.Name);
                                }

                                var nonDPBDriverSols = new List<SolutionSoftpaq>(successfullyDownloaded.Where(s => s.IsDriver && !s.IsDPBCompliant));
                                if (nonDPBDriverSols != null && nonDPBDriverSols.Count > 0)
                                {
                                    CreateNonDriverPackReport(rpt, nonDPBDriverSols);
                                }
                            }
                        }
                        catch { }
                        // Every successfully downloaded item is listed here, including drivers
                        // already shown in the cards above.
                        rpt.StartCard(Resources.Strings.DOWNLOADED_SOFTPAQS);
                        rpt.DownloadedCustomSolutions(successfullyDownloaded);
                        installableSoftpaqs = rpt.SuccessfullyDownloadedSolutions(successfullyDownloaded, jobOperation);
                        rpt.EndCard();

                        rpt.FailedDownloadedSolutions(failedToDownload);
                        // Return codes are listed for every operation except DownloadAndInstall.
                        if (jobOperation != Solutions.JobOperation.DownloadAndInstall)
                        {
                            rpt.DownloadedSolutionsReturnCodes(successfullyDownloaded);
                        }

                        // The advisories card always gets its header row; if the advisories object
                        // or its DT table is null, the table is left empty.
                        rpt.StartCard(Strings.ADVISORIES, "", true, false);
                        rpt.StartTable(new string[]
                        {
                            Strings.LIST_HDR_TYPE,
                            Strings.LAST_UPDATED,
                            Strings.LIST_HDR_TITLE
                        });
                        var advisories = ViewModelLocator.GetDriversAdvisories.Advisories;
                        if (advisories != null && advisories.DT is System.Data.DataTable dt)
                        {
                            // Each row must carry string Type, LastUpdatedFormatted and Title
                            // columns and a CDSPlusDoc in CDSDoc; a different cell type makes a
                            // cast throw, which the outer catch reports as a failed operation.
                            foreach (System.Data.DataRow row in dt.Rows)
                            {
                                //ROW Start
                                rpt.TableRowStart();

                                //CELL Start 
                                rpt.TableCellStart((string)row["Type"]);
                                rpt.TableCellEnd();

                                //CELL Start 
                                rpt.TableCellStart((string)row["LastUpdatedFormatted"]);
                                rpt.TableCellEnd();

                                //CELL Start 
                                var WebLink = ((CDSPlusDoc)row["CDSDoc"]).WebLink();
                                rpt.TableCellLink((string)row["Title"], WebLink);
                                rpt.TableCellEnd();

                                //ROW End
                                rpt.TableRowEnd();
                            }
                        }
                        rpt.EndTable();
                        rpt.EndCard();

                        rpt.EndHTML();

                        // The install-all script is built after EndHTML, from the installable
                        // softpaqs collected for the report.
                        if (DownloadSolutionSrv.CreateInstallAllScript)
                        {
                            DownloadSolutionSrv.DoCreateInstallAllScript(installableSoftpaqs, jobOperation, downloadFolder);
                        }

                        // Unless Silent is set, the finished report path is passed to
                        // Process.Start so it opens in its associated viewer.
                        if (!Settings.Default.Silent)
                        {
                            Logger.Default.WriteLine("Launching Get Solutions results using default HTML viewer");
                            System.Diagnostics.Process.Start(reportFilePath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default.HandledException(e, true);
                PopupMsg.Show(e.Message, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Hand, ExitCodeType.FailedOperation);
            }
        }

        /// <summary>
        /// Every exception is logged as handled and not shown to the user, unlike in
        /// ProcessDownloadedSolutions. The start and completed log lines are written even when the
        /// download fails.
        /// </summary>
        public override void OnGetSolutions()
        {
            var vmLocator = ViewModelLocator.Locator;
            var vmGetDrivers = vmLocator.WfGetDriversViewModel;

            Logger.Default.WriteLine("TabRecommendationGetDrivers.OnGetSolutions started.");

            try
            {
                // With UseRepository set, the CanDownload check is skipped.
                if (Settings.Default.UseRepository || DownloadSolutionSrv.CanDownload())
                {
                    // Counts requests whose DPBCompliant text is "true" in any letter case; this
                    // number is passed to the dialog's constructor.
                    var criticalSoftpaqCount = vmGetDrivers.DownloadRequestList.Where(i => i.DPBCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase)).Count();
                    var mainWindow = (MainWindow)Application.Current.MainWindow;

                    var getSolutionsWindow = new GetSolutionGetDriversWnd(criticalSoftpaqCount)
                    {
                        Owner = (MainWindow)Application.Current.MainWindow
                    };
                    // DriverPackName is set before the dialog opens and later names the download
                    // subfolder.
                    vmLocator.GetSolutionGetDrivers.DriverPackName = vmGetDrivers.SelectedProduct.Name;
                    getSolutionsWindow.ShowDialog();
                    // An empty request list after the dialog ends the application with
                    // NoRecommendationsSelected.
                    if (vmGetDrivers.DownloadRequestList.Count < 1)
                    {
                        PopupMsg.ExitApp(ExitCodeType.NoRecommendationsSelected);
                        return;
                    }
                    if (getSolutionsWindow.ViewModel.GoDownload)
                    {
                        // ToDictionary throws on a duplicate request Id, and the catch below then
                        // logs it and stops the download.
                        var solutionsToDownload = vmLocator.WfGetDriversViewModel.DownloadRequestList.ToDictionary(r => r.Id);  // use the local variable to avoid cross-thread issues later

                        var recommendationsList = vmGetDrivers.RecommendationsList;
                        // The first list entry is cloned so that merging the later entries into it
                        // leaves the stored recommendations unchanged.
                        Recommendations recs = recommendationsList != null && recommendationsList.Count > 0 ? recommendationsList[0].Recommendations.Clone() : null;
                        vmGetDrivers.ActiveSystemID = recommendationsList[0].TRKey.SystemID;
                        vmGetDrivers.ActiveOSBitness = GetOSBitness(recommendationsList[0].TRKey);

                        if (recs != null)
                        {
                            // if there are multiple URLs then merge recommendations
                            for (int index = 1; index < recommendationsList.Count; index++)
                            {
                                recs.Merge(recommendationsList[index].Recommendations);
                            }

                            // flag selected items
                            foreach (var i in recs.Items)
                            {
                                // An item is selected only if its lowercased SolutionUriText
                                // matches a request Id key; the key itself is not lowercased, so
                                // an Id with capitals never matches.
                                i.IsSelected = !string.IsNullOrEmpty(i.SolutionUriText) && solutionsToDownload.Keys.Contains(i.SolutionUriText.ToLower());
                            }

                            // The dialog's folder is used if set, otherwise the DownloadFolder
                            // setting, and a "<DriverPackName>-Drivers" subfolder is added: folder
                            // "D:\Dl" with name "X" gives "D:\Dl\X-Drivers".
                            var downloadFolder = string.IsNullOrEmpty(vmLocator.GetSolutionGetDrivers.DownloadFolder) ?
                                                                      Settings.Default.DownloadFolder :
                                                                      vmLocator.GetSolutionGetDrivers.DownloadFolder;
                            downloadFolder = System.IO.Path.Combine(downloadFolder, $"{vmLocator.GetSolutionGetDrivers.DriverPackName}-Drivers");
                            // If the folder cannot be created, nothing is downloaded and no report
                            // is written.
                            if (DownloadSolutionSrv.CreateFolder(downloadFolder))
                            {
                                List<SolutionSoftpaq> filesDownloaded = null, failures = null;
                                using (var dl = new CfgSettings.GetDrivers()) // switch cfg to GetDrivers settings to download
                                {
                                    // The report is only built when DownloadSolutions returns
                                    // true; filesDownloaded and failures are filled through the
                                    // ref parameters.
                                    if (DownloadSolutionSrv.DownloadSolutions(recs, downloadFolder, getSolutionsWindow.ViewModel.JobOperation, ref filesDownloaded, ref failures))
                                    {
                                        var systemSummaryBld = new StringBuilder();    // System information with ID and OS/Platform
                                        systemSummaryBld.AppendFormat("{0}", vmGetDrivers.SelectedProduct.Name);
                                        systemSummaryBld.AppendFormat("<br>&nbsp;&nbsp;&nbsp;{0}", vmGetDrivers.SelectedOS.Name);
                                        // The report title is put in title case with the current
                                        // thread culture's TextInfo.
                                        TextInfo txtInfo = System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo;
                                        ProcessDownloadedSolutions(Strings.APP_TITLE, txtInfo.ToTitleCase(Strings.CREATE_DRIVER_PACK), downloadFolder, filesDownloaded, failures, getSolutionsWindow.ViewModel.JobOperation, systemSummaryBld.ToString(), useDefaultDownloadFolder: false);
                                    }
                                }
                                // Runs whether or not the download succeeded, and marks a request
                                // as downloaded only when GetSolution returns a softpaq with a
                                // non-empty DownloadedPath.
                                foreach (var r in recs.Items)
                                {
                                    if (r.IsSelected && solutionsToDownload.TryGetValue(r.SolutionUriText.ToLower(), out var original))
                                    {
                                        var installableSoftpaq = Solutions.GetSolution(r);
                                        if (installableSoftpaq != null && !string.IsNullOrEmpty(installableSoftpaq.DownloadedPath))
                                        {
                                            original.IsDownloaded = true;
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
                Logger.Default.HandledException(e, true);
            }
            Logger.Default.WriteLine("TabRecommendationsGetDrivers.OnGetSolutions completed.");
        }

        // Create list for DPB compliant drivers
        void CreateDriverPackReport(SolutionsHTMLReport rpt, List<SolutionSoftpaq> customDPDriverSols, string downloadFolder, string productName)
        {
            //Create list for DPB compliant drivers with Headers
            //SOLUTION   VERSION  SUPPORTEDPLATFORMS  COMMENTS

            rpt.StartCard(Strings.CATEGORY_DPBDRIVERS);
            if (customDPDriverSols.Count > 0)
            {
                rpt.WriteParagraph(Strings.STEP_DRIVERPACK_REPORT_NOTES_P1);
                rpt.WriteParagraph(Strings.STEP_DRIVERPACK_REPORT_NOTES_P3);
                rpt.StartTable(new string[] { Strings.SOLUTION, Strings.LIST_HDR_VERSION, Strings.SUPPORTED_PLATFORMS, Strings.LIST_HDR_COMMENTS });

                rpt.TableRowStart();
                // first row is a hack for a text title within a table.
                rpt.TableCellLink(Strings.CATEGORY_DPBDRIVERS, downloadFolder);
                rpt.TableCell(string.Empty, false);
                rpt.TableCell(productName, false);
                rpt.TableCell("", false);
                rpt.TableRowEnd();
                rpt.TableRowSeparator(Strings.CONTENTS);
                // Only the first softpaq with a given Info.Id gets a row; later ones are skipped.
                var seenNames = new HashSet<string>();
                foreach (var p in customDPDriverSols)
                {
                    if (!seenNames.Contains(p.Info.Id))
                    {
                        seenNames.Add(p.Info.Id);
                        rpt.TableRowStart();
                        // The recommendation's ReferenceVersion is shown; if it is null or empty,
                        // the softpaq's own Info.Version is used.
                        var solVersion = p.TheRecommendation.ReferenceVersion;
                        if (string.IsNullOrEmpty(solVersion))
                        {
                            solVersion = p.Info.Version;
                        }
                        // If SolutionNameLink returns null, the name is plain text; otherwise it
                        // is a link. In both cases the uppercased Id below links to the local
                        // release notes.
                        var link = rpt.SolutionNameLink(p, Solutions.JobOperation.DownloadAndExtract);
                        if (link == null)
                        {
                            rpt.TableCellStart(p.Info.Name);
                        }
                        else
                        {
                            rpt.TableCellStart(string.Empty);
                            rpt.WriteLink(p.Info.Name, link);
                        }
                        rpt.WriteNewLine();
                        rpt.WriteLink(p.Info.Id.ToUpper(), rpt.LocalReleaseNotesLink(p));
                        rpt.TableCellEnd();
                        rpt.TableCell(solVersion, false);
                        rpt.TableCell(string.Empty, false);
                        rpt.TableCell(rpt.Comments(p, Solutions.JobOperation.DownloadAndExtract), false, false);
                        rpt.TableRowEnd();
                    }
                }
                rpt.EndTable();
            }
            // The closing paragraph is written even when the list is empty and no table was
            // started.
            rpt.WriteParagraph(Strings.STEP_DRIVERPACK_END_REPORT_NOTES);
            rpt.EndCard();
        }

        // Create list for non DPB compliant drivers
        void CreateNonDriverPackReport(SolutionsHTMLReport rpt, List<SolutionSoftpaq> nonDPBDriverSols)
        {
            rpt.StartCard(Strings.CATEGORY_NONDPBDRIVERS);
            if (nonDPBDriverSols.Count > 0)
            {
                rpt.WriteParagraph(Strings.STEP_DRIVERPACK_NONDPBDRIVERS_REPORT_NOTES);
                rpt.SuccessfullyDownloadedSolutions(nonDPBDriverSols, Solutions.JobOperation.DownloadAndExtract);
            }
            rpt.WriteParagraph(Strings.STEP_DRIVERPACK_END_REPORT_NOTES);
            rpt.EndCard();
        }

        /// <summary>
        /// Always hides the tab first and clears HasData. Only with showData are the
        /// recommendations filled from the seven summary view models and the tab shown and
        /// selected. SetDisplayDataFunc then gets showData either way.
        /// </summary>
        public override void SetDisplayData(bool showData = true)
        {
            UiVisibility = Visibility.Collapsed;
            ContentVisibility = Visibility.Collapsed;
            HasData = false;
            if (showData)
            {
                Logger.Default.WriteLine("Setting up Create Driver Pack Tab information");
                // IsUpdated is reset before the info is loaded, while the tab is still hidden.
                IsUpdated = false;

                Recommendations.SetInfo(
                    ViewModelLocator.SummaryGetDrivers.SystemInfo,
                    ViewModelLocator.GetDriversSecurity.SecurityCenter,
                    ViewModelLocator.GetDriversSoftware.SoftwareInstalled,
                    ViewModelLocator.GetDriversFirmware.Firmware,
                    ViewModelLocator.GetDriversQfes.Qfes,
                    ViewModelLocator.GetDriversBiosSettings.BiosSettings,
                    ViewModelLocator.GetDriversDrivers.DevicesInfo);

                UiVisibility = Visibility.Visible;
                ContentVisibility = Visibility.Visible;
                IsSelected = true;
                HasData = true;
            }
            SetDisplayDataFunc?.Invoke(showData);
        }

        /// <summary>
        /// Makes the tab visible and calls SetDisplayDataFunc with true; HasData and the
        /// recommendations model are not changed.
        /// </summary>
        public override void SetDisplayData(string filters)
        {
            Logger.Default.WriteLine("Setting up Software grid filter");
            var vmLocator = ViewModelLocator.Locator;

            UiVisibility = Visibility.Visible;
            ContentVisibility = Visibility.Visible;
            SetDisplayDataFunc?.Invoke(true);
        }

        /// <summary>
        /// Makes the tab visible and hands the compare filter to SetDisplayDataCompareFilterFunc,
        /// if one is set.
        /// </summary>
        public void SetDisplayData(CompareFilter compareFilter)
        {
            UiVisibility = Visibility.Visible;
            ContentVisibility = Visibility.Visible;
            SetDisplayDataCompareFilterFunc?.Invoke(compareFilter);        // apply filters
        }

        /// <summary>
        /// maps the OS version and architecture to a short OS code
        /// </summary>
        private string GetOSBitness(TRKey trkey)
        {
            string result;
            // The embedded branch only changes the result for OS version "6.1".
            bool isEmbeddedOS = !string.IsNullOrEmpty(trkey.OSBranch) && trkey.OSBranch == OSWindows.BRANCH_EMBEDDED;
            // Any architecture other than ARCHITECTURE_32 takes the 64 result, and an unmatched OS
            // version gives "wt64". For example, "10.0" on 64-bit with a CVA name of "21H2" gives
            // "wt64_21H2", and with an empty name gives "wt64".
            switch (trkey.OSVersion)
            {
                case "10.0":
                    var cvaOSversion = GetOsCvaVersionName(trkey);
                    // Equals is called on OSArchitecture, so a null architecture throws here and
                    // in the "6.3" and "6.1" cases.
                    if (trkey.OSArchitecture.Equals(OSWindows.ARCHITECTURE_32))
                    {
                        if (string.IsNullOrEmpty(cvaOSversion))
                            result = "wt32";
                        else
                            result = "wt32_" + cvaOSversion;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(cvaOSversion))
                            result = "wt64";
                        else
                            result = "wt64_" + cvaOSversion;
                    }
                    break;
                case "6.3":
                    result = trkey.OSArchitecture.Equals(OSWindows.ARCHITECTURE_32) ? "w8132" : "w8164";
                    break;
                case "6.1":
                    if (trkey.OSArchitecture.Equals(OSWindows.ARCHITECTURE_32))
                    {
                        result = isEmbeddedOS ? "posready732" : "w732";
                    }
                    else
                    {
                        result = isEmbeddedOS ? "posready764" : "w764";
                    }
                    break;
                default:
                    result = "wt64";
                    break;
            }
            return result;
        }

        /// <summary>
        /// get the OS version in CVA format WINDOWS_INFO.OSNAME, WINDOWS_INFO.RELEASEID, WINDOWS_INFO.DISPLAYVERSION
        /// </summary>
        private string GetOsCvaVersionName(TRKey trkey)
        {
            // An empty ReleaseId returns empty even when DisplayVersion is set, which leaves the
            // bare "wt32" or "wt64" codes.
            if (trkey.IsNull() || trkey.ReleaseId.IsNullOrEmpty()) return string.Empty;
            if (trkey.DisplayVersion.IsNotNullOrEmpty())
            {
                // A DisplayVersion of "20h2" in any letter case is replaced by the ReleaseId. For
                // example, ReleaseId "R1" with "20H2" gives "R1", while "21H1" is returned as is.
                if (trkey.DisplayVersion.EqualsIgnoreCase("20h2")) return trkey.ReleaseId;
                return trkey.DisplayVersion;
            }
            return trkey.ReleaseId;
        }
    }
}
