/*
 * Turns command-line switches into run parameters shared across the whole process. The constructor
 * loads a configuration file, then lays each argument over the Settings store (s.Default) and a
 * set of static AppParam properties. ParseParameters must be called next. It turns the text
 * settings for operation, action, category, selection and install type into enum values and
 * arrays, merging them with anything the bare switches already seeded. VerifyParameters comes
 * last: it checks the combination, logs each rule that fails, and fills in defaults for the
 * DownloadSoftpaqs operation. All results live in static members, so every instance writes the
 * same state and a later run overwrites an earlier one.
 */
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using static IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using s = IXVEVO.ImageAssistant.ImagePal.Properties.Settings;
using TR = IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// Instances only drive the parsing. The constructor, ParseParameters and VerifyParameters
    /// write their results into static properties, so other code reads them without holding the
    /// instance. The calls must come in that order.
    /// </summary>
    public class AppParam
    {
        #region Const Values
        /// <summary>
        /// Keyword inside the comma lists of /Category:, /Selection: and /InstallType:, compared
        /// ignoring case. With the add prefix, or no prefix, it adds every enum member except those
        /// the matching AddAll helper skips. With the remove prefix it empties the set.
        /// </summary>
        public static readonly string ALL = "all";
        /// <summary>
        /// Optional leading character on a list token meaning "add this value"; a token without any
        /// prefix is treated the same way.
        /// </summary>
        public static readonly char ADD = '+';
        /// <summary>
        /// Leading character on a list token that removes the named value, or clears the whole set
        /// when the token is -all.
        /// </summary>
        public static readonly char REMOVE = '-';

        /// <summary>
        /// Text values stored in s.Default.Operation. ParseOperation maps them back to
        /// WorkFlowType, so bare switches that write both the text and the enum stay consistent
        /// after the enum is recomputed.
        /// </summary>
        public static readonly string STR_OPERATION_ANALYZE = "Analyze";
        public static readonly string STR_OPERAITON_DOWNLOADSOFTPAQS = "DownloadSoftpaqs";

        /// <summary>
        /// Text values stored in s.Default.Action. ParseAction maps List and AutoReport to
        /// JobOperation.None and each of the others to its own JobOperation. Any other non-empty
        /// text becomes Invalid.
        /// </summary>
        public static readonly string STR_ACTION_DOWNLOAD = "Download";
        public static readonly string STR_ACTION_LIST = "List";
        public static readonly string STR_ACTION_AUTOREPORT = "AutoReport";
        public static readonly string STR_ACTION_EXTRACT = "Extract";
        public static readonly string STR_ACTION_INSTALL = "Install";
        public static readonly string STR_ACTION_UPDATECVA = "UpdateCVA";
        #endregion

        #region Commonly Used
        /// <summary>
        /// Set early by /AUTO, /AUTOMYPC, /AUTOREPORT, /SELECTUPDATE or /SELECTLATEST, then
        /// recomputed from s.Default.Operation by ParseOperation. It is Unknown when that text is
        /// empty or unrecognised.
        /// </summary>
        public static TR.WorkFlowType Operation { get; private set; }

        /// <summary>
        /// Set early by the bare download switches and recomputed by ParseAction. VerifyParameters
        /// sets it to DownloadOnly when the operation is DownloadSoftpaqs and no action text was
        /// given.
        /// </summary>
        public static JobOperation Action { get; private set; }

        /// <summary>
        /// Null until ParseCategory succeeds. An unknown category name leaves the previous value in
        /// place, and in silent mode VerifyParameters fails while it is still null.
        /// </summary>
        public static RecommendationCategory[] Categories { get; private set; }

        /// <summary>
        /// Can be seeded with Critical by /SELECTCRITICAL before ParseSelection merges the
        /// /Selection: list into it.
        /// </summary>
        public static RecommendationsAnalysis.SelectComponentsOption[] Selections { get; private set; }

        /// <summary>
        /// Can be seeded with AutoInstallable by /SELECTSSMCOMP. After ParseParameters it is an
        /// empty array rather than null when no install type was given.
        /// </summary>
        public static InstallType[] InstallTypes { get; private set; }

        /// <summary>
        /// Path from /SPList:, made absolute by CheckRelativePath. VerifyParameters requires the
        /// file to exist when the operation is DownloadSoftpaqs.
        /// </summary>
        public static string SPListFile { get; private set; }

        /// <summary>
        /// Only /SELECTUPDATE and /SELECTLATEST set a value other than None. VerifyParameters turns
        /// None into SelectLatest for DownloadSoftpaqs and rejects any other mode for other
        /// operations.
        /// </summary>
        public enum DownloadSoftpaqMode
        {
            None = 0,
            SelectUpdate = 1,
            SelectLatest = 2
        }

        /// <summary>
        /// List tokens are matched against these names ignoring case, but the token All is caught
        /// first by the all keyword. So the All member only enters the set through add-all,
        /// together with AutoInstallable and InfInstallable. None is left out of add-all and can
        /// only be added by name.
        /// </summary>
        public enum InstallType
        {
            All = 0,
            None = 1,
            AutoInstallable = 2,
            InfInstallable = 3
        };

        /// <summary>
        /// Null unless /Uwp: is given with yes or no; any other value is accepted as handled but
        /// leaves this unchanged.
        /// </summary>
        public static bool? Uwp { get; private set; }

        /// <summary>
        /// Set together with s.Default.OfflineRepositoryPath by /OfflineMode:. VerifyParameters
        /// checks this copy, so a UseRepository flag that comes only from the config file meets a
        /// null path, which Directory.Exists reports as missing.
        /// </summary>
        public static string OfflineModeRepositoryPath { get; private set; }

        /// <summary>
        /// Last folder given by /DownloadFolder: or /SoftpaqDownloadFolder:. It is kept here
        /// because the constructor may put the general setting back to its earlier value for an
        /// /SPList: run.
        /// </summary>
        public static string DownloadFolderForSPList;
        /// <summary>
        /// Value of s.Default.DownloadFolder just before a command-line folder replaced it. It is
        /// null when no folder switch was given, and the restore in the constructor then keeps the
        /// current setting.
        /// </summary>
        public static string OrigDownloadFolder;
        /// <summary>
        /// Last folder given by /UnpackFolder: or /SoftpaqExtractFolder:, kept apart from the
        /// general unpack setting for /SPList: runs.
        /// </summary>
        public static string UnpackFolderForSPList;
        /// <summary>
        /// Unpack setting in force before a command-line folder replaced it; null when no such
        /// switch was given.
        /// </summary>
        public static string OrigUnpackFolder;
        /// <summary>
        /// None unless a selection switch sets it; VerifyParameters gives it a default for
        /// DownloadSoftpaqs.
        /// </summary>
        public static DownloadSoftpaqMode SoftpaqDownloadMode { get; private set; }
        #endregion

        /// <summary>
        /// Created only by an /ipc: argument, from the text after its first colon, and reset to
        /// null by InitIPC.
        /// </summary>
        public static InterProc IPC { get; private set; }

        /// <summary>
        /// Path from /VerifySoftpaq:, passed through CheckRelativePath; nothing in this class reads
        /// it further.
        /// </summary>
        public static string SPPathToVerify { get; private set; }

        /// <summary>
        /// Tracks which of /FTPURL: and /HTTPURL: came last. After parsing, true forces
        /// s.Default.UseFTP on. False leaves UseFTP as the config or /UseFTP set it.
        /// </summary>
        private bool _preferFtp;

        /// <summary>
        /// Prefixes shared by CheckProxyArg, which drops incomplete credential sets, and
        /// ParseParamString, which stores the values.
        /// </summary>
        private const string PROXY_USER_ARG                 = "/ProxyUser:";
        private const string PROXY_PASSWORD_ARG             = "/ProxyPassword:";
        private const string PROXY_DOMAIN_ARG               = "/ProxyDomain:";

        /// <summary>
        /// Arguments beginning with /Proxy, gathered before the config loads, so
        /// CheckParameterDependencies judges only what the command line supplied.
        /// </summary>
        private string[] _proxyParameters;

        /// <summary>
        /// Text after /File: in the first such argument. It is handed to
        /// CfgSettings.Default.LoadSettings as given and is not expanded by CheckRelativePath.
        /// </summary>
        public static string CustomConfig { get; private set; }

        /// <summary>
        /// The config is loaded before the override pass so that command-line values win. The proxy
        /// check runs after loading, so it can also clear proxy credentials read from the config
        /// when the command line lacks a full set.
        /// </summary>
        public AppParam(string[] args)
        {
            // Read the config file first
            foreach (string equalization in args)
            {
                // Quotes are removed before matching, so an argument such as '/File:x' is
                // recognised as well.
                string arg = CleanArg(equalization);
                if (arg.StartsWith("/File:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Six is the length of /File:, so /File:my.cfg yields my.cfg. The break makes
                    // only the first /File: argument count.
                    CustomConfig = arg.Substring(6);
                    break;
                }
            }

            // Collects the original text of every argument beginning with /Proxy, compared
            // ignoring case; CheckParameterDependencies looks only at this array.
            _proxyParameters = args.Select(arg => new { arg, cleanedString = CleanArg(arg) })
                                   .Where(a => a.arg.StartsWith("/Proxy", StringComparison.CurrentCultureIgnoreCase))
                                   .Select(a => a.arg)
                                   .ToArray();

            // Load config from file
            CfgSettings.Default.LoadSettings(CustomConfig);

            // The filtered array replaces args, so dropped proxy switches are never parsed and
            // their settings stay blank.
            args = CheckProxyArg(args);

            // parse and override the settings from config file
            foreach (string equalization in args)
            {
                string arg = CleanArg(equalization);
                // Each parser returns true only when it used the argument, so the chain stops at
                // the first match. An argument no parser knows, such as /ProxyPort:abc whose value
                // is not a number, is ignored without a message because ParseParamSDM's result is
                // discarded.
                if (!ParseParamIPC(arg) &&
                   !ParseParamBool(arg) &&
                   !ParseParamString(arg) &&
                   !ParseParamUrl(arg) &&
                   !ParseParamInt(arg))
                {
                    ParseParamSDM(arg);
                }
            }

            // Applied after the loop so only the final URL switch counts; a trailing /HTTPURL:
            // does not switch UseFTP off.
            if (_preferFtp)
            {
                s.Default.UseFTP = true;
            }

            // Operation here can only come from /SELECTUPDATE or /SELECTLATEST, because the
            // /Operation: text is mapped to the enum later in ParseParameters. For such an
            // /SPList: run the general folder settings return to their earlier values, while the
            // command-line folders stay in the ForSPList fields.
            if (!String.IsNullOrEmpty(SPListFile) && Operation == TR.WorkFlowType.DownloadSoftpaqs)
            {
                // Example: config folder D with /DownloadFolder:E gives Orig D and setting E, and
                // DownloadFolderForSPList holds E; here the setting goes back to D.
                s.Default.DownloadFolder = OrigDownloadFolder ?? s.Default.DownloadFolder;
                s.Default.UnpackFolder = OrigUnpackFolder ?? s.Default.UnpackFolder;
            }

            CfgSettings.Default.Clean();
        }

        /// <summary>
        /// Keeps the domain only when user, password and domain were all given, and keeps user and
        /// password only when both were given. Dropped values are blanked in the settings and their
        /// switches removed from the returned array. So /ProxyUser:u with /ProxyPassword:p keeps
        /// both and clears the domain, while /ProxyDomain:d alone clears all three.
        /// </summary>
        private string[] CheckProxyArg(string[] args)
        {
            if (!CheckParameterDependencies(PROXY_USER_ARG, PROXY_PASSWORD_ARG, PROXY_DOMAIN_ARG))
            {
                s.Default.ProxyDomain = string.Empty;
                // Removal is by case-insensitive prefix, so every /ProxyDomain: occurrence is
                // removed.
                args = args.Where(q => !q.StartsWith(PROXY_DOMAIN_ARG, StringComparison.CurrentCultureIgnoreCase)).ToArray();
                if (!CheckParameterDependencies(PROXY_USER_ARG, PROXY_PASSWORD_ARG))
                {
                    s.Default.ProxyUser = string.Empty;
                    s.Default.ProxyPassword = string.Empty;
                    args = args.Where(q => !q.StartsWith(PROXY_USER_ARG, StringComparison.CurrentCultureIgnoreCase) && !q.StartsWith(PROXY_PASSWORD_ARG, StringComparison.CurrentCultureIgnoreCase)).ToArray();
                }
            }
            return args;
        }

        /// <summary>
        /// Returns true only if each prefix matches at least one collected /Proxy argument,
        /// stopping at the first miss. With no prefixes at all it returns false, because decision
        /// starts false.
        /// </summary>
        private bool CheckParameterDependencies(params string[] parameters)
        {
            bool decision = false;

            foreach (var parameter in parameters)
            {
                decision = _proxyParameters.Any(proxyParameter => proxyParameter.StartsWith(parameter, StringComparison.CurrentCultureIgnoreCase));
                if (!decision)
                {
                    break;
                }
            }
            
            return decision;
        }

        /// <summary>
        /// Clears the shared InterProc reference; a later constructor run with /ipc: creates a new
        /// one.
        /// </summary>
        public static void InitIPC()
        {
            IPC = null;
        }

        /// <summary>
        /// Strips one pair of surrounding single quotes, so '/Lang:de' becomes /Lang:de. Double
        /// quotes and unbalanced quotes are left as they are.
        /// </summary>
        private string CleanArg(string arg)
        {
            // remove quote around the arg
            if (arg.StartsWith("'") && arg.EndsWith("'"))
            {
                return arg.Substring(1, arg.Length - 2);
            }
            return arg;
        }



        /// <summary>
        /// Matches whole arguments, ordinal and ignoring case, so a flag with any suffix, such as
        /// /Debug:1, falls through to the other parsers. Each match only turns a setting on, so
        /// none of these flags can switch off a value from the config file.
        /// </summary>
        private bool ParseParamBool(string arg)
        {
            bool bSucceed = true;
            if (String.Compare(arg, "/UseLocalKB", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.UseLocalKB = true;
            }
            else if (String.Compare(arg, "/UseFTP", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.UseFTP = true;
            }
            else if (String.Compare(arg, "/UseAWS", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.UseAWS = true;
            }
            else if (String.Compare(arg, "/UseLocalRef", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.UseLocalRef = true;
            }
            else if (String.Compare(arg, "/AllowHPDotComAsTarget", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.AllowHPDotComAsTarget = true;
            }
            else if (String.Compare(arg, "/Debug", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.Debug = true;
            }
            else if (String.Compare(arg, "/SkipBIOSSettings", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.SkipBIOSSettings = true;
            }
            else if (String.Compare(arg, "/ForceUpdateAvailable", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.ForceUpdateAvailable = true;
            }
            else if (String.Compare(arg, "/ForceAWSAPI", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.ForceAWSAPI = true;
            }
            else if (String.Compare(arg, "/Silent", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.Silent = true;
            }
            else if (String.Compare(arg, "/Noninteractive", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Noninteractive implies Silent, which makes VerifyParameters demand a complete
                // operation, action, category and selection.
                s.Default.Noninteractive = true;
                s.Default.Silent = true;
            }
            else if (String.Compare(arg, "/LogZip", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Turns on the same Log setting that /LogFolder: also enables.
                s.Default.Log = true;
            }
            else if (String.Compare(arg, "/AutoCleanup", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.AutoCleanup = true;
            }
            else
            {
                bSucceed = false;
            }
            return bSucceed;
        }
        
        /// <summary>
        /// Needs at least one colon. The value is everything after the first colon, cut at the
        /// first token's length plus one. So /DownloadFolder:C:\Temp splits into three tokens yet
        /// yields C:\Temp. Prefixes are compared with the current culture ignoring case, and the
        /// first matching branch wins. With no match the method returns false so the URL, integer
        /// and bare-switch parsers can try.
        /// </summary>
        private bool ParseParamString(string arg)
        {
            // get the tokens
            string[] tokens = arg.Split(':');
            bool bSucceed = false;
            if (tokens.Length >= 2)
            {
                string strValue = string.Join(string.Empty, arg.Substring(tokens[0].Length+1));
                bSucceed = true;    // assume it's true
                if (arg.StartsWith("/Lang:", StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.Lang = strValue;
                }
                else if (arg.StartsWith("/AWSBucket:", StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.AWSBucket2 = strValue;
                }
                else if (arg.StartsWith(PROXY_USER_ARG, StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.ProxyUser = strValue;
                }
                else if (arg.StartsWith(PROXY_PASSWORD_ARG, StringComparison.CurrentCultureIgnoreCase))
                {
                    // The proxy password is stored as returned by ProtectedString.Encrypt, not as
                    // typed.
                    s.Default.ProxyPassword = ProtectedString.Encrypt(strValue);
                }
                else if (arg.StartsWith(PROXY_DOMAIN_ARG, StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.ProxyDomain = strValue;
                }
                else if (arg.StartsWith("/FTPUser:", StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.FTPUser = strValue;
                }
                else if (arg.StartsWith("/FTPPassword:", StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.FTPPassword = strValue;
                }
                else if (arg.StartsWith("/DownloadFolder:", StringComparison.CurrentCultureIgnoreCase) ||
                    arg.StartsWith("/SoftpaqDownloadFolder:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Orig keeps the value in force before this switch, which the constructor may
                    // restore for /SPList: runs. The CfgSettings flag records that the folder came
                    // from the command line.
                    OrigDownloadFolder = s.Default.DownloadFolder;
                    strValue = CheckRelativePath(strValue);
                    s.Default.DownloadFolder = strValue;
                    DownloadFolderForSPList = strValue;
                    CfgSettings.Default.IsDownloadFolderFromCmdLine = true;
                }
                else if (arg.StartsWith("/UnpackFolder:", StringComparison.CurrentCultureIgnoreCase) ||
                    arg.StartsWith("/SoftpaqExtractFolder:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Same handling as the download folder: earlier value saved, path anchored,
                    // copy kept for /SPList: runs, origin flagged.
                    OrigUnpackFolder = s.Default.UnpackFolder;
                    strValue = CheckRelativePath(strValue);
                    s.Default.UnpackFolder = strValue;
                    UnpackFolderForSPList = strValue;
                    CfgSettings.Default.IsUnpackFolderFromCmdLine = true;
                }
                else if (arg.StartsWith("/TargetFile:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // As with the other path switches, a relative value is joined to the
                    // application base directory by CheckRelativePath.
                    s.Default.TargetFile = CheckRelativePath(strValue);
                }
                else if (arg.StartsWith("/Operation:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Only the text is stored here. The later of this switch and a bare switch
                    // such as /AUTO decides, because both write the text that ParseOperation
                    // reads.
                    s.Default.Operation = strValue;
                }
                else if (arg.StartsWith("/Action:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Stored as text for ParseAction; a later bare switch such as /DOWNONLY
                    // overwrites it, and a later /Action: overwrites theirs.
                    s.Default.Action = strValue;
                }
                else if (arg.StartsWith("/Category:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // The CfgSettings flag records that the list came from the command line rather
                    // than the config.
                    s.Default.Category = strValue;
                    CfgSettings.Default.IsCategoryFromCmdLine = true;
                }
                else if (arg.StartsWith("/Selection:", StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.Selection = strValue;
                }
                else if (arg.StartsWith("/InstallType:", StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.InstallType = strValue;
                }
                else if (arg.StartsWith("/ReportFolder:", StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.ReportFolder = CheckRelativePath(strValue);
                }
                else if (arg.StartsWith("/ReportFilePath:", StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.ReportFilePath = CheckRelativePath(strValue);
                }
                else if (arg.StartsWith("/ResultFilePath:", StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.ResultFilePath = CheckRelativePath(strValue);
                }
                else if (arg.StartsWith("/Instance:", StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.Instance = strValue;
                }
                else if (arg.StartsWith("/VerifySoftpaq:", StringComparison.CurrentCultureIgnoreCase))
                {
                    SPPathToVerify = CheckRelativePath(strValue);
                }
                else if (arg.StartsWith("/SPList:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // An /SPList: run is forced silent, which makes VerifyParameters insist on a
                    // complete specification.
                    SPListFile = CheckRelativePath(strValue);
                    s.Default.Silent = true;
                }
                else if (arg.StartsWith("/BIOSPwdFile:", StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.BIOSPwdFile = CheckRelativePath(strValue);
                }
                else if (arg.StartsWith("/BIOSPwdEnv:"))
                {
                    s.Default.UseBIOSPwdEnv = true;
                    try
                    {
                        s.Default.BIOSPwdEnv = Environment.GetEnvironmentVariable(strValue);
                    }
                    catch (Exception ex)
                    {
                        Logger.Default.Write("Exception reading the environment variable specified for /BIOSPwdEnv:");
                        Logger.Default.WriteLine(" -  Exception " + ex.Message);
                        s.Default.BIOSPwdEnv = null;
                    }
                }
                else if (arg.StartsWith("/BIOSPwdData:"))
                {
                    // strValue is never null here, so an empty value stores an empty string, which
                    // VerifyParameters rejects.
                    s.Default.UseBIOSPwdData = true;
                    if (!string.IsNullOrEmpty(strValue))
                        s.Default.BIOSPwdData = strValue;
                    else s.Default.BIOSPwdData = string.Empty;
                }
                else if (arg.StartsWith("/Uwp:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Compared ignoring case; any value other than yes or no still counts as
                    // handled but leaves Uwp as it was.
                    if (String.Compare(strValue, "yes", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        Uwp = true;
                    }
                    else if (String.Compare(strValue, "no", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        Uwp = false;
                    }
                }
                else if (arg.StartsWith("/LogFolder:", StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.LogFolder = CheckRelativePath(strValue);
                    s.Default.Log = true;   // set it to true if with this parameter
                }
                else if (arg.StartsWith("/OfflineMode:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // set repository path
                    strValue = CheckRelativePath(strValue);
                    // Offline mode stores the path twice, turns the repository on and forces
                    // silent mode. VerifyParameters later requires the path and its expected
                    // subfolders to exist and the operation to be Analyze.
                    s.Default.OfflineRepositoryPath = strValue;
                    OfflineModeRepositoryPath = strValue;
                    // set use repository true
                    s.Default.UseRepository = true;
                    // force to non interactive mode
                    s.Default.Silent = true;
                }
                else
                {
                    // Lets the remaining parsers try an argument that has a colon but no known
                    // prefix.
                    bSucceed = false;   // not succeed if there is no match at all
                }
            }
            return bSucceed;
        }

        /// <summary>
        /// Joins every token after the first without separators and parses the result as an
        /// unsigned 32-bit number, so /ProxyPort:8080 gives 8080. A value that does not parse,
        /// including a negative one, makes the method return false before any prefix is compared.
        /// </summary>
        private bool ParseParamInt(string arg)
        {
            // get the tokens
            string[] tokens = arg.Split(':');
            bool bSucceed = false;
            uint nValue;
            if (tokens.Length >= 2 && UInt32.TryParse(string.Join(string.Empty, (from s in tokens.Skip(1) select s).ToArray<string>()), out nValue))
            {
                bSucceed = true;    // assume it's true
                if (arg.StartsWith("/ProxyPort:", StringComparison.CurrentCultureIgnoreCase))
                {
                    s.Default.ProxyPort = nValue;
                }
                else
                {
                    bSucceed = false;   // not succeed if there is no match at all
                }
            }
            return bSucceed;
        }

        private bool ParseParamUrl(string arg)
        {
            // get the tokens
            string[] tokens = arg.Split(':');
            bool bSucceed = false;
            if (tokens.Length >= 2)
            {
                bSucceed = true;    // assume it's true
                if (arg.StartsWith("/FTPURL:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // remember /ftp is specified
                    _preferFtp = true;

                    if (arg.IndexOf("://", StringComparison.Ordinal) < 0)
                    {
                        // the user does not type in the scheme so we add ftp:// - actually, we cannot check the validity of the user input, it will be checked later during real operation
                        s.Default.FTPURL = "ftp://" + string.Join(":", (from s in tokens.Skip(1) select s).ToArray());
                    }
                    else if (tokens.Length > 2)
                    {
                        // the user typed in the scheme so we omit the user's typing
                        s.Default.FTPURL = "ftp:" + string.Join(":", (from s in tokens.Skip(2) select s).ToArray());
                    }

                    // Ensures the stored FTP URL ends in a slash, whichever branch built it.
                    if (!s.Default.FTPURL.EndsWith("/"))
                    {
                        s.Default.FTPURL += "/";
                    }
                }
                else if (arg.StartsWith("/HTTPURL:", StringComparison.CurrentCultureIgnoreCase))
                {
                    // remember /ftp is not specified
                    _preferFtp = false;

                    if (arg.IndexOf("://", StringComparison.Ordinal) < 0)
                    {
                        // the user does not type in the http:// or https:// so we add https:// - actually, we cannot check the validity of the user input, it will be checked later during real operation
                        s.Default.HTTPURL2 = "https://" + string.Join(":", (from s in tokens.Skip(1) select s).ToArray());
                    }
                    else if (tokens.Length > 2)
                    {
                        // the user typed in the http:// or https:// so we omit the user's typing
                        s.Default.HTTPURL2 = "https:" + string.Join(":", (from s in tokens.Skip(2) select s).ToArray());
                    }

                    // Ensures the stored HTTP URL ends in a slash, whichever branch built it.
                    if (!s.Default.HTTPURL2.EndsWith("/"))
                    {
                        s.Default.HTTPURL2 += "/";
                    }
                }
                else if (arg.StartsWith("/ProxyURL:", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (tokens.Length == 2)
                    {
                        // the user does not type in the http:// or https:// so we take the value as it is
                        s.Default.ProxyURL = string.Join(string.Empty, (from s in tokens.Skip(1) select s).ToArray());
                    }
                    else if (tokens.Length > 2)
                    {
                        // the user typed in the http:// or https:// so we omit the user's typing
                        string proxyValue = arg.Substring(tokens[0].Length + 1);
                        int schemeEnd = proxyValue.IndexOf("://", StringComparison.Ordinal);
                        s.Default.ProxyURL = schemeEnd >= 0 ? proxyValue.Substring(schemeEnd + 3) : proxyValue;
                    }
                }
                else
                {
                    bSucceed = false;   // not succeed if there is no match at all
                }
            }
            return bSucceed;
        }

        /// <summary>
        /// Only the text between the first and second colon is passed to InterProc, so
        /// /ipc:name:extra uses name.
        /// </summary>
        private bool ParseParamIPC(string arg)
        {
            bool parseSucceeded = false;
            if (arg.StartsWith("/ipc:", StringComparison.CurrentCultureIgnoreCase))
            {
                string[] tokens = arg.Split(':');
                if (tokens.Length >= 2)
                {
                    IPC = new InterProc(tokens[1]);
                    parseSucceeded = true;
                }
            }
            return parseSucceeded;
        }

        /// <summary>
        /// Handles bare switches, compared whole, ordinal and ignoring case. Switches that choose
        /// an operation or action write both the text setting and the enum. The text is what
        /// survives, because ParseParameters recomputes the enums from it and maps these constants
        /// back to the same values.
        /// </summary>
        private bool ParseParamSDM(string arg)
        {
            bool bSucceed = true;

            if (String.Compare(arg, "/AUTO", StringComparison.OrdinalIgnoreCase) == 0 || String.Compare(arg, "/AUTOMYPC", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.Operation = STR_OPERATION_ANALYZE;
                Operation = WorkFlowType.AnalyzeImage;

                s.Default.Action = STR_ACTION_INSTALL;
                Action = JobOperation.DownloadAndInstall;
            }
            else if (String.Compare(arg, "/AUTOREPORT", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.Operation = STR_OPERATION_ANALYZE;
                Operation = WorkFlowType.AnalyzeImage;

                s.Default.Action = STR_ACTION_AUTOREPORT;
                Action = JobOperation.None;

                s.Default.Silent = true;
            }
            else if (String.Compare(arg, "/DOWNONLY", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.Action = STR_ACTION_DOWNLOAD;
                Action = JobOperation.DownloadOnly;
            }
            else if (String.Compare(arg, "/DOWNUNPACK", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.Action = STR_ACTION_EXTRACT;
                Action = JobOperation.DownloadAndExtract;
            }
            else if (String.Compare(arg, "/DOWNINSTALL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.Action = STR_ACTION_INSTALL;
                Action = JobOperation.DownloadAndInstall;
            }
            else if (String.Compare(arg, "/SELECTCRITICAL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Merging through a HashSet keeps Critical from appearing twice when the switch is
                // repeated; ParseSelection later builds on this seed.
                if (Selections == null)
                {
                    Selections = new RecommendationsAnalysis.SelectComponentsOption[] { RecommendationsAnalysis.SelectComponentsOption.Critical };
                }
                else
                {
                    Selections = new HashSet<RecommendationsAnalysis.SelectComponentsOption>(Selections) { RecommendationsAnalysis.SelectComponentsOption.Critical }.ToArray();
                }
            }
            else if (String.Compare(arg, "/SELECTSSMCOMP", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Seeds AutoInstallable the same way; ParseInstallType later builds on this seed.
                if (InstallTypes == null)
                {
                    InstallTypes = new InstallType[] { InstallType.AutoInstallable };
                }
                else
                {
                    InstallTypes = new HashSet<InstallType>(InstallTypes) { InstallType.AutoInstallable }.ToArray();
                }
            }
            else if (String.Compare(arg, "/SELECTUPDATE", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Choosing a download mode also picks the DownloadSoftpaqs operation and silent
                // mode. A later /Operation: naming something else fails the mode check in
                // VerifyParameters.
                s.Default.Operation = STR_OPERAITON_DOWNLOADSOFTPAQS;
                Operation = WorkFlowType.DownloadSoftpaqs;
                SoftpaqDownloadMode = DownloadSoftpaqMode.SelectUpdate;
                s.Default.Silent = true;
            }
            else if (String.Compare(arg, "/SELECTLATEST", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.Operation = STR_OPERAITON_DOWNLOADSOFTPAQS;
                Operation = WorkFlowType.DownloadSoftpaqs;
                SoftpaqDownloadMode = DownloadSoftpaqMode.SelectLatest;
                s.Default.Silent = true;
            }
            else if (String.Compare(arg, "/RUNHIDDEN", StringComparison.OrdinalIgnoreCase) == 0)
            {
                s.Default.Silent = true;
            }
            else
            {
                bSucceed = false;
            }
            return bSucceed;
        }

        /// <summary>
        /// Resets to Unknown first, so empty or unrecognised text yields Unknown; the comparisons
        /// are ordinal and ignore case.
        /// </summary>
        private void ParseOperation()
        {
            Operation = WorkFlowType.Unknown;
            if (string.IsNullOrEmpty(s.Default.Operation)) return;

            if (String.Compare(s.Default.Operation, STR_OPERATION_ANALYZE, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Operation = WorkFlowType.AnalyzeImage;
            }

            if (String.Compare(s.Default.Operation, STR_OPERAITON_DOWNLOADSOFTPAQS, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Operation = WorkFlowType.DownloadSoftpaqs;
            }
        }


        /// <summary>
        /// Empty action text means None. Any non-empty text starts as Invalid and keeps that value
        /// unless a known name matches, so Action text Deploy yields Invalid, which silent-mode
        /// verification rejects.
        /// </summary>
        private void ParseAction()
        {
            Action = JobOperation.None;
            if (string.IsNullOrEmpty(s.Default.Action)) return;

            Action = JobOperation.Invalid;
            if (String.Compare(s.Default.Action, STR_ACTION_LIST, StringComparison.OrdinalIgnoreCase) == 0 ||
                String.Compare(s.Default.Action, STR_ACTION_AUTOREPORT, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Action = JobOperation.None;
            }

            if (String.Compare(s.Default.Action, STR_ACTION_DOWNLOAD, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Action = JobOperation.DownloadOnly;
            }

            if (String.Compare(s.Default.Action, STR_ACTION_EXTRACT, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Action = JobOperation.DownloadAndExtract;
            }

            if (String.Compare(s.Default.Action, STR_ACTION_INSTALL, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Action = JobOperation.DownloadAndInstall;
            }

            if (String.Compare(s.Default.Action, STR_ACTION_UPDATECVA, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Action = JobOperation.UpdateCVA;
            }
        }

        /// <summary>
        /// Adds every enum value except None and Accessories, so Accessories is included only when
        /// named explicitly.
        /// </summary>
        private void ParseCategoryAddAll(IEnumerable<RecommendationCategory> categoryEnums, HashSet<RecommendationCategory> cats)
        {
            foreach (RecommendationCategory category in categoryEnums)
            {
                switch (category)
                {
                    case RecommendationCategory.None:
                    case RecommendationCategory.Accessories:
                        break;
                    default:
                        cats.Add(category);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the set from empty, ignoring any earlier Categories. With no category text, every
        /// value but None and Accessories is taken. Otherwise comma-separated tokens are applied in
        /// order, so -all,+Accessories gives only Accessories. Blank tokens are skipped. An unknown
        /// name drops the whole result and leaves Categories as before, which is null on a first
        /// run.
        /// </summary>
        private void ParseCategory()
        {
            HashSet<RecommendationCategory> cats = new HashSet<RecommendationCategory>();
            IEnumerable<RecommendationCategory> categoryEnums = Enum.GetValues(typeof(RecommendationCategory)).Cast<RecommendationCategory>();
            if (string.IsNullOrEmpty(s.Default.Category))
            {
                // if no category is specified, add it all for safety
                ParseCategoryAddAll(categoryEnums, cats);
            }
            else
            {
                // have to parse each additional or removal
                foreach (string category in s.Default.Category.Split(','))
                {
                    bool bAdd = true;
                    string strCat = category.Trim();
                    if (strCat.Length > 0)
                    {
                        if (strCat[0] == ADD)
                        {
                            strCat = strCat.Substring(1);
                        }
                        else if (strCat[0] == REMOVE)
                        {
                            strCat = strCat.Substring(1);
                            bAdd = false;
                        }

                        if (String.Compare(strCat, ALL, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (bAdd)
                            {
                                ParseCategoryAddAll(categoryEnums, cats);
                            }
                            else
                            {
                                cats.Clear();
                            }
                        }
                        else
                        {
                            bool bFound = false;
                            foreach (RecommendationCategory cat in categoryEnums)
                            {
                                if (String.Compare(strCat, cat.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    bFound = true;
                                    if (bAdd)
                                    {
                                        cats.Add(cat);
                                    }
                                    else
                                    {
                                        cats.Remove(cat);
                                    }
                                }
                            }
                            if (!bFound)
                            {
                                // Discarding the partial set means one misspelt token invalidates
                                // the entire list, not just that entry.
                                cats = null;
                                break;  // if we cannot find the specified category, we stop here and repeat the previous one
                            }
                        }
                    }
                }
            }

            if (cats != null)
            {
                Categories = cats.ToArray();
            }
        }

        /// <summary>
        /// Unlike ParseCategory, starts from the Selections already seeded by /SELECTCRITICAL. With
        /// no selection text, all options except None are added only when nothing was seeded, so
        /// /SELECTCRITICAL alone gives just Critical. A list is applied token by token on top of
        /// the seed. An unknown name keeps the previous Selections.
        /// </summary>
        private void ParseSelection()
        {
            HashSet<RecommendationsAnalysis.SelectComponentsOption> selects;
            if (Selections != null)
            {
                selects = new HashSet<RecommendationsAnalysis.SelectComponentsOption>(Selections);
            }
            else
            {
                selects = new HashSet<RecommendationsAnalysis.SelectComponentsOption>();
            }

            IEnumerable<RecommendationsAnalysis.SelectComponentsOption> selOptions = Enum.GetValues(typeof(RecommendationsAnalysis.SelectComponentsOption)).Cast<RecommendationsAnalysis.SelectComponentsOption>();
            if (string.IsNullOrEmpty(s.Default.Selection))
            {
                // if no selection is specified, add it all for safety
                if (Selections == null)
                {
                    ParseSelectionAddAll(selOptions, selects);
                }
            }
            else
            {
                // have to parse each additional or removal
                foreach (string selection in s.Default.Selection.Split(','))
                {
                    bool bAdd = true;
                    string strSel = selection.Trim();
                    if (strSel.Length > 0)
                    {
                        if (strSel[0] == ADD)
                        {
                            strSel = strSel.Substring(1);
                        }
                        else if (strSel[0] == REMOVE)
                        {
                            strSel = strSel.Substring(1);
                            bAdd = false;
                        }

                        if (String.Compare(strSel, ALL, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (bAdd)
                            {
                                ParseSelectionAddAll(selOptions, selects);
                            }
                            else
                            {
                                selects.Clear();
                            }
                        }
                        else
                        {
                            bool bFound = false;
                            foreach (RecommendationsAnalysis.SelectComponentsOption select in selOptions)
                            {
                                if (String.Compare(strSel, select.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    bFound = true;
                                    if (bAdd)
                                    {
                                        selects.Add(select);
                                    }
                                    else
                                    {
                                        selects.Remove(select);
                                    }
                                }
                            }
                            if (!bFound)
                            {
                                // Setting the set to null stops the final assignment, so
                                // Selections keeps its earlier value, possibly null.
                                selects = null;
                                break;  // if we cannot find the specified selection, we stop here and repeat the previous one
                            }
                        }
                    }
                }
            }

            if (selects != null)
            {
                Selections = selects.ToArray();
            }
        }

        private void ParseSelectionAddAll(IEnumerable<RecommendationsAnalysis.SelectComponentsOption> selectionEnums, HashSet<RecommendationsAnalysis.SelectComponentsOption> hsSelections)
        {
            foreach (RecommendationsAnalysis.SelectComponentsOption category in selectionEnums)
            {
                // None is left out of add-all; it can still be added by name.
                if (category != RecommendationsAnalysis.SelectComponentsOption.None)
                {
                    hsSelections.Add(category);
                }
            }
        }

        /// <summary>
        /// Starts from any /SELECTSSMCOMP seed and, unlike the other two lists, adds nothing by
        /// default: with no text and no seed the result is an empty array. Tokens work as in
        /// ParseSelection. For example all,-InfInstallable gives All and AutoInstallable.
        /// </summary>
        private void ParseInstallType()
        {
            HashSet<InstallType> installTypes;
            if (InstallTypes != null)
            {
                installTypes = new HashSet<InstallType>(InstallTypes);
            }
            else
            {
                installTypes = new HashSet<InstallType>();
            }
            IEnumerable<InstallType> installTypesOptions = Enum.GetValues(typeof(InstallType)).Cast<InstallType>();
            if (!string.IsNullOrEmpty(s.Default.InstallType))
            {
                // have to parse each additional or removal
                foreach (string selection in s.Default.InstallType.Split(','))
                {
                    bool bAdd = true;
                    string strSel = selection.Trim();
                    if (strSel.Length > 0)
                    {
                        if (strSel[0] == ADD)
                        {
                            strSel = strSel.Substring(1);
                        }
                        else if (strSel[0] == REMOVE)
                        {
                            strSel = strSel.Substring(1);
                            bAdd = false;
                        }

                        if (String.Compare(strSel, ALL, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (bAdd)
                            {
                                ParseInstallTypeAddAll(installTypesOptions, installTypes);
                            }
                            else
                            {
                                installTypes.Clear();
                            }
                        }
                        else
                        {
                            bool bFound = false;
                            foreach (InstallType installType in installTypesOptions)
                            {
                                if (String.Compare(strSel, installType.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    bFound = true;
                                    if (bAdd)
                                    {
                                        installTypes.Add(installType);
                                    }
                                    else
                                    {
                                        installTypes.Remove(installType);
                                    }
                                }
                            }
                            if (!bFound)
                            {
                                // An unknown name discards the partial set, so InstallTypes keeps
                                // its previous value.
                                installTypes = null;
                                break;  // if we cannot find the specified install type, we stop here and repeat the previous one
                            }
                        }
                    }
                }
            }

            if (installTypes != null)
            {
                InstallTypes = installTypes.ToArray();
            }
        }

        private void ParseInstallTypeAddAll(IEnumerable<InstallType> installTypeEnums, HashSet<InstallType> installTypes)
        {
            foreach (InstallType selectionType in installTypeEnums)
            {
                if (selectionType != InstallType.None)
                {
                    installTypes.Add(selectionType);
                }
            }
        }

        /// <summary>
        /// Must run after the constructor, which fills the text settings and seeds Selections and
        /// InstallTypes. It must also run before VerifyParameters, which reads every value set
        /// here.
        /// </summary>
        public void ParseParameters()
        {
            ParseOperation();
            ParseAction();
            ParseCategory();
            ParseSelection();
            ParseInstallType();
        }

        /// <summary>
        /// If path is a relative path, concatenates the current directory
        /// </summary>
        /// <param name="path">File path</param>
        /// <returns>Concatenated path</returns>
        public string CheckRelativePath(string path)
        {
            // Any text Uri accepts as absolute, such as C:\Data or \\server\share, is returned
            // unchanged. A relative value such as logs is joined to the application base
            // directory, not the process working directory. Text that Uri.TryCreate rejects is
            // also returned unchanged.
            if (Uri.TryCreate(path, UriKind.RelativeOrAbsolute, out Uri uri))
            {
                if (!uri.IsAbsoluteUri)
                {
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                }
            }

            return path;
        }

        /// <summary>
        /// Returns false and logs one line per broken rule. The first group runs unconditionally;
        /// each later group runs only while everything so far has passed, so usually only the first
        /// failing group is reported. It also changes state by defaulting the action and download
        /// mode for DownloadSoftpaqs.
        /// </summary>
        public bool VerifyParameters()
        {
            bool bSucceed = true;
            if (s.Default.Silent || s.Default.Noninteractive)
            {
                // After ParseParameters, Categories or Selections stay null only when an unknown
                // name was given on a first run, so this also catches misspelt list entries.
                if (Operation == WorkFlowType.Unknown ||
                    Action == JobOperation.Invalid ||
                    Categories == null ||
                    Selections == null)
                {
                    bSucceed = false;
                    Logger.Default.WriteLine("Silent mode must specify an Operation with valid Action, Categories, and Selections.");
                }

                if (Action == JobOperation.DownloadAndInstall && !string.IsNullOrEmpty(s.Default.TargetFile))
                {
                    bSucceed = false;
                    Logger.Default.WriteLine("/Action:Install is only applicable if TargetFile is This Computer.");
                }
            }
            else
            {
                if (s.Default.AutoCleanup)
                {
                    bSucceed = false;
                    Logger.Default.WriteLine("/AutoCleanup is only applicable if used with /Silent or /Noninteractive.");
                }
            }

            if (bSucceed && s.Default.UseRepository)
            {
                // The repository root and four subfolders named by settings must all exist. A null
                // root, as when UseRepository came only from the config, fails at the first
                // Directory.Exists before any Path.Combine runs.
                if (!Directory.Exists(OfflineModeRepositoryPath) ||
                    !Directory.Exists(Path.Combine(OfflineModeRepositoryPath, s.Default.OfflineReferenceRelativePath)) ||
                    !Directory.Exists(Path.Combine(OfflineModeRepositoryPath, s.Default.OfflinePlatformListRelativePath)) ||
                    !Directory.Exists(Path.Combine(OfflineModeRepositoryPath, s.Default.OfflineCDSRelativePath)) ||
                    !Directory.Exists(Path.Combine(OfflineModeRepositoryPath, s.Default.OfflineKBRelativePath)))
                {
                    bSucceed = false;
                    Logger.Default.WriteLine("/OfflineMode Repository path invalid " + OfflineModeRepositoryPath);
                }
                else if (Operation != WorkFlowType.AnalyzeImage)
                {
                    bSucceed = false;
                    Logger.Default.WriteLine("/OfflineMode only works with /Operation:Analyze.");
                }

                // Checked even after a path or operation failure in this block, so two messages
                // can appear together.
                if (s.Default.AutoCleanup)
                {
                    bSucceed = false;
                    Logger.Default.WriteLine("/AutoCleanup cannot be used with /OfflineMode.");
                }
            }

            if (bSucceed && Operation == WorkFlowType.AnalyzeImage)
            {
                // UpdateCVA and Invalid are refused for AnalyzeImage, while None, which List and
                // AutoReport also map to, is accepted.
                if (Action != JobOperation.None &&
                    Action != JobOperation.DownloadOnly &&
                    Action != JobOperation.DownloadAndExtract &&
                    Action != JobOperation.DownloadAndInstall)
                {
                    bSucceed = false;
                    Logger.Default.WriteLine("AnalyzeImage operation is only valid with List, Download, Extract, and Install actions.");
                }
            } // no specified for the action, default to Download

            if (bSucceed && Operation == WorkFlowType.DownloadSoftpaqs)
            {
                // Empty action text gave None in ParseAction and becomes DownloadOnly here,
                // whereas an explicit /Action:List keeps None.
                if (string.IsNullOrEmpty(s.Default.Action))
                {
                    Action = JobOperation.DownloadOnly;
                }

                // With no selection switch the mode becomes SelectLatest; a mode already chosen is
                // kept.
                switch (SoftpaqDownloadMode)
                {
                    case DownloadSoftpaqMode.None:

                        SoftpaqDownloadMode = DownloadSoftpaqMode.SelectLatest;     // default download mode for this operation
                        break;
                }

                // Install is refused for this operation, unlike for AnalyzeImage, while UpdateCVA
                // is allowed.
                if (Action != JobOperation.None &&
                    Action != JobOperation.DownloadOnly &&
                    Action != JobOperation.DownloadAndExtract &&
                    Action != JobOperation.UpdateCVA)
                {
                    bSucceed = false;
                    Logger.Default.WriteLine("DownloadSoftpaqs operation is only valid with Download, Extract, and UpdateCVA actions.");
                }
                // The /SPList: file is checked only under this operation.
                if (!string.IsNullOrEmpty(SPListFile))
                {
                    if (!File.Exists(SPListFile))
                    {
                        bSucceed = false;
                        Logger.Default.WriteLine("File specified with /SPList is invalid or does not exist.");
                    }
                }
            }

            // Reached, for example, when /SELECTUPDATE is followed by /Operation:Analyze. The text
            // wins in ParseOperation, leaving AnalyzeImage with a download mode set.
            if (bSucceed && Operation != WorkFlowType.DownloadSoftpaqs && SoftpaqDownloadMode != DownloadSoftpaqMode.None)
            {
                bSucceed = false;
                Logger.Default.WriteLine("/SelectUpdate and /SelectLatest are only valid for /Operation:DownloadSoftpaqs.");
            }

            // The three BIOS password sources exclude each other. A file cannot be combined with
            // either other source, and environment and data cannot be combined. Whichever source
            // is used must have produced a non-empty value. Only the first broken rule in this
            // chain is logged.
            if (bSucceed && (s.Default.UseBIOSPwdEnv || s.Default.UseBIOSPwdData))
            {
                if (!string.IsNullOrEmpty(s.Default.BIOSPwdFile))
                {
                    bSucceed = false;
                    Logger.Default.WriteLine("/BIOSPwdFile cannot be used with /BIOSPwdData: or /BIOSPwdEnv:");
                }
                else if (s.Default.UseBIOSPwdEnv && s.Default.UseBIOSPwdData)
                {
                    bSucceed = false;
                    Logger.Default.WriteLine("/BIOSPwdData: and /BIOSPwdEnv: cannot be used at the same time.");
                }
                else if (s.Default.UseBIOSPwdEnv && string.IsNullOrEmpty(s.Default.BIOSPwdEnv))
                {
                    bSucceed = false;
                    Logger.Default.WriteLine("Error encountered while trying to resolve the environment variable specified for use with /BIOSPwdEnv: ");
                }
                else if (s.Default.UseBIOSPwdData && string.IsNullOrEmpty(s.Default.BIOSPwdData))
                {
                    bSucceed = false;
                    Logger.Default.WriteLine("Error encountered while trying to resolve the password specified with /BIOSPwdData:");
                }
            }
            
            return bSucceed;
        }
    }
}
