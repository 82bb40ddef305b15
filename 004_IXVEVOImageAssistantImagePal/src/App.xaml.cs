/*
 * Starts the WPF application, checks its command line and settings, and then either runs a one-off
 * verification of a Softpaq file and exits, exits early on bad parameters, or shows the main
 * window. A static constructor sets up the dispatcher helper, the TLS protocol mask and a
 * domain-wide unhandled-exception handler before any instance exists. OnStartup fills the Settings
 * singleton that PopupMsg, WmiProviderHelper and later code read, and OnExit makes the process
 * exit code match Environment.ExitCode. Helper methods relaunch the app with a new language or
 * config file and list unsigned assemblies, and UILanguages maps language menu text to culture
 * names.
 */
using GalaSoft.MvvmLight.Threading;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows;


namespace IXVEVO.ImageAssistant.ImagePal
{
    public partial class App : Application
    {
        /// <summary>
        /// Only assigned from ViewModelLocator.Locator during startup; holding it here keeps the
        /// shared locator referenced for the application's lifetime.
        /// </summary>
        private ViewModelLocator _viewModelLocator;
        /// <summary>
        /// Created in OnStartup after parameters are parsed; the early-exit paths and OnExit call
        /// WriteBeforeExit on it to record the last operation.
        /// </summary>
        internal Models.WmiProviderHelper WmiProviderHelper;

        /// <summary>
        /// Holds the same eleven culture names as UILanguages.Languages; the resource signature
        /// check only looks in these subfolders, so a new language has to be added in both places.
        /// </summary>
        private static readonly String[] listOfLanguageSubDirs = new[] { "de", "es", "en", "fr", "it", "ja", "ko", "pt-BR", "ru", "zh-HANS", "zh-HANT" };
        /// <summary>
        /// Fixed file names checked next to the App assembly by
        /// CheckForSignedManageabilitySolutionsAssemblies; a name in this list whose file is absent
        /// is skipped.
        /// </summary>
        private static readonly string[] listOfManageabilitySolutionsDLLs = new string[] { "Compress.dll", "CvaFile.dll", "DriverPackBuilder.dll", "DriverPackBuilderClass.dll", "IniFile.dll", "LogClassLibrary.dll", "MgmtData.dll", "Win32Api.dll" };

        /// <summary>
        /// Runs once, before the first App instance is built, so the handler and protocol settings
        /// are in place before OnStartup runs.
        /// </summary>
        static App()
        {
            // MvvmLight captures the dispatcher of the calling thread here, which is the UI thread
            // at this point.
            DispatcherHelper.Initialize();
            // Protocol choice starts from SystemDefault, and the next three lines clear the Ssl3,
            // Tls and Tls11 flags from that value with bitwise masks.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls;
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls11;
            // Registered this early so exceptions thrown anywhere during startup still reach
            // CurrentDomain_UnhandledException.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            AppParam.InitIPC();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Built from the raw arguments here, but the arguments are only parsed later by
            // ParseParameters, after logging and the culture are set up.
            AppParam appParam = new AppParam(e.Args);
            ((App)Current).InitializeLog(Strings.APP_TITLE);
            Logger.Default.WriteLine(string.Format("{0} {1}", Strings.APP_TITLE, Assembly.GetExecutingAssembly().GetName().Version));
            Logger.Default.WriteLine("Command-Line: {0}", Environment.CommandLine);
            _viewModelLocator = ViewModels.ViewModelLocator.Locator;

            // Both flags are forced on at every start, whatever was stored; UseFTP then wins over
            // UseAWS, so UseFTP true gives UseAWS false.
            ImagePal.Properties.Settings.Default.HPSign = true;
            ImagePal.Properties.Settings.Default.UseAWS = true;
            if (ImagePal.Properties.Settings.Default.UseFTP)
            {
                ImagePal.Properties.Settings.Default.UseAWS = false;
            }

            if (!string.IsNullOrEmpty(ImagePal.Properties.Settings.Default.Lang))
            {
                try
                {
                    // An unknown culture name throws; the empty catch leaves the default culture
                    // in place instead of stopping startup.
                    System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(ImagePal.Properties.Settings.Default.Lang);
                    // The DefaultThread properties cover threads created from now on, while the
                    // next two lines change the thread that is already running.
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
                    System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                    System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
                }
                catch
                { }
            }

            appParam.ParseParameters();

            if (Current is App current)
            {
                // Given the Silent setting after parsing, so a silent switch on the command line
                // is already in effect for every popup shown below.
                PopupMsg.Set(current, ImagePal.Properties.Settings.Default.Silent);
            }

            Services.TRServiceEx.Init();

            WmiProviderHelper = new Models.WmiProviderHelper();
            WmiProviderHelper.InitializeBaseOnAppParam();


            if (appParam.VerifyParameters())
            {
                // Verify-only mode: the process exit code is the integer value of the
                // IntegrityResults returned, e.g. NotFound when the file is missing, and the main
                // window is never shown.
                if (!string.IsNullOrEmpty(AppParam.SPPathToVerify)) //Only verify a given SoftPaq
                {
                    Models.Softpaq.IntegrityResults res = VerifySoftpaq(AppParam.SPPathToVerify);
                    string msg = string.Format("Exiting with exit code: {0}", res);
                    WmiProviderHelper.SetNewLastOperation(SubOperationType.Initialize, LastOperationStatusType.Unknown, msg);
                    Logger.Default.WriteLine(msg);
                    WmiProviderHelper.WriteBeforeExit();
                    Current.Shutdown((int)res);
                    return;
                }

                // Creates a password file in DownloadFolder from the BIOSPwdEnv setting and points
                // BIOSPwdFile at it, so later code reads the password from that file.
                if (ImagePal.Properties.Settings.Default.UseBIOSPwdEnv && AppParam.IPC != null) //Use password from a environment variable
                {
                    // The value is passed through Encrypt and then Decrypt, and the SecureString
                    // that Decrypt returns is what PasswordBIOSAdmin receives.
                    System.Security.SecureString sBIOSAdminPassword = ProtectedString.Decrypt(ProtectedString.Encrypt(ImagePal.Properties.Settings.Default.BIOSPwdEnv));
                    PasswordBIOSAdmin pwdBIOSAdmin = new PasswordBIOSAdmin(PasswordBIOSAdmin.Usage.Set, null, sBIOSAdminPassword);
                    // The full path is built from NewPwdFileName before the file is written; the
                    // same folder is passed to CreatePasswordFile.
                    string newPasswordFullPath = Path.Combine(ImagePal.Properties.Settings.Default.DownloadFolder, pwdBIOSAdmin.NewPwdFileName);
                    pwdBIOSAdmin.CreatePasswordFile(ImagePal.Properties.Settings.Default.DownloadFolder, AppParam.IPC);
                    ImagePal.Properties.Settings.Default.BIOSPwdFile = newPasswordFullPath;
                }
            }
            else
            {
                // Failed parameter checks end the process with the InvalidParameters code after
                // the failure is recorded through WmiProviderHelper.
                ExitCodeType res = ExitCodeType.InvalidParameters;
                string msg = string.Format("Exiting with exit code: {0}", res);
                WmiProviderHelper.SetNewLastOperation(SubOperationType.Initialize, LastOperationStatusType.Failure, msg);
                Logger.Default.WriteLine(msg);
                WmiProviderHelper.WriteBeforeExit();
                Current.Shutdown((int)res);
                return;
            }

            // Display Main UI (if not launched with silent switch)...
            MainWindow = new MainWindow();
            MainWindow.Show();

            // Brushes are set up only after the main window is shown; the early-exit paths return
            // before this point.
            TRBase.InitTRBaseColorBrushes();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Only silent Analyze runs write the WMI result here; the Operation name is compared
            // with the current culture, ignoring case.
            if (ImagePal.Properties.Settings.Default.Silent && ImagePal.Properties.Settings.Default.Operation.Equals(AppParam.STR_OPERATION_ANALYZE, StringComparison.CurrentCultureIgnoreCase))
            {//If we're in silent mode and were not able to get to the ViewModelMain let's record early failure.
                WmiProviderHelper.WriteBeforeExit();
            }

            Logger.Default.WriteLine("Exiting with exit code: {0}", Environment.ExitCode);
            // Makes Environment.ExitCode the code that wins: if Shutdown(5) set
            // ApplicationExitCode to 5 while Environment.ExitCode is 0, the process exits with 0.
            if (e.ApplicationExitCode != Environment.ExitCode)
            {
                e.ApplicationExitCode = Environment.ExitCode;
            }

            base.OnExit(e);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                // Out of memory is handled on its own path: a forced collection tries to free
                // enough memory for the popup and the log line, and then FailFast ends the process
                // at once without running further handlers.
                if (ex is OutOfMemoryException)
                {
                    GC.Collect();
                    PopupMsg.Show(ex.Message, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Hand, ExitCodeType.Continue);
                    Logger.Default.WriteLine("Unhandled Exception {0}", ex.Message);
                    Environment.FailFast(string.Format("{0} - {1}", Strings.APP_TITLE, ex.Message));
                    return;
                }

                StringBuilder messageText = new StringBuilder();
                messageText.AppendLine(ex.Message);

                // Walks the whole InnerException chain, one line per level: an outer "A" wrapping
                // "B" gives the text "A", newline, "B", newline.
                for (Exception innerException = ex.InnerException; innerException != null; innerException = innerException.InnerException)
                {
                    messageText.AppendLine(innerException.Message);
                }

                PopupMsg.Show(messageText.ToString(), Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Hand, ExitCodeType.Continue);
                Logger.Default.WriteLine("Unhandled Exception {0}", messageText.ToString());

                // Non-terminating exceptions only show the popup and the log line; terminating
                // ones also ask the application to shut down with the ExceptionOccurred code.
                if (e.IsTerminating)
                {
                    ExitCodeType ExitCode = ExitCodeType.ExceptionOccurred;
                    Logger.Default.WriteLine("Exiting with exit code: {0}", ExitCode);
                    Current.Shutdown((int)ExitCode);
                }
            }
        }

        /// <summary>
        /// The Debug setting decides whether appName or null goes to Logger.InitializeDefault; the
        /// log path it returns is not used.
        /// </summary>
        public void InitializeLog(string appName)
        {
            string logPath;
            if (ImagePal.Properties.Settings.Default.Debug)
            {
                Logger.InitializeDefault(appName, out logPath);
            }
            else
            {
                Logger.InitializeDefault(null, out logPath);
            }
        }

        /// <summary>
        /// Shows a popup matching the outcome and returns it: NotFound for a missing file, NoError
        /// when signed, and otherwise IsSignedByHPResult; a failure result not listed in the
        /// branches below is returned without a popup.
        /// </summary>
        private Models.Softpaq.IntegrityResults VerifySoftpaq(string softpaqPath)
        {
            if (!File.Exists(softpaqPath))
            {
                PopupMsg.Show(string.Format("Unable to find '{0}'.", softpaqPath),
                    Strings.APP_TITLE,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand,
                    ExitCodeType.NotFound);
                return Models.Softpaq.IntegrityResults.NotFound;
            }

            Models.Softpaq sp = new Models.Softpaq(softpaqPath);
            if (sp.IsSignedByHP)
            {
                PopupMsg.Show(string.Format("'{0}' is valid and is signed by IXVEVO.", softpaqPath),
                    Strings.APP_TITLE,
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk,
                    ExitCodeType.NoError);
                return Models.Softpaq.IntegrityResults.NoError;
            }
            else //IsSignedByHP == false
            {
                if (sp.IsSignedByHPResult == Models.Softpaq.IntegrityResults.InvalidCompany)
                {
                    PopupMsg.Show(string.Format("'{0}' is NOT signed by IXVEVO!", softpaqPath),
                        Strings.APP_TITLE,
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand,
                        ExitCodeType.InvalidCompany);
                }
                else if (sp.IsSignedByHPResult == Models.Softpaq.IntegrityResults.AuthenticodeFailed)
                {
                    PopupMsg.Show(string.Format("'{0}' is corrupted or has an invalid signature. Authenticode verification failed!", softpaqPath),
                        Strings.APP_TITLE,
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand,
                        ExitCodeType.AuthenticodeFailed);
                }
                else if (sp.IsSignedByHPResult == Models.Softpaq.IntegrityResults.CertificateChainFailed)
                {
                    PopupMsg.Show(string.Format("'{0}' certification chain is invalid!", softpaqPath),
                        Strings.APP_TITLE,
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand,
                        ExitCodeType.CertificateChainFailed);
                }
                else if (sp.IsSignedByHPResult == Models.Softpaq.IntegrityResults.ExceptionOccurred)
                {
                    PopupMsg.Show(string.Format("An error occurred verifying '{0}'.\n\n{1}", softpaqPath, sp.IsSignedByHPExceptionErr),
                     Strings.APP_TITLE,
                     MessageBoxButton.OK,
                     MessageBoxImage.Hand,
                     ExitCodeType.ExceptionOccurred);
                }
            }
            return sp.IsSignedByHPResult;
        }

        /// <summary>
        /// Starts a new copy of this program with the current arguments, minus the ones being
        /// replaced, and then closes the main window so this instance shuts down.
        /// </summary>
        internal static void Relaunch(string newCultureText = null, string newConfigFile = null)
        {
            string[] cmdLineArgs = Environment.GetCommandLineArgs();

            string fullPath = Assembly.GetExecutingAssembly().Location;
            // When the location is a .dll, the launcher path is made by swapping the last four
            // characters for .exe, e.g. ImagePal.dll becomes ImagePal.exe.
            if (fullPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                fullPath = fullPath.Substring(0, fullPath.Length - 4) + ".exe";

            StringBuilder parameters = new StringBuilder();
            // Index 0 is the program path, so copying starts at 1. Every kept argument is
            // re-quoted; e.g. args [exe, /Lang:de, /Silent] with newCultureText "fr" and no config
            // file give "/Silent" /Lang:fr.
            for (int i = 1; i < cmdLineArgs.Length; i++)
            {
                // Skip new Lang
                if (cmdLineArgs[i].StartsWith("/Lang:", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(newConfigFile))
                    continue;

                // Skip new file
                if (cmdLineArgs[i].StartsWith("/File:", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(newConfigFile))
                    continue;

                // Add it
                parameters.AppendFormat("\"{0}\" ", cmdLineArgs[i]);
            }

            // Add Lang
            if (!string.IsNullOrEmpty(newCultureText))
            {
                parameters.AppendFormat("/Lang:{0} ", newCultureText);
            }

            // Add File
            if (!string.IsNullOrEmpty(newConfigFile))
            {
                parameters.AppendFormat("/File:\"{0}\" ", newConfigFile);
            }

            // Create the process
            Process p = new Process()
            {
                StartInfo =
                {
                    FileName = fullPath,
                    WorkingDirectory = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException(),
                    Arguments = parameters.ToString().Trim()
                }
            };

            // NOW close this process
            try
            {
                // The window is closed only if Start succeeded; when Start throws, the exception
                // is swallowed and this instance keeps running.
                p.Start();
                Application.Current.MainWindow.Close();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Checks the referenced assemblies of this app to see that they are signed
        /// </summary>
        /// <returns>A string containing the full path of any file that's not signed</returns>
        internal string CheckForSignedAppAssemblies()
        {
            StringBuilder missingSigFiles = new StringBuilder();
            // Assembly.Load is called on every referenced assembly, so this check also loads any
            // that were not yet loaded; unlike the two checks below, load or check errors are not
            // caught here.
            List<AssemblyName> refAsmblies = new List<AssemblyName>(Assembly.GetAssembly(typeof(App)).GetReferencedAssemblies());
            foreach (AssemblyName refAssemblyName in refAsmblies)
            {
                Assembly refAssembly = Assembly.Load(refAssemblyName);

                if (!Utilities.IsSignedAssemblyCheck(refAssembly.Location))
                {
                    missingSigFiles.AppendLine(refAssembly.Location);
                }
            }

            // Paths are separated by new lines; an empty string means no listed file failed the
            // signature check.
            return missingSigFiles.ToString();
        }

        /// <summary>
        /// Checks the various resource.dll sub-folders
        /// </summary>
        /// <returns>A string containing the full path of any file that's not signed</returns>
        internal string CheckForSignedResourcestringsAssemblies()
        {
            StringBuilder missingSigFiles = new StringBuilder();
            // The language subfolders are looked up next to the assembly that holds Strings, with
            // one ImagePal.Resources.dll expected in each.
            string stringsFolder = Path.GetDirectoryName(Assembly.GetAssembly(typeof(Strings)).Location);

            foreach (var s in listOfLanguageSubDirs)
            {
                var langDLL = Path.Combine(stringsFolder, s, "ImagePal.Resources.dll");
                if (File.Exists(langDLL))
                {
                    try
                    {
                        if (!Utilities.IsSignedAssemblyCheck(langDLL))
                        {
                            missingSigFiles.AppendLine(langDLL);
                        }
                    }
                    catch (Exception e)
                    {
                        // A file whose check throws is logged and left out of the result, so it
                        // does not show up as unsigned.
                        Logger.Default.WriteLine("Exception in CheckForSignedResourcestringsAssemblies :{0}", e.Message);
                    }
                }
            }

            return missingSigFiles.ToString();
        }

        internal string CheckForSignedManageabilitySolutionsAssemblies()
        {
            StringBuilder missingSigFiles = new StringBuilder();
            // Looks in the folder of the App assembly for the fixed DLL list.
            string manageabilitySolutionsFolder = Path.GetDirectoryName(Assembly.GetAssembly(typeof(App)).Location);

            foreach (var s in listOfManageabilitySolutionsDLLs)
            {
                var manageabilityDLL = Path.Combine(manageabilitySolutionsFolder, s);
                if (File.Exists(manageabilityDLL))
                {
                    try
                    {
                        if (!Utilities.IsSignedAssemblyCheck(manageabilityDLL))
                        {
                            missingSigFiles.AppendLine(manageabilityDLL);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Default.WriteLine("Exception in CheckForSignedResourcestringsAssemblies :{0}", e.Message);
                    }
                }
            }

            return missingSigFiles.ToString();
        }
    }

    /// <summary>
    /// Provides list of supported UI languages
    /// </summary>
    internal class UILanguages
    {
        private struct LangInfo
        {
            public string MenuText { get; set; }
            public string CultureName { get; set; }
            public int LangId { get; set; }
        }

        /// <summary>
        /// Order matters: entry 0 is the fallback that ToCulture returns for unknown menu text.
        /// </summary>
        private static readonly LangInfo[] Languages = new LangInfo[]
        {
            new LangInfo { MenuText = Resources.Strings.LANGUAGE_ENGLISH_MENU, CultureName = "en", LangId = 0x0c09},
            new LangInfo { MenuText = Resources.Strings.LANGUAGE_GERMAN_MENU, CultureName = "de", LangId = 0x0c07},
            new LangInfo { MenuText = Resources.Strings.LANGUAGE_SPANISH_MENU, CultureName = "es", LangId = 0x2c0a},
            new LangInfo { MenuText = Resources.Strings.LANGUAGE_FRENCH_MENU, CultureName = "fr", LangId = 0x040c},
            new LangInfo { MenuText = Resources.Strings.LANGUAGE_ITALIAN_MENU, CultureName = "it", LangId = 0x0410},
            new LangInfo { MenuText = Resources.Strings.LANGUAGE_JAPANESE_MENU, CultureName = "ja", LangId = 0x0411},
            new LangInfo { MenuText = Resources.Strings.LANGUAGE_KOREAN_MENU, CultureName = "ko", LangId = 0x0412},
            new LangInfo { MenuText = Resources.Strings.LANGUAGE_PORTUGUESE_BRAZIL_MENU, CultureName = "pt-BR", LangId = 0x0416},
            new LangInfo { MenuText = Resources.Strings.LANGUAGE_RUSSIAN_MENU, CultureName = "ru", LangId = 1049},
            new LangInfo { MenuText = Resources.Strings.LANGUAGE_CHINESE_SIMPLIFIED_MENU, CultureName = "zh-HANS", LangId = 0x0004},
            new LangInfo { MenuText = Resources.Strings.LANGUAGE_CHINESE_TRADITIONAL_MENU, CultureName = "zh-HANT", LangId = 1028}
        };

        internal static string ToCulture(string menuText)
        {
            //return en by default
            foreach (LangInfo info in Languages)
            {
                if (info.MenuText == menuText)
                {
                    return info.CultureName;
                }
            }
            // Menu text with no match, including null, gives the first entry's culture, "en".
            return Languages[0].CultureName;
        }

        /// <summary>
        /// Determines if menu text corresponds to the current UI language
        /// </summary>
        /// <param name="menuText">The menu text being checked</param>
        /// <param name="cultureName">The culture name to check against</param>
        /// <returns>True if current language otherwise false</returns>
        internal static bool IsCurrentLanguage(string menuText, string cultureName)
        {
            bool isCurrentLangRet = false;

            foreach (LangInfo info in Languages)
            {
                if (menuText == info.MenuText)
                {
                    // Matches the exact culture or any culture with that name plus a hyphen,
                    // ignoring case: "en" and "en-US" match English, "eng" does not. cultureName
                    // must not be null when the exact compare fails, or StartsWith throws.
                    if (string.Compare(cultureName, info.CultureName, true) == 0 || cultureName.StartsWith(info.CultureName + "-", StringComparison.OrdinalIgnoreCase))
                    {
                        //there's a match
                        isCurrentLangRet = true;
                        break;
                    }
                }
            }

            return isCurrentLangRet;
        }

        internal static int GetCurrentLangId()
        {
            foreach (LangInfo info in Languages)
            {
                // Compares with CurrentCulture rather than CurrentUICulture, using the whole name
                // with no prefix match, so "en-US" matches no entry and gives 0.
                if (string.Compare(info.CultureName, Thread.CurrentThread.CurrentCulture.Name, true) == 0)
                {
                    return info.LangId;
                }
            }

            return 0;
        }
    }
}
