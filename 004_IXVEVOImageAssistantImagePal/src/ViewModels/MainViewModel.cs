/*
 * Drives the application's main WPF window: its title, language menu, file-menu commands,
 * switching between the analyze-image, download-softpaqs and get-drivers workflows, result export
 * to HTML, XML or JSON, and silent, unattended runs. The constructor sets the title and the
 * default analyze view. OnContentRendered then runs InitializationFromMainWindowCodeBehind, which
 * sets up AWS and the proxy, starts the update check, builds the workflow controllers and
 * registers Messenger handlers. When the update check finishes, NotifyUserOfAppUpdate downloads
 * the supported-platform list and knowledge base and calls HandleSilentOperations. State is shared
 * through ViewModelLocator.Locator, Properties.Settings.Default and CfgSettings.Default.
 */
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Contracts;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Services;
using static IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;
using IXVEVO.ImageAssistant.ImagePal.Views;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using WF = System.Windows.Forms;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IMainViewModel
    {
        
        #region Local_Constants_Fields

        /// <summary>
        /// Opened by OnOpenClientManagementCommand, which passes it to Process.Start and ignores
        /// any exception that call throws.
        /// </summary>
        private const string       _clientManagementUrl  = "https://www.vendor.example/go/clientmanagement";
        /// <summary>
        /// Step value sent with the "initializing" and error progress messages during silent
        /// analysis and download; the final "completed" message in HandleSilentOperations sends 0
        /// instead.
        /// </summary>
        protected const         double NONINTERACTIVE_STEP     = 1.0;
        /// <summary>
        /// Passed to Thread.Sleep, so it is in milliseconds; the silent download path waits this
        /// long after posting its no-products error before it returns.
        /// </summary>
        protected const          int   SHOW_MESSAGE_TIMEOUT    = 5000;
        /// <summary>
        /// Static, so every MainViewModel shares it; each construction adds the Ctrl+Shift+S
        /// gesture to its InputGestures.
        /// </summary>
        public static RoutedCommand    SaveMyImageAndGoldenImage = new RoutedCommand();
        
        #endregion


        #region Data_members

        /// <summary>
        /// Messenger token that links NavigationCommand's broadcast to WorkflowSelectionChanged.
        /// Both sides read it through Locator.MainViewModel, so sender and receiver match by object
        /// identity on that instance's token.
        /// </summary>
        public object ChangeWorkFlowToken { get; } = new object();
        public object AnalysisEndToken    { get; } = new object();
        protected Visibility      _analyzeImageVisibility;
        private string            _appTitle;
        /// <summary>
        /// One-second timer created by NotifyUserOfAppUpdate while the update job is still busy.
        /// Each tick calls NotifyUserOfAppUpdate again, and the timer is stopped and set to null
        /// once the job finishes.
        /// </summary>
        protected DispatcherTimer CheckForUpdatesTimer = null;
        /// <summary>
        /// Update-check job created in CheckForUpdates and disposed and set to null in
        /// NotifyUserOfAppUpdate when it is no longer busy. A null value there makes
        /// NotifyUserOfAppUpdate go straight to the downloads and silent operations.
        /// </summary>
        internal CheckForUpdates  AppUpdatesInfo { get; set; }

        protected readonly ViewModelLocator Locator = ViewModelLocator.Locator;
        /// <summary>
        /// Backing field for the workflow view model currently shown. WorkflowSelectionChanged
        /// chooses the workflow controller from this value's runtime type.
        /// </summary>
        protected WfBaseViewModel _currentViewModel;
        protected Visibility      _downloadSoftpaqsVisibility;
        protected Visibility      _getDriversVisibility;
        private bool              _isExportToCsvEnabled;
        private bool              _isOpenConfigFileEnabled;
        private bool              _isSaveConfigFileEnabled;
        private bool              _isSaveResultsEnabled;
        protected Visibility      _migrateOsVisibility;
        protected RelayCommand    _onCaptureAndSaveImageCommand;
        protected RelayCommand    _onExitAppCommand;
        protected RelayCommand    _onExportToCsvCommand;
        /// <summary>
        /// Created lazily on the first read of NavigationCommand and reused after that, so every
        /// binding gets the same command instance.
        /// </summary>
        protected RelayCommand<string> _onNavigateCommand = null;
        protected RelayCommand         _onOpenClientManagementCommand = null;
        protected RelayCommand         _onSaveResultsCommand;
        /// <summary>
        /// Guard for SelectLanguage. It is true while a selection is handled, so a nested call
        /// during that time returns at once instead of prompting again.
        /// </summary>
        private bool IsMenuLanguageChecked;
        /// <summary>
        /// Created and shown on the dedicated STA thread started by
        /// StartNonInteractionProgressWindow, not on the UI thread.
        /// </summary>
        protected NoninteractiveProgressWindow noninteractiveProgressWindow = null;

        #endregion


        #region Constructor

        public MainViewModel()
        {
            // Taken from the executing assembly, so the title shows the version this binary was
            // built with.
            System.Version appVersion = Assembly.GetExecutingAssembly().GetName().Version;

            // Set window title
            string titleString = Strings.APP_TITLE;
            titleString       += " " + appVersion.Major.ToString() + '.' + appVersion.Minor.ToString() + '.' +
                                 appVersion.Build.ToString();
            
            // A custom config file is appended in brackets, such as "  [site.config]".
            // UpdateAppTitle later finds the '[' to replace this part, so it relies on this
            // format.
            if (CfgSettings.Default.IsCustomConfigFile &&
                !string.IsNullOrEmpty(CfgSettings.Default.ConfigFile))
            {
                titleString += string.Format("  [{0}]", CfgSettings.Default.ConfigFile);
            }
            AppTitle = titleString;
            

            // The analyze-image view is shown first. The visibility flags below match what
            // NavigationCommand sets for its "AnalyzeImage" case.
            CurrentViewModel = Locator.WfAnalyzeImageViewModel;

            AnalyzeImageVisibility    = Visibility.Visible;
            MigrateOsVisibility       = Visibility.Collapsed;
            DownloadSoftpaqsVisibility = Visibility.Collapsed;
            GetDriversVisibility      = Visibility.Collapsed;

            IsOpenConfigFileEnabled = true;
            IsSaveConfigFileEnabled = true;

            // The gesture is added on each construction, because the command is static and the
            // gesture collection belongs to it.
            SaveMyImageAndGoldenImage.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control | ModifierKeys.Shift));
            // Must run after the title setup and needs no view. It fills LanguagesCollection and
            // marks the entry for the current culture.
            InitializeLanguagesMenu();

        }

        /// <summary>
        /// Builds the eleven language menu entries, all unselected. CheckCurrentLanguageMenu then
        /// sets IsSelected on each entry by comparing it with the thread's current culture.
        /// </summary>
        private void InitializeLanguagesMenu()
        {
            List<LanguageViewModel> languages = new List<LanguageViewModel>()
            {
                new LanguageViewModel() { Language = Strings.LANGUAGE_GERMAN_MENU, IsSelected = false },
                new LanguageViewModel() { Language = Strings.LANGUAGE_ENGLISH_MENU, IsSelected = false },
                new LanguageViewModel() { Language = Strings.LANGUAGE_SPANISH_MENU, IsSelected = false },
                new LanguageViewModel() { Language = Strings.LANGUAGE_FRENCH_MENU, IsSelected = false },
                new LanguageViewModel() { Language = Strings.LANGUAGE_ITALIAN_MENU, IsSelected = false },
                new LanguageViewModel() { Language = Strings.LANGUAGE_JAPANESE_MENU, IsSelected = false },
                new LanguageViewModel() { Language = Strings.LANGUAGE_KOREAN_MENU, IsSelected = false },
                new LanguageViewModel() { Language = Strings.LANGUAGE_PORTUGUESE_BRAZIL_MENU, IsSelected = false },
                new LanguageViewModel() { Language = Strings.LANGUAGE_RUSSIAN_MENU, IsSelected = false },
                new LanguageViewModel() { Language = Strings.LANGUAGE_CHINESE_SIMPLIFIED_MENU, IsSelected = false },
                new LanguageViewModel() { Language = Strings.LANGUAGE_CHINESE_TRADITIONAL_MENU, IsSelected = false }
            };
            // LanguagesCollection is a plain auto-property that raises no change notification. It
            // is replaced here during construction, before any binding reads it.
            LanguagesCollection = new ObservableCollection<LanguageViewModel>(languages);
            
            CheckCurrentLanguageMenu();
        }
        #endregion


        #region Properties

        /// <summary>
        ///   The title text to display in the application window
        /// </summary>
        public          string  AppTitle
        {
            get { return _appTitle; }
            // MvvmLight's Set stores the value and raises PropertyChanged only when the new value
            // differs from the old one.
            set { Set(() => AppTitle, ref _appTitle, value); }
        }

        ///
        /// Command properties
        ///
        public          RelayCommand                CaptureAndSaveImageInfoCommand   => new RelayCommand(CaptureAndSaveImageInfo);
        /// <summary>
        /// These expression-bodied command properties build a new RelayCommand on every read. A
        /// bound control keeps the instance it read, so no state is shared between reads.
        /// </summary>
        public          RelayCommand<EventArgs>     ContentRenderedCommand           => new RelayCommand<EventArgs>(OnContentRendered);
        public          RelayCommand<string>        DownloadUserGuideCommand         => new RelayCommand<string>(DownloadUserGuide);
        public          RelayCommand                ExitAppCommand                   => new RelayCommand(ExitApp);
        /// <summary>
        /// Settable command. NavigationCommand sets it to null on every navigation, so a workflow
        /// has to assign it again before export works.
        /// </summary>
        public          RelayCommand                ExportToCsvCommand
        {
            get { return _onExportToCsvCommand; }
            set { Set(() => ExportToCsvCommand, ref _onExportToCsvCommand, value); }
        }
        public          RelayCommand                FileMenuOpeningCommand           => new RelayCommand(FileMenuOpening);
        public          RelayCommand<EventArgs>     LoadedCommand                    => new RelayCommand<EventArgs>(OnLoaded);
        public          RelayCommand<EventArgs>     OnClosedCommand                  => new RelayCommand<EventArgs>(OnClosed);

        /// <summary>
        /// Cached after the first read. Every exception from starting the URL is caught and
        /// discarded, so a failure shows nothing to the user and writes no log entry.
        /// </summary>
        public virtual  RelayCommand OnOpenClientManagementCommand =>
            _onOpenClientManagementCommand ?? (_onOpenClientManagementCommand = new RelayCommand(() =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(_clientManagementUrl));
                }
                catch { }
            }));
        
        public RelayCommand     OpenConfigFileCommand => new RelayCommand(OpenConfigFile);
        public          RelayCommand                SaveConfigFileCommand            => new RelayCommand(SaveConfigFile);
        public          RelayCommand                SaveMyImageAndGoldenImageToZipCommand => new RelayCommand(SaveMyImageAndGoldenImageToZip);
        public RelayCommand<string> SelectLanguageCommand => new RelayCommand<string>(SelectLanguage);
        public          RelayCommand                ShowAboutInfoCommand             => new RelayCommand(ShowAboutInfo);
        public RelayCommand ShowConfigurationOptionsCommand => new RelayCommand(ShowConfigurationOptions);
        public          RelayCommand                ShowSupportedPlatformsCommand    => new RelayCommand(ShowSupportedPlatforms);
        public          RelayCommand                VisitForumCommand                => new RelayCommand(VisitForum);

        /// <summary>
        /// Recomputed by FileMenuOpening each time the File menu opens, so its value reflects the
        /// workflow state at that moment.
        /// </summary>
        public virtual bool IsSaveResultsEnabled
        {
            get { return _isSaveResultsEnabled; }
            set { Set(() => IsSaveResultsEnabled, ref _isSaveResultsEnabled, value); }
        }

        public          bool                CheckAWSConnection             { get; set; }
        public          Version             AppVersion                     { get; set; }
        public          MainWindow          MainWindow                     { get; set; }
        public          ObservableCollection<LanguageViewModel> LanguagesCollection    { get; set; }
        public          WorkFlowCtrlAnalyzeImage   WrkFlowAnalyzeImage    { get; protected set; }
        public          WorkFlowCtrlDownloadSoftpaqs WrkFlowDownloadSoftpaqs { get; protected set; }
        public          WorkFlowCtrlGetDrivers     WrkFlowCreateDriverPack    { get; protected set; }

        /// <summary>
        /// CurrentWorkFlow and PreviousWorkFlow are first set together in
        /// InitializationFromMainWindowCodeBehind and updated as a pair in
        /// WorkflowSelectionChanged. HandleSilentOperations also sets CurrentWorkFlow directly.
        /// </summary>
        public          IWorkflowCtrl              CurrentWorkFlow            { get; protected set; }
        public          IWorkflowCtrl              PreviousWorkFlow           { get; protected set; }

        public virtual  bool IsExportToCsvEnabled
        {
            get { return _isExportToCsvEnabled; }
            set { Set(() => IsExportToCsvEnabled, ref _isExportToCsvEnabled, value); }
        }

        /// <summary>
        /// Set by NavigationCommand. Its runtime type is how WorkflowSelectionChanged decides which
        /// workflow controller becomes current.
        /// </summary>
        public virtual  WfBaseViewModel CurrentViewModel
        {
            get { return _currentViewModel; }
            set { Set(() => CurrentViewModel, ref _currentViewModel, value); }
        }

        public virtual Visibility AnalyzeImageVisibility
        {
            get { return _analyzeImageVisibility; }
            set { Set(() => AnalyzeImageVisibility, ref _analyzeImageVisibility, value); }
        }

        public virtual Visibility MigrateOsVisibility
        {
            get { return _migrateOsVisibility; }
            set { Set(() => MigrateOsVisibility, ref _migrateOsVisibility, value); }
        }

        public virtual Visibility DownloadSoftpaqsVisibility
        {
            get { return _downloadSoftpaqsVisibility; }
            set { Set(() => DownloadSoftpaqsVisibility, ref _downloadSoftpaqsVisibility, value); }
        }

        public virtual Visibility GetDriversVisibility
        {
            get { return _getDriversVisibility; }
            set { Set(() => GetDriversVisibility, ref _getDriversVisibility, value); }
        }

        public virtual RelayCommand<string> NavigationCommand
        {
            get
            {
                // The command is built on first access and cached. Its parameter is the name of
                // the workflow to navigate to.
                return _onNavigateCommand ?? (_onNavigateCommand = new RelayCommand<string>(t =>
                {
                    // CSV export is reset on every navigation. The newly shown workflow has to
                    // enable it and supply a command again.
                    IsExportToCsvEnabled = false;
                    ExportToCsvCommand   = null;

                    // All four panels are collapsed first and exactly one is made visible below,
                    // so two panels never show at once.
                    AnalyzeImageVisibility    = Visibility.Collapsed;
                    MigrateOsVisibility       = Visibility.Collapsed;
                    DownloadSoftpaqsVisibility = Visibility.Collapsed;
                    GetDriversVisibility      = Visibility.Collapsed;
                    ViewModelLocator viewModelLocator = ViewModelLocator.Locator;

                    // Any unknown parameter falls through to AnalyzeImage. For example,
                    // "MigrateOs" shows the analyze view, and MigrateOsVisibility is never set to
                    // Visible here.
                    switch (t)
                    {
                        case "DownloadSoftpaqs":
                            CurrentViewModel = viewModelLocator.WfDownloadSoftpaqsViewModel;
                            DownloadSoftpaqsVisibility = Visibility.Visible;
                            break;
                         case "GetDrivers":
                            CurrentViewModel = viewModelLocator.WfGetDriversViewModel;
                            GetDriversVisibility = Visibility.Visible;
                            break;
                        case "AnalyzeImage":
                        default:
                            CurrentViewModel = viewModelLocator.WfAnalyzeImageViewModel;
                            AnalyzeImageVisibility = Visibility.Visible;
                            break;
                    }

                    // Broadcasts this view model on ChangeWorkFlowToken. WorkflowSelectionChanged
                    // receives it only after InitializationFromMainWindowCodeBehind has
                    // registered, so an earlier navigation reaches no handler.
                    Messenger.Default.Send((IMainViewModel) this, Locator.MainViewModel.ChangeWorkFlowToken);
                }));
            }
        }

        public virtual bool IsOpenConfigFileEnabled
        {
            get { return _isOpenConfigFileEnabled; }
            set { Set(() => IsOpenConfigFileEnabled, ref _isOpenConfigFileEnabled, value); }
        }

        public virtual bool IsSaveConfigFileEnabled
        {
            get { return _isSaveConfigFileEnabled; }
            set { Set(() => IsSaveConfigFileEnabled, ref _isSaveConfigFileEnabled, value); }
        }

        /// <summary>
        /// Explicit interface implementation that exposes MvvmLight's design-mode flag through
        /// IMainViewModel.
        /// </summary>
        bool IMainViewModel.IsInDesignMode => base.IsInDesignMode;


        #endregion

        #region Code_Behind


        /// <summary>
        ///     Initializes the applicaiton.
        ///     This function handles all the initialization that is normally done in the code behind the application window.
        ///     It cannot be called during construction of our main ViewModel since certain initialization must wait until
        ///     the view has been constructed.
        ///     At present,  this method is called only from our main window's code-behind.
        /// </summary>
        public virtual void InitializationFromMainWindowCodeBehind()
        {
            // This has to run after the main window exists, because the workflow controllers below
            // are built with MainWindow, and OnContentRendered calls it at that point. The order
            // matters: connection settings and the proxy come first, then the progress window,
            // then the update check whose completion drives the silent operations.
            Logger.Default.WriteLine("Application initialization started");
            Logger.Default.Indent(true);

            // Initialize the AWS libraries
            if (Properties.Settings.Default.UseAWS)
            {
                // If the AWS assemblies cannot be loaded, AWS stays disabled for the whole run,
                // and the block below is skipped.
                if (!DownloadJobAWS.LoadAssemblies(Properties.Settings.Default.AWSBucket2,
                                                   Properties.Settings.Default.ForceAWSAPI))
                {
                    Properties.Settings.Default.UseAWS = false;
                }
            }
            // With AWS available, the session first runs with UseAWS set to false and
            // CheckAWSConnection set to true. NotifyUserOfAppUpdate later sets UseAWS back to true
            // unless DownloadJobAWS.FallbackToHPDotCom reports failure.
            if (Properties.Settings.Default.UseAWS)
            {
                if (!Properties.Settings.Default.UseRepository)
                {
                    Logger.Default.WriteLine("Setting default connection to vendor.example until AWS is successful.");
                }
                Properties.Settings.Default.UseAWS = false;
                CheckAWSConnection                     = true;
            }

            // Setup the web proxy
            WebRequest.DefaultWebProxy             = WebRequest.GetSystemWebProxy();
            // The system proxy is used with the logged-on user's default credentials. It is set
            // before any connectivity check or download in this class runs.
            WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            
            // Start Non-Interactive Progess Window
            StartNonInteractionProgressWindow();

            // The version is stored before CheckForUpdates runs, because NotifyUserOfAppUpdate
            // reads AppVersion to build the version string it compares against.
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version;
            WebRequestParam.SetAppVersion(AppVersion);
            CheckForUpdates(AppVersion.Major.ToString() + '.' + AppVersion.Minor.ToString() + '.' +
                            AppVersion.Build.ToString());

            // ask to be informed when Edit my Products list has changed
            Locator.EditMyProductsViewModel.RegisterMessages();

            // Each controller receives MainWindow, so that property must be assigned before this
            // method is called.
            WrkFlowAnalyzeImage = new WorkFlowCtrlAnalyzeImage(MainWindow);
            WrkFlowAnalyzeImage.SetCompareFilterDataContext();
            
            WrkFlowDownloadSoftpaqs = new WorkFlowCtrlDownloadSoftpaqs(MainWindow);
            WrkFlowDownloadSoftpaqs.SetCompareFilterDataContext();

            WrkFlowCreateDriverPack    = new WorkFlowCtrlGetDrivers(MainWindow);
            WrkFlowCreateDriverPack.SetCompareFilterDataContext();

            // Analyze requests arrive on WfBaseViewModel.AnalyzeToken, and workflow changes arrive
            // on ChangeWorkFlowToken. Both handlers are registered only from this point on.
            Messenger.Default.Register<WfBaseViewModel>(this,  WfBaseViewModel.AnalyzeToken, Analyze);
            Messenger.Default.Register<IMainViewModel>(this, Locator.MainViewModel.ChangeWorkFlowToken, WorkflowSelectionChanged);

            // PreviousWorkFlow starts equal to CurrentWorkFlow, so the first switch and the first
            // Analyze call always have a non-null previous workflow.
            CurrentWorkFlow  = WrkFlowAnalyzeImage;
            PreviousWorkFlow = CurrentWorkFlow;
            WrkFlowAnalyzeImage.OnSelected(true);

            Logger.Default.Indent(false);
            Logger.Default.WriteLine("Application initialization completed");
        }


        /// <summary>
        /// Receives NavigationCommand's broadcast. If the view model type matches none of the three
        /// workflows, or the target is already current, nothing changes.
        /// </summary>
        public virtual void WorkflowSelectionChanged(IMainViewModel main)
        {
            WorkFlowCtrl newWorkflow = null;

            // The check uses the sender's CurrentViewModel, not this instance's, because the
            // message carries the main view model that triggered it.
            if (main.CurrentViewModel is WfAnalyzeImageViewModel) newWorkflow  = WrkFlowAnalyzeImage;
            else if (main.CurrentViewModel is WfDownloadSoftpaqsViewModel) newWorkflow = WrkFlowDownloadSoftpaqs;
            else if (main.CurrentViewModel is WfGetDriversViewModel)            newWorkflow = WrkFlowCreateDriverPack;

            if (newWorkflow != null && CurrentWorkFlow != newWorkflow)
            {
                Logger.Default.WriteLine("Switching workflow from {0} to {1}", CurrentWorkFlow, newWorkflow);
                Logger.Default.Indent(true);

                PreviousWorkFlow = CurrentWorkFlow;
                CurrentWorkFlow   = newWorkflow;

                // hide the top part for the previous workflow and show it for the current one
                if(PreviousWorkFlow.ExpanderCtrl != null)
                    PreviousWorkFlow.ExpanderCtrl.Visibility = Visibility.Collapsed;
                if(CurrentWorkFlow.ExpanderCtrl != null && 
                    CurrentWorkFlow.AnalysisCompleted)
                    CurrentWorkFlow.ExpanderCtrl.Visibility = Visibility.Visible;

                // The previous workflow is deselected before the new one is selected.
                PreviousWorkFlow.OnSelected(false);
                CurrentWorkFlow.OnSelected(true);

                Logger.Default.Indent(false);
                Logger.Default.WriteLine("Workflow switched completed");
            }
        }

        /// <summary>
        /// Registered as the ViewModelInitCompleteMessage handler in OnContentRendered. It does
        /// nothing here and exists so subclasses can override it.
        /// </summary>
        public virtual void OnViewModelInitComplete(ViewModelInitCompleteMessage obj)
        {
            
        }

        /// <summary>
        /// Entry point with no parameters; it forwards a null sender to the protected overload.
        /// </summary>
        public virtual void HandleSilentOperations()
        {
            Logger.Default.WriteLine("HandleSilentOperations no param");
            HandleSilentOperations(null);
        }

        /// <summary>
        /// Writes the HTML report beside the chosen file. For example, reportFolder "C:\Reports"
        /// with filename "scan.xml" writes "C:\Reports\scan.html". It returns without any message
        /// when no workflow has completed its analysis.
        /// </summary>
        public virtual void SaveRecommendationsHtml(string reportFolder, string filename)
        {
            if (CurrentWorkFlow == null || !CurrentWorkFlow.AnalysisCompleted)
            {
                return;
            }

            Logger.Default.WriteLine("Saving recommendations as HTML started");

            reportFolder = Path.Combine(reportFolder, string.Format("{0}.html", Path.GetFileNameWithoutExtension(filename)));
            string headerText = Strings.SAVING_RESULTS;

            try
            {
                // OpenOrCreate followed by SetLength(0) empties an existing file, so an older,
                // longer report leaves no trailing bytes.
                FileStream htmlFileStream = new FileStream(reportFolder, FileMode.OpenOrCreate, FileAccess.Write);
                htmlFileStream.SetLength(0);
                
                ResultsHTML resultHTML = new ResultsHTML(htmlFileStream);

                // The capture texts always come from the analyze-image workflow's view model, even
                // when another workflow is current.
                WfAnalyzeImageViewModel analyzeVM = (WfAnalyzeImageViewModel) WrkFlowAnalyzeImage.WorkflowViewModel;
                CurrentWorkFlow.SummaryViewModel.SaveResults(resultHTML, analyzeVM.TargetText, analyzeVM.ReferenceText);
                // The recommendations section is written only when
                // TRService.Default.ReferenceGeneralInfo.FromHP is true; the summary section above
                // is always written.
                if (TRService.Default.ReferenceGeneralInfo.FromHP)
                {
                    CurrentWorkFlow.RecommendationsViewModel.SaveResults(resultHTML);
                }

                // Builds a three-column advisories table. When there are no advisories or no data
                // table, the card still appears with only its header row.
                resultHTML.StartCard(Strings.ADVISORIES, "");
                resultHTML.StartTable(new[]
                                      {
                                          Strings.LIST_HDR_TYPE, Strings.LAST_UPDATED, Strings.LIST_HDR_TITLE
                                      }, false);
                TRAdvisory issues = CurrentWorkFlow.AdvisoriesViewModel.Advisories;
                if (issues != null && issues.DT != null)
                {
                    foreach (DataRow item in issues.DT.Rows)
                    {
                        resultHTML.TableRowStart();
                        resultHTML.TableCellStart((string) item["Type"], false);
                        resultHTML.TableCellEnd();

                        resultHTML.TableCellStart((string) item["LastUpdatedFormatted"], false);
                        resultHTML.TableCellEnd();

                        // Each row's CDSDoc cell must hold a CDSPlusDoc, whose WebLink becomes the
                        // link on the title cell. A cell of any other type throws, and the catch
                        // below reports it.
                        string url = ((CDSPlusDoc)item["CDSDoc"]).WebLink();
                        resultHTML.TableCellLink((string) item["Title"], url);

                        resultHTML.TableCellEnd();
                        resultHTML.TableRowEnd();
                    }
                }
                resultHTML.EndTable();
                resultHTML.EndCard();

                // The document is closed first, then the writer is disposed, then the stream. The
                // file is complete only after these steps, and it is opened in the viewer only
                // afterwards.
                resultHTML.EndHTML();
                resultHTML.Dispose();
                htmlFileStream.Dispose();
                resultHTML     = null;
                htmlFileStream = null;

                // In silent mode the report is written but never opened.
                if (!Properties.Settings.Default.Silent)
                {
                    Logger.Default.WriteLine("Launching saved recommendations using default HTML viewer");
                    Process.Start(reportFolder);
                }
                Logger.Default.WriteLine("Saving recommendations as HTML completed");
            }
            catch (Exception exc)
            {
                Logger.Default.HandledException(exc, true);
                PopupMsg.Show(Strings.OPERATION_FAILED + ": " +
                                     exc.Message, headerText, MessageBoxButton.OK,
                                     MessageBoxImage.Error, ExitCodeType.FailedOperation);
            }
        }

        /// <summary>
        /// Writes the XML report beside the chosen file, replacing its extension with ".xml". It
        /// returns early, like the HTML version, when no analysis has completed.
        /// </summary>
        public virtual void SaveRecommendationsXML(string reportFolder, string filename)
        {
            if (CurrentWorkFlow.IsNull() || !CurrentWorkFlow.AnalysisCompleted)
            {
                return;
            }

            Logger.Default.WriteLine("Saving recommendations as XML started");

            reportFolder       = Path.Combine(reportFolder, String.Format("{0}.xml", Path.GetFileNameWithoutExtension(filename)));
            string headerText   = Strings.SAVING_RESULTS;
            try
            {
                ResultsXML resultsXML = new ResultsXML();

                WfAnalyzeImageViewModel analyzeVM    = (WfAnalyzeImageViewModel) WrkFlowAnalyzeImage.WorkflowViewModel;
                ViewModelLocator        viewModels   = ViewModelLocator.Locator;
                SummaryAnalyzeImageViewModel summaryVM = viewModels.SummaryAnalyzeImage;

                resultsXML.AddCaptureInfo(analyzeVM.TargetText, analyzeVM.ReferenceText);

                // Overall quality and security are added only for the analyze-image workflow.
                // Other workflows go straight to the system and component summaries.
                if (CurrentWorkFlow.WorkFlow == WorkFlowType.AnalyzeImage && CurrentWorkFlow.AnalysisCompleted)
                {
                    resultsXML.AddOverallResults(summaryVM.OverallQuality, summaryVM.OverallSecurity);
                }

                // Sections are added in a fixed order: system info, BIOS settings, drivers,
                // software, firmware, then recommendations. All of them come from the current
                // workflow's view models.
                resultsXML.AddSystemInfo(CurrentWorkFlow.SummaryViewModel.SystemInfo.GetSummary(CurrentWorkFlow.WorkFlow, CurrentWorkFlow.BiosSettingsViewModel.BiosSettings));
                viewModels.AnalyzeImageSecurity.SecurityCenter.GetSummary(CurrentWorkFlow.WorkFlow);
                resultsXML.AddBIOSSettingsSummary(CurrentWorkFlow.BiosSettingsViewModel.BiosSettings.GetSummary(CurrentWorkFlow.WorkFlow));
                resultsXML.AddDriverSummary(CurrentWorkFlow.DriversViewModel.DevicesInfo.GetSummary(CurrentWorkFlow));
                resultsXML.AddSoftwareSummary(CurrentWorkFlow.SoftwareViewModel.SoftwareInstalled.GetSummary(CurrentWorkFlow));
                resultsXML.AddFirmwareSummary(CurrentWorkFlow.FirmwareViewModel.Firmware.GetSummary(CurrentWorkFlow));
                resultsXML.AddRecommendations(CurrentWorkFlow.RecommendationsViewModel.Recommendations);

                // The file is written in a single call at the end, so a failure in any section
                // above leaves no XML file behind.
                resultsXML.WriteAsXml(reportFolder);

                if (!Properties.Settings.Default.Silent)
                {
                    Logger.Default.WriteLine("Launching saved recommendations using default XML viewer");
                    Process.Start(reportFolder);
                }

                Logger.Default.WriteLine("Saving recommendations as XML completed");
            }
            catch (Exception exc)
            {
                Logger.Default.HandledException(exc, true);
                PopupMsg.Show(Strings.OPERATION_FAILED + ": " +
                                     exc.Message, headerText, MessageBoxButton.OK,
                                     MessageBoxImage.Error, ExitCodeType.FailedOperation);
            }
        }

        /// <summary>
        /// The JSON export applies only to the analyze-image workflow. For any other workflow it
        /// returns silently, even after a completed analysis.
        /// </summary>
        public virtual void SaveRecommendationsJSON(string reportFolder, string filename)
        {
            if (CurrentWorkFlow.IsNull() || !CurrentWorkFlow.AnalysisCompleted || !(CurrentWorkFlow is WorkFlowCtrlAnalyzeImage))
            {
                return;
            }

            Logger.Default.WriteLine("Saving recommendations as JSON started");

            reportFolder       = Path.Combine(reportFolder, Path.GetFileNameWithoutExtension(filename) + ".json");
            string headerText   = Strings.SAVING_RESULTS;
            try
            {
                ResultsJSON resultsJSON = new ResultsJSON();

                // Metadata is added first, ahead of the capture info and the summaries, in the
                // same section order as the XML export.
                resultsJSON.AddMetadata();
                WfAnalyzeImageViewModel analyzeVM    = (WfAnalyzeImageViewModel) WrkFlowAnalyzeImage.WorkflowViewModel;
                resultsJSON.AddCaptureInfo(analyzeVM.TargetText, analyzeVM.ReferenceText);
                ViewModelLocator        viewModels   = ViewModelLocator.Locator;
                SummaryAnalyzeImageViewModel summaryVM = viewModels.SummaryAnalyzeImage;

                resultsJSON.AddCaptureInfo(analyzeVM.TargetText, analyzeVM.ReferenceText);
                if (CurrentWorkFlow.WorkFlow == WorkFlowType.AnalyzeImage && CurrentWorkFlow.AnalysisCompleted)
                {
                    resultsJSON.AddOverallResults(summaryVM.OverallQuality, summaryVM.OverallSecurity);
                }

                resultsJSON.AddSystemInfo(CurrentWorkFlow.SummaryViewModel.SystemInfo.GetSummary(CurrentWorkFlow.WorkFlow, CurrentWorkFlow.BiosSettingsViewModel.BiosSettings));
                // The security summary is added here; the XML export has no matching section.
                resultsJSON.AddSecuritySummary(viewModels.AnalyzeImageSecurity.SecurityCenter.GetSummary(CurrentWorkFlow.WorkFlow));
                resultsJSON.AddBIOSSettingsSummary(CurrentWorkFlow.BiosSettingsViewModel.BiosSettings.GetSummary(CurrentWorkFlow.WorkFlow));
                resultsJSON.AddDriverSummary(CurrentWorkFlow.DriversViewModel.DevicesInfo.GetSummary(CurrentWorkFlow));
                resultsJSON.AddSoftwareSummary(CurrentWorkFlow.SoftwareViewModel.SoftwareInstalled.GetSummary(CurrentWorkFlow));
                resultsJSON.AddFirmwareSummary(CurrentWorkFlow.FirmwareViewModel.Firmware.GetSummary(CurrentWorkFlow));
                resultsJSON.AddRecommendations(CurrentWorkFlow.RecommendationsViewModel.Recommendations);

                resultsJSON.Save(reportFolder);

                if (!Properties.Settings.Default.Silent)
                {
                    Logger.Default.WriteLine("Launching saved recommendations using default JSON viewer");
                    Process.Start(reportFolder);
                }

                Logger.Default.WriteLine("Saving recommendations as JSON completed");
            }
            catch (Exception exc)
            {
                Logger.Default.HandledException(exc, true);
                PopupMsg.Show(Strings.OPERATION_FAILED + ": " +
                                     exc.Message, headerText, MessageBoxButton.OK,
                                     MessageBoxImage.Error, ExitCodeType.FailedOperation);
            }
        }

        /// <summary>
        /// Asks for a save path, then captures this computer's configuration into that file through
        /// a modal progress window. A null or empty path, meaning the dialog was cancelled, does
        /// nothing.
        /// </summary>
        public void CaptureAndSaveImageInfo()
        {
            string filePathName = FileDialog.GetSaveFilename(
                Strings.FILEDIALOG_CONFIG_FILTER,
                Strings.CONFIG_FILE_HPIA, TRSystemInfo.CaptureDefaultFilename);
            int    langId       = UILanguages.GetCurrentLangId();
            if (filePathName.IsNotNullOrEmpty())
            {
                Logger.Default.WriteLine("Capturing/Saving of 'This Computer' configuration started");
                Logger.Default.WriteLine("Saving captured information to '{0}'", filePathName);
                string headerText = Strings.SAVING_IMAGE_CONFIG;
                try
                {
                    // The progress window gets the current UI language id and the SkipBIOSSettings
                    // setting. The using block disposes it after the modal dialog returns.
                    using (ImageCaptureProgressWnd captureProgress = new ImageCaptureProgressWnd(headerText, langId, Properties.Settings.Default.SkipBIOSSettings, filePathName))
                    {
                        captureProgress.Owner = MainWindow;
                        captureProgress.ShowDialog();
                        
                        // A user cancel deletes the partly written file but does not count as an
                        // error. The method still logs the run as completed afterwards.
                        if (captureProgress.Cancelled)
                        {
                            Logger.Default.WriteLine("Capturing/Saving of 'This Computer' cancelled");
                            Logger.Default.WriteLine("Deleteing '{0}'", filePathName);
                            File.Delete(filePathName);
                        }

                        // A capture error deletes the file and turns LastError into an exception,
                        // so the catch below shows it.
                        if (captureProgress.LastError.IsNotNullOrEmpty())
                        {
                            File.Delete(filePathName);
                            throw new Exception(captureProgress.LastError);
                        }
                    }
                }
                catch (Exception exc)
                {
                    Logger.Default.HandledException(exc, true);
                    // A message containing the unsupported-platform text is shown as a warning
                    // with the UnsupportedPlatform exit code. Every other error is shown as a
                    // generic failure.
                    if (exc.Message.Contains(Strings.APP_MSG_UNSUPPORTED_PLATFORM))
                    {
                        PopupMsg.Show(exc.Message, headerText, MessageBoxButton.OK, MessageBoxImage.Warning, ExitCodeType.UnsupportedPlatform);
                    }
                    else
                    {
                        PopupMsg.Show(Strings.OPERATION_FAILED + ": " +
                                      exc.Message, headerText, MessageBoxButton.OK, MessageBoxImage.Error, ExitCodeType.FailedOperation);
                    }
                }
                Logger.Default.WriteLine("Capturing/Saving of 'This Computer' configuration completed");
            }
        }

        /// <summary>
        /// Uses CurrentCulture, not CurrentUICulture. Every entry's IsSelected is rewritten, so
        /// only entries matching the current language remain checked.
        /// </summary>
        public void CheckCurrentLanguageMenu()
        {          
           
            var currentLang = Thread.CurrentThread.CurrentCulture.Name;
            foreach (var language in LanguagesCollection)
            {
                language.IsSelected = UILanguages.IsCurrentLanguage(language.Language, currentLang);
                    
            }
        }
        /// <summary>
        /// Opens the user guide for the language whose menu header is given. The first guide whose
        /// LangId matches the culture, ignoring case, wins. Nothing opens when the URL or guide
        /// list is missing or no guide matches.
        /// </summary>
        public void DownloadUserGuide(string header)
        {
            Logger.Default.WriteLine("Downloading user guide");
            try
            {                
                if (CustomAppMsg.UserGuideURL.IsNotNullOrEmpty() && CustomAppMsg.UserGuides.IsNotNull())
                {                    
                    string langToLookFor = UILanguages.ToCulture(header);
                    string filename = null;
                    foreach (var guide in CustomAppMsg.UserGuides)
                    {
                        if (guide.LangId.Equals(langToLookFor, StringComparison.OrdinalIgnoreCase))
                        {
                            filename = guide.Filename;
                            break;
                        }
                    }                    
                    // The filename is appended to UserGuideURL with no separator added, so that
                    // base URL must already end with one.
                    if(filename.IsNotNullOrEmpty())
                        Process.Start(new ProcessStartInfo(CustomAppMsg.UserGuideURL + filename));
                }                
            }
            catch (Exception exc)
            {
                // Errors are only logged; the user sees nothing.
                Logger.Default.WriteLine("Exception Downloading user guide: " + exc.Message);
            }
        }

        public void ExitApp()
        {
            Logger.Default.WriteLine("Closing application.  Exit code: {0}", Environment.ExitCode);
            // Closing the main window ends the app, which reaches OnClosed and
            // ViewModelLocator.Cleanup.
            MainWindow.Close();
        }

        /// <summary>
        /// Recomputes IsSaveResultsEnabled when the File menu opens. The base rule is "a workflow
        /// exists and its analysis completed", and two workflows then override it.
        /// </summary>
        private void FileMenuOpening()
        {
            IsSaveResultsEnabled = ViewModelLocator.Locator.MainViewModel.CurrentWorkFlow != null &&
                                   ViewModelLocator.Locator.MainViewModel.CurrentWorkFlow.AnalysisCompleted;

            // For downloads, the analysis flag is ignored. For example, 3 updates enable saving
            // even before analysis completes, and 0 or a null list disable it.
            if (ViewModelLocator.Locator.MainViewModel.CurrentWorkFlow is WorkFlowCtrlDownloadSoftpaqs)
            {
                ObservableCollection<ExtendedUpdateInfo> updates = ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel.UpdatesList;
                IsSaveResultsEnabled = updates.IsNotNull() && updates.Count > 0;
            }
            else if (ViewModelLocator.Locator.MainViewModel.CurrentWorkFlow is WorkFlowCtrlGetDrivers)
            {
                // For drivers, both conditions must hold: analysis completed and the
                // recommendations have data.
                IsSaveResultsEnabled = IsSaveResultsEnabled && ViewModelLocator.Locator.RecommendationsGetDrivers.HasData;
            }
        }

        /// <summary>
        /// Initializes three view models in order, then broadcasts a ViewModelInitCompleteMessage
        /// carrying the sender. OnContentRendered registers its handler before calling this method.
        /// </summary>
        public void InitializeViewModels(object sender)
        {
            ViewModelLocator.Locator.EditMyProductsViewModel.Initialize();
            ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel.Initialize();
            ViewModelLocator.Locator.WfGetDriversViewModel.Initialize();

            ViewModelInitCompleteMessage vimc = new ViewModelInitCompleteMessage
                                                {
                                                    sender = sender
                                                };
            Messenger.Default.Send(vimc);
        }

        /// <summary>
        /// Handles a language menu click. If the chosen culture differs from the current one, it
        /// offers a restart in that language; otherwise it only marks the entry as selected.
        /// </summary>
        private void SelectLanguage(string selectedLanguage)
        {         
            if (IsMenuLanguageChecked)
                return;
            
            string culture = null;
            string selectedLang = null;
            // Matching uses string.Equals, which is case-sensitive. An unknown header returns
            // before the guard is set.
            LanguageViewModel lang = LanguagesCollection.FirstOrDefault(i => i.Language.Equals(selectedLanguage));
            if (lang.IsNull())
                return;
            // The clicked entry is marked selected before the prompt. Declining the prompt reruns
            // CheckCurrentLanguageMenu, which restores the real selection.
            lang.IsSelected = true;
            IsMenuLanguageChecked = true;
            selectedLang = lang.Language;
            culture = UILanguages.ToCulture(selectedLang);

            // No prompt is shown when the culture cannot be resolved or already matches the
            // current language. The guard is still reset below.
            if (culture.IsNotNullOrEmpty() && !UILanguages.IsCurrentLanguage(selectedLang, Thread.CurrentThread.CurrentCulture.Name))
            {                
                string message = Strings.MSG_APP_RESTART_LANGUAGE_CHANGED;
                try
                {
                    // The restart text in the target language is appended when it differs from the
                    // current one. For example, a user in English choosing French sees both texts.
                    // Any culture or resource error is ignored, leaving only the current-language
                    // text.
                    CultureInfo culInfo = new CultureInfo(culture);
                    string localizedMessage = Strings.ResourceManager.GetString("MSG_APP_RESTART_LANGUAGE_CHANGED", culInfo);
                    if (!message.Equals(localizedMessage, StringComparison.OrdinalIgnoreCase))
                    {
                        message = message + "\n\n" + localizedMessage;
                    }
                }
                catch (Exception)
                { };   
                
                // Yes relaunches the app with the new culture.
                if (PopupMsg.Show(message, Strings.APP_TITLE, MessageBoxButton.YesNo, MessageBoxImage.Question, ExitCodeType.Continue) == MessageBoxResult.Yes)
                    App.Relaunch(culture);
                else
                    CheckCurrentLanguageMenu();
            }
            IsMenuLanguageChecked = false;
        }

        /// <summary>
        /// Only an existing file chosen in the dialog is offered. After the user confirms, the app
        /// restarts with that config file instead of loading it in place.
        /// </summary>
        public void OpenConfigFile()
        {
            if (IsOpenConfigFileEnabled)
            {
                string configFilename = FileDialog.GetOpenFilename(
                                          Strings.FILEDIALOG_CONFIG_CONFIG_FILTER
                                        , Strings.CONFIG_FILE_HPIA,
                                          CfgSettings.Default.DefaultConfigFile);

                if (!string.IsNullOrEmpty(configFilename) && File.Exists(configFilename))
                {
                    try
                    {
                        if (PopupMsg.Show(string.Format(Strings.MSG_APP_RESTART_CONFIG_CHANGED, configFilename),
                                          Strings.APP_TITLE,
                                          MessageBoxButton.YesNo, MessageBoxImage.Question, ExitCodeType.Continue) ==
                            MessageBoxResult.Yes)
                        {
                            App.Relaunch(null, configFilename);
                        }
                    }
                    catch (Exception exc)
                    {
                        // Errors from the prompt or the relaunch are logged only.
                        Logger.Default.WriteLine("OpenConfigFile threw an exception {0}", exc.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the current settings to a user-named file. The dialog is seeded with the default
        /// config name without its extension.
        /// </summary>
        public void SaveConfigFile()
        {
            if (IsSaveConfigFileEnabled)
            {
                string defaultFile  = Path.GetFileNameWithoutExtension(CfgSettings.Default.DefaultConfigFile);
                string configFilename = FileDialog.GetSaveFilename(
                                          Strings.FILEDIALOG_CONFIG_CONFIG_FILTER
                                        , Strings.CONFIG_FILE_HPIA, defaultFile);
                if (!string.IsNullOrEmpty(configFilename))
                {
                    try
                    {
                        // Names ending in .exe or .dll get ".config" appended, ignoring case. For
                        // example, "ImagePal.exe" becomes "ImagePal.exe.config", so the save never
                        // writes to an .exe or .dll path.
                        if (Path.GetExtension(configFilename).Equals(".exe", StringComparison.CurrentCultureIgnoreCase) ||
                            Path.GetExtension(configFilename).Equals(".dll", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Disallow the saving of a configuration file with the same name as our executables
                            configFilename += ".config";
                        }

                        CfgSettings.Default.SaveToUserNamedFile(configFilename);
                    }
                    catch (Exception exc)
                    {
                        // Save errors are logged only.
                        Logger.Default.WriteLine("SaveConfigFile threw an exception {0}", exc.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Works only when the analyze-image workflow is current and has both a target XML and a
        /// reference XML. Otherwise it returns without any message.
        /// </summary>
        private           void SaveMyImageAndGoldenImageToZip()
        {
            if (ViewModelLocator.Locator.MainViewModel.CurrentWorkFlow != ViewModelLocator.Locator.MainViewModel.WrkFlowAnalyzeImage ||
                ViewModelLocator.Locator.MainViewModel.CurrentWorkFlow.LastXmlTarget.IsNull() ||
                ViewModelLocator.Locator.MainViewModel.CurrentWorkFlow.LastXmlReference.IsNull())
            {
                return;
            }
            // The dialog is seeded with the target's product name. Its result is passed on
            // unchanged.
            ViewModelLocator.Locator.MainViewModel.CurrentWorkFlow.SaveMyImageAndGoldenImageToZip(
                FileDialog.GetSaveConfigurationFilesZip(null, ViewModelLocator.Locator.MainViewModel.CurrentWorkFlow.TargetInfo.ProductName));
        }

        /// <summary>
        /// Cached command that picks the export format from the extension chosen in the dialog.
        /// Comparison is exact and case-sensitive, so "report.HTML" matches none of the branches
        /// and nothing is saved.
        /// </summary>
        public virtual RelayCommand SaveResultsCommand
        {
            get
            {
                return _onSaveResultsCommand ?? (_onSaveResultsCommand = new RelayCommand(() =>
                {
                    if (ViewModelLocator.Locator.MainViewModel.CurrentWorkFlow == null ||
                        !ViewModelLocator.Locator.MainViewModel.CurrentWorkFlow.AnalysisCompleted)
                    {
                        return;
                    }
                    // The default name comes from the current workflow, so each workflow proposes
                    // its own report name.
                    string inDefaultFilename = ViewModelLocator.Locator.MainViewModel.CurrentWorkFlow.DefaultReportName();
                    String filename          = FileDialog.GetSaveFilename(Strings.FILEDIALOG_RESULTS_FILTER,
                                                                                 null, inDefaultFilename);

                    if (filename.IsNotNullOrEmpty())
                    {
                        // The full path is split into folder and name, because the Save methods
                        // rebuild the path themselves with their own extension.
                        var file = new FileInfo(filename);
                        if (Path.GetExtension(filename) == ".html")
                        {
                            ViewModelLocator.Locator.MainViewModel.SaveRecommendationsHtml(
                                file.Directory.FullName, file.Name);
                        }
                        else if (Path.GetExtension(filename) == ".xml")
                        {
                            ViewModelLocator.Locator.MainViewModel.SaveRecommendationsXML(
                                file.Directory.FullName, file.Name);
                        }
                        else if (Path.GetExtension(filename) == ".json")
                        {
                            ViewModelLocator.Locator.MainViewModel.SaveRecommendationsJSON(
                                file.Directory.FullName, file.Name);                            
                        }
                    }
                }));
            }
        }

        public void ShowAboutInfo()
        {
            Logger.Default.WriteLine("Showing About Dialog");
            try
            {
                // Shown as a modal dialog owned by the main window. Errors are logged and not
                // shown.
                AboutDlg about = new AboutDlg() {Owner = MainWindow};
                about.ShowDialog();
            }
            catch (Exception exc)
            {
                Logger.Default.HandledException(exc, true);
            }
        }
        private void ShowConfigurationOptions()
        {
            // Modal dialog with no try/catch, so any exception here propagates to the caller.
            CfgSettingsMainWindow configDlg = new CfgSettingsMainWindow() {Owner = MainWindow};
            configDlg.ShowDialog();
        }

        private void ShowSupportedPlatforms()
        {
            Logger.Default.WriteLine("Showing Supported Platforms");
            try
            {
                // Errors are logged and not shown.
                ViewModelLocator.Locator.SupportedPlatforms.Show();
            }
            catch (Exception exc)
            {
                Logger.Default.HandledException(exc, true);
            }
        }

        /// <summary>
        /// Rewrites the bracketed config part of the title. For example, "App 5.1.3  [a.config]"
        /// becomes "App 5.1.3  [b.config]". A title without '[' gets two spaces and the new bracket
        /// appended. Nothing changes unless a custom config file is set.
        /// </summary>
        public void UpdateAppTitle()
        {
            string title = AppTitle;
            if (CfgSettings.Default.IsCustomConfigFile &&
                !string.IsNullOrEmpty(CfgSettings.Default.ConfigFile))
            {
                int indx = title.IndexOf('[');
                if (indx == -1)
                {
                    title = AppTitle + "  ";
                }
                else if (indx > -1 && indx < title.Length)
                {
                    title = AppTitle.Substring(0, indx);
                }

                AppTitle = title + string.Format("[{0}]", CfgSettings.Default.ConfigFile);
            }
        }

        private void VisitForum()
        {
            Logger.Default.WriteLine("Launching Visit Forum website");
            try
            {
                // Opens the forum URL only when one is configured; errors are logged.
                if (CustomAppMsg.ViewForumURL.IsNotNullOrEmpty())
                {
                    Process.Start(CustomAppMsg.ViewForumURL);
                }
            }
            catch (Exception exc)
            {
                Logger.Default.HandledException(exc, true);
            }
        }
        #endregion

        #region ICommands

        /// <summary>
        /// Runs after the window first renders, so by this point the views and their view models
        /// exist. It finishes initialization and then starts the view model initialization
        /// sequence.
        /// </summary>
        public          void OnContentRendered(EventArgs e)
        {
            // All ViewModels should have been constructed by this point (since the Views/Windows have been constructed.)
            ViewModelLocator.Locator.MainViewModel.InitializationFromMainWindowCodeBehind();
            // Run again here because the culture may differ from the one seen when the constructor
            // first ran.
            CheckCurrentLanguageMenu();

            if (MainWindow.IsNotNull())
            {
                // Dialogs and service prompts are bound to the main window as owner, but only when
                // one is set.
                PopupMsg.Set(MainWindow);
                TRServiceEx.Set(MainWindow);
            }

            ViewModelLocator.Locator.MainViewModel.WrkFlowAnalyzeImage.ContentRendered();
            // Registered before InitializeViewModels sends its message, so the completion message
            // is received.
            Messenger.Default.Register<ViewModelInitCompleteMessage>(
                this,
                ViewModelLocator.Locator.MainViewModel.OnViewModelInitComplete);
            InitializeViewModels(this);
        }

        public void OnLoaded(EventArgs e) { /* Do nothing */}

        /// <summary>
        /// Window close cleans up the locator's view models.
        /// </summary>
        public void OnClosed(EventArgs e) => ViewModelLocator.Cleanup();

        #endregion

        #region Local methods

        /// <summary>
        /// Messenger handler for AnalyzeToken. The requesting view model is passed on as the
        /// sender.
        /// </summary>
        protected virtual void Analyze(WfBaseViewModel wf)
        {
            Analyze(wf,null);
        }

        /// <summary>
        /// Runs the current workflow's analysis. When the workflow requires it, the internet
        /// connection is checked first and missing reference data is downloaded.
        /// </summary>
        protected virtual void Analyze(object sender, RoutedEventArgs e)
        {
            IsExportToCsvEnabled = false; // Reset when analysis is clicked
            if (!CurrentWorkFlow.WorkflowViewModel.SkipInternetCheck())
            {
                // check if connected to the internet
                if (!CheckInternetConnection() && !Properties.Settings.Default.UseRepository)
                {
                    if(!Properties.Settings.Default.Silent)
                    {
                        PopupMsg.Show(string.Format(Strings.ERR_NEED_INTERNET_CONNECTION, Strings.ANALYZE), Strings.APP_TITLE,
                                      MessageBoxButton.OK, MessageBoxImage.Error, ExitCodeType.Continue);
                        return;
                    }
                    Logger.Default.WriteLine("Exiting with exit code: {0}", ExitCodeType.NoInternetConnection );
                    PopupMsg.TheApp.Shutdown((int)ExitCodeType.NoInternetConnection);
                }
                else
                {                    
                    // Platforms and the knowledge base are fetched only when missing, so a
                    // repeated analysis does not download them again.
                    if (SupportedPlatforms.Items.IsNullOrEmpty())
                    {
                        SupportedPlatformDownload();
                    }
                    if (Common.KnowledgeBase.Items.IsNull())
                    {
                        KnowledgeBaseDownload();
                    }
                }
            }

            // Tabs of both the previous and the current workflow are hidden, and data display is
            // turned off while Analyze runs.
            if (PreviousWorkFlow.IsNotNull())
            {
                PreviousWorkFlow.SetTabsVisibility(Visibility.Collapsed);
            }
            CurrentWorkFlow.SetTabsVisibility(Visibility.Collapsed);
            CurrentWorkFlow.SetDisplayData(false);
           
            // Analyze runs synchronously on this thread, with a wait cursor shown for its whole
            // duration.
            using (new WaitCursor())
            {
                Logger.Default.WriteLine("Analysis started");
                Logger.Default.Indent(true);
                CurrentWorkFlow.Analyze();
                Logger.Default.Indent(false);
                Logger.Default.WriteLine("Analysis completed");
            }
        }

        /// <summary>
        /// Starts the update check in the background. When the machine is offline, no job starts,
        /// so NotifyUserOfAppUpdate, and the downloads and silent operations it triggers, are never
        /// reached from here.
        /// </summary>
        protected virtual void CheckForUpdates(string appVersion)
        {
            // Connectivity check
            if (!CheckInternetConnection())
            {
                // An offline silent run without a repository requests shutdown with the
                // NoInternetConnection exit code. Every other offline case simply returns.
                if (Properties.Settings.Default.Silent && !Properties.Settings.Default.UseRepository)
                {
                    Logger.Default.WriteLine("Exiting with exit code: {0}", ExitCodeType.NoInternetConnection );
                    PopupMsg.TheApp.Shutdown((int)ExitCodeType.NoInternetConnection);
                }
                return;
            }

            /// launch background job to check for any updates
            Logger.Default.WriteLine("Checking for available application update");
            // The job uses WorkFlowType.Unknown and picks AWS or the default host based on
            // CheckAWSConnection. Its completion calls NotifyUserOfAppUpdate.
            AppUpdatesInfo = new CheckForUpdates(appVersion, new WebRequestParam(WorkFlowType.Unknown, false));
            AppUpdatesInfo.SetConnectionInfo(Properties.Settings.Default, CheckAWSConnection);
            AppUpdatesInfo.OnCompleted += NotifyUserOfAppUpdate;
            AppUpdatesInfo.Start(null, true);
        }

        protected virtual bool CheckInternetConnection()
        {
            // A local repository counts as connected, which skips the network probe entirely.
            // Otherwise the probe uses the configured proxy URL and port.
            return Properties.Settings.Default.UseRepository || WebDownloadJob.HasInternetConnection(Properties.Settings.Default.ProxyURL, Properties.Settings.Default.ProxyPort);
        }

        /// <summary>
        /// Silent analyze-image run: it analyzes, lets the recommendations view model do its silent
        /// work, then writes the HTML and XML reports under one base name.
        /// </summary>
        protected virtual void DoSilentAnalyzeImage(object sender, string reportFolder)
        {
            Logger.Default.WriteLine("DoSilentAnalyzeImage start");
            Utilities.SendNoninteractiveProgressMessage(Strings.INITIALIZING, NONINTERACTIVE_STEP,
                                                         Strings.PLEASE_WAIT_WHILE_WORKING);

            // Passes a null RoutedEventArgs; the analysis path does not read it.
            Analyze(sender, null);
            if (CurrentWorkFlow.AnalysisCompleted)
            {
                RecommendationsAnalyzeImageViewModel analyzeVM =
                    CurrentWorkFlow.RecommendationsViewModel as RecommendationsAnalyzeImageViewModel;
                if (analyzeVM != null)
                {
                    analyzeVM.HandleSilentOperations(sender);

                    /// if this is configured as an automated reporting tool, then don't save the report to a file
                    if (AppParam.Action != JobOperation.None ||
                        Properties.Settings.Default.Action != AppParam.STR_ACTION_AUTOREPORT)
                    {
                        /// save the report as HTML and XML files
                        string fileformat = CfgSettings.Default.ReportFilename(CurrentWorkFlow);
                        SaveRecommendationsHtml(reportFolder, fileformat);
                        SaveRecommendationsXML(reportFolder, fileformat);
                    }
                }
            }
        }

        /// <summary>
        /// Silent download run: it hides the workflow tabs, then downloads either from a softpaq
        /// list file when one is given on the command line, or from the saved product list.
        /// </summary>
        protected virtual void DoSilentDownloadSoftpaqs(object sender, string reportFolder)
        {
            Logger.Default.WriteLine("DoSilentDownloadSoftPaqs start");

            if (PreviousWorkFlow.IsNotNull())
            {
                PreviousWorkFlow.SetTabsVisibility(Visibility.Collapsed);
            }
            CurrentWorkFlow.SetTabsVisibility(Visibility.Collapsed);
            CurrentWorkFlow.SetDisplayData(false);

            if(AppParam.SPListFile.IsNotNullOrEmpty())
                 DoSilentDownloadSoftpaqsBasedOnSPList();
            else DoSilentDownloadSoftpaqsBasedOnConfig(reportFolder);
            
            Logger.Default.WriteLine("DoSilentDownloadSoftPaqs end");
        }

        /// <summary>
        /// Download path driven by the saved product list. With no products selected, it reports an
        /// error, sets the NoProductsToDownload exit code and returns before analysis.
        /// </summary>
        protected virtual void DoSilentDownloadSoftpaqsBasedOnConfig(string reportFolder)
        {   
            using (new WaitCursor())
            {              
                Logger.Default.WriteLine("DownloadSoftpaqs analysis started");
                Logger.Default.Indent(true);

                // Refreshes the selected product list from the saved settings before its count is
                // checked.
                ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel.OnUserSavedProductListHasChanged(null);
                if (ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel.SelectedOnlyUserSavedProductList.Count > 0)
                {
                    Utilities.SendNoninteractiveProgressMessage(Strings.INITIALIZING, NONINTERACTIVE_STEP,
                                                         Strings.PLEASE_WAIT_WHILE_DOWNLOADING);
                }
                else
                {
                    if (Properties.Settings.Default.Noninteractive)
                    {
                        Utilities.SendNoninteractiveProgressMessage(Strings.NONINTERACTIVE_DOWNLOAD_SOFTPAQ_ERROR,
                                                                    NONINTERACTIVE_STEP, Strings.ERROR);
                        // In non-interactive mode the error stays visible for SHOW_MESSAGE_TIMEOUT
                        // ms before the method returns.
                        Thread.Sleep(SHOW_MESSAGE_TIMEOUT);
                    }
                    Environment.ExitCode = (int)ExitCodeType.NoProductsToDownload;
                    return;
                }
                
                // The analysis runs first, because the selection steps below work on the
                // UpdatesList it produces.
                ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel.ExecuteOnAnalyzeCommand();

                // UpdateCVA selects every update through the "All" filter and fetches CVA files
                // instead of solutions.
                if (AppParam.Action == JobOperation.UpdateCVA)
                {
                    ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel.RadioButtonUpdateFilterCommand.Execute("All");
                    ViewModelLocator.Locator.RecommendationsDownloadSoftpaqs.OnGetCVAs();
                }
                else
                {
                    /// Select recommendations based on the command line parameters
                    ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel.SelectRecommendationsBasedOnCommandLine();
                    /// Unselect any category (aka solutions) not provided via the command line
                    if (CfgSettings.Default.IsCategoryFromCmdLine)
                    {

                        // When categories came from the command line, any update whose category
                        // maps to none of them is deselected. Updates selected earlier by
                        // SelectRecommendationsBasedOnCommandLine can therefore be cleared here.
                        foreach (ExtendedUpdateInfo update in ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel.UpdatesList)
                        {
                            if (!AppParam.Categories.Any(c => c == RecommendationCategoryMethods.CvaCategoryToRecommendationCategory(update.Category)))
                            {
                                update.IsSelected = false;
                            }
                        }
                    }

                    
                    // The UWP option is applied only when it was given on the command line.
                    if (AppParam.Uwp != null)
                        ViewModelLocator.Locator.WfDownloadSoftpaqsViewModel.CheckUwp((bool)AppParam.Uwp) ;
                    
                    
                    // With no action, only an HTML report is saved. Any other action downloads the
                    // selected solutions.
                    if (AppParam.Action == JobOperation.None)
                    {
                        SaveRecommendationsHtml(reportFolder, CurrentWorkFlow.DefaultReportName());
                    }
                    else
                    {
                        ViewModelLocator.Locator.RecommendationsDownloadSoftpaqs.OnGetSolutions();
                    }
                }

                Logger.Default.Indent(false);
                Logger.Default.WriteLine("DownloadSoftpaqs analysis completed");
            }
        }

        protected virtual void DoSilentDownloadSoftpaqsBasedOnSPList()
        {
            using (new WaitCursor())
            {
                Logger.Default.WriteLine("DownloadSoftpaqs SPList started");
                Logger.Default.Indent(true);

                String spListFile;
                String downloadFolder;
                // CfgSettings supplies both the list file path and the download folder through out
                // parameters.
                CfgSettings.Default.SPListFolders(out spListFile, out downloadFolder);
                ViewModelLocator.Locator.RecommendationsDownloadSoftpaqs.DownloadSPList(spListFile,
                                                                                        downloadFolder);

                Logger.Default.Indent(false);
                Logger.Default.WriteLine("DownloadSoftpaqs SPList completed");
            }
        }

        /// <summary>
        /// Does nothing unless Silent is set. It then runs the operation selected by
        /// AppParam.Operation, posts completion and closes the main window, even when no report
        /// folder could be obtained.
        /// </summary>
        protected virtual void HandleSilentOperations(object sender)
        {
            Logger.Default.WriteLine("HandleSilentOperations start");
            if (Properties.Settings.Default.Silent)
            {
                string reportFolder;
                // The second argument is passed as true. Both operations below run only when a
                // report folder is available.
                bool folderToSave = CfgSettings.Default.GetReportFolder(out reportFolder,true);

                if (folderToSave)
                {
                    if (AppParam.Operation == WorkFlowType.AnalyzeImage)
                    {
                        // CurrentWorkFlow is set directly, without WorkflowSelectionChanged, so
                        // neither workflow's OnSelected is called.
                        CurrentWorkFlow = WrkFlowAnalyzeImage;
                        DoSilentAnalyzeImage(sender, reportFolder);
                    }
                    if (AppParam.Operation == WorkFlowType.DownloadSoftpaqs)
                    {
                        CurrentWorkFlow = WrkFlowDownloadSoftpaqs;
                        DoSilentDownloadSoftpaqs(sender, reportFolder);
                    }
                }
                
                Utilities.SendNoninteractiveProgressMessage(Strings.COMPLETED, 0);
                Application.Current.MainWindow.Close();
            }
        }

        /// <summary>
        /// Fetches the knowledge base unless a local one is configured, then always initializes
        /// KnowledgeBase. A failed download passes a null stream.
        /// </summary>
        protected virtual void KnowledgeBaseDownload()
        {
            MemoryStream kbStream = null;
            if (!Properties.Settings.Default.UseLocalKB)
            {
                try
                {
                    using (HPKBDownloadJob job = new HPKBDownloadJob(null, null))
                    {
                        job.SetConnectionInfo(Properties.Settings.Default);
                        job.Start(null, true);
                        int retryCount = 0;
                        // Polls for at most 12 × 250 ms = 3 s. Because of the postfix increment, a
                        // timeout after 12 sleeps logs retryCount 13. If the data is ready at
                        // once, the && short-circuits and the count stays 0.
                        while (job.CommonKB == null && retryCount++ < 12)
                        {
                            Thread.Sleep(250);
                        }
                        kbStream = job.CommonKB;
                        if (kbStream == null)
                        {
                            Logger.Default.WriteLine(String.Format("KnowledgeBaseDownload kbStream is null - retryCount {0} ",retryCount));
                            // Thrown into the catch below, which logs the failure without showing
                            // it. KnowledgeBase.Init then still runs with the null stream.
                            throw new Exception("Cannot download the Knowledge base.");
                        }
                    }
                }
                catch (Exception exc)
                {
                    Logger.Default.Error("Knowledge base cannot be downloaded.", false);
                    Logger.Default.HandledException(exc, false);
                }
            }

            // initialize the knowledge base
            KnowledgeBase.Init(Properties.Settings.Default.UseLocalKB, kbStream);
        }

        /// <summary>
        /// Runs on the dedicated STA thread. Dispatcher.Run pumps that thread's messages, keeping
        /// the progress window responsive while the UI thread is busy, and it blocks until that
        /// dispatcher shuts down.
        /// </summary>
        protected virtual void NonInteractiveThreadStartingPoint()
        {
            noninteractiveProgressWindow = new NoninteractiveProgressWindow();
            noninteractiveProgressWindow.Show();
            Dispatcher.Run();
        }

        /// <summary>
        /// Handles both the update job's OnCompleted event and the one-second timer's Tick. While
        /// the job is busy, it ensures the timer exists and returns. Once the job is done, it shows
        /// any update prompt, resolves the AWS choice, then downloads reference data and runs
        /// silent operations.
        /// </summary>
        protected virtual void NotifyUserOfAppUpdate(object sender, EventArgs e)
        {
            bool showCompleteMessageShortly = true;
            // Without a job, or when a repository is used, no update prompt is shown; the method
            // goes straight to the downloads and silent operations.
            if (AppUpdatesInfo.IsNull() || Properties.Settings.Default.UseRepository)
            {
                SupportedPlatformDownload();
                KnowledgeBaseDownload();
                HandleSilentOperations(null);
                return;
            }
            if (!AppUpdatesInfo.IsBusy)
            {
                // don't bother checking again
                showCompleteMessageShortly = false;

                // Stop the check for updates timer
                if (CheckForUpdatesTimer.IsNotNull())
                {
                    CheckForUpdatesTimer.Stop();
                    CheckForUpdatesTimer = null;
                }
                bool launchDownloadPage = false;
                bool launchCustomDownloadPage = CustomAppMsg.LaunchDownloadPageOnOK;
                string currentVersion = AppVersion.Major.ToString() + '.' + AppVersion.Minor.ToString() + '.' + AppVersion.Build.ToString();
                string latestVersion = CustomAppMsg.HPIALastestVersion.IsNullOrEmpty() 
                    ? null
                    : CustomAppMsg.HPIALastestVersion;
                if (CustomAppMsg.HPIADownloadPage.IsNullOrEmpty())
                {
                    launchCustomDownloadPage = false;
                }
                try
                {
                    // A custom localized message takes precedence and is formatted with the title,
                    // current version and latest version. The download page opens only when the
                    // custom settings allow it and the user clicks OK.
                    if (CustomAppMsg.LocalizedMessage.IsNotNull() && latestVersion.IsNotNull())
                    {
                        if (launchCustomDownloadPage)
                        {
                            launchDownloadPage = PopupMsg.ShowAlwaysOnTop(string.Format(CustomAppMsg.LocalizedMessage, Strings.APP_TITLE,
                                                currentVersion, latestVersion),
                                                                          Strings.APP_TITLE, WF.MessageBoxButtons.OKCancel,
                                                                          WF.MessageBoxIcon.Information,
                                                                          ExitCodeType.Continue) ==
                                                 WF.DialogResult.OK;
                        }
                        else
                        {
                            PopupMsg.ShowAlwaysOnTop(string.Format(CustomAppMsg.LocalizedMessage, Strings.APP_TITLE,
                                currentVersion, latestVersion),
                                                     Strings.APP_TITLE, WF.MessageBoxButtons.OKCancel,
                                                     WF.MessageBoxIcon.Information, ExitCodeType.Continue);
                        }
                    }
                    else if (Properties.Settings.Default.ForceUpdateAvailable || (latestVersion.IsNotNull() && TRService.Default.CompareVersion(latestVersion, currentVersion, false) > 0))
                    {
                        if (PopupMsg.ShowAlwaysOnTop(string.Format(Strings.APP_MSG_UPDATEAVAILABLE_FMT,  Strings.APP_TITLE,latestVersion),
                                                                   Strings.APP_TITLE, WF.MessageBoxButtons.OKCancel,
                                                                   WF.MessageBoxIcon.Information, ExitCodeType.Continue) ==
                            WF.DialogResult.OK)
                        {
                            launchDownloadPage = true;
                        }
                    }
                    if (launchDownloadPage)
                    {
                        // The scheme is added to the download page address before it is opened
                        // through the shell.
                        Process.Start(new ProcessStartInfo(Recommendations.AddProtocolToURI(CustomAppMsg.HPIADownloadPage, false)));
                    }
                }
                catch (Exception exc)
                {
                    Logger.Default.HandledException(exc, false);
                }

                // The finished job is released here, so a later call takes the null-job branch at
                // the top.
                AppUpdatesInfo.Dispose();
                AppUpdatesInfo = null;

                // Settles the AWS choice that InitializationFromMainWindowCodeBehind deferred.
                // This happens once, because the flag is cleared first.
                if (Locator.MainViewModel.CheckAWSConnection)
                {
                    Locator.MainViewModel.CheckAWSConnection = false;

                    if (DownloadJobAWS.FallbackToHPDotCom)
                    {
                        Logger.Default.WriteLine(
                            "Could not reach AWS, will use vendor.example from now on.");
                        Properties.Settings.Default.UseAWS = false;
                        showCompleteMessageShortly = true;
                        // Falling back starts a second update check against the default host and
                        // keeps showCompleteMessageShortly true. The method then waits on a new
                        // timer instead of continuing.
                        CheckForUpdates(currentVersion);
                    }
                    else
                    {
                        Logger.Default.WriteLine(
                            "Successful connection to AWS, setting Default connection back to AWS.");
                        Properties.Settings.Default.UseAWS = true;
                    }
                }
            }

            // The timer is created at most once while waiting. Each tick calls this method again
            // until the job is no longer busy.
            if (showCompleteMessageShortly && CheckForUpdatesTimer.IsNull())
            {
                CheckForUpdatesTimer      = new DispatcherTimer();
                CheckForUpdatesTimer.Tick += NotifyUserOfAppUpdate;
                CheckForUpdatesTimer.Interval = new TimeSpan(0, 0, 1);
                CheckForUpdatesTimer.Start();
            }
            if (showCompleteMessageShortly)
            {
                return;
            }
            // Reached only after the job has finished and no new check was started.
            SupportedPlatformDownload();
            KnowledgeBaseDownload();
            HandleSilentOperations(null);
        }

        protected virtual void StartNonInteractionProgressWindow()
        {
            // The separate progress window is used only when the run is both non-interactive and
            // silent.
            if (Properties.Settings.Default.Noninteractive && Properties.Settings.Default.Silent)
            {
                var nonInteractiveThread = new Thread(NonInteractiveThreadStartingPoint);
                // STA is required for a WPF window. As a background thread, it does not keep the
                // process alive after the main window closes.
                nonInteractiveThread.SetApartmentState(ApartmentState.STA);
                nonInteractiveThread.IsBackground = true;
                nonInteractiveThread.Start();
            }
        }
        
        /// <summary>
        /// Downloads the supported platform list synchronously and broadcasts
        /// "SupportedPlatformListReady" with that same token. On failure the error is logged and
        /// SupportedPlatforms.Items keeps its previous value.
        /// </summary>
        protected virtual void SupportedPlatformDownload()
        {
            try
            {
                using (GetSupportedPlatformsJob job = new GetSupportedPlatformsJob(null))
                {
                    job.SetConnectionInfo(Properties.Settings.Default);
                    job.Start();
                    SupportedPlatforms.Items = job.Platforms;
                    Messenger.Default.Send(new NotificationMessage("SupportedPlatformListReady"), "SupportedPlatformListReady");
                }
            }
            catch (Exception exc)
            {
                Logger.Default.Error("Supported platforms cannot be downloaded.", false);
                Logger.Default.HandledException(exc, false);
            }
        }

        /// <summary>
        /// Holds a short name, URL and download path for one download entry.
        /// </summary>
        protected struct SPDownloadInfo
        {
            public string sShortName, sURL, sDownloadPath;

            public SPDownloadInfo(string shortName, string url, string downloadPath)
            {
                sShortName = shortName;
                sURL = url;
                sDownloadPath = downloadPath;
            }
        }
        #endregion
    }
}
