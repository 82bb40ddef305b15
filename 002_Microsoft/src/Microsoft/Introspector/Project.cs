/*
 * Loads compiled assemblies, page and control markup, config files and package files from the
 * given paths, walks each loaded module with a code-model visitor, and records per-method traces
 * of assignments, calls, loops, returns and created objects for pluggable check items to inspect.
 * Load fills projectFiles, Modules and the trace collections; Analyze then runs each enabled
 * CheckItem, which reads those collections back through the many search helpers here; Close or
 * CloseTargets releases them again. Status changes are made under a lock and announced through
 * events. Cancellation is cooperative: the Cancel methods only set a pending status, which the
 * load and analyze loops poll between units of work. The nested classes hold the traces and the
 * helper visitors that the visitor overrides and the check items build on.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Runtime.Remoting;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using Microsoft.Introspector.PAGChecks;
using System.Compiler;
using System.Diagnostics;
using SD = System.Diagnostics;
using Module = System.Compiler.Module;

namespace Microsoft.Introspector
{

    public class Project : StandardVisitor
    {
        /// <summary>
        /// Every ProjectFiles collection created here receives this cap. Load names it again in the
        /// error it raises when the file-count limit message is caught, so the limit the user sees
        /// and the real limit stay the same.
        /// </summary>
        public const int MaxFiles = 5000;                        //Respect the file count and we will be normal
        public bool OutputReport = true;
        /// <summary>
        /// When false, ProcessFile skips any file whose name starts with "microsoft." or "system.",
        /// and modules and methods that IsMSAssembly flags get no trace. Each Load overload that
        /// takes the flag sets it before any file is processed.
        /// </summary>
        public bool AnalyzeMicrosoftAssemblies;
        /// <summary>
        /// The path is relative, so it resolves against the process working directory. The
        /// constructors and Load look here for check item assemblies. LoadEmbeddedChecklists also
        /// receives this path as its extraction root when UseEmbeddedResources is set.
        /// </summary>
        public string CheckListDllPath = System.IO.Path.Combine(".", CHECKLIST_FOLDER);
        /// <summary>
        /// Load overwrites this with each target in turn, so after loading it holds the last file
        /// or directory that was given. GetPagePathFromTypeNode uses it as the prefix for the paths
        /// it builds.
        /// </summary>
        public string Path;
        public string Title;
        /// <summary>
        /// When set, ProcessFile writes one console line per processed file, and
        /// GetElementFromConfigFile writes the message of any exception it swallows while reading
        /// XML.
        /// </summary>
        public bool TracingEnabled;
        public ArrayList CheckLists;
        public ArrayList CheckListObjects;
        public string SharepointDisposeCheckPath;
        public string SPCopPath;
        /// <summary>
        /// Holds every file that ProcessFile accepted, capped at MaxFiles. Files are told apart by
        /// file name only, so a second file with the same name in another folder is dropped. The
        /// config lookups and the token searches read this collection.
        /// </summary>
        public ProjectFiles projectFiles = new ProjectFiles(MaxFiles);
        public AspxPages Pages;
        public Controls AscxFiles;
        public ComObjects ComObjs;
        public ArrayList ComDlls;
        /// <summary>
        /// Holds the full paths of files ending in .config, in the order ProcessFile met them;
        /// WspFiles below does the same for .wsp files.
        /// </summary>
        public ArrayList ConfigFiles;
        public ArrayList WspFiles;
        /// <summary>
        /// WebConfig, MachineConfig and AppConfig are set at the end of a directory Load to the
        /// first matching path in projectFiles, or to null when none matches. CloseTargets empties
        /// them.
        /// </summary>
        public string WebConfig;
        public string MachineConfig;
        public string AppConfig;
        /// <summary>
        /// When true, Load takes its exclusion patterns from the embedded exclusions.xml instead of
        /// the caller's array, and extracts the check lists from embedded resources instead of
        /// loading them from CheckListDllPath.
        /// </summary>
        public bool UseEmbeddedResources;
        /// <summary>
        /// Maps each guideline title to an HTML fragment. LoadGuidelines fills it, and a duplicate
        /// title makes that call throw.
        /// </summary>
        public Dictionary<string, string> Guidelines = new Dictionary<string, string>();

        //Code analysis checks:
        public long ConcatenationCount = -1;
        /// <summary>
        /// The counts on these lines use -1 to mean "not computed yet". Each matching DoesCode
        /// method fills its count on first use and reuses it afterward, and CloseTargets puts every
        /// count back to -1 so the next load is counted again.
        /// </summary>
        public long AsyncKeywordCount = -1;
        public long HttpModuleCount = -1;
        public long ResponseWriteCount = -1;
        public long StringBuilderCount = -1;
        public long AppStateCallCount = -1;
        public long CacheCallCount = -1;
        public long SessionCallCount = -1;
        public long ViewStateCallCount = -1;
        public long StaticPropertyCount = -1;
        public long CookieCallCount = -1;
        /// <summary>
        /// Both flags start true and CloseTargets sets them back to true.
        /// </summary>
        public bool ViewStateEnabled = true;
        public bool SessionStateEnabled = true;

        /// <summary>
        /// OnProjectLoaded and OnAnalysisCompleted fill the timing fields, while the visitor
        /// overrides, ProcessFile and Analyze increment the counters. Nothing here resets the
        /// counters between loads.
        /// </summary>
        public ProjectMetrics Metrics = new ProjectMetrics();
        /// <summary>
        /// Patterns checked against file names. A leading or trailing '*' selects contains,
        /// starts-with or ends-with matching; a pattern with no '*' is an exact, case-insensitive
        /// match. ProcessDirectory also compares every pattern against folder paths by suffix.
        /// </summary>
        public List<string> Exclusions = new List<string>();
        /// <summary>
        /// Holds the while-loops that enclose the node being visited; the top entry is the
        /// innermost loop. VisitWhile pushes and pops entries, and VisitMethodCall credits each
        /// call to the top entry.
        /// </summary>
        public Stack<LoopTrace> LoopStack = new Stack<LoopTrace>();
        /// <summary>
        /// Modules holds the modules this class has visited and that the checks search. RawModules
        /// holds separately loaded copies that are never visited. Close and CloseTargets dispose
        /// both lists.
        /// </summary>
        public List<Module> Modules = new List<Module>();
        public List<Module> RawModules = new List<Module>();
        /// <summary>
        /// The lists on these lines gather nodes from every visited module into one place. Load
        /// replaces them with empty lists, and CloseTargets sets them to null.
        /// </summary>
        public List<TypeNode> Types = new List<TypeNode>();
        public List<AssignmentStatement> AssignmentStatements = new List<AssignmentStatement>();
        public List<MethodCall> MethodCalls = new List<MethodCall>();
        public List<MethodCall> DisposeCalls = new List<MethodCall>();
        public List<Method> Methods = new List<Method>();
        public List<Parameter> Parameters = new List<Parameter>();
        public List<Return> Returns = new List<Return>();
        public List<LoopTrace> LoopTraces = new List<LoopTrace>();
        /// <summary>
        /// Keyed by Method.UniqueKey. Entries are added when a method is visited, and also when a
        /// method first appears as the callee on the right of an assignment. The second case lets
        /// ReturnsTo record callers before the callee itself is visited.
        /// </summary>
        public Dictionary<int, MethodTrace> MethodTraces = new Dictionary<int, MethodTrace>();
        /// <summary>
        /// VisitMethod sets this, and the statement and expression visitors that follow add what
        /// they find to it. It is not cleared between methods.
        /// </summary>
        public MethodTrace currentMethodTrace;
        /// <summary>
        /// Each statement visitor sets this at the start of the visit and clears it in a finally
        /// block. VisitMethodCall stores it as the recursive call site when a method calls itself.
        /// </summary>
        public Statement currentStatement;
        public LoopTrace currentLoopTrace;

        // Lock object for synchronizing access to _projectStatus
        private static object _statusLock = new object();

        // Lock object for synchronizing initialization of System types
        private static object _initLock = new object();

        // Current status of the project
        private ProjectStatus _projectStatus;

        /// <summary>
        /// Static, so a single initialization serves every Project instance in the process;
        /// InitializeSystemTypes reads and sets it only while holding _initLock.
        /// </summary>
        public static bool SystemTypesInitialized = false;


        #region events

        /// <summary>
        /// Fired when an error occurs during analysis
        /// </summary>
        public event AnalysisErrorEventHandler AnalysisError;

        /// <summary>
        /// Fired when there is a status update during analysis
        /// </summary>
        public event AnalysisStatusEventHandler AnalysisStatus;

        /// <summary>
        /// Fired when analysis is canceled
        /// </summary>
        public event AnalysisCanceledEventHandler AnalysisCanceled;

        /// <summary>
        /// Fired when analysis has completed
        /// </summary>
        public event AnalysisCompletedEventHandler AnalysisCompleted;


        /// <summary>
        /// Fired when assembly is loaded
        /// </summary>
        public event ProjectLoadedEventHandler ProjectLoaded;

        /// <summary>
        /// Fired when loading is canceled
        /// </summary>
        public event ProjectLoadingCanceledEventHandler ProjectLoadingCanceled;

        #endregion

        #region protected event delegate invokers
        protected virtual void OnAnalysisError(AnalysisErrorEventArgs e)
        {
            if (AnalysisError != null)
                AnalysisError(this, e);
        }

        protected virtual void OnAnalysisStatus(AnalysisStatusEventArgs e)
        {
            if (AnalysisStatus != null)
                AnalysisStatus(this, e);
        }

        /// <summary>
        /// The status is written under the lock before the event fires, so a handler that reads
        /// Status already sees AnalysisCanceled.
        /// </summary>
        protected virtual void OnAnalysisCanceled()
        {
            lock (_statusLock)
                _projectStatus = ProjectStatus.AnalysisCanceled;

            if (AnalysisCanceled != null)
                AnalysisCanceled();
        }

        /// <summary>
        /// The elapsed time is measured from AnalysisStartTime, which each Analyze overload sets on
        /// entry. For example, an analysis that began five seconds earlier records a five-second
        /// AnalysisTimeTaken.
        /// </summary>
        protected virtual void OnAnalysisCompleted()
        {
            lock (_statusLock)
            {
                Metrics.AnalysisEndTime = DateTime.Now;
                Metrics.AnalysisTimeTaken = Metrics.AnalysisEndTime - Metrics.AnalysisStartTime;
                _projectStatus = ProjectStatus.AnalysisComplete;
            }

            if (AnalysisCompleted != null)
                AnalysisCompleted();
        }


        /// <summary>
        /// Load time is measured from LoadStartTime, which the byte-array and directory Load
        /// overloads set on entry. The status becomes Loaded inside the same lock that writes the
        /// times.
        /// </summary>
        protected virtual void OnProjectLoaded()
        {
            lock (_statusLock)
            {
                Metrics.LoadEndTime = DateTime.Now;
                Metrics.LoadTimeTaken = Metrics.LoadEndTime - Metrics.LoadStartTime;
                _projectStatus = ProjectStatus.Loaded;
            }

            if (ProjectLoaded != null)
                ProjectLoaded();
        }

        /// <summary>
        /// Sets the final LoadingCanceled status before any handler runs, matching the order used
        /// by the other status invokers.
        /// </summary>
        protected virtual void OnProjectLoadingCanceled()
        {
            lock(_statusLock)
                _projectStatus = ProjectStatus.LoadingCanceled;

            if (ProjectLoadingCanceled != null)
                ProjectLoadingCanceled();
        }

        #endregion

        /// <summary>
        /// Fires AnalysisError event
        /// </summary>
        /// <param name="message">Message for AnalysisErrorEventArgs object</param>
        public void FireAnalysisError(string message)
        {
            // Report the error
            AnalysisErrorEventArgs UIARgs = new AnalysisErrorEventArgs();
            // This helper always reports with Error severity. Callers that need Message severity
            // build their own AnalysisErrorEventArgs and call OnAnalysisError directly.
            UIARgs.Severity = MessageSeverity.Error;
            UIARgs.Comments = message;
            this.OnAnalysisError(UIARgs);
        }

        /// <summary>
        /// Fires AnalysisStatus event
        /// </summary>
        /// <param name="message">Message for AnalysisStatusEventArgs object</param>
        public void FireAnalysisStatus(string message)
        {
            // Report the status
            AnalysisStatusEventArgs UIARgs = new AnalysisStatusEventArgs();
            UIARgs.StatusMessage = message;
            this.OnAnalysisStatus(UIARgs);
        }

        /// <summary>
        /// Returns the current status of the assembly
        /// </summary>
        public ProjectStatus Status
        {
            // Reads the field without taking _statusLock, so a caller can see a status that
            // another thread is changing at the same moment.
            get
            {
                return _projectStatus;
            }
        }

        /// <summary>
        /// Cancels ongoing analysis. Note that analysis cannot be stopped immediately.
        /// </summary>
        public void CancelAnalysis()
        {
            // Only marks the cancel as pending. Analyze polls for it before starting each enabled
            // check item, so a Check call that is already running finishes first.
            lock (_statusLock)
                _projectStatus = ProjectStatus.AnalysisCancelPending;

        }

        /// <summary>
        /// Cancels ongoing load. Note that loading cannot be stopped immediately.
        /// </summary>
        public void CancelLoading()
        {
            // Load polls for this status before each target and after each directory.
            // ProcessDirectory polls it before each file, and ProcessFile polls it on entry.
            lock (_statusLock)
                _projectStatus = ProjectStatus.LoadingCancelPending;
        }

        private void InternalCancelAnalysis()
        {
            // Check items are reset first, then the collections are rebuilt, and the event fires
            // last, so handlers see a project that is already back in its fresh state.
            CleanupAnalysis();
            Initialize();
            OnAnalysisCanceled();

        }

        private void InternalCancelLoad()
        {
            // CloseTargets disposes the loaded modules and nulls the target collections, and
            // Initialize then builds new empty file and page collections before the canceled event
            // fires.
            CloseTargets();
            Initialize();
            OnProjectLoadingCanceled();
        }

        private static void InitializeSystemTypes()
        {
            lock (_initLock)
            {
                // Checked again inside the lock so that only the first caller across all instances
                // runs SystemTypes.Initialize; every later caller just leaves the lock.
                if (!SystemTypesInitialized)
                {
                    // Initialize the SST to be on par with Phoenix
                    System.Compiler.SystemTypes.Initialize(true, true);
                    SystemTypesInitialized = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds the file, page, control and COM collections, reloads check lists from
        /// CheckListDllPath when that folder exists, and calls SystemTypes.Initialize directly on
        /// every call instead of through the once-only guard.
        /// </summary>
        private void Initialize()
        {
            projectFiles = new ProjectFiles(MaxFiles);
            Pages = new AspxPages();
            AscxFiles = new Controls();
            ComObjs = new ComObjects();
            ComDlls = new ArrayList();
            ConfigFiles = new ArrayList();
            WspFiles = new ArrayList();
            CheckLists = new ArrayList();

            // LoadCheckLists appends to the new empty CheckLists. An absent folder leaves no check
            // lists, and Load may fill them later from embedded resources.
            if (Directory.Exists(CheckListDllPath))
                LoadCheckLists();

            System.Compiler.SystemTypes.Initialize(true, true);
        }

        /// <summary>
        /// Project constructor to initialize Project object
        /// </summary>
        public Project()
        {
            projectFiles = new ProjectFiles(MaxFiles);
            Pages = new AspxPages();
            AscxFiles = new Controls();
            ComObjs = new ComObjects();
            ComDlls = new ArrayList();
            ConfigFiles = new ArrayList();
            WspFiles = new ArrayList();
            CheckLists = new ArrayList();

            // CheckListDllPath already holds its field initializer value when this runs, so the
            // default constructor looks in the Checklists folder under the working directory.
            if (Directory.Exists(CheckListDllPath))
                LoadCheckLists();

            InitializeSystemTypes();
        }

        /// <summary>
        /// Takes explicit check list assembly paths instead of scanning a folder; only paths ending
        /// in .dll or .exe are loaded.
        /// </summary>
        public Project(string[] checklistPaths)
        {
            projectFiles = new ProjectFiles(MaxFiles);
            Pages = new AspxPages();
            AscxFiles = new Controls();
            ComObjs = new ComObjects();
            ComDlls = new ArrayList();
            ConfigFiles = new ArrayList();
            CheckLists = new ArrayList();

            // An empty array leaves CheckLists empty. The byte-array Load then falls back to the
            // embedded check lists.
            if (checklistPaths.Length > 0)
                LoadCheckLists(checklistPaths);

            InitializeSystemTypes();
        }

        /// <summary>
        /// Returns true as soon as any namespace in the module starts with "system." or
        /// "microsoft.", ignoring case. A module whose only namespaces are "MyApp" and
        /// "System.Web.Extensions" counts as true, and a module with no namespaces counts as false.
        /// </summary>
        public static bool IsMSAssembly(Module module)
        {
            NamespaceList nsList = module.GetNamespaceList();
            foreach (Namespace ns in nsList)
            {
                if (ns.FullName.ToLower().StartsWith("system.") || ns.FullName.ToLower().StartsWith("microsoft."))
                {
                    return true;
                }
            }
            return false;

        }
        /// <summary>
        /// Begins analysis of project
        /// Executes each Check() checkItem method
        /// </summary>
        public void Analyze()
        {
            // Each run overwrites the start time, but the counters in Metrics keep adding up
            // across runs.
            Metrics.AnalysisStartTime = DateTime.Now;
            // Check lists run in the order they were loaded, and the items within each list run in
            // list order.
            foreach (CheckList cl in CheckLists)
            {
                foreach (CheckItem ci in cl.CheckListItems)
                {
                    if (ci.IsEnabled)
                    {
                        // The cancel poll sits inside the try block and is reached only for
                        // enabled items. When a cancel is pending, the items already run are reset
                        // and the method returns without raising AnalysisCompleted.
                        try
                        {
                            // Check for cancellation
                            if (_projectStatus == ProjectStatus.AnalysisCancelPending)
                            {
                                // Cancel process
                                InternalCancelAnalysis();
                                return;
                            }
                            FireAnalysisStatus("Executing CheckItem: " + ci.Name);
                            // The check item reads this Project's collections and search helpers
                            // and adds its findings to ci.Violations.
                            ci.Check(this);

                            // Do some profiling
                            Metrics.TotalGuidelinesChecked++;
                            // For example, three enabled items that report 0, 3 and 2 violations
                            // leave TotalGuidelinesChecked up by 3, TotalGuidelinesViolated up by
                            // 2 and TotalViolations up by 5.
                            int violations = ci.Violations.Count;
                            if (violations > 0)
                            {
                                Metrics.TotalGuidelinesViolated++;
                                Metrics.TotalViolations += violations;
                            }
                        }
                        catch (Exception exception)
                        {
                            // Catching per item keeps one failing check from stopping the rest.
                            // The full exception text goes into the event message, and the failed
                            // item adds nothing to the metrics.
                            FireAnalysisError("Exception executing CheckItem: " + ci.Name + "\n\n" + exception.ToString());
                        }
                    }
                }
            }
            // Raised after every item has run, including when some items threw, so
            // AnalysisCompleted does not mean that every check succeeded.
            OnAnalysisCompleted();
        }

        /// <summary>
        /// Begins analysis of project
        /// Executes each Check() checkItem method
        /// </summary>
        public void Analyze(CheckList cl)
        {
            // Runs the same per-item loop as the parameterless overload, but over a single check
            // list.
            Metrics.AnalysisStartTime = DateTime.Now;
            {
                foreach (CheckItem ci in cl.CheckListItems)
                {
                    if (ci.IsEnabled)
                    {
                        try
                        {
                            // Check for cancellation
                            if (_projectStatus == ProjectStatus.AnalysisCancelPending)
                            {
                                // Cancel process
                                InternalCancelAnalysis();
                                return;
                            }
                            FireAnalysisStatus("Executing CheckItem: " + ci.Name);

                            ci.Check(this);

                            // Do some profiling
                            Metrics.TotalGuidelinesChecked++;
                            int violations = ci.Violations.Count;
                            if (violations > 0)
                            {
                                Metrics.TotalGuidelinesViolated++;
                                Metrics.TotalViolations += violations;
                            }
                        }
                        catch (Exception exception)
                        {
                            FireAnalysisError("Exception executing CheckItem: " + ci.Name + "\n\n" + exception.ToString());
                        }
                    }
                }
            }
            OnAnalysisCompleted();
        }

        /// <summary>
        /// Like Analyze(CheckList), with an extra filter on MexEnabled.
        /// </summary>
        public void Analyze(CheckList cl, bool mexEnabled)
        {
            Metrics.AnalysisStartTime = DateTime.Now;
            {
                foreach (CheckItem ci in cl.CheckListItems)
                {
                    if (ci.IsEnabled)
                    {
                        // When mexEnabled is true, items whose MexEnabled flag is false are
                        // skipped before the cancel poll and are not counted in
                        // TotalGuidelinesChecked.
                        if ( mexEnabled == true ) {
                            if (ci.MexEnabled == false){
                                //No need to call any further for this checkItem
                                continue;
                            }
                        }
                            
                        try{
                            // Check for cancellation
                            if (_projectStatus == ProjectStatus.AnalysisCancelPending)
                            {
                                // Cancel process
                                InternalCancelAnalysis();
                                return;
                            }
                            FireAnalysisStatus("Executing CheckItem: " + ci.Name);

                            ci.Check(this);

                            // Do some profiling
                            Metrics.TotalGuidelinesChecked++;
                            int violations = ci.Violations.Count;
                            if (violations > 0)
                            {
                                Metrics.TotalGuidelinesViolated++;
                                Metrics.TotalViolations += violations;
                            }
                        }
                        catch (Exception exception)
                        {
                            FireAnalysisError("Exception executing CheckItem: " + ci.Name + "\n\n" + exception.ToString());
                        }
                    }
                }
            }
            OnAnalysisCompleted();
        }

        /// <summary>
        /// Begins analysis of project
        /// Executes each Check() checkItem method
        /// </summary>
        public void Analyze(CheckItem ci)
        {
            // Runs one item. If the item is disabled, AnalysisCompleted still fires and the
            // metrics stay unchanged.
            Metrics.AnalysisStartTime = DateTime.Now;
            {
                if (ci.IsEnabled)
                {
                    try
                    {
                        // Check for cancellation
                        if (_projectStatus == ProjectStatus.AnalysisCancelPending)
                        {
                            // Cancel process
                            InternalCancelAnalysis();
                            return;
                        }
                        FireAnalysisStatus("Executing CheckItem: " + ci.Name);

                        ci.Check(this);

                        // Do some profiling
                        Metrics.TotalGuidelinesChecked++;
                        int violations = ci.Violations.Count;
                        if (violations > 0)
                        {
                            Metrics.TotalGuidelinesViolated++;
                            Metrics.TotalViolations += violations;
                        }
                    }
                    catch (Exception exception)
                    {
                        FireAnalysisError("Exception executing CheckItem: " + ci.Name + "\n\n" + exception.ToString());
                    }
                }
            }
            OnAnalysisCompleted();
        }

        /// <summary>
        /// Loads assembly for analysis
        /// </summary>
        /// <param name="moduleArray">Image of the assembly</param>
        public void Load(Byte[] moduleArray, bool analyzeMicrosoftAssemblies)
        {
            // Loads a single assembly image from memory. Unlike the directory overload, it does
            // not touch exclusions, pages, config lookups or COM objects after processing.
            Metrics.LoadStartTime = DateTime.Now;
            AnalyzeMicrosoftAssemblies = analyzeMicrosoftAssemblies;
            lock (_statusLock)
                _projectStatus = ProjectStatus.Loading;

            // Fresh collections are created before processing, so data from an earlier load is not
            // mixed in. The old modules are not disposed here.
            projectFiles = new ProjectFiles(MaxFiles);
            Modules = new List<Module>();
            Pages = new AspxPages();
            AscxFiles = new Controls();
            ComObjs = new ComObjects();
            ComDlls = new ArrayList();
            ConfigFiles = new ArrayList();
            MethodTraces = new Dictionary<int, MethodTrace>();
            LoopStack = new Stack<LoopTrace>();
            Types = new List<TypeNode>();
            AssignmentStatements = new List<AssignmentStatement>();
            MethodCalls = new List<MethodCall>();
            DisposeCalls = new List<MethodCall>();
            Methods = new List<Method>();
            Parameters = new List<Parameter>();
            Returns = new List<Return>();
            LoopTraces = new List<LoopTrace>();

            // Any exception thrown while processing the image is swallowed. Problems found inside
            // ProcessFile are reported through AnalysisError events instead.
            try
            {

                ProcessFile(moduleArray);


            }
            catch (Exception)
            {
            }


            if (_projectStatus == ProjectStatus.LoadingCancelPending)
            {
                // Cancel process
                InternalCancelLoad();
                return;
            }

            // Embedded check lists are loaded only when no check list was loaded by the
            // constructor, so check lists that were passed in explicitly take precedence.
            if (CheckLists.Count == 0)
                LoadEmbeddedChecklists();

            OnProjectLoaded();
        }

        /// <summary>
        /// Sets the flag first because Load(string[], string[]) and ProcessFile read it while
        /// processing.
        /// </summary>
        public void Load(string[] Directories, string[] excludedAssemblies, bool analyzeMicrosoftAssemblies)
        {
            AnalyzeMicrosoftAssemblies = analyzeMicrosoftAssemblies;
            Load(Directories, excludedAssemblies);
        }

        /// <summary>
        /// CheckListDllPath and UseEmbeddedResources are set before loading, because Load uses them
        /// both for exclusions and for check list loading.
        /// </summary>
        public void Load(string[] Directories, string[] excludedAssemblies, bool useEmbeddedResource, string checklistDllPath, bool analyzeMicrosoftAssemblies)
        {
            CheckListDllPath = checklistDllPath;
            UseEmbeddedResources = useEmbeddedResource;
            AnalyzeMicrosoftAssemblies = analyzeMicrosoftAssemblies;
            Load(Directories, excludedAssemblies);
        }

        /// <summary>
        /// Load assemblies to analyze
        /// </summary>
        /// <param name="Directories">Directories of files to load</param>
        public void Load(string[] Directories, string[] excludedAssemblies)
        {
            // Loads every file and directory target, reports excluded and invalid targets, and
            // then resolves pages, controls, COM wrappers and config paths against what was
            // loaded.
            Metrics.LoadStartTime = DateTime.Now;
            lock (_statusLock)
                _projectStatus = ProjectStatus.Loading;


            // New collections are created before processing. The modules from a previous load are
            // not disposed here; that happens only in Close or CloseTargets.
            projectFiles = new ProjectFiles(MaxFiles);
            Modules = new List<Module>();
            Pages = new AspxPages();
            AscxFiles = new Controls();
            ComObjs = new ComObjects();
            ComDlls = new ArrayList();
            ConfigFiles = new ArrayList();
            WspFiles = new ArrayList();
            MethodTraces = new Dictionary<int, MethodTrace>();
            LoopStack = new Stack<LoopTrace>();
            Types = new List<TypeNode>();
            AssignmentStatements = new List<AssignmentStatement>();
            MethodCalls = new List<MethodCall>();
            DisposeCalls = new List<MethodCall>();
            Methods = new List<Method>();
            Parameters = new List<Parameter>();
            Returns = new List<Return>();
            LoopTraces = new List<LoopTrace>();

            try
            {
                // LoadEmbeddedExclusions fills the list only when it is empty, so patterns left
                // from an earlier Load stay in place. Otherwise the caller's array replaces the
                // list.
                if (UseEmbeddedResources)
                    LoadEmbeddedExclusions();
                else
                    Exclusions = new List<string>(excludedAssemblies);

                foreach (string targetDirectory in Directories)
                {
                    // Polled before each target, so a cancel stops loading between targets and
                    // between files but never in the middle of a file.
                    if (_projectStatus == ProjectStatus.LoadingCancelPending)
                    {
                        // Cancel process
                        InternalCancelLoad();
                        return;
                    }

                    Path = targetDirectory;
                    // A path that is an existing file is processed directly, an existing directory
                    // is walked recursively, and anything else only produces a console message.
                    if (File.Exists(targetDirectory))
                    {
                        FileInfo file = new FileInfo(targetDirectory);
                        if (_projectStatus == ProjectStatus.LoadingCancelPending)
                        {
                            // Cancel process
                            InternalCancelLoad();
                            return;
                        }

                        // The patterns work like this: "*Test*" excludes any name containing
                        // "Test", "Test*" excludes names starting with "Test", and "*.Tests.dll"
                        // excludes names ending in ".Tests.dll"; all three comparisons are
                        // case-sensitive. A pattern without '*', such as "Foo.dll", matches the
                        // whole name ignoring case.
                        if (!Exclusions.Exists(assemblyName =>
                            (assemblyName.StartsWith("*") && assemblyName.EndsWith("*"))
                                ? file.Name.Contains(assemblyName.Substring(1, assemblyName.Length - 2))
                                : (assemblyName.EndsWith("*"))
                                    ? file.Name.StartsWith(assemblyName.Substring(0, assemblyName.Length - 1))
                                    : (assemblyName.StartsWith("*"))
                                        ? file.Name.EndsWith(assemblyName.Substring(1, assemblyName.Length - 1))
                                        : assemblyName.Equals(file.Name, StringComparison.InvariantCultureIgnoreCase)))
                            ProcessFile(targetDirectory);
                        else
                        {
                            // Exclusions are announced through the AnalysisError event with
                            // Message severity, so listeners tell them apart from real errors by
                            // the severity.
                            AnalysisErrorEventArgs UIARgs = new AnalysisErrorEventArgs
                            {
                                Severity = MessageSeverity.Message,
                                Module = file.Name,
                                Comments = string.Format("The assembly {0} was excluded from analysis.", file.FullName)
                            };
                            this.OnAnalysisError(UIARgs);
                        }
                    }
                    else if (Directory.Exists(targetDirectory))
                    {
                        // The same pattern array is passed down; ProcessDirectory applies it to
                        // file names in the same way and to folder paths by plain suffix.
                        ProcessDirectory(targetDirectory, Exclusions.ToArray());

                        // Check for cancellation
                        if(_projectStatus == ProjectStatus.LoadingCancelPending)
                        {
                            // Cancel process
                            InternalCancelLoad();
                            return;
                            
                        }
                    }
                    else
                        System.Console.WriteLine("{0} is not a\tvalid file or directory.", targetDirectory);
                }
            }
            catch (Exception exception)
            {
                // Only an exception with exactly this message is turned into an error event that
                // names MaxFiles. Every other exception is rethrown, so the steps after the try
                // block do not run.
                if (exception.Message == "You have exceeded the maximum file count.")
                {
                    this.OnAnalysisError(new AnalysisErrorEventArgs
                     {
                         Error = exception,
                         Severity = MessageSeverity.Error,
                         Comments = "Please limit the number of files to below " + System.Convert.ToString(Project.MaxFiles) + "."
                     }
                     );
                }
                else
                    throw;

            }

            // Check for cancellation
            if (_projectStatus == ProjectStatus.LoadingCancelPending)
            {
                // Cancel process
                InternalCancelLoad();
                return;
            }

            // Load external check items from CheckListDllPath if it exists
            if (CheckLists.Count == 0 && Directory.Exists(CheckListDllPath))
                if (UseEmbeddedResources)
                    LoadEmbeddedChecklists(CheckListDllPath);
                else
                    LoadCheckLists();

            // Runs after all targets are processed because it looks up page types in Modules. The
            // config lookups that follow scan projectFiles, and LoadComObjects needs both.
            LoadPageMembers();
            LoadControlMembers();
            LoadComObjects();
            MachineConfig = GetMachineConfig();
            WebConfig = GetWebConfig();
            AppConfig = GetAppConfig();

            // The status becomes Loaded and the event fires only when no cancel was seen; a
            // canceled load raises ProjectLoadingCanceled instead.
            OnProjectLoaded();
        }

        /// <summary>
        /// Project constructor to load project from disk
        /// </summary>
        /// <param name="Directories">Files and directories to load</param>
        public Project(string[] Directories, string[] exclusions)
        {
            // Loads the targets straight from the constructor, with no status changes, timing or
            // load events, and applies the exclusion patterns exactly as given.
            projectFiles = new ProjectFiles(MaxFiles);
            CheckLists = new ArrayList();
            Pages = new AspxPages();
            AscxFiles = new Controls();
            ComObjs = new ComObjects();
            ComDlls = new ArrayList();
            ConfigFiles = new ArrayList();
            WspFiles = new ArrayList();

            foreach (string targetDirectory in Directories)
            {
                Path = targetDirectory;
                if (File.Exists(targetDirectory))
                {
                    FileInfo file = new FileInfo(targetDirectory);
                    // Uses the same four-way pattern test as Load, applied to the file name alone.
                    if (!Array.Exists(exclusions, assemblyName => (assemblyName.StartsWith("*") && assemblyName.EndsWith("*"))
                            ? file.Name.Contains(assemblyName.Substring(1, assemblyName.Length - 2))
                            : (assemblyName.EndsWith("*"))
                                ? file.Name.StartsWith(assemblyName.Substring(0, assemblyName.Length - 1))
                                : (assemblyName.StartsWith("*"))
                                    ? file.Name.EndsWith(assemblyName.Substring(1, assemblyName.Length - 1))
                                    : assemblyName.Equals(file.Name, StringComparison.InvariantCultureIgnoreCase)))
                        ProcessFile(targetDirectory);
                    else
                    {
                        AnalysisErrorEventArgs UIARgs = new AnalysisErrorEventArgs();
                        UIARgs.Severity = MessageSeverity.Message;
                        UIARgs.Module = file.Name;
                        UIARgs.Comments = String.Format("The assembly {0} was excluded from analysis.", file.FullName);
                        this.OnAnalysisError(UIARgs);
                    }
                }
                else if (Directory.Exists(targetDirectory))
                    ProcessDirectory(targetDirectory, exclusions);
                else
                    Console.WriteLine("{0} is not a\tvalid file or directory.", targetDirectory);
            }
            
            // Load external check items from CheckListDllPath if it exists
            if (Directory.Exists(CheckListDllPath))
                if (UseEmbeddedResources == true)
                    LoadEmbeddedChecklists(CheckListDllPath);
                else
                    LoadCheckLists();

            // As in Load, page and control types are resolved only after every target has been
            // processed.
            LoadPageMembers();
            LoadControlMembers();
            LoadComObjects();
            MachineConfig = GetMachineConfig();
            WebConfig = GetWebConfig();
            AppConfig = GetAppConfig();

        }

        /// <summary>
        /// Releases everything, the check lists included. Each check list's assembly node is
        /// disposed and its items cleared, so this object cannot run analysis again without new
        /// check lists.
        /// </summary>
        public void Close()
        {
            Pages.Clear();
            Pages = null;

            AscxFiles.Clear();
            AscxFiles = null;

            if (AssignmentStatements != null) AssignmentStatements.Clear();
            AssignmentStatements = null;

            if (MethodCalls != null) MethodCalls.Clear();
            MethodCalls = null;

            if (Parameters != null) Parameters.Clear();
            Parameters = null;

            if (Returns != null) Returns.Clear();
            Returns = null;

            if (LoopStack != null) LoopStack.Clear();
            LoopStack = null;

            if (LoopTraces != null) LoopTraces.Clear();
            LoopTraces = null;

            if (Methods != null) Methods.Clear();
            Methods = null;

            if (MethodTraces != null) MethodTraces.Clear();
            MethodTraces = null;

            if (Types != null) Types.Clear();
            Types = null;

            projectFiles.Clear();
            projectFiles = null;

            currentMethodTrace = null;

            if (DisposeCalls != null) DisposeCalls.Clear();
            DisposeCalls = null;

            // The modules are disposed before the lists that hold them are cleared and nulled, so
            // no loaded module is left without a Dispose call.
            if (this.Modules != null)
            foreach (Module module in this.Modules)
            {
                module.Dispose();
            }

            if (this.RawModules != null)
            foreach (Module module in this.RawModules)
            {
                module.Dispose();
            }

            if (Modules != null) Modules.Clear();
            Modules = null;

            if (RawModules != null) RawModules.Clear();
            RawModules = null;

            // Disposes the assembly that each check list was loaded from and clears its items.
            foreach (CheckList cl in CheckLists)
            {
                cl.AssNode.Dispose();
                cl.CheckListItems.Clear();
            }

            if (CheckListObjects != null)
                CheckListObjects.Clear();
        }

        /// <summary>
        /// Resets each check item's results while keeping the loaded targets, so the same load can
        /// be analyzed again.
        /// </summary>
        public void CleanupAnalysis()
        {
            foreach (CheckList cl in CheckLists)
            {
                foreach (CheckItem ci in cl.CheckListItems)
                {
                    ci.Reset();
                }
            }
        }

        /// <summary>
        /// Releases the loaded targets and everything recorded about them but keeps the check
        /// lists, so a later Load followed by Analyze reuses them.
        /// </summary>
        public void CloseTargets()
        {
            if (Pages != null)
            {
                Pages.Clear();
                Pages = null;
            }

            if (AscxFiles != null)
            {
                AscxFiles.Clear();
                AscxFiles = null;
            }

            if (AssignmentStatements != null)
            {
                AssignmentStatements.Clear();
                AssignmentStatements = null;
            }


            if (MethodCalls != null)
            {
                MethodCalls.Clear();
                MethodCalls = null;
            }

            if (Parameters != null)
            {
                Parameters.Clear();
                Parameters = null;
            }

            if (Returns != null)
            {
                Returns.Clear();
                Returns = null;
            }

            if (LoopStack != null)
            {
                LoopStack.Clear();
                LoopStack = null;
            }

            if (LoopTraces != null)
            {
                LoopTraces.Clear();
                LoopTraces = null;
            }

            if (Methods != null)
            {
                Methods.Clear();
                Methods = null;
            }

            if (MethodTraces != null)
            {
                MethodTraces.Clear();
                MethodTraces = null;
            }

            if (Types != null)
            {
                Types.Clear();
                Types = null;
            }

            if (projectFiles != null)
            {
                projectFiles.Clear();
                projectFiles = null;
            }

            currentMethodTrace = null;
            currentLoopTrace = null;
            currentStatement = null;

            DisposeCalls.Clear();
            DisposeCalls = null;

            if (Modules != null)
            {
                foreach (Module module in Modules)
                {
                    module.Dispose();
                }

                Modules.Clear();
                Modules = null;
            }

            if (RawModules != null)
            {
                foreach (Module module in RawModules)
                {
                    module.Dispose();
                }

                RawModules.Clear();
                RawModules = null;
            }

            // The config paths are set to empty strings rather than null; IsAutoConfigEnabled
            // treats an empty MachineConfig as absent.
            AppConfig = string.Empty;
            WebConfig = string.Empty;
            MachineConfig = string.Empty;
            AppStateCallCount = -1;
            AsyncKeywordCount = -1;
            CacheCallCount = -1;
            ConcatenationCount = -1;
            ConfigFiles.Clear();
            WspFiles.Clear();
            CookieCallCount = -1;
            HttpModuleCount = -1;
            ResponseWriteCount = -1;
            StringBuilderCount = -1;
            SessionCallCount = -1;
            ViewStateCallCount = -1;
            StaticPropertyCount = -1;
            ViewStateEnabled = true;
            SessionStateEnabled = true;
        }

        /// <summary>
        /// Reads the embedded AspNetPerformance guideline XML. For each guideline element, it takes
        /// the title attribute and the text of the following content element and builds the HTML
        /// fragment stored in Guidelines.
        /// </summary>
        private bool LoadGuidelines()
        {
            using (XmlReader reader = XmlReader.Create(Assembly.GetExecutingAssembly().GetManifestResourceStream("Microsoft.Introspector.Guidelines.AspNetPerformance.xml")))
            {
                reader.ReadToFollowing("guideline");
                do
                {
                    string titleAttribute = reader.GetAttribute("title").ToString();
                    reader.ReadToFollowing("content");
                    string guideline = "<h1> " + titleAttribute + "</h1><hr>" + reader.ReadElementContentAsString();
                    // Dictionary.Add throws on a repeated title, so every guideline title in the
                    // resource must be unique.
                    Guidelines.Add(titleAttribute, guideline);
                } while (reader.ReadToFollowing("guideline"));

            }
            return true;
        }

        private string BuildHtml(string guideline)
        {
            StringBuilder html = new StringBuilder();
            html.Append("<html>");
            string g = Guidelines[guideline].ToString();
            html.Append("</html>");

            return html.ToString();
        }


        public void DebugWriteCheckItem(CheckItem ci)
        {
            foreach (KeyValuePair<string, string> pair in ci.ReviewerComments)
            {
            }
            foreach (Violation violation in ci.Violations)
            {
                if (!String.IsNullOrEmpty(violation.Source))
                {
                }
            }
        }


        /// <summary>
        /// Checks whether a file with the same name is already part of the project files.
        /// </summary>
        private bool ContainsProjectFile(ProjectFiles projectFiles, ProjectFile projectFile)
        {
            // Compares bare file names, ignoring case. For example, with "a\Lib.dll" already
            // present, "b\lib.DLL" counts as contained and is rejected.
            for (int i = 0; i < projectFiles.Count; i++)
            {
                if (string.Equals(System.IO.Path.GetFileName(projectFiles[i].FilePath), System.IO.Path.GetFileName(projectFile.FilePath), StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Loads the in-memory image twice: the first copy only goes into RawModules, and the
        /// second copy is visited and, when visiting succeeds, added to Modules.
        /// </summary>
        private void ProcessFile(byte[] moduleArray)
        {
            // Returns before any work once a cancel is pending; the caller then reports the
            // cancel.
            if (_projectStatus == ProjectStatus.LoadingCancelPending)
                return;

            Module RawModule = this.GetModule(moduleArray);
            if (RawModule != null)
            {
                RawModules.Add(RawModule);
                Module module = GetModule(moduleArray);
                // This path checks only the module's namespaces; no file name is available to
                // check.
                bool IsSystemAssembly = IsMSAssembly(module);
                if (!IsSystemAssembly || (IsSystemAssembly && AnalyzeMicrosoftAssemblies))
                {
                    try
                    {
                        // VisitModule is the StandardVisitor entry point; it drives the overrides
                        // below, which fill the trace collections for every type and method in the
                        // module.
                        Modules.Add(VisitModule(module));
                    }
                    catch (Exception exception)
                    {
                        AnalysisErrorEventArgs UIARgs = new AnalysisErrorEventArgs();
                        UIARgs.Module = module.Name;
                        UIARgs.Severity = MessageSeverity.Error;
                        UIARgs.Comments = "Failed to decompile module.  This could indicate that it contains obfuscated code or a bug in the decompiler and cannot be analyzed by Practices Checker.  If this is a third-party component please add it to the Exclusions.xml file.\n\n" + exception.ToString();
                        this.OnAnalysisError(UIARgs);
                    }
                }
                else
                {
                    AnalysisErrorEventArgs UIARgs = new AnalysisErrorEventArgs();
                    UIARgs.Module = module.Name;
                    UIARgs.Severity = MessageSeverity.Message;
                    UIARgs.Comments = "Skipped Microsoft module.";
                    this.OnAnalysisError(UIARgs);
                }
            }
            else
            {
                AnalysisErrorEventArgs UIARgs = new AnalysisErrorEventArgs();
                UIARgs.Module = "{UNKNOWN}";
                UIARgs.Severity = MessageSeverity.Error;
                UIARgs.Comments = "Module was null for this file and was not analyzed.";
                this.OnAnalysisError(UIARgs);
            }

            if (TracingEnabled)
                System.Console.WriteLine("Processed file " + RawModule.Name + ".");
        }


        /// <summary>
        /// Registers one file. A binary is loaded and visited, while page, control, config and
        /// package files are sorted into their own collections.
        /// </summary>
        private void ProcessFile(string path)
        {
            if (_projectStatus == ProjectStatus.LoadingCancelPending)
                return;

            // A prefix test on the file name, ignoring case. For example, "System.Web.Mvc.dll" is
            // skipped while "MySystem.dll" is kept.
            if (!AnalyzeMicrosoftAssemblies)
            {
                if (System.IO.Path.GetFileName(path).ToLower().StartsWith("microsoft.") || System.IO.Path.GetFileName(path).ToLower().StartsWith("system."))
                    return;

            }
            ProjectFile projectFile = new ProjectFile(path);

            // Files of type Other, and files whose name is already registered, are dropped with no
            // event at all.
            if (projectFile.Type != ProjectFile.FileType.Other && !(ContainsProjectFile(projectFiles, projectFile)))
            {
                projectFiles.Add(projectFile);
            }
            else
            {
                return;
            }

            if (projectFile.Type == ProjectFile.FileType.Binary)
            {
                Module RawModule = GetModule(projectFile.FilePath);
                if (RawModule != null)
                {
                    // Each metadata import error is reported as its own event. A module still has
                    // to have a name afterwards, or it is disposed and processing of the file
                    // stops.
                    if (RawModule.MetadataImportErrors != null)
                    {
                        foreach (Exception ex in RawModule.MetadataImportErrors)
                        {
                            AnalysisErrorEventArgs UIARgs = new AnalysisErrorEventArgs();
                            UIARgs.Module = RawModule.Name;
                            UIARgs.Severity = MessageSeverity.Error;
                            UIARgs.Comments = ex.Message;
                            this.OnAnalysisError(UIARgs);
                        }

                        if (RawModule.Name == null)
                        {
                            RawModule.Dispose();
                            return;
                        }
                    }

                    // The raw module is kept even when the visiting below fails, so Close still
                    // disposes it.
                    RawModules.Add(RawModule);

                    // A second, separately loaded copy (with global cache lookup turned off) is
                    // the one that gets visited.
                    Module module = GetModule(projectFile.FilePath, false);
                    // The namespace test runs on the raw copy, which has the same namespaces as
                    // the copy being visited.
                    bool IsSystemAssembly = IsMSAssembly(RawModule);
                    if (!IsSystemAssembly || (IsSystemAssembly && AnalyzeMicrosoftAssemblies))
                    {
                        try
                        {
                            // A fresh helper visitor transforms the module first, and the result
                            // is then walked by this class's VisitModule. The metrics grow only
                            // when both steps succeed.
                            Decompiler decompiler = new Decompiler();
                            Modules.Add(VisitModule(decompiler.VisitModule(module)));
                            Metrics.TotalModulesAnalyzed++;
                            Metrics.TotalSizeOfModules += projectFile.Length;
                        }
                        catch (Exception exception)
                        {
                            AnalysisErrorEventArgs UIARgs = new AnalysisErrorEventArgs();
                            UIARgs.Module = RawModule.Name;
                            UIARgs.Severity = MessageSeverity.Error;
                            UIARgs.Comments = "Failed to decompile module.  This could indicate that it contains obfuscated code or a bug in the decompiler and cannot be analyzed by Practices Checker.  If this is a third-party component please add it to the Exclusions.xml file.\n\n" + exception.ToString();
                            this.OnAnalysisError(UIARgs);
                        }

                    }
                    else
                    {
                        AnalysisErrorEventArgs UIARgs = new AnalysisErrorEventArgs();
                        UIARgs.Module = RawModule.Name;
                        UIARgs.Severity = MessageSeverity.Message;
                        UIARgs.Comments = "Skipped Microsoft module.";
                        this.OnAnalysisError(UIARgs);
                    }
                }
                else
                {
                    AnalysisErrorEventArgs UIARgs = new AnalysisErrorEventArgs();
                    UIARgs.Module = projectFile.FilePath;
                    UIARgs.Severity = MessageSeverity.Error;
                    UIARgs.Comments = "Module was null for this file and was not analyzed.";
                    this.OnAnalysisError(UIARgs);
                }
            }
            else if (projectFile.FilePath.ToUpper().EndsWith(".ASPX"))
            {
                // The extension is matched on the upper-cased path, so ".aspx", ".ASPX" and
                // ".AsPx" all reach this branch; only the first matching extension applies.
                AspxPage page = new AspxPage(projectFile);
                this.Pages.Add(page);
            }
            else if (projectFile.FilePath.ToUpper().EndsWith(".ASCX"))
            {
                Control ascx = new Control(projectFile);
                this.AscxFiles.Add(ascx);
            }
            else if (projectFile.FilePath.ToUpper().EndsWith(".CONFIG"))
            {
                this.ConfigFiles.Add(projectFile.FilePath);
            }
            else if (projectFile.FilePath.ToUpper().EndsWith(".WSP"))
            {
                this.WspFiles.Add(projectFile.FilePath);
            }
            if (TracingEnabled)
                System.Console.WriteLine("Processed file " + path + ".");

        }

        /// <summary>
        /// Walks a folder depth-first: all files in the folder are handled before any subfolder is
        /// entered, and subfolders are visited in the order the file system lists them.
        /// </summary>
        private void ProcessDirectory(string targetDirectory, string[] excludedAssemblies)
        {
            // Process the list of files found in the directory.
            string[] FileEntries = Directory.GetFiles(targetDirectory);
            foreach (string fileName in FileEntries)
            {
                // Returning here leaves the rest of the tree unvisited. Load checks the pending
                // status itself after this call returns.
                if (_projectStatus == ProjectStatus.LoadingCancelPending)
                    return;

                // Paths longer than 260 characters are reported with Message severity and skipped.
                // For example, a 261-character path never reaches ProcessFile.
                if (fileName.Length <= 260)
                {
                    FileInfo file = new FileInfo(fileName);
                    if (!Array.Exists(excludedAssemblies, assemblyName =>
                        (assemblyName.StartsWith("*") && assemblyName.EndsWith("*"))
                                           ? file.Name.Contains(assemblyName.Substring(1, assemblyName.Length - 2))
                                           : (assemblyName.EndsWith("*"))
                                               ? file.Name.StartsWith(assemblyName.Substring(0, assemblyName.Length - 1))
                                               : (assemblyName.StartsWith("*"))
                                                   ? file.Name.EndsWith(assemblyName.Substring(1, assemblyName.Length - 1))
                                                   : assemblyName.Equals(file.Name, StringComparison.InvariantCultureIgnoreCase)))
                        ProcessFile(fileName);
                    else
                    {
                        AnalysisErrorEventArgs UIARgs = new AnalysisErrorEventArgs();
                        UIARgs.Severity = MessageSeverity.Message;
                        UIARgs.Module = file.Name;
                        UIARgs.Comments = String.Format("The assembly {0} was excluded from analysis.", file.FullName);
                        this.OnAnalysisError(UIARgs);
                    }
                }
                else
                {
                    AnalysisErrorEventArgs UIARgs = new AnalysisErrorEventArgs();
                    UIARgs.Severity = MessageSeverity.Message;
                    UIARgs.Module = @"File Load Error";
                    UIARgs.Comments = String.Format("The file {0} contains a path greater than 260 characters.", fileName);
                    this.OnAnalysisError(UIARgs);
                }
            }

            // Recurse into subdirectories of this directory.
            string[] subdirectoryEntries = Directory.GetDirectories(targetDirectory);
            // Folders are excluded by a plain suffix match on the full path, with no wildcard
            // handling. For example, the pattern "bin" excludes both "...\obj\bin" and
            // "...\cabin".
            foreach (string subdirectory in subdirectoryEntries)
                if (!Array.Exists(excludedAssemblies, folderName => (subdirectory.EndsWith(folderName))))
                    ProcessDirectory(subdirectory, excludedAssemblies);
                else
                {
                    AnalysisErrorEventArgs UIARgs = new AnalysisErrorEventArgs();
                    UIARgs.Severity = MessageSeverity.Message;
                    UIARgs.Module = subdirectory;
                    UIARgs.Comments = String.Format("The folder '{0}' was excluded from analysis.", subdirectory);
                    this.OnAnalysisError(UIARgs);
                }
        }

        /// <summary>
        /// Records the do-while loop but does not push it on LoopStack, so calls inside its body
        /// are not credited to it and a while-loop inside it is not marked as nested.
        /// </summary>
        public override Statement VisitDoWhile(DoWhile doWhile)
        {
            LoopTrace loopTrace = new LoopTrace(currentMethodTrace.Method, doWhile);
            this.LoopTraces.Add(loopTrace);
            return base.VisitDoWhile(doWhile);
        }

        /// <summary>
        /// The trace records each throw, try block and catch clause, and the base visitor then
        /// walks the node's children as usual.
        /// </summary>
        public override Statement VisitThrow(Throw Throw)
        {
            if (currentMethodTrace != null)
                currentMethodTrace.Throws.Add(Throw);
            return base.VisitThrow(Throw);
        }

        public override Statement VisitTry(Try Try)
        {
            if(currentMethodTrace != null)
                currentMethodTrace.TryBlocks.Add(Try);
            return base.VisitTry(Try);

        }

        public override Statement VisitCatch(Catch Catch)
        {
            if(currentMethodTrace != null)
                currentMethodTrace.ExceptionHandlers.Add(Catch);

            return base.VisitCatch(Catch);
        }

        /// <summary>
        /// Records a while-loop, detects nesting and foreach loops, and keeps the loop on LoopStack
        /// while its body is visited so that calls inside are credited to it.
        /// </summary>
        public override Statement VisitWhile(While While)
        {
            try
            {
                // The nesting test looks only at the top entry of LoopStack and requires the same
                // method. For example, in a loop inside a loop in one method, the inner trace gets
                // NestLevel 1 and the outer loop as its ParentLoop.
                LoopTrace loopTrace = new LoopTrace(currentMethodTrace.Method, While);
                // Check for nested loops
                if (this.LoopStack.Count > 0 && this.LoopStack.Peek().Method == currentMethodTrace.Method)
                {
                    loopTrace.Nested = true;
                    loopTrace.NestLevel = this.LoopStack.Count;
                    loopTrace.ParentLoop = this.LoopStack.Peek().Loop;
                    this.LoopStack.Peek().ChildLoops.Add(While);
                }

                // Counts only the top-level statements of the body; statements inside nested
                // blocks are not counted.
                loopTrace.StatementCount = While.Body.Statements.Count;

                // Check for 'For Each'
                if (While.Condition is MethodCall)
                {
                    // A foreach loop takes the form of a while-loop whose condition calls
                    // MoveNext. Both the non-generic IEnumerator.MoveNext and the MoveNext of
                    // nested enumerator types, such as List`1+Enumerator, are recognized.
                    MethodCall condition = (MethodCall)While.Condition;
                    Member callee = ((MemberBinding)condition.Callee).BoundMember;
                    if (callee.FullName == "System.Collections.IEnumerator.MoveNext" ||
                        callee.FullName.EndsWith("+Enumerator.MoveNext"))
                    {
                        Expression instance = ((MemberBinding)condition.Callee).TargetObject;
                        loopTrace.IsForEach = true;
                        // EnumeratorFinder is asked for the source collection, target variable and
                        // element type strings, which GetForEachStatement later joins into
                        // readable text.
                        EnumeratorFinder euFinder = new EnumeratorFinder(instance, loopTrace.Method);
                        loopTrace.ForEachSourceEnumerable = euFinder.GetForEachSourceEnumerable();
                        loopTrace.ForEachTargetVariable = euFinder.GetForEachTargetVariable();
                        loopTrace.ForEachTargetType = euFinder.GetForEachTargetType();
                    }
                }

                // The loop is pushed before its children are visited so that calls in the body see
                // it on top. The finally block pops it even when visiting throws.
                this.LoopStack.Push(loopTrace);
                this.LoopTraces.Add(loopTrace);
                return base.VisitWhile(While);
            }
            finally
            {
                if (this.LoopStack.Count > 0)
                    this.LoopStack.Pop();
            }

        }

        /// <summary>
        /// Counts and records every type the visitor reaches, including types from modules that the
        /// method filter leaves out.
        /// </summary>
        public override TypeNode VisitTypeNode(TypeNode typeNode)
        {
            Metrics.TotalTypesAnalyzed++;
           
            this.Types.Add(typeNode);

            return base.VisitTypeNode(typeNode);
        }

        /// <summary>
        /// Picks or creates the trace that the rest of this method's statements will be recorded
        /// into, and adds the method to the global Methods list.
        /// </summary>
        public override Method VisitMethod(Method method)
        {
            Metrics.TotalMethodsAnalyzed++;
            // The IL instruction count is added for every visited method, whether or not a trace
            // is made for it.
            Metrics.TotalILInstructions += method.Instructions.Count;
            bool exists = false;
            try
            {
                exists = MethodTraces.ContainsKey(method.UniqueKey);
                if (exists)
                    currentMethodTrace = MethodTraces[method.UniqueKey];
            }
            catch (KeyNotFoundException)
            {
                exists = false;
            }

            // A trace already present, for example one created earlier for a callee in
            // VisitAssignmentStatement, is reused so that its ReturnsTo links survive.
            if (!exists)
            {
                bool IsSystemAssembly = IsMSAssembly(method.DeclaringType.DeclaringModule);                
                if ((!IsSystemAssembly) || (IsSystemAssembly && AnalyzeMicrosoftAssemblies))
                {
                    MethodTrace methodTrace = new MethodTrace(method);
                    MethodTraces.Add(method.UniqueKey, methodTrace);
                    currentMethodTrace = methodTrace;
                }
            }

            // Every visited method is added, including methods from filtered modules; the opcode
            // and call-count searches scan this list.
            this.Methods.Add(method);

            return base.VisitMethod(method);
        }

        /// <summary>
        /// Records the assignment and derives object instances from it: one for each constructor
        /// call inside it, and one when the value on the right comes from a method call.
        /// </summary>
        public override Statement VisitAssignmentStatement(AssignmentStatement assignment)
        {
            try
            {
                currentStatement = assignment;
                {
                    this.AssignmentStatements.Add(assignment);
                    currentMethodTrace.Assignments.Add(assignment);

                    // GetConstructorCallFromNode returns the trace's own working list, and that
                    // list is cleared by the next call. It is therefore consumed in full here
                    // before anything else calls it again.
                    List<Construct> constructs = currentMethodTrace.GetConstructorCallFromNode(assignment);
                    if (constructs != null)
                    {
                        foreach (Construct construct in constructs)
                        {
                            Node constructorTarget;
                            // When the assignment target has the constructed type, as in x = new
                            // Foo() with x a Foo, the target is tracked. Otherwise, for example
                            // Stream s = new FileStream(...), the Construct node itself is
                            // tracked.
                            if (construct.Type == assignment.Target.Type)
                            {
                                constructorTarget = assignment.Target;
                            }
                            else
                            {
                                constructorTarget = construct;
                            }
                            currentMethodTrace.ObjectInstances.Add(new ObjectInstance(constructorTarget, assignment, construct.Type, currentMethodTrace));
                        }
                    }
                    // Call, Calli and Callvirt are the three call node types; an assignment from
                    // any of them counts as an object instance whose type is the call's result
                    // type.
                    if ((assignment.Source.NodeType == NodeType.Call || assignment.Source.NodeType == NodeType.Calli || assignment.Source.NodeType == NodeType.Callvirt))
                    {
                        currentMethodTrace.ObjectInstances.Add(new ObjectInstance(assignment.Target, assignment, assignment.Source.Type, currentMethodTrace));
                        if (((MemberBinding)((MethodCall)assignment.Source).Callee).BoundMember.NodeType == NodeType.Method)
                        {
                            Method calleeX = (Method)((MemberBinding)((MethodCall)assignment.Source).Callee).BoundMember;
                            // A trace is created for the callee even though that method has not
                            // been visited yet; VisitMethod later finds and reuses it.
                            if (!this.MethodTraces.ContainsKey(calleeX.UniqueKey))
                                this.MethodTraces.Add(calleeX.UniqueKey, new MethodTrace(calleeX));

                            // Each caller is listed at most once in the callee's ReturnsTo,
                            // however many times it assigns that callee's result.
                            if (!this.MethodTraces[calleeX.UniqueKey].ReturnsTo.Contains(currentMethodTrace))
                                this.MethodTraces[calleeX.UniqueKey].ReturnsTo.Add(currentMethodTrace);
                        }

                    }
                }
                // The base visit runs inside the try block, so currentStatement still points at
                // this assignment while calls on its right-hand side are visited.
                return base.VisitAssignmentStatement(assignment);
            }
            finally
            {
                currentStatement = null;
            }
        }

        /// <summary>
        /// Only the first declaration in the statement is used to build object instances, so in a
        /// statement that declares several variables the others are not tracked.
        /// </summary>
        public override Statement VisitLocalDeclarationsStatement(LocalDeclarationsStatement localDeclarations)
        {
            try
            {
                currentStatement = localDeclarations;

                if (currentMethodTrace != null)
                {
                    currentMethodTrace.LocalDeclarations.Add(localDeclarations);
                    List<Construct> constructs = currentMethodTrace.GetConstructorCallFromNode(localDeclarations);
                    if (constructs != null)
                    {
                        foreach (Construct construct in constructs)
                        {
                            currentMethodTrace.ObjectInstances.Add(new ObjectInstance(localDeclarations.Declarations[0], localDeclarations, construct.Type, currentMethodTrace));
                        }
                    }
                    else
                    {
                        // When no constructor call is present, a declaration whose value comes
                        // from a method call with a reference-type result is tracked. A value-type
                        // result is left out.
                        if (localDeclarations.Declarations[0].InitialValue is MethodCall)
                        {
                            MethodCall methodCall = (MethodCall)localDeclarations.Declarations[0].InitialValue;
                            if (!methodCall.Type.IsValueType)
                                currentMethodTrace.ObjectInstances.Add(new ObjectInstance(localDeclarations.Declarations[0], localDeclarations, methodCall.Type, currentMethodTrace));
                        }
                        else if (localDeclarations.Declarations[0].InitialValue is BinaryExpression && ((BinaryExpression)localDeclarations.Declarations[0].InitialValue).NodeType == NodeType.Castclass)
                        {
                            // A declaration whose value comes from a castclass expression is
                            // tracked with the type of that cast expression.
                            currentMethodTrace.ObjectInstances.Add(new ObjectInstance(localDeclarations.Declarations[0], localDeclarations, localDeclarations.Declarations[0].InitialValue.Type, currentMethodTrace));
                        }
                    }
                }
                return base.VisitLocalDeclarationsStatement(localDeclarations);
            }
            finally
            {
                currentStatement = null;
            }
        }

        public override Statement VisitExpressionStatement(ExpressionStatement statement)
        {
            try
            {
                currentStatement = statement;

                if (currentMethodTrace != null)
                {
                    // Adds the statement to the current trace and records one object instance for
                    // each constructor call found anywhere inside it.
                    currentMethodTrace.Statements.Add(statement);
                    List<Construct> constructs = currentMethodTrace.GetConstructorCallFromNode(statement);
                    if (constructs != null)
                    {
                        foreach (Construct construct in constructs)
                        {
                            currentMethodTrace.ObjectInstances.Add(new ObjectInstance(statement, statement, construct.Type, currentMethodTrace));
                        }
                    }
                }
                // A Pop wrapped around a method call means the call's return value is thrown away,
                // so the call is recorded as an unassigned instance.
                if (statement.Expression is UnaryExpression && statement.Expression.NodeType == NodeType.Pop)  //This is an unassigned method call
                {
                    if ((((UnaryExpression)statement.Expression).Operand is MethodCall))
                    {
                        // The type is taken from the callee expression, not from the call result.
                        // String and value types are filtered out.
                        TypeNode methodCallType = ((MethodCall)((UnaryExpression)statement.Expression).Operand).Callee.Type;
                        if ((methodCallType.FullName != "System.String") && (!methodCallType.IsValueType))   //Filter String and value types 
                        {
                            currentMethodTrace.ObjectInstances.Add(new ObjectInstance(statement, statement, methodCallType, currentMethodTrace));
                        }
                    }
                }
                return base.VisitExpressionStatement(statement);
            }
            finally
            {
                currentStatement = null;
            }
        }

        /// <summary>
        /// Only bindings to properties are recorded; FindPagesThatCallProperty and
        /// FindPagesThatDoNotCallProperty read them back.
        /// </summary>
        public override Expression VisitMemberBinding(MemberBinding memberBinding)
        {
            if (currentMethodTrace != null)
                if (memberBinding.BoundMember is Property)
                    currentMethodTrace.PropertyCalls.Add(memberBinding);

            return base.VisitMemberBinding(memberBinding);
        }

        /// <summary>
        /// Records every call globally and in the current trace. It also collects Dispose and Close
        /// calls, marks direct self-recursion, and credits the call to the innermost open
        /// while-loop.
        /// </summary>
        public override Expression VisitMethodCall(MethodCall call)
        {
            MethodCalls.Add(call);
            currentMethodTrace.MethodCalls.Add(call);
            Member calleeMember = ((MemberBinding)call.Callee).BoundMember;
            Expression targetObject = ((MemberBinding)call.Callee).TargetObject;
            //Any non-assigned method calls, e.g. "StreamWriter.Dispose();", are caputured with NodeType.ExpressionStatement.
            //Check is needed to collect any methodcall other than these situations                     
            if ((calleeMember.Name.ToString() == "Dispose") || (calleeMember.Name.ToString() == "Close"))
                DisposeCalls.Add(call);
            // Detects only a method calling itself directly; recursion through another method is
            // not detected. The statement being visited is kept as the recursive call site.
            if (calleeMember.FullName == currentMethodTrace.Method.FullName)
            {
                currentMethodTrace.Recursive = true;
                currentMethodTrace.RecursiveCall = this.currentStatement;
            }
            // Only the innermost loop's list and count grow; enclosing loops do not count calls
            // made in their nested loops.
            if (this.LoopStack.Count > 0)
            {
                this.LoopStack.Peek().MethodCalls.Add(call);
                this.LoopStack.Peek().MethodCallCount++;
            }
            return base.VisitMethodCall(call);
        }

        /// <summary>
        /// Returns without a value are ignored, so a void method's trace never holds any Return
        /// nodes.
        /// </summary>
        public override Statement VisitReturn(Return Return)
        {
            if (Return.Expression != null)
            {
                this.Returns.Add(Return);
                if(currentMethodTrace != null)
                    currentMethodTrace.Returns.Add(Return);
            }

            return base.VisitReturn(Return);
        }

        /// <summary>
        /// The binding is turned into its printed C# text. RelatedNodeFinder treats two bindings as
        /// the same member when the hashes of that text are equal.
        /// </summary>
        public static string MemberBindingToString(MemberBinding memberBinding)
        {
            return PrintNode(memberBinding);
        }
        public static int GetMemberBindingHash(MemberBinding memberBinding)
        {
            return MemberBindingToString(memberBinding).GetHashCode();
        }
        /// <summary>
        /// Builds the name followed by the parameter types in parentheses. For example, a pointer
        /// named M with parameters System.Int32 and System.String gives
        /// "M(System.Int32,System.String)".
        /// </summary>
        public static string FullName(FunctionPointer fp)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(fp.FullName);
            sb.Append("(");
            for (int i = 0; i < fp.ParameterTypes.Count; i++)
            {
                sb.Append(fp.ParameterTypes[i].FullName);
                if (i == fp.ParameterTypes.Count - 1)
                    sb.Append(")");
                else
                    sb.Append(",");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Walks the base type chain only, so the ServicedComponent type itself and types without a
        /// base type give false.
        /// </summary>
        public static bool IsServicedComponent(TypeNode t)
        {
            if (t == null || t.BaseType == null)
                return false;

            for (TypeNode b = t.BaseType; b != null; b = b.BaseType)
            {
                if (b.FullName == "System.EnterpriseServices.ServicedComponent")
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when any base type's full name starts with "System.Data.Entity."; the type passed
        /// in is not checked itself.
        /// </summary>
        public static bool IsEFType(TypeNode t)
        {
            if (t == null)
                return false;

            for (TypeNode b = t.BaseType; b != null; b = b.BaseType)
            {
                if (b.FullName.StartsWith("System.Data.Entity."))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Compares exact full names along the base chain, starting from the direct base. A type
        /// never counts as inheriting from itself.
        /// </summary>
        public static bool TypeInherits(TypeNode t, string typeName)
        {
            if (t == null)
                return false;

            for (TypeNode b = t.BaseType; b != null; b = b.BaseType)
            {
                if (b.FullName == typeName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// With exactMatch false, the lower-cased base name is searched for typeName as written. A
        /// lower-case argument such as "webcontrol" matches System.Web.UI.WebControls.WebControl,
        /// while "WebControl" matches nothing.
        /// </summary>
        public static bool TypeInherits(TypeNode t, string typeName, bool exactMatch)
        {
            if (t == null)
                return false;

            for (TypeNode b = t.BaseType; b != null; b = b.BaseType)
            {
                if (exactMatch)
                {
                    if (b.FullName == typeName)
                        return true;
                }
                else
                {
                    if (b.FullName.ToLower().Contains(typeName))
                        return true;
                }
            }
            return false;
        }

        public static bool IsWebService(TypeNode t)
        {
            return Project.TypeInherits(t, "System.Web.Services.WebService");
        }
        /// <summary>
        /// The interface itself counts as an async result, and so does any type that implements it
        /// directly or through a base type.
        /// </summary>
        public static bool IsAsyncResult(TypeNode t)
        {
            if (t == null)
                return false;

            if (t.FullName == "System.IAsyncResult")
                return true;

            return Project.TypeImplements(t, "System.IAsyncResult");
        }

        public static bool IsConstructorCall(Method method)
        {
            if (method == null)
                return false;

            // Both suffixes are needed: ".cctor" does not end with ".ctor", because its last five
            // characters are "cctor".
            if (method.Name.ToString().EndsWith(".ctor") || method.Name.ToString().EndsWith(".cctor"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the interfaces listed on every base type and then on the type itself. Interfaces
        /// that other interfaces inherit are not followed.
        /// </summary>
        public static bool TypeImplements(TypeNode t, string interfaceName)
        {
            if (t == null)
                return false;

            for (TypeNode b = t.BaseType; b != null; b = b.BaseType)
            {
                if (b.Interfaces != null)
                {
                    foreach (Interface imp in b.Interfaces)
                    {
                        if (imp.FullName == interfaceName)
                            return true;
                    }
                }
            }
            if (t.Interfaces != null)
            {
                foreach (Interface imp in t.Interfaces)
                {
                    if (imp.FullName == interfaceName)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches the check list by its exact name and by its enabled flag.
        /// </summary>
        public bool SharepointChecklistEnabled()
        {
            foreach (CheckList checkList in CheckLists)
            {
                if (checkList.Name == "SharepointChecklist" && checkList.IsEnabled)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Types on this list, and types derived from them, are never treated as disposable by
        /// IsDisposable.
        /// </summary>
        private static readonly string[] DisposableExclusions = { "System.Data.DataTable", "System.Data.DataSet", "System.Data.DataColumn", "System.Web.UI.WebControls.Style", "System.Web.UI.Control" };

        /// <summary>
        /// IsSPDisposable returns true for exactly these three full type names; types derived from
        /// them are not matched.
        /// </summary>
        private static readonly string[] SPDisposableExclusions = { "Microsoft.SharePoint.SPWeb", "Microsoft.SharePoint.SPSite", 
                                                                    "Microsoft.SharePoint.Administration.SPSiteAdministration" };

        public static bool IsSPDisposable(TypeNode t)
        {
            if (t == null)
                return false;

            foreach (string type in SPDisposableExclusions)
            {
                if (t.FullName == type)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True only for a method named InitializeComponent whose declaring type is, or derives
        /// from, one of the two listed base types.
        /// </summary>
        public static bool IsFormInit(Method method)
        {
            if (method.Name.ToString() == "InitializeComponent")
            {
                for (TypeNode b = method.DeclaringType; b != null; b = b.BaseType)
                {
                    if ((b.FullName == "System.Windows.Forms.Form") || (b.FullName == "System.Web.HttpApplication"))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether instances of a type should count as disposable.
        /// </summary>
        public static bool IsDisposable(TypeNode t)
        {
            if (t == null)
                return false;

            foreach (string type in DisposableExclusions)
            {
                if (t.FullName == type)
                    return false;
            }

            // At each base type, the exclusion list is checked before that level's interfaces. For
            // example, a type derived from System.Web.UI.Control returns false as soon as Control
            // is reached, even if a further base lists IDisposable.
            for (TypeNode b = t.BaseType; b != null; b = b.BaseType)
            {
                foreach (string type in DisposableExclusions)
                {
                    if (b.FullName == type)
                        return false;
                }
                if (b.Interfaces != null)
                {
                    foreach (Interface imp in b.Interfaces)
                    {
                        if (imp.FullName == "System.IDisposable")
                            return true;
                    }
                }
            }
            // The type's own interface list is checked only after the whole base chain, so an
            // excluded base type wins over IDisposable declared on the type itself.
            if (t.Interfaces != null)
            {
                foreach (Interface imp in t.Interfaces)
                {
                    if (imp.FullName == "System.IDisposable")
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Describes one tracked object: the node that names it, the statement that created it, its
        /// type and its flags. It also holds every later node that aliases, passes or returns the
        /// object.
        /// </summary>
        public class ObjectInstance
        {
            public int UniqueKey;
            public MethodTrace MethodTrace;
            public bool Disposable;
            public bool ServicedComponent;
            public TypeNode Type;
            public bool Disposed;
            public MethodCall DisposeMethodCall;
            public Node InitialStatement;
            public bool Returned;
            public List<AssignmentStatement> RelatedAssignments = new List<AssignmentStatement>();
            public List<RelatedNode> RelatedNodes = new List<RelatedNode>();
            public bool CompilerGenerated;
            public Node ObjectNode;

            public ObjectInstance(Node objectNode, Node statement, TypeNode type, MethodTrace methodTrace)
            {
                // The key comes from the creating statement, so all instances recorded from one
                // statement share a key.
                this.UniqueKey = statement.UniqueKey;
                this.MethodTrace = methodTrace;
                this.Disposable = Project.IsDisposable(type);
                this.ServicedComponent = Project.IsServicedComponent(type);
                this.ObjectNode = objectNode;
                this.Type = type;
                // Uses a non-short-circuit OR, so all three generated-code tests run. Any one of
                // them being true marks the instance as compiler generated.
                this.CompilerGenerated = Project.IsGeneratedType(type) | Project.IsGeneratedMethod(methodTrace.Method) | Project.IsFormInit(methodTrace.Method);
                this.InitialStatement = statement;
                // An unassigned result has no variable whose uses could be followed, so the search
                // for related nodes is skipped.
                if (this.IsUnassigned())
                    return;
                RelatedNode parentNode;
                RelatedNodeFinder relNodeFinder;
                // For an assignment, the search starts from its target; for other statements, it
                // starts from the statement itself. In both cases, the whole containing method is
                // searched.
                if (statement is AssignmentStatement)
                {
                    {
                        parentNode = new RelatedNode(null, (Node)((AssignmentStatement)statement).Target, statement, methodTrace.Method);
                        relNodeFinder = new RelatedNodeFinder(parentNode, ((AssignmentStatement)statement).Target, methodTrace.Method);
                        if (relNodeFinder.relatedNodes.Count > 0)
                            RelatedNodes.AddRange(relNodeFinder.relatedNodes);
                        if (((AssignmentStatement)statement) != null)
                            RelatedAssignments.Add((AssignmentStatement)statement);
                    }
                }
                else
                {
                    parentNode = new RelatedNode(null, statement, statement, methodTrace.Method);
                    relNodeFinder = new RelatedNodeFinder(parentNode, statement, methodTrace.Method);
                    if (relNodeFinder.relatedNodes.Count > 0)
                        RelatedNodes.AddRange(relNodeFinder.relatedNodes);
                }
                // Returned becomes true when any related node is a Return. For example, "a = new
                // X(); b = a; return b;" links a to b and b to the return.
                foreach (RelatedNode node in RelatedNodes)
                {
                    if (node.Node is Return)
                    {
                        Returned = true;
                        break;
                    }
                }
            }

            /// <summary>
            /// A local counts whether it is tracked as a Local node or as a LocalDeclaration node.
            /// </summary>
            public bool IsLocal()
            {
                return ObjectNode.NodeType == NodeType.Local || ObjectNode.NodeType == NodeType.LocalDeclaration;
            }

            public bool IsMemberBinding()
            {
                return ObjectNode.NodeType == NodeType.MemberBinding;
            }

            /// <summary>
            /// True only for an expression statement that pops the result of a method call, the
            /// same pattern that VisitExpressionStatement records.
            /// </summary>
            public bool IsUnassigned()
            {
                if (!(InitialStatement is ExpressionStatement))
                    return false;
                ExpressionStatement expressionStatement = (ExpressionStatement)InitialStatement;
                if (expressionStatement.Expression is UnaryExpression && expressionStatement.Expression.NodeType == NodeType.Pop)
                {
                    if ((((UnaryExpression)expressionStatement.Expression).Operand is MethodCall))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Describes one loop: where it is, how it nests, what it calls, and, for a foreach loop,
        /// the text of its parts.
        /// </summary>
        public class LoopTrace
        {
            public Module Module;
            public Method Method;
            public Node Loop;
            public NodeType LoopType;
            public bool Nested;
            public int NestLevel;
            public Node ParentLoop;
            public List<Node> ChildLoops;
            public List<MethodCall> MethodCalls;
            public int MethodCallCount;
            public int StatementCount;
            public bool IsForEach;
            public string ForEachSourceEnumerable;
            public string ForEachTargetVariable;
            public string ForEachTargetType;

            public LoopTrace(Method method, Node loop)
            {
                this.Module = method.DeclaringType.DeclaringModule;
                this.Method = method;
                this.Loop = loop;
                this.LoopType = loop.NodeType;
                this.MethodCalls = new List<MethodCall>();
                this.ChildLoops = new List<Node>();
            }

            /// <summary>
            /// Prints the condition of a while or do-while loop as C# text; other loop types give
            /// an empty string.
            /// </summary>
            public string GetLoopCondition()
            {
                string condition = "";

                switch (this.LoopType)
                {
                    case NodeType.While:
                        condition = PrintNode(((While)this.Loop).Condition);
                        break;
                    case NodeType.DoWhile:
                        condition = PrintNode(((DoWhile)this.Loop).Condition);
                        break;
                }

                return condition;
            }

            /// <summary>
            /// With all three parts known, the result reads like "foreach(System.String s in
            /// names)". Without the source collection, the collection is shown as "&lt;Collection
            /// Not Resolved&gt;", and when the type or variable is missing, the result is empty.
            /// </summary>
            public string GetForEachStatement()
            {
                if (!String.IsNullOrEmpty(ForEachTargetVariable) && !string.IsNullOrEmpty(ForEachSourceEnumerable) && !string.IsNullOrEmpty(ForEachTargetType))
                {
                    string ForEachStatement = "foreach(" + ForEachTargetType + " " + ForEachTargetVariable + " in " + ForEachSourceEnumerable + ")";
                    return ForEachStatement;
                }
                else if (!string.IsNullOrEmpty(ForEachTargetType) && !string.IsNullOrEmpty(ForEachTargetVariable))
                {
                    string ForEachStatement = "foreach(" + ForEachTargetType + " " + ForEachTargetVariable + " in <Collection Not Resolved>)"; return ForEachStatement;
                }
                else
                {
                    string ForEachStatement = ""; return ForEachStatement;
                }
            }
        }



        /// <summary>
        /// Finds calls to a predecessor method and a successor method within one node and keeps
        /// them in visit order, so that a check can tell which came first and how many of each
        /// there are.
        /// </summary>
        public class PredecessorSuccessorFinder : StandardVisitor
        {
            private string _predecessorType;
            private string _predecessorName;
            private string _successorType;
            private string _successorName;
            private Node _visitNode;
            List<Node> OrderedPredecessorSuccessors = new List<Node>();
            public int PredecessorCount;
            public int SuccessorCount;
            public bool PredecessorFoundFirst;

            public PredecessorSuccessorFinder(string predecessorType, string predecessorName, string successorType, string successorName, Node visitNode)
            {
                this._predecessorType = predecessorType;
                this._predecessorName = predecessorName;
                this._successorType = successorType;
                this._successorName = successorName;
                this._visitNode = visitNode;
                // The walk happens inside the constructor, so the counts and lists are ready as
                // soon as the object exists.
                this.Visit(this._visitNode);
            }

            public override Expression VisitMethodCall(MethodCall call)
            {
                Method method = ((MemberBinding)(call.Callee)).BoundMember as Method;

                if (method != null)
                {
                    // The predecessor test comes first, so a method whose type matches both sides
                    // is counted only as a predecessor.
                    if (method.DeclaringType.FullName == _predecessorType || Project.TypeInherits(method.DeclaringType, _predecessorType))
                    {
                        if(method.Name.ToString() == _predecessorName)
                        {
                            // Only the first recorded call sets this flag. For example, a
                            // successor call followed by two predecessor calls leaves it false,
                            // with PredecessorCount 2 and SuccessorCount 1.
                            if(OrderedPredecessorSuccessors.Count == 0)
                                PredecessorFoundFirst = true;
                            OrderedPredecessorSuccessors.Add(call);
                            PredecessorCount++;
                        }
                    }
                    else if (method.DeclaringType.FullName == _successorType || Project.TypeInherits(method.DeclaringType, _successorType))
                    {
                        if (method.Name.ToString() == _successorName)
                        {
                            if(OrderedPredecessorSuccessors.Count == 0)
                                PredecessorFoundFirst = false;
                            OrderedPredecessorSuccessors.Add(call);
                            SuccessorCount++;
                        }
                    }
                }

                return base.VisitMethodCall(call);
            }

            /// <summary>
            /// Filters the recorded calls back down to predecessor calls, keeping their visit
            /// order.
            /// </summary>
            public List<Node> GetPredecessors()
            {
                List<Node> predecessorNodes = new List<Node>();

                foreach(Node node in OrderedPredecessorSuccessors)
                {
                    if (node is MethodCall)
                    {
                        Method method = ((MemberBinding)((MethodCall)node).Callee).BoundMember as Method;
                        if (method.DeclaringType.FullName == _predecessorType || Project.TypeInherits(method.DeclaringType, _predecessorType))
                        {
                            if (method != null && method.Name.ToString() == _predecessorName)
                                predecessorNodes.Add(node);
                        }
                    }
                }
                return predecessorNodes;
            }

            /// <summary>
            /// Filters the recorded calls back down to successor calls, keeping their visit order.
            /// </summary>
            public List<Node> GetSucessors()
            {
                List<Node> successorNodes = new List<Node>();

                foreach (Node node in OrderedPredecessorSuccessors)
                {
                    if (node is MethodCall)
                    {
                        Method method = ((MemberBinding)((MethodCall)node).Callee).BoundMember as Method;

                        if (method != null)
                        {
                            if (method.DeclaringType.FullName == _successorType || Project.TypeInherits(method.DeclaringType, _successorType))
                            {
                                if (method.Name.ToString() == _successorName)
                                    successorNodes.Add(node);
                            }
                        }
                    }
                }
                return successorNodes;
            }
        }

        /// <summary>
        /// One link in an alias chain. CompareNode is what was matched, Node is the new alias or
        /// use, ContainingStatement holds it, and VisitedNode is the scope that was searched.
        /// </summary>
        public class RelatedNode
        {
            public Node CompareNode;
            public RelatedNode() { }
            public RelatedNode(Node compareNode, Node node, Node containingStatement, Node visitedNode)
            {
                this.CompareNode = compareNode;
                this.Node = node;
                this.ContainingStatement = containingStatement;
                this.VisitedNode = visitedNode;
            }
            public Node Node;
            public Node ContainingStatement;
            public Node VisitedNode;
        }

        /// <summary>
        /// Walks a scope for every place that the value held by a node flows into. It covers
        /// assignments and declarations that copy it, which are followed further through nested
        /// finders, as well as method calls that take it as an argument and returns of it.
        /// </summary>
        public class RelatedNodeFinder : StandardVisitor
        {
            private Node _compareNode;
            private Node _visitNode;
            private ObjectInstance _objectInstance;
            private RelatedNode _parentRelatedNode;
            private RelatedNodeFinder _nestedNodeFinder;

            /// <summary>
            /// Without a parent node, recursivRelatedNodes always returns false, so every alias
            /// found is followed further.
            /// </summary>
            public RelatedNodeFinder(Node node, Node visitNode)
            {
                this._compareNode = node;
                this._visitNode = visitNode;
                this._parentRelatedNode = null;
                this._nestedNodeFinder = null;
                this.Visit(visitNode);
            }

            public List<RelatedNode> relatedNodes = new List<RelatedNode>();

            public RelatedNodeFinder(RelatedNode parentRelatedNode, Node node, Node visitNode)
            {
                this._compareNode = node;
                this._visitNode = visitNode;
                this._parentRelatedNode = parentRelatedNode;
                this._nestedNodeFinder = null;
                this.Visit(visitNode);
            }

            /// <summary>
            /// Each nested finder keeps a link to the finder that created it. The visitor overrides
            /// walk that chain to skip nodes that an outer finder has already found.
            /// </summary>
            public RelatedNodeFinder(RelatedNode parentRelatedNode, Node node, Node visitNode, RelatedNodeFinder nestedNodeFinder)
            {
                this._compareNode = node;
                this._visitNode = visitNode;
                this._parentRelatedNode = parentRelatedNode;
                this._nestedNodeFinder = nestedNodeFinder;
                this.Visit(visitNode);
            }

            public RelatedNodeFinder NestedNodeFinder
            {
                get
                {
                    return this._nestedNodeFinder;
                }
                set
                {
                    this._nestedNodeFinder = value;
                }
            }

            /// <summary>
            /// Says whether a newly found node refers to the same local, by name, or the same
            /// member binding, by printed-text hash, as the root. If so, it is not searched again,
            /// which ends chains such as "a = x; x = a".
            /// </summary>
            private bool recursivRelatedNodes(RelatedNode node1, RelatedNode node2)
            {
                if (node1 == null || node2 == null)
                    return false;

                if ((node1.Node.NodeType == NodeType.Local || node1.Node.NodeType == NodeType.LocalDeclarationsStatement || node1.Node.NodeType == NodeType.LocalDeclaration) &&
                     (node2.Node.NodeType == NodeType.Local || node2.Node.NodeType == NodeType.LocalDeclarationsStatement || node2.Node.NodeType == NodeType.LocalDeclaration))
                {
                    Local localNode1 = this.CoerceNodeToLocal(node1.Node);
                    Local localNode2 = this.CoerceNodeToLocal(node2.Node);
                    if (localNode1.Name == localNode2.Name)
                        return true;
                }

                if ((node1.Node.NodeType == NodeType.MemberBinding && node2.Node.NodeType == NodeType.MemberBinding) &&
                    (GetMemberBindingHash((MemberBinding)node1.Node) == GetMemberBindingHash((MemberBinding)node2.Node)))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Declarations are turned into new Local objects that carry their name, and for a
            /// declaration statement also the type, so comparisons through them work by name and
            /// not by identity.
            /// </summary>
            private Local CoerceNodeToLocal(Node node)
            {
                if (node.NodeType == NodeType.Local)
                    return (Local)node;
                else if (node.NodeType == NodeType.LocalDeclaration)
                    return this.LocalDeclarationToLocal((LocalDeclaration)node);
                else if (node.NodeType == NodeType.LocalDeclarationsStatement)
                    return this.LocalDeclarationsStatementToLocal((LocalDeclarationsStatement)node);
                return null;
            }

            private Local LocalDeclarationsStatementToLocal(LocalDeclarationsStatement lds)
            {
                Local local = new Local(lds.Declarations[0].Name, lds.Type);
                return local;
            }

            private Local LocalDeclarationToLocal(LocalDeclaration ld)
            {
                Local local = new Local(); local.Name = ld.Name;
                return local;
            }

            private bool NodesEqual(Node node1, Node node2)
            {
                if (node1.UniqueKey == node2.UniqueKey)
                    return true;
                return false;
            }

            /// <summary>
            /// Skips an assignment whose target some finder up the chain has already found.
            /// Otherwise, copies of the compared value are recorded and searched further.
            /// </summary>
            public override Statement VisitAssignmentStatement(AssignmentStatement assignment)
            {
                bool recursiveNode = false;
                for (RelatedNodeFinder NodeFinder = _nestedNodeFinder; NodeFinder != null; NodeFinder = NodeFinder._nestedNodeFinder)
                {
                    foreach (RelatedNode node in NodeFinder.relatedNodes)
                    {
                        if (node.Node == assignment.Target)
                            recursiveNode = true;
                    }
                }

                if (!recursiveNode)
                {
                    switch (_compareNode.NodeType)
                    {
                        case NodeType.Local:
                            // Matches by local name, and ignores a copy of a local onto the same
                            // node. For example, with a as the compare node, "b = a" records b and
                            // starts a nested search for b.
                            if (assignment.Source is Local &&
                                ((Local)assignment.Source).Name.ToString() == ((Local)_compareNode).Name.ToString() &&
                                !NodesEqual(assignment.Source, assignment.Target))
                            {
                                RelatedNode localNode = new RelatedNode(_compareNode, assignment.Target, assignment, this._visitNode);
                                relatedNodes.Add(localNode);
                                if (!recursivRelatedNodes(this._parentRelatedNode, localNode))
                                {
                                    RelatedNodeFinder nestedLocalNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, assignment.Target, this._visitNode, this);
                                    if (nestedLocalNodeFinder.relatedNodes.Count > 0)
                                        relatedNodes.AddRange(nestedLocalNodeFinder.relatedNodes);
                                }
                            }
                            break;
                        case NodeType.LocalDeclarationsStatement:
                            if (assignment.Source is Local &&
                                ((Local)assignment.Source).Name.ToString() == ((LocalDeclarationsStatement)_compareNode).Declarations[0].Name.ToString())
                            {
                                RelatedNode localNode = new RelatedNode(_compareNode, assignment.Target, assignment, this._visitNode);
                                relatedNodes.Add(localNode);
                                if (!this.recursivRelatedNodes(this._parentRelatedNode, localNode))
                                {
                                    RelatedNodeFinder nestedLocalNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, assignment.Target, this._visitNode, this);
                                    if (nestedLocalNodeFinder.relatedNodes.Count > 0)
                                        relatedNodes.AddRange(nestedLocalNodeFinder.relatedNodes);
                                }
                            }
                            break;
                        case NodeType.LocalDeclaration:
                            if (assignment.Source is Local &&
                                ((Local)assignment.Source).Name.ToString() == ((LocalDeclaration)_compareNode).Name.ToString())
                            {
                                RelatedNode localNode = new RelatedNode(_compareNode, assignment.Target, assignment, this._visitNode);
                                relatedNodes.Add(localNode);
                                if (!recursivRelatedNodes(this._parentRelatedNode, localNode))
                                {
                                    RelatedNodeFinder nestedLocalNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, assignment.Target, this._visitNode, this);
                                    if (nestedLocalNodeFinder.relatedNodes.Count > 0)
                                        relatedNodes.AddRange(nestedLocalNodeFinder.relatedNodes);
                                }
                            }
                            break;
                        // Member bindings match when their printed text hashes are equal. For
                        // example, "x = this.stream" matches a compare node that prints as
                        // "this.stream".
                        case NodeType.MemberBinding:
                            if (assignment.Source is MemberBinding &&
                                GetMemberBindingHash((MemberBinding)assignment.Source) == GetMemberBindingHash((MemberBinding)_compareNode))
                            {
                                RelatedNode memberBindingNode = new RelatedNode(_compareNode, assignment.Target, assignment, this._visitNode);
                                relatedNodes.Add(memberBindingNode);
                                if (!this.recursivRelatedNodes(this._parentRelatedNode, memberBindingNode))
                                {
                                    RelatedNodeFinder nestedMemberBindingNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, assignment.Target, this._visitNode, this);
                                    if (nestedMemberBindingNodeFinder.relatedNodes.Count > 0)
                                        relatedNodes.AddRange(nestedMemberBindingNodeFinder.relatedNodes);
                                }
                            }
                            break;
                    }
                }
                return base.VisitAssignmentStatement(assignment);
            }

            public override Statement VisitLocalDeclarationsStatement(LocalDeclarationsStatement localDeclarations)
            {
                bool recursiveNode = false;
                // Only the first declaration of a multi-declaration statement is examined.
                LocalDeclaration declaration = localDeclarations.Declarations[0];
                for (RelatedNodeFinder NodeFinder = _nestedNodeFinder; NodeFinder != null; NodeFinder = NodeFinder._nestedNodeFinder)
                {
                    foreach (RelatedNode node in NodeFinder.relatedNodes)
                    {
                        if (node.Node == declaration)
                            recursiveNode = true;
                    }
                }
                if (!recursiveNode)
                {
                    switch (_compareNode.NodeType)
                    {
                        case NodeType.Local:
                            Local cmp = (Local)_compareNode;
                            if (declaration.InitialValue is Local)
                            {
                                if (cmp.Name.ToString() == ((Local)declaration.InitialValue).Name.ToString())
                                {
                                    RelatedNode localNode = new RelatedNode(_compareNode, declaration, localDeclarations, this._visitNode);
                                    relatedNodes.Add(localNode);
                                    if (!recursivRelatedNodes(this._parentRelatedNode, localNode))
                                    {
                                        RelatedNodeFinder nestedLocalNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, declaration, this._visitNode, this);
                                        if (nestedLocalNodeFinder.relatedNodes.Count > 0)
                                            relatedNodes.AddRange(nestedLocalNodeFinder.relatedNodes);
                                    }

                                }
                            }
                            break;
                        case NodeType.MemberBinding:
                            if (declaration != null && declaration.InitialValue is MemberBinding &&
                                GetMemberBindingHash((MemberBinding)declaration.InitialValue) == GetMemberBindingHash((MemberBinding)_compareNode))
                            {
                                RelatedNode memberBindingNode = new RelatedNode(_compareNode, declaration, localDeclarations, this._visitNode);
                                relatedNodes.Add(memberBindingNode);
                                if (!this.recursivRelatedNodes(this._parentRelatedNode, memberBindingNode))
                                {
                                    RelatedNodeFinder nestedMemberBindingNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, declaration, this._visitNode, this);
                                    if (nestedMemberBindingNodeFinder.relatedNodes.Count > 0)
                                        relatedNodes.AddRange(nestedMemberBindingNodeFinder.relatedNodes);
                                }
                            }
                            break;
                        case NodeType.LocalDeclarationsStatement:
                            {
                                LocalDeclaration cmpLd = ((LocalDeclarationsStatement)_compareNode).Declarations[0];
                                if (cmpLd != null && declaration != null)
                                {
                                    if (declaration.InitialValue is Local)
                                    {
                                        if (cmpLd.Name.ToString() == ((Local)declaration.InitialValue).Name.ToString())
                                        {
                                            RelatedNode localNode = new RelatedNode(_compareNode, declaration, localDeclarations, this._visitNode);
                                            relatedNodes.Add(localNode);
                                            if (!recursivRelatedNodes(this._parentRelatedNode, localNode))
                                            {
                                                RelatedNodeFinder nestedLocalNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, declaration, this._visitNode, this);
                                                if (nestedLocalNodeFinder.relatedNodes.Count > 0)
                                                    relatedNodes.AddRange(nestedLocalNodeFinder.relatedNodes);
                                            }
                                        }
                                    }
                                    else if (declaration.InitialValue is BinaryExpression)
                                    {
                                        // A cast declaration matches when the printed form of the
                                        // cast's operand equals the compared declaration's name.
                                        if (((BinaryExpression)declaration.InitialValue).NodeType == NodeType.Castclass)
                                        {
                                            if (cmpLd.Name.ToString() == ((BinaryExpression)declaration.InitialValue).Operand1.ToString())
                                            {
                                                RelatedNode localNode = new RelatedNode(_compareNode, declaration, localDeclarations, this._visitNode);
                                                relatedNodes.Add(localNode);
                                                if (!recursivRelatedNodes(this._parentRelatedNode, localNode))
                                                {
                                                    RelatedNodeFinder nestedLocalNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, declaration, this._visitNode, this);
                                                    if (nestedLocalNodeFinder.relatedNodes.Count > 0)
                                                        relatedNodes.AddRange(nestedLocalNodeFinder.relatedNodes);
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                    }
                }
                return base.VisitLocalDeclarationsStatement(localDeclarations);
            }

            public override Method VisitMethod(Method method)
            {
                return base.VisitMethod(method);
            }

            /// <summary>
            /// Every argument of a call is tested against the compare node. Matching calls are
            /// recorded but not searched further, because the value does not get a new name inside
            /// the caller.
            /// </summary>
            public override Expression VisitMethodCall(MethodCall call)
            {
                foreach (Expression expr in call.Operands)
                {
                    switch (_compareNode.NodeType)
                    {
                        case NodeType.LocalDeclaration:
                            {
                                Local localNode = this.CoerceNodeToLocal(_compareNode);
                                if (expr is Local && ((Local)expr).Name.ToString() == localNode.Name.ToString())
                                {
                                    RelatedNode node = new RelatedNode(this._compareNode, call, call, this._visitNode);
                                    relatedNodes.Add(node);
                                }
                                break;
                            }
                        case NodeType.LocalDeclarationsStatement:
                            {
                                Local localNode = this.CoerceNodeToLocal(_compareNode);
                                if (expr is Local && ((Local)expr).Name.ToString() == localNode.Name.ToString())
                                {
                                    RelatedNode node = new RelatedNode(this._compareNode, call, call, this._visitNode);
                                    relatedNodes.Add(node);
                                }
                                break;
                            }
                        case NodeType.Local:
                            {
                                // For a Local compare node, the test uses reference equality on
                                // the Local objects, unlike the declaration cases, which compare
                                // names.
                                if (expr is Local && (Local)expr == (Local)_compareNode)
                                {
                                    RelatedNode node = new RelatedNode(this._compareNode, call, call, this._visitNode);
                                    relatedNodes.Add(node);
                                }
                                break;
                            }

                        case NodeType.MemberBinding:
                            {
                                if (expr is MemberBinding && GetMemberBindingHash((MemberBinding)expr) == GetMemberBindingHash((MemberBinding)_compareNode))
                                {
                                    RelatedNode node = new RelatedNode(this._compareNode, call, call, this._visitNode);
                                    relatedNodes.Add(node);
                                }
                                break;
                            }
                    }
                }
                return base.VisitMethodCall(call);
            }

            /// <summary>
            /// Records a return of the tracked value, which is how ObjectInstance sets its Returned
            /// flag.
            /// </summary>
            public override Statement VisitReturn(Return Return)
            {
                switch (_compareNode.NodeType)
                {
                    case NodeType.LocalDeclaration:
                        {
                            Local localNode = this.CoerceNodeToLocal(_compareNode);
                            if (Return.Expression is Local && ((Local)Return.Expression).Name.ToString() == localNode.Name.ToString())
                            {
                                RelatedNode node = new RelatedNode(this._compareNode, Return, Return, this._visitNode);
                                relatedNodes.Add(node);
                            }
                            break;
                        }
                    case NodeType.LocalDeclarationsStatement:
                        {
                            Local localNode = this.CoerceNodeToLocal(_compareNode);
                            if (Return.Expression is Local && ((Local)Return.Expression).Name.ToString() == localNode.Name.ToString())
                            {
                                RelatedNode node = new RelatedNode(this._compareNode, Return, Return, this._visitNode);
                                relatedNodes.Add(node);
                            }
                            break;
                        }
                    case NodeType.Local:
                        {
                            if (Return.Expression is Local && (Local)Return.Expression == (Local)_compareNode)
                            {
                                RelatedNode node = new RelatedNode(this._compareNode, Return, Return, this._visitNode);
                                relatedNodes.Add(node);
                            }
                            break;
                        }

                    case NodeType.MemberBinding:
                        {
                            if (Return.Expression is MemberBinding && GetMemberBindingHash((MemberBinding)Return.Expression) == GetMemberBindingHash((MemberBinding)_compareNode))
                            {
                                RelatedNode node = new RelatedNode(this._compareNode, Return, Return, this._visitNode);
                                relatedNodes.Add(node);
                            }
                            break;
                        }
                }
                return base.VisitReturn(Return);
            }
        }

        /// <summary>
        /// The per-method record that the visitor overrides fill. It is also a small visitor of its
        /// own, used only to collect the constructor calls found under a given node.
        /// </summary>
        public class MethodTrace : StandardVisitor
        {
            public int UniqueKey;
            public Module Module;
            public Method Method;
            public bool Recursive;
            public Statement RecursiveCall;
            public List<AssignmentStatement> Assignments = new List<AssignmentStatement>();
            public List<Statement> Statements = new List<Statement>();
            public List<LocalDeclarationsStatement> LocalDeclarations = new List<LocalDeclarationsStatement>();
            public List<ObjectInstance> ObjectInstances = new List<ObjectInstance>();
            public List<MethodCall> MethodCalls = new List<MethodCall>();
            public List<MemberBinding> PropertyCalls = new List<MemberBinding>();
            /// <summary>
            /// Lists the traces of methods that assign this method's return value, with each caller
            /// listed once.
            /// </summary>
            public List<MethodTrace> ReturnsTo = new List<MethodTrace>();
            public List<Return> Returns = new List<Return>();
            public List<LoopTrace> Loops = new List<LoopTrace>();
            public List<Try> TryBlocks = new List<Try>();
            public List<Throw> Throws = new List<Throw>();
            public List<Catch> ExceptionHandlers = new List<Catch>();
            /// <summary>
            /// A working list shared by every Contains helper and GetConstructorCallFromNode, and
            /// cleared at the start of each of them; the trace must not be used by two walks at the
            /// same time.
            /// </summary>
            private List<Construct> currentConstructors = new List<Construct>();
            private List<Node> currentRelatedNodes = new List<Node>();

            public MethodTrace(Method method)
            {
                UniqueKey = method.UniqueKey;
                Module = method.DeclaringType.DeclaringModule;
                Method = method;
            }

            /// <summary>
            /// The Contains helpers all work the same way: clear the list, walk the given node,
            /// then report whether any constructor found creates the type with exactly the given
            /// full name.
            /// </summary>
            public bool  StatementContainsConstructorCall(Statement statement, string type)
            {
                this.currentConstructors.Clear();
                this.Visit(statement);
                if (currentConstructors.Count > 0)
                {
                    foreach (Construct constructor in currentConstructors)
                    {
                        if (constructor.Type.FullName == type)
                            return true;
                    }
                }
                return false;
            }

            public bool ExpressionContainsConstructorCall(Expression expression, string type)
            {
                this.currentConstructors.Clear();
                this.Visit(expression);
                if (currentConstructors.Count > 0)
                {
                    foreach (Construct constructor in currentConstructors)
                    {
                        if (constructor.Type.FullName == type)
                            return true;
                    }
                }
                return false;
            }

            public bool LocalDeclarationContainsConstructorCall(LocalDeclarationsStatement localDeclaration, string type)
            {
                this.currentConstructors.Clear();
                this.Visit(localDeclaration);
                if (currentConstructors.Count > 0)
                {
                    foreach (Construct constructor in currentConstructors)
                    {
                        if (constructor.Type.FullName == type)
                            return true;
                    }
                }
                return false;
            }

            public bool NodeContainsConstructorCall(Node node, string type)
            {
                this.currentConstructors.Clear();
                this.Visit(node);
                if (currentConstructors.Count > 0)
                {
                    foreach (Construct constructor in currentConstructors)
                    {
                        if (constructor.Type.FullName == type)
                            return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Returns the shared working list itself, or null when no constructor call was found.
            /// The next helper call clears that same list, so callers must finish with it first.
            /// </summary>
            public List<Construct> GetConstructorCallFromNode(Node node)
            {
                this.currentConstructors.Clear();
                this.Visit(node);
                if (currentConstructors.Count > 0)
                    return currentConstructors;
                return null;
            }

            public bool AssignmentContainsConstructorCall(AssignmentStatement assignment, string type)
            {
                this.currentConstructors.Clear();
                this.Visit(assignment);
                if (currentConstructors.Count > 0)
                {
                    foreach (Construct constructor in currentConstructors)
                    {
                        if (constructor.Type.FullName == type)
                            return true;
                    }
                }
                return false;
            }

            public override Expression VisitConstruct(Construct cons)
            {
                this.currentConstructors.Add(cons);
                return base.VisitConstruct(cons);
            }
        }

        /// <summary>
        /// Scans the assembly named Introspector.dll and creates every class whose direct base
        /// class is CheckItem. The check list is added even when it holds no items, and the
        /// MexEnabled and Production flags are not read.
        /// </summary>
        private void LoadInternalCheckLists()
        {
            string fileName = "Introspector.dll";
            AssemblyNode analysisClassesAssembly = AssemblyNode.GetAssembly(fileName, null, true, false, true);

            if (analysisClassesAssembly != null)
            {
                ArrayList analysisClassList = new ArrayList();
                foreach (TypeNode type in analysisClassesAssembly.Types)
                {
                    Class c = type as Class;
                    if (c != null && null != c.BaseClass && c.BaseClass.FullName == "Microsoft.Introspector.PAGChecks.CheckItem")
                    {
                        ObjectHandle handle = Activator.CreateInstanceFrom(analysisClassesAssembly.Location.ToString(), c.FullName.ToString());
                        CheckItem analysisClass = (CheckItem)handle.Unwrap();
                        analysisClassList.Add(analysisClass);
                    }
                }
                CheckList checkList = new CheckList(analysisClassesAssembly, analysisClassList, "", null);
                this.CheckLists.Add(checkList);

            }
        }

        /// <summary>
        /// Loads each .dll or .exe in CheckListDllPath as a check list. Only classes that derive
        /// directly from CheckItem are created, and a class that derives from a CheckItem subclass
        /// is not picked up.
        /// </summary>
        private void LoadCheckLists()
        {
            string[] fileEntries = Directory.GetFiles(CheckListDllPath);
            foreach (string fileName in fileEntries)
            {
                if (fileName.ToUpper().EndsWith(".DLL") || fileName.ToUpper().EndsWith(".EXE"))
                {
                    AssemblyNode analysisClassesAssembly = AssemblyNode.GetAssembly(fileName, null, true, false, true);

                    if (analysisClassesAssembly != null)
                    {
                        ArrayList analysisClassList = new ArrayList();
                        CheckList checkList = new CheckList(analysisClassesAssembly, analysisClassList, "", null);
                        foreach (TypeNode type in analysisClassesAssembly.Types)
                        {
                            Class c = type as Class;
                            if (c != null && null != c.BaseClass && c.BaseClass.FullName == "Microsoft.Introspector.PAGChecks.CheckItem")
                            {
                                // CreateInstanceFrom loads the assembly from the given location,
                                // creates the type with its parameterless constructor and returns
                                // a handle; Unwrap gives back the object.
                                ObjectHandle handle = Activator.CreateInstanceFrom(analysisClassesAssembly.Location.ToString(), c.FullName.ToString());
                                CheckItem analysisClass = (CheckItem)handle.Unwrap();
                                analysisClass.checkList = checkList;
                                if (MexEnabled(type))
                                    analysisClass.MexEnabled = true;
                                analysisClass.Production = ProductionStatus(type);
                                analysisClassList.Add(analysisClass);

                            }
                        }
                        // A check list is added only when it ended up holding at least one item.
                        if (checkList.CheckListItems.Count > 0)
                            CheckLists.Add(checkList);

                    }
                }
            }
        }

        /// <summary>
        /// Prefixes the namespace to form the manifest name. For example, "exclusions.xml" becomes
        /// "Microsoft.Introspector.exclusions.xml". GetManifestResourceStream returns null when no
        /// resource has that name.
        /// </summary>
        public static Stream LoadResourceIntoStream(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string qualifiedResourceName = AssemblyNamespace + resourceName;
            return asm.GetManifestResourceStream(qualifiedResourceName);
        }

        /// <summary>
        /// Reads a whole seekable stream into an array of the exact length and puts the stream back
        /// at its old position afterward, even when reading throws.
        /// </summary>
        public static byte[] ReadToEnd(Stream stream)
        {
            long originalPosition = stream.Position;
            stream.Position = 0;

            try
            {
                byte[] readBuffer = new byte[4096];

                int totalBytesRead = 0;
                int bytesRead;

                // Each read fills only the free part of the buffer. When the buffer is full, one
                // byte is read to see whether more data remains, and only then is the buffer
                // doubled. For example, a 5000-byte stream fills 4096 bytes, the extra byte grows
                // the buffer to 8192 with 4097 bytes used, the next read adds 903, and the result
                // is trimmed to 5000.
                while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
                {
                    totalBytesRead += bytesRead;

                    if (totalBytesRead == readBuffer.Length)
                    {
                        int nextByte = stream.ReadByte();
                        if (nextByte != -1)
                        {
                            byte[] temp = new byte[readBuffer.Length * 2];
                            Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                            Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
                            readBuffer = temp;
                            totalBytesRead++;
                        }
                    }
                }

                byte[] buffer = readBuffer;
                // When the data exactly fills the buffer, that buffer is returned as it is;
                // otherwise the used bytes are copied into a new array of the exact length.
                if (readBuffer.Length != totalBytesRead)
                {
                    buffer = new byte[totalBytesRead];
                    Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
                }
                return buffer;
            }
            finally
            {
                stream.Position = originalPosition;
            }
        }

        /// <summary>
        /// Adds the text of every Exclusion element found anywhere in the embedded XML, but only
        /// when the list exists and is still empty.
        /// </summary>
        public void LoadEmbeddedExclusions()
        {
            if (Exclusions != null && Exclusions.Count == 0)
            {
                using (Stream xmlStream = LoadResourceIntoStream(EmbeddedExclusions))
                {
                    XDocument xDocument = XDocument.Load(xmlStream);
                    IEnumerable<string> query = from exclusionNode in xDocument.Descendants("Exclusion") select exclusionNode.Value;
                    foreach (string e in query)
                    {
                        Exclusions.Add(e);
                    }
                }
            }
        }

        private static readonly string AssemblyNamespace = "Microsoft.Introspector.";

        private static readonly string EmbeddedExclusions = "exclusions.xml";

        /// <summary>
        /// Every entry starts with the 11-character prefix "Checklists.", which
        /// LoadEmbeddedChecklists removes to form the file name it extracts to.
        /// </summary>
        private static readonly string[] embeddedChecklists = new string[]
        {
            "Checklists.AdoNetChecklist.dll",
            "Checklists.AspNetChecklist.dll",
            "Checklists.ComChecklist.dll",
            "Checklists.CrmChecklist.dll",
            "Checklists.LINQChecklist.dll",
            "Checklists.Net20Checklist.dll",
            "Checklists.SharepointChecklist.dll",
            "Checklists.WcfChecklist.dll",
        };

        private const string CHECKLIST_FOLDER = "Checklists";

        /// <summary>
        /// Deletes the Checklists folder under the given path, or under the system temp folder when
        /// none is given, with everything inside it.
        /// </summary>
        public static void DeleteEmbeddedChecklists(string tempPath = null)
        {
            if (string.IsNullOrEmpty(tempPath))
                tempPath = System.IO.Path.GetTempPath();

            var checklistTempPath = System.IO.Path.Combine(tempPath, CHECKLIST_FOLDER);
            if (Directory.Exists(checklistTempPath))
            {                
                Directory.Delete(checklistTempPath, true);
            }
        }
        
        /// <summary>
        /// Extracts each embedded check list assembly into a Checklists folder and loads its check
        /// items exactly as LoadCheckLists does. The whole pass runs under the static _initLock, so
        /// two projects never extract at the same time.
        /// </summary>
        public void LoadEmbeddedChecklists(string tempPath = null)
        {
            lock (_initLock)
            {
                foreach (string resourceName in embeddedChecklists)
                {
                    string tempChecklistPath = string.Empty;

                    if (string.IsNullOrEmpty(tempPath))
                        tempPath = System.IO.Path.GetTempPath();

                    tempChecklistPath = System.IO.Path.Combine(tempPath, CHECKLIST_FOLDER);
                    if (!Directory.Exists(tempChecklistPath))
                        Directory.CreateDirectory(tempChecklistPath);


                    // Substring(11) removes the "Checklists." prefix. For example,
                    // "Checklists.AdoNetChecklist.dll" is written as AdoNetChecklist.dll inside
                    // the Checklists folder.
                    var tempResourcePath = System.IO.Path.Combine(tempPath, CHECKLIST_FOLDER, resourceName.Substring(11));
                    // A file that already exists is reused as it is, so changed embedded resources
                    // reach the disk only after DeleteEmbeddedChecklists has removed the folder.
                    if (!File.Exists(tempResourcePath))
                    {
                        using (Stream loadFromResource = LoadResourceIntoStream(resourceName))
                        {
                            using (var outputStream = System.IO.File.Create(tempResourcePath))
                            {
                                loadFromResource.CopyTo(outputStream);
                            }
                        }
                    }

                    AssemblyNode analysisClassesAssembly = AssemblyNode.GetAssembly(tempResourcePath, null, true, false, true);

                    if (analysisClassesAssembly != null)
                    {
                        ArrayList analysisClassList = new ArrayList();
                        CheckList checkList = new CheckList(analysisClassesAssembly, analysisClassList, "", null);
                        foreach (TypeNode type in analysisClassesAssembly.Types)
                        {
                            Class c = type as Class;
                            if (c != null && null != c.BaseClass && c.BaseClass.FullName == "Microsoft.Introspector.PAGChecks.CheckItem")
                            {
                                ObjectHandle handle = Activator.CreateInstanceFrom(analysisClassesAssembly.Location.ToString(), c.FullName.ToString());
                                CheckItem analysisClass = (CheckItem)handle.Unwrap();
                                analysisClass.checkList = checkList;
                                if (MexEnabled(type))
                                    analysisClass.MexEnabled = true;
                                analysisClass.Production = ProductionStatus(type);
                                analysisClassList.Add(analysisClass);

                            }
                        }
                        if (checkList.CheckListItems.Count > 0)
                            CheckLists.Add(checkList);

                    }
                }
            }
        }

        /// <summary>
        /// True when the type carries the attribute with that full name and its first argument is
        /// the literal true. A literal that is not a bool makes the cast throw.
        /// </summary>
        private static bool MexEnabled(TypeNode checkItem)
        {
            for (int j = 0; j <= checkItem.Attributes.Count - 1; j++)
            {
                if (checkItem.Attributes[j].Type.FullName.ToString() == "Microsoft.Introspector.MexEnabledAttribute")
                {
                    if ((bool)((Literal)checkItem.Attributes[j].Expressions[0]).Value)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when the attribute's first argument, read as an int, equals the Production value of
        /// CheckItemStatus.
        /// </summary>
        private static bool ProductionStatus(TypeNode checkItem)
        {
            for (int j = 0; j <= checkItem.Attributes.Count - 1; j++)
            {
                if (checkItem.Attributes[j].Type.FullName.ToString() == "Microsoft.Introspector.CheckItemStatusAttribute")
                {
                    if (((int)(((Literal)checkItem.Attributes[j].Expressions[0]).Value)) == Convert.ToInt32(CheckItemStatus.Production))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Does the same work as LoadCheckLists, but over an explicit list of paths instead of a
        /// folder scan.
        /// </summary>
        private void LoadCheckLists(string[] fileEntries)
        {
            foreach (string fileName in fileEntries)
            {
                if (fileName.ToUpper().EndsWith(".DLL") || fileName.ToUpper().EndsWith(".EXE"))
                {
                    AssemblyNode analysisClassesAssembly = AssemblyNode.GetAssembly(fileName, null, true, false, true);

                    if (analysisClassesAssembly != null)
                    {
                        ArrayList analysisClassList = new ArrayList();
                        CheckList checkList = new CheckList(analysisClassesAssembly, analysisClassList, "", null);
                        foreach (TypeNode type in analysisClassesAssembly.Types)
                        {
                            Class c = type as Class;
                            if (c != null && null != c.BaseClass && c.BaseClass.FullName == "Microsoft.Introspector.PAGChecks.CheckItem")
                            {
                                ObjectHandle handle = Activator.CreateInstanceFrom(analysisClassesAssembly.Location.ToString(), c.FullName.ToString());
                                CheckItem analysisClass = (CheckItem)handle.Unwrap();
                                analysisClass.checkList = checkList;
                                analysisClassList.Add(analysisClass);
                                if (MexEnabled(type))
                                    analysisClass.MexEnabled = true;
                                analysisClass.Production = ProductionStatus(type);
                            }
                        }
                        if (checkList.CheckListItems.Count > 0)
                            CheckLists.Add(checkList);

                    }
                }
            }
        }

        /// <summary>
        /// Links each control to the module type named in its Inherits value, checking modules in
        /// load order.
        /// </summary>
        private void LoadControlMembers()
        {
            foreach (Control ascx in this.AscxFiles)
            {
                if (ascx.Inherits != "")
                {
                    // Only the type name before the first comma is kept. For example,
                    // "MyApp.Controls.Header, MyApp" is looked up as "MyApp.Controls.Header".
                    int idxComma = ascx.Inherits.IndexOf(",");
                    string strInherits;
                    if (idxComma == -1)
                        strInherits = ascx.Inherits;
                    else
                        strInherits = ascx.Inherits.Substring(0, idxComma);

                    Member member = null;
                    // The first module that has a matching type wins, and the search stops there.
                    foreach (Module mod in this.Modules)
                    {
                        member = GetControlMember(mod, strInherits);

                        if (member != null)
                        {
                            ascx.CciMember = member;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Links each page to its module type the same way LoadControlMembers links controls, but
        /// requires a direct System.Web.UI.Page base.
        /// </summary>
        private void LoadPageMembers()
        {
            foreach (AspxPage page in this.Pages)
            {
                if (page.Inherits != "")
                {
                    int idxComma = page.Inherits.IndexOf(",");
                    string strInherits;
                    if (idxComma == -1)
                        strInherits = page.Inherits;
                    else
                        strInherits = page.Inherits.Substring(0, idxComma);

                    Member member = null;
                    foreach (Module mod in this.Modules)
                    {
                        member = GetPageMember(mod, strInherits);

                        if (member != null)
                        {
                            page.CciMember = member;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds Pages from projectFiles and keeps only pages that name both a code-behind file
        /// and an Inherits type that resolves to a Page type in some module. The Inherits value is
        /// used in full here.
        /// </summary>
        private void LoadPages()
        {
            this.Pages = new AspxPages();
            foreach (ProjectFile projectFile in projectFiles)
            {
                if (projectFile.FilePath.ToUpper().EndsWith(".ASPX"))
                {
                    AspxPage page = new AspxPage(projectFile);
                    if (page.CodeBehindFile != "" && page.Inherits != "")
                    {
                        Member member = null;
                        foreach (Module mod in this.Modules)
                        {
                            member = GetPageMember(mod, page.Inherits);
                            if (member != null)
                            {
                                page.CciMember = member;
                                this.Pages.Add(page);
                                break;
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// The type name is compared ignoring case, and the type's direct base must be exactly
        /// System.Web.UI.UserControl; deeper inheritance does not match.
        /// </summary>
        public Member GetControlMember(Module module, string type)
        {
            for (int i = 0; i < module.Types.Count; i++)
            {
                if (module.Types[i].FullName.ToUpper() == type.ToUpper() && null != module.Types[i].BaseType && module.Types[i].BaseType.FullName == "System.Web.UI.UserControl")
                {
                    return module.Types[i];
                }
            }
            return null;
        }

        /// <summary>
        /// True when any attribute on the method has exactly the given full type name.
        /// </summary>
        public static bool AttributeExists(Method method, string attributeType)
        {
            for (int i = 0; i <= method.Attributes.Count - 1; i++)
            {
                if (method.Attributes[i].Type.FullName.ToString() == attributeType)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the first attribute of the given type is examined. An empty string comes back when
        /// there is no such attribute, no such named argument, or a value that is not a literal.
        /// </summary>
        public static string GetAttributeNamedArgumentValue(Method method, string attributeType, string namedArgument)
        {
            for (int i = 0; i <= method.Attributes.Count - 1; i++)
            {
                if (method.Attributes[i].Type.FullName.ToString() == attributeType)
                {
                    foreach (Expression expr in method.Attributes[i].Expressions)
                    {
                        if (expr is NamedArgument)
                        {
                            NamedArgument a = (NamedArgument)expr;
                            if (a.Name.ToString() == namedArgument && a.Value is Literal)
                            {
                                Literal l = (Literal)a.Value;
                                return l.ToString();
                            }
                        }
                    }
                    return "";
                }
            }
            return "";
        }

        /// <summary>
        /// The type name is compared ignoring case, and the type's direct base must be exactly
        /// System.Web.UI.Page.
        /// </summary>
        public Member GetPageMember(Module module, string type)
        {
            for (int i = 0; i < module.Types.Count; i++)
            {
                if (module.Types[i].FullName.ToUpper() == type.ToUpper() && null != module.Types[i].BaseType && module.Types[i].BaseType.FullName == "System.Web.UI.Page")
                {
                    return module.Types[i];
                }
            }
            return null;
        }

        public string GetPagePathFromTypeNode(TypeNode t)
        {
            // Drops the first namespace part and turns the remaining dots into directory
            // separators. For example, with Path "C:\site" and type MyApp.Admin.Users, the result
            // is "C:\site\Admin\Users.aspx" on a system whose separator is '\'.
            return (this.Path + (t.FullName.Substring(t.FullName.IndexOf(".")).Replace('.', System.IO.Path.DirectorySeparatorChar) + ".aspx"));
        }

        /// <summary>
        /// The path is inserted into the link unencoded, both in the href and in the visible text.
        /// </summary>
        public static string MakeURL(string path)
        {
            return "<a href=\"file://" + path + "\">" + path + "</a>";
        }

        /// <summary>
        /// The printing helpers all render nodes through CSharpPrinter; PrintNode and PrintManifest
        /// also trim the surrounding whitespace.
        /// </summary>
        public static string PrintMethod(Method method)
        {
            using (StringWriter writer = new StringWriter())
            {
                CSharpPrinter printer = new CSharpPrinter(writer);
                printer.Visit(method);
                return writer.ToString();
            }
        }

        public static string PrintNode(Node node)
        {
            using (StringWriter writer = new StringWriter())
            {
                CSharpPrinter printer = new CSharpPrinter(writer);
                printer.Visit(node);
                return writer.ToString().Trim();
            }

        }

        public static string PrintManifest(Module module)
        {
            using (StringWriter writer = new StringWriter())
            {
                CSharpPrinter printer = new CSharpPrinter(writer);
                printer.PrintModuleManifest(module);
                return writer.ToString().Trim();
            }
        }

        /// <summary>
        /// True for a Nop statement, or for an expression statement that pops a Pop, meaning
        /// nothing is computed at all. A null statement gives false.
        /// </summary>
        public bool IsPopOrNop(Statement statement)
        {
            if (statement == null)
                return false;
            if (statement is ExpressionStatement && ((ExpressionStatement)statement).Expression.NodeType == NodeType.Pop &&
                ((ExpressionStatement)statement).Expression is UnaryExpression && ((UnaryExpression)((ExpressionStatement)statement).Expression).Operand.NodeType == NodeType.Pop)
                return true;
            if (statement.NodeType == NodeType.Nop)
                return true;
            return false;
        }

        public bool IsBranch(Statement statement)
        {
            if (statement == null)
                return false;
            return statement.NodeType == NodeType.Branch;
        }

        /// <summary>
        /// Counts "httpModules" tokens in the config files on first use and caches the count. Any
        /// positive count means yes.
        /// </summary>
        public bool DoesCodeUseHttpModules()
        {
            if (this.HttpModuleCount == -1)
            {
                this.HttpModuleCount = this.projectFiles.SearchInConfigFilesWithTokenCount("httpModules", null, null);
            }
            return this.HttpModuleCount > 0;
        }
        /// <summary>
        /// Counts IL calls to the listed cache method signatures, each of which must match exactly,
        /// and caches the total.
        /// </summary>
        public bool DoesCodeUseCache()
        {
            if (this.CacheCallCount == -1)
            {
                ArrayList methods = new ArrayList();
                methods.Add("System.Web.Caching.Cache.Add(System.String,System.Object,System.Web.Caching.CacheDependency,System.DateTime,System.TimeSpan,System.Web.Caching.CacheItemPriority,System.Web.Caching.CacheItemRemovedCallback)");
                methods.Add("System.Web.Caching.Cache.Insert(System.String,System.Object)");
                methods.Add("System.Web.Caching.Cache.Insert(System.String,System.Object,System.Web.Caching.CacheDependency)");
                methods.Add("System.Web.Caching.Cache.Insert(System.String,System.Object,System.Web.Caching.CacheDependency,System.DateTime,System.TimeSpan)");
                methods.Add("System.Web.Caching.Cache.Insert(System.String,System.Object,System.Web.Caching.CacheDependency,System.DateTime,System.TimeSpan,System.Web.Caching.CacheItemUpdateCallback)");
                methods.Add("System.Web.Caching.Cache.Insert(System.String,System.Object,System.Web.Caching.CacheDependency,System.DateTime,System.TimeSpan,System.Web.Caching.CacheItemPriority,System.Web.Caching.CacheItemRemovedCallback)");
                methods.Add("System.Web.Caching.Cache.set_Item(System.String,System.Object)");
                this.CacheCallCount = this.SearchMethodsWithCallCount(methods);
            }
            return this.CacheCallCount > 0;
        }

        /// <summary>
        /// The state helpers that follow each count IL calls to a fixed set of full signatures once
        /// and cache the total. Any positive count means the feature is in use.
        /// </summary>
        public bool DoesCodeUseSessionState()
        {
            if (this.SessionCallCount == -1)
            {
                ArrayList methods = new ArrayList();
                methods.Add("System.Web.SessionState.HttpSessionState.Add(System.String,System.Object)");
                methods.Add("System.Web.SessionState.HttpSessionState.set_Item(System.String,System.Object)");
                this.SessionCallCount = this.SearchMethodsWithCallCount(methods);
            }
            return this.SessionCallCount > 0;
        }

        public bool DoesCodeUseAppState()
        {
            if (this.AppStateCallCount == -1)
            {
                ArrayList methods = new ArrayList();
                methods.Add("System.Web.HttpApplicationState.Add(System.String,System.Object)");
                methods.Add("System.Web.HttpApplicationState.Set(System.String,System.Object)");
                methods.Add("System.Web.HttpApplicationState.set_Item(System.String,System.Object)");
                this.AppStateCallCount = this.SearchMethodsWithCallCount(methods);
            }
            return this.AppStateCallCount > 0;
        }

        public bool DoesCodeUseCookies()
        {
            if (this.CookieCallCount == -1)
            {
                ArrayList methods = new ArrayList();
                methods.Add("System.Web.HttpCookieCollection.Add(System.Web.HttpCookie)");
                methods.Add("System.Web.HttpCookieCollection.Set(System.Web.HttpCookie)");
                this.CookieCallCount = this.SearchMethodsWithCallCount(methods);
            }
            return this.CookieCallCount > 0;
        }

        /// <summary>
        /// On the call that computes the count, the result starts true. It turns false only if
        /// every .config file in projectFiles sets pages enableViewState to false and no page or
        /// control has EnableViewState set; with no config files it stays true.
        /// </summary>
        public bool DoesCodeUseViewState()
        {
            bool result = true;
            if (this.ViewStateCallCount == -1)
            {
                ArrayList methods = new ArrayList();
                methods.Add("System.Web.UI.StateBag.Add(System.String,System.Object)");
                methods.Add("System.Web.UI.StateBag.set_Item(System.String,System.Object)");
                this.ViewStateCallCount += this.SearchMethodsWithCallCount(methods);
                foreach (ProjectFile p in this.projectFiles)
                {
                    if (p.FilePath.ToUpper().EndsWith(".CONFIG"))
                    {
                        result = !p.Search(p.FilePath, "pages", "enableViewState", "false");
                        if (result)
                            break;
                    }
                }
                foreach (AspxPage page in this.Pages)
                {
                    if (page.EnableViewState)
                    {
                        result = true;
                        break;
                    }
                }
                foreach (Control c in this.AscxFiles)
                {
                    if (c.EnableViewState)
                    {
                        result = true;
                        break;
                    }
                }
            }
            // The non-short-circuit OR returns true when either a counted call or the config and
            // markup scan says view state is used.
            return this.ViewStateCallCount > 0 | result;
        }

        public bool DoesCodeUseStaticProperties()
        {
            if (this.StaticPropertyCount == -1)
                this.StaticPropertyCount = this.GetStaticPropertyCount();
            return this.StaticPropertyCount > 0;
        }

        /// <summary>
        /// Counts static fields and static properties declared by the types of every visited
        /// module. The member kind is told apart by the name of its node type.
        /// </summary>
        public long GetStaticPropertyCount()
        {
            long result = 0;
            foreach (Module m in this.Modules)
            {
                foreach (TypeNode tn in m.Types)
                {
                    foreach (Member mem in tn.Members)
                    {
                        if (mem != null && mem.IsStatic == true)
                        {
                            if ((((object)mem.NodeType).ToString() == "Field" || ((object)mem.NodeType).ToString() == "Property"))
                                result++;
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Counts the listed async-related tokens across the project files once and caches the
        /// total.
        /// </summary>
        public bool DoesCodeUseAsyncProgramming()
        {
            if (this.AsyncKeywordCount == -1)
            {
                ArrayList tokens = new ArrayList();
                tokens.Add("IAsyncResult");
                tokens.Add("AsyncCallback");
                tokens.Add("AsyncState");
                tokens.Add("BeginInvoke");
                tokens.Add("EndInvoke");
                tokens.Add("AsyncDelegate");
                tokens.Add("IsCompleted");
                this.AsyncKeywordCount = this.projectFiles.SearchWithTokenCount(tokens);
            }
            return this.AsyncKeywordCount > 0;
        }

        /// <summary>
        /// Counts IL calls to the listed String.Concat signatures once and caches the total.
        /// </summary>
        public bool DoesCodeDoConcatenation()
        {
            if (this.ConcatenationCount == -1)
            {
                ArrayList methods = new ArrayList();
                methods.Add("System.String.Concat(System.String,System.String)");
                methods.Add("System.String.Concat(System.String,System.String, System.String, System.String)");
                methods.Add("System.String.Concat(System.Object,System.Object)");
                this.ConcatenationCount = this.SearchMethodsWithCallCount(methods);
            }
            return this.ConcatenationCount > 0;
        }

        /// <summary>
        /// Counts occurrences of the text "Response.Write" in the project files, not IL calls.
        /// </summary>
        public bool DoesCodeUseResponseWrite()
        {
            if (this.ResponseWriteCount == -1)
                this.ResponseWriteCount = this.projectFiles.SearchWithTokenCount("Response.Write");
            return this.ResponseWriteCount > 0;
        }

        /// <summary>
        /// Counts tracked StringBuilder instances across all method traces, not call sites.
        /// </summary>
        public bool DoesCodeUseStringBuilder()
        {
            if (this.StringBuilderCount == -1)
                this.StringBuilderCount = this.SearchObjectTypesWithCount("System.Text.StringBuilder");
            return this.StringBuilderCount > 0;
        }


        /// <summary>
        /// Writes one block per matching call, giving module, method, printed call, and the source
        /// file and end line when debug information is present, followed by a dashed separator
        /// line.
        /// </summary>
        public string SearchMethodsWithCodeLocations(string fullName)
        {
            StringBuilder sb = new StringBuilder();

            foreach (MethodTrace mt in MethodTraces.Values)
            {
                foreach (MethodCall methodCall in mt.MethodCalls)
                {
                    Member calleeMember = ((MemberBinding)methodCall.Callee).BoundMember;
                    Expression targetObject = ((MemberBinding)methodCall.Callee).TargetObject;

                    if (calleeMember.FullName.ToString() == fullName)
                    {

                        sb.Append("Module: " + mt.Module.Name + ".dll\n");
                        sb.Append("Method: " + mt.Method.FullName + "\n");
                        sb.Append("MethodCall: " + Project.PrintNode(methodCall) + "\n");
                        if (methodCall.SourceContext.Document != null)
                        {
                            sb.Append("Source: " + methodCall.SourceContext.Document.Name.ToString() + "\n");
                            sb.Append("Line: " + methodCall.SourceContext.EndLine + "\n");
                        }
                        sb.Append("--------------------------------------------------\n");
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Looks only at methods of types whose direct base is Page. A page type is listed once for
        /// each of its methods that never makes the call, so the same type can appear several
        /// times.
        /// </summary>
        public List<string> FindPagesThatDoNotCallMethod(string fullName)
        {
            List<string> strings = new List<string>();
            bool callsMethod = false;
            foreach (MethodTrace mt in MethodTraces.Values)
            {
                callsMethod = false;
                if (mt.Method.DeclaringType.BaseType != null && mt.Method.DeclaringType.BaseType.FullName == "System.Web.UI.Page")
                {
                    foreach (MethodCall methodCall in mt.MethodCalls)
                    {
                        Member calleeMember = ((MemberBinding)methodCall.Callee).BoundMember;
                        Expression targetObject = ((MemberBinding)methodCall.Callee).TargetObject;
                        
                        if (calleeMember.FullName.ToString() == fullName)
                        {
                            callsMethod = true;
                            break;
                        }
                    }
                    if (callsMethod == false) strings.Add(mt.Method.DeclaringType.FullName);
                }
            }
            return strings;
        }

        /// <summary>
        /// Only Page_Load methods of direct Page subclasses are examined, and the type is added
        /// once for each matching property binding.
        /// </summary>
        public List<string> FindPagesThatCallProperty(string fullName)
        {
            List<string> strings = new List<string>();
            foreach (MethodTrace mt in MethodTraces.Values)
            {
                if (mt.Method.DeclaringType.BaseType != null && mt.Method.DeclaringType.BaseType.FullName == "System.Web.UI.Page")
                {
                    if (mt.Method.Name.ToString() == "Page_Load")
                    {
                        foreach (MemberBinding pc in mt.PropertyCalls)
                        {
                            Property p = (Property)pc.BoundMember;
                            if (p.FullName.ToString() == fullName)
                                strings.Add(mt.Method.DeclaringType.FullName);

                        }
                    }
                }

            }
            return strings;
        }

        /// <summary>
        /// Lists a page type when its Page_Load never touches the property; page types without a
        /// Page_Load are not listed.
        /// </summary>
        public List<string> FindPagesThatDoNotCallProperty(string fullName)
        {
            List<string> strings = new List<string>();
            bool callsProperty = false;
            foreach (MethodTrace mt in MethodTraces.Values)
            {
                callsProperty = false;
                if (mt.Method.DeclaringType.BaseType != null && mt.Method.DeclaringType.BaseType.FullName == "System.Web.UI.Page")
                {
                    if (mt.Method.Name.ToString() == "Page_Load")
                    {
                        foreach (MemberBinding pc in mt.PropertyCalls)
                        {
                            Property p = (Property)pc.BoundMember;
                            if (p.FullName.ToString() == fullName)
                            {
                                callsProperty = true; break;
                            }
                        }
                        if (callsProperty == false) strings.Add(mt.Method.DeclaringType.FullName);
                    }
                }

            }
            return strings;
        }

        /// <summary>
        /// A page type is added once for each matching call, so a page that calls the method three
        /// times appears three times.
        /// </summary>
        public List<string> FindPagesThatCallMethod(string fullName)
        {
            List<string> strings = new List<string>();
            foreach (MethodTrace mt in MethodTraces.Values)
            {
                if (mt.Method.DeclaringType.BaseType != null && mt.Method.DeclaringType.BaseType.FullName == "System.Web.UI.Page")
                {
                    foreach (MethodCall methodCall in mt.MethodCalls)
                    {
                        Member calleeMember = ((MemberBinding)methodCall.Callee).BoundMember;
                        Expression targetObject = ((MemberBinding)methodCall.Callee).TargetObject;
                        if (calleeMember.FullName.ToString() == fullName)
                            strings.Add(mt.Method.DeclaringType.FullName);
                    }
                }
            }
            return strings;
        }

        /// <summary>
        /// Works in two modes. In the default mode, each call to the method becomes one violation
        /// with its location. With returnMethodsThatDoNotCall set, each traced method that never
        /// calls it becomes one violation without a location.
        /// </summary>
        public List<Violation> SearchMethodCallsWithComments(string fullName, string key, CheckItem checkItem, bool returnMethodsThatDoNotCall)
        {
            List<Violation> violations = new List<Violation>();

            foreach (MethodTrace mt in MethodTraces.Values)
            {
                bool foundMethod = false;
                foreach (MethodCall methodCall in mt.MethodCalls)
                {
                    Member calleeMember = ((MemberBinding)methodCall.Callee).BoundMember;
                    Expression targetObject = ((MemberBinding)methodCall.Callee).TargetObject;

                    if (calleeMember.FullName.ToString() == fullName)
                    {
                        foundMethod = true;
                        // In the inverted mode, the first match is enough to show that the method
                        // calls it, so the scan of that method stops.
                        if (returnMethodsThatDoNotCall) break;

                        Violation violation = new Violation();
                        violation.Module = mt.Module.Name;
                        violation.Member = mt.Method.FullName;
                        violation.Type = calleeMember.FullName;
                        violation.Statement = Project.PrintNode(methodCall);
                        if (methodCall.SourceContext.Document != null)
                        {
                            violation.Source = methodCall.SourceContext.Document.Name.ToString();
                            violation.Line = methodCall.SourceContext.EndLine;
                        }
                        violation.Comments = checkItem.GetViolationComments(key);
                        violations.Add(violation);
                    }
                }

                if (returnMethodsThatDoNotCall && !foundMethod)
                {

                    Violation violation = new Violation();
                    violation.Module = mt.Module.Name;
                    violation.Member = mt.Method.FullName;
                    violation.Comments = checkItem.GetViolationComments(key);
                    violations.Add(violation);
                }
            }
            return violations;
        }

        /// <summary>
        /// Runs the single-name search for each name and joins the results, so a method that calls
        /// none of several names is reported once per name in the inverted mode.
        /// </summary>
        public List<Violation> SearchMethodCallsWithComments(ArrayList fullNames, string key, CheckItem checkItem, bool returnMethodsThatDoNotCall)
        {
            List<Violation> violations = new List<Violation>();
            foreach (string fullName in fullNames)
            {
                violations.AddRange(SearchMethodCallsWithComments(fullName, key, checkItem, returnMethodsThatDoNotCall));
            }
            return violations;
        }

        /// <summary>
        /// The list overloads of the search helpers just run the single-name version for each name
        /// and join the text, lists or counts in the order the names were given.
        /// </summary>
        public string SearchObjectTypesWithCodeLocations(ArrayList fullNames)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string fullName in fullNames)
                sb.Append(SearchObjectTypesWithCodeLocations(fullName));
            return sb.ToString();
        }

        /// <summary>
        /// Writes one block per tracked instance of the type, with its creating statement's source
        /// file and end line when known.
        /// </summary>
        public string SearchObjectTypesWithCodeLocations(string fullName)
        {
            StringBuilder sb = new StringBuilder();

            foreach (MethodTrace mt in MethodTraces.Values)
            {
                foreach (ObjectInstance oi in mt.ObjectInstances)
                {
                    if (oi.Type.FullName.ToString() == fullName)
                    {
                        sb.Append("Module: " + mt.Module.Name + "\n");
                        sb.Append("Method: " + mt.Method.FullName + "\n");
                        sb.Append("Object Type: " + oi.Type.FullName.ToString() + "\n");
                        if (oi.InitialStatement.SourceContext.Document != null)
                        {
                            sb.Append("Source: " + oi.InitialStatement.SourceContext.Document.Name.ToString() + "\n");
                            sb.Append("Line: " + oi.InitialStatement.SourceContext.EndLine + "\n");
                        }
                        sb.Append("--------------------------------------------------\n");
                    }
                }
            }
            return sb.ToString();
        }

        public List<Violation> SearchObjectTypesWithComments(ArrayList fullNames, string key, CheckItem checkItem)
        {
            List<Violation> violations = new List<Violation>();
            foreach (string fullName in fullNames)
            {
                violations.AddRange(SearchObjectTypesWithComments(fullName, key, checkItem));
            }
            return violations;
        }

        /// <summary>
        /// Each violation's Type field holds the declaring type of the method that created the
        /// instance; the instance's own type goes into the formatted comments instead.
        /// </summary>
        public List<Violation> SearchObjectTypesWithComments(string fullName, string key, CheckItem checkItem)
        {

            List<Violation> violations = new List<Violation>();

            foreach (MethodTrace mt in MethodTraces.Values)
            {
                foreach (ObjectInstance oi in mt.ObjectInstances)
                {
                    if (oi.Type.FullName.ToString() == fullName)
                    {
                        Violation violation = new Violation();
                        violation.Module = mt.Module.Name;
                        violation.Member = mt.Method.FullName;
                        violation.Type = mt.Method.DeclaringType.FullName;
                        if (oi.InitialStatement.SourceContext.Document != null)
                        {
                            violation.Source = oi.InitialStatement.SourceContext.Document.Name.ToString();
                            violation.Line = oi.InitialStatement.SourceContext.EndLine;
                        }
                        violation.Comments = checkItem.GetFormattedViolationComments(key, oi.Type.FullName);
                        violations.Add(violation);
                    }
                }
            }
            return violations;
        }

        public string SearchMethodsWithCodeLocations(ArrayList fullNames)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string fullName in fullNames)
                sb.Append(SearchMethodsWithCodeLocations(fullName));
            return sb.ToString();
        }

        /// <summary>
        /// Counts tracked instances whose type has exactly this full name, across all method
        /// traces.
        /// </summary>
        public int SearchObjectTypesWithCount(string fullName)
        {
            int count = 0;
            foreach (MethodTrace mt in MethodTraces.Values)
            {
                foreach (ObjectInstance oi in mt.ObjectInstances)
                {
                    if (oi.Type.FullName.ToString() == fullName)
                        count++;
                }
            }
            return count;
        }

        public int SearchObjectTypesWithCount(ArrayList fullNames)
        {
            int count = 0;
            foreach (string fullName in fullNames)
                count += SearchObjectTypesWithCount(fullName);

            return count;
        }

        /// <summary>
        /// Counts instructions with the given opcode across every visited method. Methods without
        /// an instruction list are skipped.
        /// </summary>
        public long SearchOpCodesWithCount(OpCode instruction)
        {
            long countInstructions = 0;
            foreach (Method method in this.Methods)
            {
                if (method.Instructions != null)
                {
                    foreach (Instruction i in method.Instructions)
                    {
                        if (i.OpCode == instruction)
                        {
                            countInstructions++;
                        }
                    }
                }
            }
            return countInstructions;
        }

        public long SearchOpCodesWithCount(Method method, OpCode instruction)
        {
            long result = 0;
            if (method.Instructions == null)
                return 0;

            foreach (Instruction i in method.Instructions)
            {
                if (i.OpCode == instruction)
                {
                    result++;
                }
            }
            return result;
        }

        /// <summary>
        /// Counts call, calli and callvirt instructions whose operand is a method with exactly this
        /// full name. Function pointer operands are left out.
        /// </summary>
        public long SearchMethodsWithCallCount(string fullName)
        {
            long countInstructions = 0;
            foreach (Method method in Methods)
            {
                if (method.Instructions != null)
                {
                    foreach (Instruction i in method.Instructions)
                    {
                        if (i.Value != null && !(i.Value is FunctionPointer) && i.Value is Method)
                        {
                            if (i.OpCode == OpCode.Call || i.OpCode == OpCode.Calli || i.OpCode == OpCode.Callvirt)
                            {
                                if (((Method)i.Value).FullName == fullName)
                                    countInstructions++;
                            }
                        }
                    }
                }
            }
            return countInstructions;
        }

        public long SearchMethodsWithCallCount(ArrayList fullNames)
        {
            long count = 0;
            foreach (string fullName in fullNames)
                count += SearchMethodsWithCallCount(fullName);

            return count;
        }


        /// <summary>
        /// The source helpers all return an empty string or 0 when the node or instruction has no
        /// source document.
        /// </summary>
        public string GetSourceDocument(Node node)
        {
            if (node.SourceContext.Document != null)
                return node.SourceContext.Document.Name.ToString();
            return "";
        }

        public int GetSourceLine(Node node)
        {
            if (node.SourceContext.Document != null)
                return node.SourceContext.EndLine;
            return 0;
        }

        public int GetLine(Instruction i)
        {
            if (i.SourceContext.Document != null)
                return i.SourceContext.EndLine;
            return 0;
        }

        public string GetSourceDocument(Instruction i)
        {
            if (i.SourceContext.Document != null)
                return i.SourceContext.Document.Name.ToString();
            return "";
        }

        /// <summary>
        /// callIndex counts from 1. For example, 2 picks the second instruction whose operand is
        /// the callee. Any instruction with the callee as operand counts, not only calls, and null
        /// is returned when there are fewer matches.
        /// </summary>
        public string GetSourceLineForMethodCall(Method caller, Method callee, int callIndex)
        {
            int cnt = 0;
            foreach (Instruction i in caller.Instructions)
            {
                Method targetMethod = i.Value as Method;
                if (targetMethod != null && targetMethod.FullName == callee.FullName)
                {
                    cnt++;
                    if (cnt == callIndex)
                    {
                        string source = GetSourceDocument(i);
                        string seperator = " : ";
                        int lineNumber = GetSourceLine(i);
                        string document = source + seperator + lineNumber.ToString();
                        if (document == "")
                            document = caller.FullName + " : " + i.Offset;
                        return document;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Skips null entries and returns the first real statement, or null when the list holds
        /// none.
        /// </summary>
        public Statement GetFirstStatement(StatementList statements)
        {
            foreach (Statement s in statements)
            {
                if (s != null)
                    return s;
            }
            return null;
        }

        /// <summary>
        /// Returns the first statement that has a source document, for use as a location to report.
        /// </summary>
        public Statement GetFirstStatementWithSourceContext(StatementList statements)
        {
            foreach (Statement s in statements)
            {
                if (s != null)
                {
                    string source = GetSourceDocument(s);
                    if (!String.IsNullOrEmpty(source))
                        return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects types that list IDisposable directly, and nested members whose runtime type is
        /// exactly Class and that list it too. Nested members are examined only when the outer
        /// type's interface list is not null.
        /// </summary>
        public MemberList GetIDisposableMembers(Module module)
        {
            MemberList IDisposableList = new MemberList();
            foreach (TypeNode t in module.Types)
            {
                if (t.Interfaces != null)
                {
                    foreach (Interface imp in t.Interfaces)
                    {
                        if ((string)imp.FullName == "System.IDisposable")
                            IDisposableList.Add(t);
                    }
                    //Handle nested classes
                    foreach (Member m in t.Members)
                    {
                        if (m != null && m.GetType() == typeof(Class))
                        {
                            foreach (Interface imp in ((TypeNode)((object)m)).Interfaces)
                            {
                                if ((string)imp.FullName == "System.IDisposable")
                                    IDisposableList.Add(m);
                            }
                        }
                    }
                }
            }
            return IDisposableList;
        }

        /// <summary>
        /// Collects fields whose flags include NotSerialized; non-field members are skipped by node
        /// type name.
        /// </summary>
        public FieldList GetNonserializableFields(TypeNode serializableType)
        {
            FieldList nonSerializableMembers = new FieldList();

            foreach (Member m in serializableType.Members)
            {
                {
                    if (m != null)
                    {
                        if (((object)m.NodeType).ToString() == "Field")
                        {
                            Field fld = (Field)m;

                            if ((fld.Flags & FieldFlags.NotSerialized) == FieldFlags.NotSerialized)
                                nonSerializableMembers.Add(fld);
                        }
                    }
                }
            }
            return nonSerializableMembers;

        }

        /// <summary>
        /// True when the type lists ISerializable directly or carries the Serializable type flag.
        /// </summary>
        public bool IsSerializable(TypeNode t)
        {
            if (null == t || t.Interfaces == null)
                return false;

            foreach (Interface imp in t.Interfaces)
            {
                if ((string)imp.FullName == "System.Runtime.Serialization.ISerializable")
                    return true;
            }

            if ((t.Flags & TypeFlags.Serializable) == TypeFlags.Serializable)
                return true;

            return false;
        }


        //Find custom classes implementing ISerializable, e.g. if a class does not implement this interface, there is no need to use 
        //serialization attributes on fields.

        public MemberList GetISerializableMembers(Module module)
        {
            // Collects types that list ISerializable directly, stopping at the first match so a
            // type is added only once, and nested Class members that list it.
            MemberList ISerializableList = new MemberList();
            foreach (TypeNode t in module.Types)
            {
                if (t.Interfaces != null)
                {
                    foreach (Interface imp in t.Interfaces)
                    {
                        if ((string)imp.FullName == "System.Runtime.Serialization.ISerializable")
                        {
                            ISerializableList.Add(t);
                            break;
                        }
                    }

                    //Handle nested classes
                    foreach (Member m in t.Members)
                    {
                        if (m != null && m.GetType() == typeof(Class))
                        {
                            foreach (Interface imp in ((TypeNode)((object)m)).Interfaces)
                            {
                                if ((string)imp.FullName == "System.Runtime.Serialization.ISerializable")
                                {
                                    ISerializableList.Add(m);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return ISerializableList;
        }

        public MethodList WhereIsMemberUsed(MethodList methods, Member m)
        {
            MethodList whereUsed = new MethodList();


            foreach (Method method in methods)
            {
                foreach (Instruction instruction in method.Instructions)
                {
                    if (instruction.Value != null)
                    {
                        Object value = instruction.Value;
                    }
                }

            }
            return whereUsed;
        }

        /// <summary>
        /// A method counts as bare when its body is only the locals pseudo-instruction followed by
        /// a return, or the same two with one instruction of opcode value 0 between them.
        /// </summary>
        public bool MethodBare(Method method)
        {
            if (method.Instructions.Count == 2)
            {
                if (method.Instructions[0].OpCode == OpCode._Locals && method.Instructions[1].OpCode == OpCode.Ret)
                    return true;
            }


            if (method.Instructions.Count == 3)
            {
                if ((method.Instructions[0].OpCode == OpCode._Locals) && ((int)method.Instructions[1].OpCode == 0) && (method.Instructions[2].OpCode == OpCode.Ret))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when a Guid attribute is present together with a TypeLibType or CoClass attribute,
        /// all matched by short name. For example, Guid with CoClass is true, while CoClass without
        /// Guid is false.
        /// </summary>
        public bool IsComType(TypeNode t)
        {
            bool result = false;
            bool hasGuid = false;
            bool hasClass = false;

            for (int j = 0; j < t.Attributes.Count; j++)
            {
                if (t.Attributes[j] != null && t.Attributes[j].Type != null)
                {
                    if (t.Attributes[j].Type.Name.ToString() == "TypeLibTypeAttribute")
                        result = true;
                    if (t.Attributes[j].Type.Name.ToString() == "CoClassAttribute")
                        hasClass = true;
                    if (t.Attributes[j].Type.Name.ToString() == "GuidAttribute")
                        hasGuid = true;
                }
            }
            return (result | hasClass) & hasGuid;
        }

        public static string HtmlEncode(string s)
        {
            return System.Web.HttpUtility.HtmlEncode(s);
        }

        public static string HtmlDecode(string s)
        {
            return System.Web.HttpUtility.HtmlDecode(s);

        }

        /// <summary>
        /// Attribute types are matched by short name only, so an attribute with one of these names
        /// from any namespace counts.
        /// </summary>
        public static bool IsGeneratedType(TypeNode t)
        {
            for (int j = 0; j < t.Attributes.Count; j++)
            {
                if (t.Attributes[j].Type.Name.ToString() == "CompilerGeneratedAttribute") return true;
                if (t.Attributes[j].Type.Name.ToString() == "GeneratedCodeAttribute") return true;
                if (t.Attributes[j].Type.Name.ToString() == "DebuggerNonUserCodeAttribute") return true;
                if (t.Attributes[j].Type.Name.ToString() == "DesignerGeneratedAttribute") return true;              
            }
            return false;
        }

        /// <summary>
        /// Checks the method's own attributes first and then those of its declaring member, such as
        /// the property or event that owns an accessor.
        /// </summary>
        public static bool IsGeneratedMethod(Method method)
        {
            if (HasGeneratedCodeAttribute(method.Attributes))
                return true;

            if (method.DeclaringMember != null)
                return HasGeneratedCodeAttribute(method.DeclaringMember.Attributes);

            return false;
        }

        private static bool HasGeneratedCodeAttribute(AttributeList attributes)
        {
            for (int j = 0; j < attributes.Count; j++)
            {
                if (attributes[j].Type.Name.ToString() == "CompilerGeneratedAttribute") return true;
                if (attributes[j].Type.Name.ToString() == "GeneratedCodeAttribute") return true;
                if (attributes[j].Type.Name.ToString() == "DebuggerNonUserCodeAttribute") return true;               
                if (attributes[j].Type.Name.ToString() == "DesignerGeneratedAttribute") return true;                

            }
            return false;
        }

        /// <summary>
        /// Creates a ComObject for each type in every visited module that IsComType accepts,
        /// pairing it with the wrapped file when projectFiles contains it.
        /// </summary>
        public void LoadComObjects()
        {
            foreach (Module m in Modules)
            {
                foreach (TypeNode t in m.Types)
                {
                    if (IsComType(t))
                    {
                        ComObject c = new ComObject(GetComDllFromWrapper(t), t);
                        this.ComObjs.Add(c);
                    }
                }
            }
        }


        public string GetComDllFromWrapper(TypeNode t)
        {
            string source = t.DeclaringModule.Location.ToString();
            // Takes the part of the module location after its last "INTEROP." (case-insensitive).
            // For example, "C:\app\Interop.Excel.dll" gives "Excel.dll", which is then looked up
            // by exact, case-sensitive file name.
            string comWrapper = source.Substring(source.ToUpper().LastIndexOf("INTEROP.") + 8);

            foreach (ProjectFile p in this.projectFiles)
            {
                if (System.IO.Path.GetFileName(p.FilePath) == comWrapper)
                    return p.FilePath;
            }
            return null;
        }

        /// <summary>
        /// Every GetModule overload turns any loading exception into a null result. The overloads
        /// without a cache argument pass true for the global cache lookup.
        /// </summary>
        public static Module GetModule(string filePath)
        {
            try
            {
                return Module.GetModule(filePath, null, false, true, true, false);
            }
            catch
            {
                return null;
            }
        }

        public static Module GetModule(string filePath, bool useGlobalCache)
        {
            try
            {
                return Module.GetModule(filePath, null, false, true, useGlobalCache, false);
            }
            catch
            {
                return null;
            }
        }

        public Module GetModule(Byte[] moduleArray)
        {
            try
            {
                return Module.GetModule(moduleArray, null, false, true, true, false);
            }
            catch
            {
                return null;
            }
        }

        public Module GetModule(Byte[] moduleArray, bool useGlobalCache)
        {
            try
            {
                return Module.GetModule(moduleArray, null, false, true, useGlobalCache, false);
            }
            catch
            {
                return null;
            }
        }



        /// <summary>
        /// Finds the trace recorded for a loop node by UniqueKey, or returns null when the loop was
        /// never visited as a while or do-while loop.
        /// </summary>
        public LoopTrace GetLoopTrace(Node loop)
        {
            foreach (LoopTrace loopTrace in this.LoopTraces)
            {
                if (loopTrace.Loop.UniqueKey == loop.UniqueKey)
                    return loopTrace;
            }
            return null;
        }

        public LocalList GetLocals(Method method)
        {
            // The first instruction's operand holds the method's local list. An empty instruction
            // list, or an operand of any other kind, gives null.
            InstructionList iList = method.Instructions;

            if (iList.Count == 0)
                return null;

            //Hack to get the description for this instruction.
            LocalList localList = iList[0].Value as LocalList;

            if (localList == null)
                return null;


            return localList;
        }

        /// <summary>
        /// Returns the first attribute with exactly this name, or null when the node is null or has
        /// no such attribute.
        /// </summary>
        private XmlAttribute GetAttributeFromNode(XmlNode node, string attribute)
        {
            if (node == null)
                return null;

            foreach (XmlAttribute xmlAttribute in node.Attributes)
            {
                if (xmlAttribute.Name == attribute)
                    return xmlAttribute;
            }
            return null;
        }

        /// <summary>
        /// Loads and parses the whole file on every call, then returns the first node matching the
        /// XPath. Load and parse errors are swallowed and give null.
        /// </summary>
        private XmlElement GetElementFromConfigFile(string fileToSearch, string element)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                // With the resolver set to null, references the document makes to external
                // resources are not fetched while loading.
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(fileToSearch);

                XmlNode xmlNode = xmlDocument.SelectSingleNode(element);
                if (xmlNode != null)
                    return ((XmlElement)xmlNode);
            }
            catch (Exception e)
            {
                if (TracingEnabled)
                    System.Console.WriteLine(e.Message);
            }
            return null;
        }

        /// <summary>
        /// MachineConfig holds a path, so the attribute is read from that file. Only the exact
        /// lower-case value "true" counts as enabled.
        /// </summary>
        public bool IsAutoConfigEnabled()
        {
            if (string.IsNullOrEmpty(MachineConfig))
                return false;

            string enableValue = GetXmlAttributeValue(MachineConfig, "/configuration/system.web/processModel", "autoConfig");

            if (enableValue == "true")
                return true;
            return false;
        }

        /// <summary>
        /// Buffering counts as on unless the pages element sets buffer to exactly "false"; a
        /// missing file, element or attribute also counts as on.
        /// </summary>
        public bool IsBufferingEnabledInConfig(string file)
        {
            if (String.IsNullOrEmpty(file))
                return false;

            string enableValue = GetXmlAttributeValue(file, "/configuration/system.web/pages", "buffer");

            if (enableValue == "false")
                return false;

            return true;
        }

        /// <summary>
        /// When the sessionState mode attribute is missing or empty, "InProc" is reported.
        /// </summary>
        public string GetSessionStateMode(string file)
        {
            if (String.IsNullOrEmpty(file))
                return null;
            string enableValue = GetXmlAttributeValue(file, "/configuration/system.web/sessionState", "mode");

            if (String.IsNullOrEmpty(enableValue))
                enableValue = "InProc";

            return enableValue;

        }

        /// <summary>
        /// GetXmlAttributeValue never returns null, so ToUpper is safe. Session state is off when
        /// the sessionState mode is "off" or pages sets enableSessionState to "false", ignoring
        /// case in both.
        /// </summary>
        public bool IsSessionStateEnabled(string file)
        {
            if (String.IsNullOrEmpty(file))
                return true;
            string enableValue = GetXmlAttributeValue(file, "/configuration/system.web/sessionState", "mode");


            if (enableValue.ToUpper() == "OFF")
                return false;

            enableValue = GetXmlAttributeValue(file, "/configuration/system.web/pages", "enableSessionState");

            if (enableValue.ToUpper() == "FALSE")
                return false;

            return true;
        }

        /// <summary>
        /// View state counts as on unless pages sets enableViewState to "false", ignoring case.
        /// </summary>
        public bool IsViewStateEnabled(string file)
        {
            if (String.IsNullOrEmpty(file))
                return true;

            string enableValue = GetXmlAttributeValue(file, "/configuration/system.web/pages", "enableViewState");

            if (enableValue.ToUpper() == "FALSE")
                return false;

            return true;
        }

        /// <summary>
        /// True only when the compilation element sets debug to "true", ignoring case.
        /// </summary>
        public bool IsDebugTrue(string file)
        {
            if (String.IsNullOrEmpty(file))
                return false;

            string enableValue = GetXmlAttributeValue(file, "/configuration/system.web/compilation", "debug");

            if (enableValue.ToUpper() == "TRUE")
                return true;

            return false;
        }
        /// <summary>
        /// Returns one row per child node that has attributes, with four string columns that are
        /// empty when the attribute is missing. The table is empty when the element cannot be
        /// found.
        /// </summary>
        public DataTable GetPageParserPaths(string file)
        {
            DataTable pagesParserPaths = new DataTable("PageParserPaths");
            pagesParserPaths.Columns.Add("ID");
            pagesParserPaths.Columns.Add("VirtualPath");
            pagesParserPaths.Columns.Add("CompilationMode");
            pagesParserPaths.Columns.Add("AllowServerSideScript");
            pagesParserPaths.Columns.Add("IncludeSubFolders");

            if (file != null)
            {
                XmlElement element = GetElementFromConfigFile(file, "/configuration/SharePoint/SafeMode/PageParserPaths");

                if (element == null)
                    return pagesParserPaths;

                XmlNodeList list = element.ChildNodes;

                if (list == null)
                    return pagesParserPaths;

                // Row IDs start at 1 and grow only for nodes that produce a row, so comments and
                // other nodes without attributes leave no gaps.
                int i = 1;
                foreach (XmlNode node in list)
                {
                    if (node.Attributes == null) continue;
                    XmlAttribute aVirtual = node.Attributes["VirtualPath"];
                    XmlAttribute aMode = node.Attributes["CompilationMode"];
                    XmlAttribute aServerScript = node.Attributes["AllowServerSideScript"];
                    XmlAttribute aSubfolders = node.Attributes["IncludeSubFolders"];

                    pagesParserPaths.Rows.Add(new object[] { i++, aVirtual == null ? "" : aVirtual.Value, aMode == null ? "" : aMode.Value, aServerScript == null ? "" : aServerScript.Value, aSubfolders == null ? "" : aSubfolders.Value });
                }

            }
            return pagesParserPaths;
        }

        /// <summary>
        /// Maps each module name to its type string from the add children of httpModules. Entries
        /// missing either attribute are skipped.
        /// </summary>
        public Dictionary<string, string> GetHttpModules(string file)
        {
            Dictionary<string, string> httpModules = new Dictionary<string, string>();

            if (file != null)
            {
                XmlElement element = GetElementFromConfigFile(file, "/configuration/system.web/httpModules");

                if (element == null)
                    return httpModules;

                XmlNodeList list = element.SelectNodes("add");

                if (list == null)
                    return httpModules;

                foreach (XmlNode node in list)
                {
                    XmlAttribute aName = node.Attributes["name"];
                    XmlAttribute aType = node.Attributes["type"];

                    // Dictionary.Add throws when two add entries share a name.
                    if ((aName != null) && (aType != null))
                        httpModules.Add(aName.Value, aType.Value);

                }

            }
            return httpModules;
        }

        /// <summary>
        /// Search for maxconnection setting, for use in /configuration/system.net/connectionManagement/add element
        /// </summary>
        /// <param name="file">
        /// Path of web.config file to search
        /// </param>
        /// <returns>
        /// Will return the value of the maxconnection setting at the first location that the address="*" attribute is found
        /// Otherwise will return 2 by default
        /// </returns>
        public string GetMaxConnectionValue(string file)
        {
            string result = "2";

            if (file != null)
            {

                XmlElement element = GetElementFromConfigFile(file, "/configuration/system.net/connectionManagement");

                if (element == null)
                    return result;

                XmlNodeList list = element.SelectNodes("add");

                if (list == null)
                    return result;

                foreach (XmlNode node in list)
                {
                    XmlAttribute aAddress = node.Attributes["address"];

                    // Entries whose address is not "*" are ignored. A "*" entry without
                    // maxconnection moves on to the next entry rather than ending the search.
                    if (aAddress != null && aAddress.Value == "*")
                    {
                        XmlNode aMaxConnection = node.Attributes["maxconnection"];
                        if (aMaxConnection != null)
                        {
                            return aMaxConnection.Value;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The value comes from executionTimeout on httpRuntime; "110" is returned when the file,
        /// the element or the attribute is missing.
        /// </summary>
        public string GetExecutionTimeoutValue(string fileToSearch)
        {
            if (fileToSearch != null)
            {
                XmlElement node = GetElementFromConfigFile(fileToSearch, "/configuration/system.web/httpRuntime");
                XmlAttribute attribute = GetAttributeFromNode(node, "executionTimeout");
                if (attribute != null)
                    return attribute.Value.ToString();
            }
            return "110";
        }

        /// <summary>
        /// Returns the element's inner text, or an empty string when the file is null or the
        /// element cannot be found.
        /// </summary>
        public string GetXmlElementValue(string file, string element)
        {
            if (file != null)
            {
                XmlElement node = GetElementFromConfigFile(file, element);
                return node == null ? "" : node.InnerText;
            }

            return "";

        }

        /// <summary>
        /// This is a useful function when the element is a unique identifier, e.g."myClassName"
        /// </summary>
        public string GetXmlAttributeValue(string file, string element, string attribute)
        {
            // The element argument is an XPath, and only the first matching node is read. Every
            // failure case gives an empty string, never null.
            if (file != null)
            {
                XmlElement node = GetElementFromConfigFile(file, element);
                XmlAttribute xmlAttribute = GetAttributeFromNode(node, attribute);
                if (xmlAttribute != null)
                    return xmlAttribute.Value.ToString();
            }

            return "";

        }

        /// <summary>
        /// The three config finders match by case-insensitive suffix on the full path, and the
        /// first match in projectFiles order wins.
        /// </summary>
        private string GetMachineConfig()
        {
            foreach (ProjectFile p in this.projectFiles)
            {
                if (p.FilePath.ToUpper().EndsWith("MACHINE.CONFIG"))
                    return p.FilePath;
            }
            return null;
        }

        /// <summary>
        /// Adds up the file size of each module's containing assembly, so an assembly made of
        /// several visited modules is counted once per module.
        /// </summary>
        public long GetTotalModuleFileSize()
        {
            long result = 0;

            foreach (Module m in Modules)
            {
                {
                    if (m.ContainingAssembly != null)
                    {
                        FileInfo f = new FileInfo(m.ContainingAssembly.Location);
                        result += f.Length;
                    }
                }
            }

            return result;
        }

        private string GetAppConfig()
        {
            foreach (ProjectFile p in this.projectFiles)
            {
                if (p.FilePath.ToUpper().EndsWith("APP.CONFIG"))
                    return p.FilePath;
            }
            return null;
        }

        private string GetWebConfig()
        {
            foreach (ProjectFile p in this.projectFiles)
            {
                if (p.FilePath.ToUpper().EndsWith("WEB.CONFIG"))
                    return p.FilePath;
            }
            return null;
        }

        /// <summary>
        /// The three counts that follow scan the IL of every visited method for one opcode each.
        /// </summary>
        public long GetTryCounts()
        {
            return this.SearchOpCodesWithCount(OpCode._Try);
        }

        public long GetThrowCounts()
        {
            return this.SearchOpCodesWithCount(OpCode.Throw);
        }

        public long GetRethrowCounts()
        {
            return this.SearchOpCodesWithCount(OpCode.Rethrow);
        }
        /// <summary>
        /// The two file helpers search the text of the project files for a token and return the
        /// text that the file collection produces.
        /// </summary>
        public string GetTryCountsForFiles()
        {
            return this.projectFiles.SearchWithFileTokenCount("try");
        }
        public string GetThrowCountForFiles()
        {
            return this.projectFiles.SearchWithFileTokenCount("throw");
        }
    }
}
