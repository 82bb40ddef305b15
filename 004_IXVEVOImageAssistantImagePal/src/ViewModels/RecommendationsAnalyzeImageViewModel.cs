/*
 * Drives the recommendations tab for an analyzed image. It builds the recommendation list from the
 * other analysis view models, groups recommendations by softpaq id for a softpaq view, and
 * switches between component and softpaq layouts. In silent runs it either writes a per-softpaq
 * CSV status report, or selects items from a list file or command-line options and then downloads
 * solutions through a modal dialog and the download service. SetDisplayData fills the softpaq
 * grouping dictionary, and the IsAnyRecommendation queries return false until it has run. A
 * converter at the end shows softpaq-level details only on the first recommendation of each
 * softpaq id.
 */
using GalaSoft.MvvmLight.Command;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Controls;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.Models;
using static IXVEVO.ImageAssistant.ImagePal.Models.Softpaq;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Reports;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Z.ExtensionMethods;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// Extends the base recommendations view model with analysis-specific list building,
    /// silent-mode handling, report output and the component/softpaq view switch.
    /// </summary>
    public class RecommendationsAnalyzeImageViewModel : RecommendationsBaseViewModel
    {
        #region Variables
        /// <summary>
        /// Created lazily, once, by the RadioButtonUpdateViewCommand getter.
        /// </summary>
        RelayCommand<string> onRadioButtonUpdateViewCommand;
        /// <summary>
        /// Static entries for the multi-select component combo box, shared by every instance. The
        /// first two entries are exclusive choices, and the separators split the rest into
        /// priority, compliance and UWP groups.
        /// </summary>
        static readonly IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl.Item[] MultiSelectComponentItems = new IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl.Item[] {
            new IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl.Item() {
                Text = Strings.SELECT_COMPONENTS_ALL,
                IsExclusive = true
            },
            new IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl.Item() {
                Text = Strings.SELECT_COMPONENTS_NONE,
                IsExclusive = true
            },
            IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl.Separator,
            new IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl.Item() {
                Text = Strings.CRITICAL
            },
            new IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl.Item() {
                Text = Strings.UPDATE_RECOMMENDED
            },
            new IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl.Item() {
                Text = Strings.INSTALL_RECOMMENDED
            },
            IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl.Separator,
            new IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl.Item() {
                Text = Strings.LIST_HDR_DPB_COMPLIANT
            },
            new IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl.Item() {
                Text = Strings.SELECT_COMPONENTS_UNATTENDED
            },
            IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl.Separator,
            new IXVEVO.ImageAssistant.ImagePal.Controls.ComboBoxMultiSelectControl.Item() {
                Text = Strings.SELECT_COMPONENTS_UWP
            }
        };
        #endregion

        #region Public Properties
        /// <summary>
        /// Starts Hidden and is recomputed by SetDefaultLayout from the saved softpaq-view setting.
        /// </summary>
        public System.Windows.Visibility ComponentViewVisibility
        {
            get { return _componentViewVisibility; }
            set { Set(() => ComponentViewVisibility, ref _componentViewVisibility, value); }
        }
        private System.Windows.Visibility _componentViewVisibility = System.Windows.Visibility.Hidden;

        /// <summary>
        /// Both radio-button properties share the single field _isSoftPaqView, so checking one view
        /// always unchecks the other.
        /// </summary>
        public bool SoftPaqViewIsChecked
        {
            get { return _isSoftPaqView; }
            set { Set(() => SoftPaqViewIsChecked, ref _isSoftPaqView, value); }
        }
        bool _isSoftPaqView;
        /// <summary>
        /// Reads and writes the negation of the shared field: setting this to true stores false in
        /// _isSoftPaqView.
        /// </summary>
        public bool ComponentViewIsChecked
        {
            get { return !_isSoftPaqView; }
            set { Set(() => SoftPaqViewIsChecked, ref _isSoftPaqView, !value); }
        }

        public int SoftpaqColumnIndex
        {
            get { return _softpaqColumnIndex; }
            set { Set(() => SoftpaqColumnIndex, ref _softpaqColumnIndex, value); }
        }
        int _softpaqColumnIndex;
        #endregion

        /// <summary>
        /// Tags passed by the radio buttons to ExecuteOnRadioButtonUpdateViewCommand. Any tag other
        /// than VIEW_TAG_SOFTPAQ falls through to the component view.
        /// </summary>
        public const string VIEW_TAG_COMPONENT = "Component";
        public const string VIEW_TAG_SOFTPAQ = "Softpaq";

        /// <summary>
        /// Creates the analysis recommendations from the FTP and AWS settings and selects the
        /// analysis HTML report type. It then applies the saved view layout before wiring the
        /// component-selection command.
        /// </summary>
        public RecommendationsAnalyzeImageViewModel(IDownloadSolutionService downloadSolutionService) : base(downloadSolutionService)
        {
            Recommendations = new RecommendationsAnalysis(Settings.Default.UseFTP, Settings.Default.UseAWS, true);
            SolutionHtmlReportType = typeof(SolutionsHTMLReportAnalysis);
            SetDefaultLayout();
            SelectComponentChangedCommand = new RelayCommand<object>(OnSelectComponentChanged);
        }

        /// <summary>
        /// Collapses all recommendations into one status per softpaq id. Several recommendations
        /// can share an id, and the merge gives NewerVersionAvailable precedence over UpToDate, and
        /// UpToDate precedence over NotInstalled. Example: an Unknown item with a target version
        /// yields UpToDate, and a later update item for the same id overwrites it with
        /// NewerVersionAvailable. In the reverse order the stored NewerVersionAvailable is kept.
        /// </summary>
        internal Dictionary<string, Status> SoftpaqReport()
        {
            Dictionary<string, Status> results = new Dictionary<string, Status>();
            foreach (var item in Recommendations.Items)
            {
                if (!string.IsNullOrEmpty(item.SoftpaqName))
                {
                    // Items whose solution lookup returns null, or returns a solution without
                    // Info, are left out of the report.
                    SolutionSoftpaq sp = Solutions.GetSolution(item);
                    if (sp != null && sp.Info != null)
                    {
                        // NOTE: Some recommendations are not getting the recommendationType set when parsed from the Recommendations.json file. For those, we need to check
                        // if installed version is empty or not to determine if the softpaq is installed.
                        var status = Status.NotInstalled; // Default
                        // An update type wins outright. Any non-update type other than
                        // Unknown-with-target-version keeps the NotInstalled default.
                        if (item.RecommendationType.IsUpdate())
                        {
                            status = Status.NewerVersionAvailable;
                        }
                        else if (item.RecommendationType == RecommendationType.Unknown && !string.IsNullOrEmpty(item.TargetVersion))
                        {
                            status = Status.UpToDate;
                        }
                        // Merge with an earlier entry for this id. An UpToDate result yields only
                        // to a stored NewerVersionAvailable, and a NotInstalled result always
                        // keeps whatever is stored. A NewerVersionAvailable result overwrites
                        // unconditionally.
                        if (results.ContainsKey(sp.Info.Id))
                        {
                            Status current = results[sp.Info.Id];
                            if (status == Status.UpToDate)
                            {
                                if (current == Status.NewerVersionAvailable)
                                {
                                    status = current;
                                }
                            }
                            else if (status == Status.NotInstalled)
                            {
                                status = current;
                            }
                        }
                        results[sp.Info.Id] = status;
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Writes SoftpaqReport.csv with one row per softpaq from SoftpaqReport. It uses the
        /// configured report folder when one is set, and the program data folder otherwise. Nothing
        /// is written when Recommendations or its Items are null.
        /// </summary>
        private void HandleAutoReport()
        {
            if (Recommendations?.Items != null)
            {
                var report = SoftpaqReport();
                string path;
                if (!CfgSettings.Default.GetReportFolder(out path))
                {
                    path = CfgSettings.Default.ProgramDataFolder();
                }
                // The header row defines eight columns, and each data row below must keep the same
                // order.
                using (ReportCSV fout = new ReportCSV(Path.Combine(path, "SoftpaqReport.csv")))
                {
                    fout.WriteLine("{0},{1},{2},{3},{4},{5},{6},{7}",
                        Strings.LIST_HDR_INSTALLATION_STATUS,
                        Strings.LIST_HDR_NAME,
                        Strings.LIST_HDR_VERSION,
                        Strings.LIST_HDR_PRIORITY,
                        Strings.CATEGORY,
                        Strings.LIST_HDR_SIZE_KB,
                        Strings.LIST_HDR_RELEASE_DATE,
                        Strings.LIST_HDR_SOFTPAQ);
                    // OrderBy sorts on the Status enum's underlying value, so rows come out
                    // grouped by status in the enum's declaration order.
                    foreach (var l in report.OrderBy(k => k.Value))
                    {
                        // Looks the solution up again by id. The ids here come from SoftpaqReport,
                        // which only added ids whose solution had Info.
                        var sp = Solutions.GetSolution(l.Key, false);
                        // Any status other than NewerVersionAvailable or NotInstalled is printed
                        // as up to date. Text fields go through Sanitize, the release date is
                        // written as-is, and the id is lower-cased.
                        fout.WriteLine("{0},{1},{2},{3},{4},{5},{6},{7}",
                            l.Value == Status.NewerVersionAvailable ? Strings.NEWER_VERSION_AVAILABLE :
                                (l.Value == Status.NotInstalled ? Strings.NOT_INSTALLED : Strings.STATUS_UPTODATE),
                            ReportCSV.Sanitize(sp.Info.Name),
                            ReportCSV.Sanitize(sp.Info.Version),
                            ReportCSV.Sanitize(sp.Info.ReleaseType),
                            ReportCSV.Sanitize(sp.Info.Category),
                            ReportCSV.SizeInKb(sp.Info.Size),
                            sp.Info.DateReleased,
                            sp.Info.Id.ToLower()
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Runs the download flow: pick the BIOS password usage, show the options dialog, then
        /// either exit when nothing is checked or download into the chosen folder and process the
        /// results. Any exception is logged and swallowed, so callers never see a failure from this
        /// method.
        /// </summary>
        public override void OnGetSolutions()
        {
            try
            {
                // The nullable flags are compared with == true, so a null counts as false. WithSPM
                // is chosen only when both flags are true.
                DownloadSolutionSrv.BiosAdminPasswordUsage = ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.IsBeamEnabled == true &&
                    ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.IsSecurePlatformManagementProvisioned == true ?
                    PasswordBIOSAdmin.Usage.WithSPM : PasswordBIOSAdmin.Usage.WithoutSPM;
                // Nothing happens unless a repository is in use or the service reports that it can
                // download.
                if (Settings.Default.UseRepository || DownloadSolutionSrv.CanDownload())
                {
                    // Defaults used when there is no main view model: the target is treated as
                    // remote and the computer name is empty.
                    bool isLocalTarget = false;
                    string computerName = string.Empty;
                    if (ViewModelLocator.MainViewModel != null)
                    {
                        CfgSettings.Default.CurrentProductName = ViewModelLocator.MainViewModel.CurrentWorkFlow.TargetInfo.ProductName;
                        isLocalTarget = ViewModelLocator.MainViewModel.CurrentWorkFlow.TargetIsThisComputer;
                        computerName = ViewModelLocator.MainViewModel.CurrentWorkFlow.TargetInfo.ComputerName;
                    }
                    // The elevation flag passed to the dialog is true only when the target is this
                    // computer and the process is elevated.
                    GetSolutionAnalyzeImageWnd dlg = new GetSolutionAnalyzeImageWnd(Settings.Default.DownloadFolder, isLocalTarget && UACHelper.IsProcessElevated,
                        DownloadSolutionSrv.BiosAdminPasswordUsage)
                    {
                        Owner = (MainWindow)Application.Current.MainWindow
                    };
                    // A BIOS admin password is requested only when the beam flag is not true and
                    // the recommendations say one is required.
                    dlg.ViewModel.Initialize(AppParam.Action, ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.IsBeamEnabled != true &&
                        Recommendations.IsBIOSAdminPasswordRequired());
                    // ShowDialog blocks until the dialog closes. Everything below reads the
                    // choices the user left in the dialog's view model.
                    dlg.ShowDialog();
                    // This check runs before the dialog's GoDownload flag is read. With zero
                    // checked items the app exits with NoRecommendationsSelected, even if the user
                    // cancelled.
                    if (Recommendations.TotalItemsChecked < 1)
                    {
                        if (ViewModelLocator.MainViewModel != null)
                        {
                            OperationStatusMessage.Send(SubOperationType.DownloadSoftpaq, LastOperationStatusType.Success,
                                "ERR_NO_RECOMMENDATIONS_SELECTED", ViewModelLocator.MainViewModel.CurrentWorkFlow);
                        }
                        PopupMsg.ExitApp(ExitCodeType.NoRecommendationsSelected);
                    }
                    else if (dlg.ViewModel.GoDownload && DownloadSolutionSrv.CreateFolder(dlg.ViewModel.DownloadFolder))
                    {
                        // Password files are written only without SPM. The null-conditional calls
                        // skip writing when the dialog produced no password object. The settings
                        // choose between writing supplied password data and creating a file from
                        // the IPC parameter.
                        if (dlg.ViewModel.BIOSAdminPasswordUsage != PasswordBIOSAdmin.Usage.WithSPM)
                        {
                            if (Settings.Default.UseBIOSPwdData)
                            {
                                dlg.ViewModel.BIOSAdminPassword?.WritePasswordFile(dlg.ViewModel.DownloadFolder, Settings.Default.BIOSPwdData);
                            }
                            else
                            {
                                dlg.ViewModel.BIOSAdminPassword?.CreatePasswordFile(dlg.ViewModel.DownloadFolder, AppParam.IPC,
                                    Settings.Default.BIOSPwdFile);
                            }
                        }
                        // Filled by DownloadSolutions through the ref parameters.
                        List<SolutionSoftpaq> successes = null;
                        List<SolutionSoftpaq> failures = null;
                        // The download runs only when a main view model exists. If it is missing,
                        // or the download returns false, the branch below reports the cancellation
                        // instead.
                        if (ViewModelLocator.MainViewModel != null && DownloadSolutionSrv.DownloadSolutions(Recommendations,
                            dlg.ViewModel.DownloadFolder, dlg.ViewModel.JobOperation, ref successes, ref failures, false, dlg.ViewModel.BIOSAdminPassword))
                        {
                            var title = string.Format(Strings.SOLUTIONS_FOR_FMT, computerName);
                            ProcessDownloadedSolutions(Strings.APP_TITLE, title, dlg.ViewModel.DownloadFolder, successes, failures, dlg.ViewModel.JobOperation,
                                ViewModelLocator.MainViewModel.CurrentWorkFlow.SummaryViewModel.SystemInfo.ResultsInHtml);
                            // Failed downloads set a failing process exit code, but the successful
                            // ones have already been processed above.
                            if (failures.IsNotNullOrEmpty())
                            {
                                Environment.ExitCode = (int)ExitCodeType.FailedToDownloadSoftpaq;
                            }
                        }
                        else if (ViewModelLocator.MainViewModel != null)
                        {
                            // The cancellation is sent as a Success-type status message carrying
                            // the literal text "Download Cancelled".
                            OperationStatusMessage.Send(SubOperationType.DownloadSoftpaq, LastOperationStatusType.Success, "Download Cancelled",
                                ViewModelLocator.MainViewModel.CurrentWorkFlow);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex);
            }
        }

        /// <summary>
        /// Chooses one of three silent paths: an auto report, a selection from a softpaq list file,
        /// or a selection from command-line options. Unless the auto report ran, it then downloads
        /// or rebuilds the HTML results. Always returns true.
        /// </summary>
        internal override bool HandleSilentOperations(object sender)
        {
            // The auto report runs only when no job action was given and the saved action equals
            // the auto-report string. In that case no download or HTML rebuild follows.
            if (AppParam.Action == Solutions.JobOperation.None &&
                Settings.Default.Action == AppParam.STR_ACTION_AUTOREPORT)
            {
                HandleAutoReport();
            }
            else
            {
                // A list file replaces the option-based selection entirely, including the base
                // class's handling.
                if (!string.IsNullOrEmpty(AppParam.SPListFile))
                {
                    SelectItemsInSPList();
                }
                else
                {
                    base.HandleSilentOperations(sender);
                    // After the base selection, the critical option checks the critical items
                    // limited to the given categories. When All is not among the install types,
                    // each of the two type filters that is present unselects the non-matching
                    // items, and both can apply together.
                    if (AppParam.Selections.Contains(RecommendationsAnalysis.SelectComponentsOption.Critical))
                    {
                        ((RecommendationsAnalysis)Recommendations).CheckCritical(true, AppParam.Categories);
                    }
                    if (!AppParam.InstallTypes.Contains(AppParam.InstallType.All))
                    {
                        if (AppParam.InstallTypes.Contains(AppParam.InstallType.AutoInstallable))
                        {
                            ((RecommendationsAnalysis)Recommendations).UnselectNonSSM();
                        }
                        if (AppParam.InstallTypes.Contains(AppParam.InstallType.InfInstallable))
                        {
                            ((RecommendationsAnalysis)Recommendations).UnselectNonInf();
                        }
                    }
                    // The UWP setting is applied only when the parameter was actually given.
                    if (AppParam.Uwp.HasValue)
                    {
                        Recommendations.CheckUwp(AppParam.Uwp.Value);
                    }
                }
                // With a job action the download flow runs. Otherwise only the HTML results are
                // rebuilt.
                if (AppParam.Action != Solutions.JobOperation.None)
                {
                    OnGetSolutions();
                }
                else
                {
                    Recommendations.BuildHtmlResults(true);
                }
            }
            return true;
        }

        /// <summary>
        /// Reads one softpaq number per line, as UTF-8 with byte-order-mark detection. int.TryParse
        /// allows surrounding white space, and only values from 10000 to 999999 are kept: "12345"
        /// is kept, while "9999" and "abc" are dropped. FileMode.Open throws if the file does not
        /// exist.
        /// </summary>
        public void SelectItemsInSPList()
        {
            using (FileStream fstrm = new FileStream(AppParam.SPListFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                StreamReader sr = new StreamReader(fstrm, System.Text.Encoding.UTF8, true);
                List<int> softPaqsInSpList = new List<int>();
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (int.TryParse(line, out int value) && value >= 10000 && value <= 999999)
                    {
                        softPaqsInSpList.Add(value);
                    }
                }
                // Every item is unselected first, so a file with no valid lines leaves nothing
                // selected.
                Recommendations.Items.ToList().ForEach(r => r.IsSelected = false);
                if (softPaqsInSpList.Any())
                {
                    // Selects each item whose softpaq id appears in the list. List ids with no
                    // matching item are ignored.
                    Recommendations.Items.Where(r => softPaqsInSpList.Contains(r.SoftpaqIdAsInt)).ToList()
                        .ForEach(r => r.IsSelected = true);
                }
            }
        }
        /// <summary>
        /// Rebuilds the HTML rows using the silent setting and writes them inside a card and a
        /// nine-column table. The sixth header is a run of non-breaking spaces, so that column's
        /// title renders blank.
        /// </summary>
        public override void SaveResults(ResultsHTML s)
        {
            Recommendations.BuildHtmlResults(Settings.Default.Silent);
            s.StartCard(Strings.RECOMMENDATIONS, "", false, true);
            s.StartTable(new[] { Strings.LIST_HDR_COMPONENTS, Strings.LIST_HDR_COMMENTS, Strings.LIST_HDR_TARGET_CONFIG2,
                Strings.LIST_HDR_REFERENCE_CONFIG2, Strings.LIST_HDR_SOFTPAQ, "&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp", Strings.LIST_HDR_RELEASE_TYPE,
                Strings.LIST_HDR_INSTALL_TYPE_SUPPORTED, Strings.LIST_HDR_INSTALL_NOTES }, false);
            s.WriteLine(Recommendations.ResultsInHtml);
            s.EndTable();
            s.EndCard();
        }

        /// <summary>
        /// Hides the tab first, and fills it only when showData is true and the reference-info flag
        /// is set. Otherwise the UI stays collapsed and the softpaq data is not rebuilt.
        /// </summary>
        public override void SetDisplayData(bool showData = true)
        {
            UiVisibility = Visibility.Collapsed;
            if (showData && TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                Logger.Default.WriteLine("Setting up Recommendations Tab information");
                IsUpdated = false;
                UiVisibility = Visibility.Visible;
                // Takes its inputs from the other analysis view models through the locator, so
                // those must already hold their results.
                RecommendationsSource = Recommendations.SetInfo(ViewModelLocator.SummaryAnalyzeImage.SystemInfo,
                    ViewModelLocator.AnalyzeImageSecurity.SecurityCenter, ViewModelLocator.AnalyzeImageSoftware.SoftwareInstalled,
                    ViewModelLocator.AnalyzeImageFirmware.Firmware, ViewModelLocator.AnalyzeImageQfes.Qfes,
                    ViewModelLocator.AnalyzeImageBiosSettings.BiosSettings, ViewModelLocator.AnalyzeImageDrivers.DevicesInfo);
                NoDataLabelVisibility = RecommendationsSource.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
                // Builds the softpaq view. The first recommendation seen for each positive softpaq
                // id goes into the list, and every recommendation with that id goes into the
                // dictionary. Example: A(100), B(100) and C(0) give the list [A] and the
                // dictionary {100: [A, B]}, and C is skipped.
                ObservableCollection<Recommendation> softpaqSource = new ObservableCollection<Recommendation>();
                RecommendationComponentDictionary = new Dictionary<int, AnalyzeImageSoftpaqViewDictionaryEntry>();
                foreach (var item in RecommendationsSource)
                {
                    var recommendation = item as Recommendation;
                    if (recommendation != null && recommendation.SoftpaqIdAsInt > 0 && softpaqSource != null)
                    {
                        if (!RecommendationComponentDictionary.ContainsKey(recommendation.SoftpaqIdAsInt))
                        {
                            softpaqSource.Add(recommendation);
                            List<Recommendation> rc = new List<Recommendation>();
                            rc.Add(recommendation);
                            RecommendationComponentDictionary.Add(recommendation.SoftpaqIdAsInt, new AnalyzeImageSoftpaqViewDictionaryEntry(rc));
                        }
                        else
                        {
                            if (RecommendationComponentDictionary.TryGetValue(recommendation.SoftpaqIdAsInt,
                                out AnalyzeImageSoftpaqViewDictionaryEntry dictionaryItem))
                            {
                                // The Contains check keeps the same recommendation from being
                                // added twice under one id.
                                if (!dictionaryItem.Items.Contains(recommendation)) dictionaryItem.Items.Add(recommendation);
                            }
                        }
                    }
                }
                SoftpaqViewSource = softpaqSource;
                // Runs the optional display callback once the sources are set.
                SetDisplayDataFunc?.Invoke(true);
                ContentVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Maps a softpaq id to all recommendations sharing it. It is null until SetDisplayData
        /// runs and is replaced on every run.
        /// </summary>
        public Dictionary<int, AnalyzeImageSoftpaqViewDictionaryEntry> RecommendationComponentDictionary;

        /// <summary>
        /// The six IsAny queries share one shape: false when the dictionary is null or the id is
        /// unknown, otherwise true if any grouped recommendation matches. This one matches on a
        /// visible DPB-compliant marker.
        /// </summary>
        public bool IsAnyRecommendationInSoftpaqDpbCompliant(int SoftpaqID)
        {
            if (RecommendationComponentDictionary != null)
            {
                if (RecommendationComponentDictionary.TryGetValue(SoftpaqID, out AnalyzeImageSoftpaqViewDictionaryEntry item))
                {
                    return item.Items.Any(r => r.SoftpaqDPBCompliantVisibility == Visibility.Visible);
                }
            }
            return false;
        }

        /// <summary>
        /// Matches when any recommendation under the id shows its SSM-compliant marker.
        /// </summary>
        public bool IsAnyRecommendationInSoftpaqSsmCompliant(int SoftpaqID)
        {
            if (RecommendationComponentDictionary != null)
            {
                if (RecommendationComponentDictionary.TryGetValue(SoftpaqID, out AnalyzeImageSoftpaqViewDictionaryEntry item))
                {
                    return item.Items.Any(r => r.SoftpaqSSMCompliantVisibility == Visibility.Visible);
                }
            }
            return false;
        }

        /// <summary>
        /// Matches when any recommendation under the id compares as OutOfDate.
        /// </summary>
        public bool IsAnyRecommendationUpdateRecommended(int SoftpaqID)
        {
            if (RecommendationComponentDictionary != null)
            {
                if (RecommendationComponentDictionary.TryGetValue(SoftpaqID, out AnalyzeImageSoftpaqViewDictionaryEntry item))
                {
                    return item.Items.Any(r => r.ImageId == CompareResultType.OutOfDate);
                }
            }
            return false;
        }

        /// <summary>
        /// Matches when any recommendation under the id compares as OnlyInBase.
        /// </summary>
        public bool IsAnyRecommendationInstallRecommended(int SoftpaqID)
        {
            if (RecommendationComponentDictionary != null)
            {
                if (RecommendationComponentDictionary.TryGetValue(SoftpaqID, out AnalyzeImageSoftpaqViewDictionaryEntry item))
                {
                    return item.Items.Any(r => r.ImageId == CompareResultType.OnlyInBase);
                }
            }
            return false;
        }

        /// <summary>
        /// Matches when any recommendation under the id has a critical recommendation type.
        /// </summary>
        public bool IsAnyRecommendationInSoftpaqCritical(int SoftpaqID)
        {
            if (RecommendationComponentDictionary != null)
            {
                if (RecommendationComponentDictionary.TryGetValue(SoftpaqID, out AnalyzeImageSoftpaqViewDictionaryEntry item))
                {
                    return item.Items.Any(r => RecommendationTypeMethods.IsCritical(r.RecommendationType));
                }
            }
            return false;
        }

        /// <summary>
        /// Matches when any recommendation under the id is flagged as UWP.
        /// </summary>
        public bool IsAnyRecommendationInSoftpaqUwp(int SoftpaqID)
        {
            if (RecommendationComponentDictionary != null)
            {
                if (RecommendationComponentDictionary.TryGetValue(SoftpaqID, out AnalyzeImageSoftpaqViewDictionaryEntry item))
                {
                    return item.Items.Any(r => r.IsUwp);
                }
            }
            return false;
        }

        /// <summary>
        /// The command is created on first access and reused afterwards.
        /// </summary>
        public RelayCommand<string> RadioButtonUpdateViewCommand
        {
            get
            {
                return onRadioButtonUpdateViewCommand ?? (onRadioButtonUpdateViewCommand = new RelayCommand<string>(tag =>
                {
                    ExecuteOnRadioButtonUpdateViewCommand(tag);
                }));
            }
        }

        /// <summary>
        /// Clears all grouping first. The softpaq tag saves the softpaq view with no grouping, and
        /// any other tag groups by category and saves the component view. The layout is then
        /// reapplied from that saved setting, and the tab's selector and group check boxes are
        /// refreshed when the tab is a TabRecommendationAnalysis.
        /// </summary>
        private void ExecuteOnRadioButtonUpdateViewCommand(string tag)
        {
            Recommendations.ItemsView.GroupDescriptions.Clear();
            switch (tag)
            {
                case VIEW_TAG_SOFTPAQ:
                    Settings.Default.StartInSoftPaqView = true;
                    break;
                case VIEW_TAG_COMPONENT:
                default:
                    Recommendations.ItemsView.GroupDescriptions.Add(new PropertyGroupDescription(ViewModels.Recommendations.PROP_NAME_CATEGORY));
                    Settings.Default.StartInSoftPaqView = false;
                    break;
            }
            SetDefaultLayout();
            (TabRecommendation as TabRecommendationAnalysis)?.UpdateRecommendationSelector();
            (TabRecommendation as TabRecommendationAnalysis)?.UpdateGroupCheckBoxes();
        }

        /// <summary>
        /// SetDefaultLayout always sets this to the component tag, whichever view is active.
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Reads the persisted view choice. The component view is visible only when the softpaq
        /// view is not checked.
        /// </summary>
        private void SetDefaultLayout()
        {
            GroupName = VIEW_TAG_COMPONENT;
            SoftPaqViewIsChecked = Settings.Default.StartInSoftPaqView;
            ComponentViewVisibility = SoftPaqViewIsChecked ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>
        /// Null until SetDisplayData builds it.
        /// </summary>
        public ObservableCollection<Recommendation> SoftpaqViewSource
        {
            get { return _softpaqCollection; }
            set { Set(() => SoftpaqViewSource, ref _softpaqCollection, value); }
        }
        ObservableCollection<Recommendation> _softpaqCollection = null;

        /// <summary>
        /// Exposes the shared static array, so every instance returns the same items.
        /// </summary>
        public IEnumerable<ComboBoxMultiSelectControl.Item> SelectComponentItems => MultiSelectComponentItems;
    }

    /// <summary>
    /// Shows softpaq-level cells only on the first recommendation of each softpaq id. It searches
    /// the locator's analysis view model rather than the bound item's source. Example: with items
    /// A(200) and B(200), A gets Visible and B gets Collapsed.
    /// </summary>
    public sealed class RecommendationSoftpaqViewToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = Visibility.Collapsed;
            if (value is Recommendation recommendation)
            {
                // An id of 0 means the recommendation has no softpaq, so nothing is shown.
                if (recommendation.SoftpaqIdAsInt == 0)
                {
                    return result;
                }
                var items =
                        ViewModelLocator.Locator.RecommendationsAnalyzeImage.Recommendations.Items.Where(r => r.SoftpaqIdAsInt == recommendation.SoftpaqIdAsInt).ToList();
                // IndexOf returns -1 when the recommendation is not among those items, which also
                // leaves the result Collapsed.
                if (items.IndexOf(recommendation) == 0) result = Visibility.Visible;
            }
            return result;
        }
        /// <summary>
        /// One-way only: converting back always throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
