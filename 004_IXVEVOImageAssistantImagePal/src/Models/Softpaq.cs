using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    /// <summary>
    /// A Softpaq object represents the data and properties of an IXVEVO File.
    /// </summary>
    public class Softpaq : ExeFile
    {
        /// <summary>
        /// Format of strings that are containing the release type information
        /// in the \CVA file.
        /// </summary>
        public static readonly string RELEASE_TYPE_ROUTINE = "Routine";
        public static readonly string RELEASE_TYPE_RECOMMENDED = "Recommended";
        public static readonly string RELEASE_TYPE_CRITICAL = "Critical";

        /// <summary>
        /// Define possible values of IntegrityResults
        /// </summary>
        public enum IntegrityResults
        {
            /// <summary>
            /// Only NoError corresponds to IsSignedByHP returning true.
            /// </summary>
            NoError,
            NotFound,
            ExceptionOccurred,
            InvalidCompany,
            AuthenticodeFailed,
            CertificateChainFailed,
        }

        /// <summary>
        /// Define possible values of STATUS variable contained in the softpaq
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// Values follow declaration order starting at 0, so reordering the members changes
            /// their numeric values.
            /// </summary>
            NewerVersionAvailable = 0,
            NotInstalled,
            UpToDate
        }

        #region Constants
        /// <summary>
        /// IXVEVO Organization Company Name, used to validate that Softpaqs
        /// downloaded are from IXVEVO only
        /// </summary>
        private static string[] HP_ORG_COMPANY_NAMES =
        {
            "IXVEVO Inc.",
            "Velvito-Calmelix Company"
        };

        /// <summary>
        /// ftp sub-folder containing the Softpaqs, css file is located here too
        /// </summary>
        public const string DEFAULT_URL_REPOSITORY = "ftp.vendor.example/pub/softpaq/";

        /// <summary>
        /// Subfolder where inflated (extracted) Softpaq files are saved
        /// </summary>
        public const string EXTRACTED_SUBFOLDER = "bin";

        public const string INSTALL_CMD_FILENAME = "install.cmd";
        #endregion
        #region Static properties

        private static string UrlRepository = DEFAULT_URL_REPOSITORY;

        public const uint CAB_SIGNATURE = 0x4643534D;
        public const long ERROR_GETTING_CABOFFSET = -1L;

        // Must be all lowercase
        public const string FILE_PREFIX = "sp";

        public const string FILE_EXTENSION = ".exe";
        public const string CVA_FILE_EXTENSION = ".cva";
        public const string HTML_FILE_EXTENSION = ".html";

        /// <summary>
        /// Characters to strip from the Softpaq Name to create a suffix to the filepath.
        /// This is circular dependency with SoftpaqHelper. We need unique set of 
        /// Softpaq characters from both the Filenames and the Names so we end up
        /// duplicating the code that creates the array.
        /// </summary>
        private static Char[] _InvalidSoftpaqFolderNameChars;

        #endregion
        #region Properties

        public FileInfo FileInfo { get; private set; }
        public Softpaq.IntegrityResults IsSignedByHPResult { get; private set; }

        /// <summary>
        /// Hold the exception error message when IsSignedByHPResult == Softpaq.IntegrityResults.ExceptionOccurred
        /// </summary>
        public string IsSignedByHPExceptionErr { get; private set; }

        /// <summary>
        /// Extracted folder default bin
        /// This is the unpack folder whereby content of the exe is unpacked to.
        /// </summary>
        public string ExtractedFolderPath { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// A bad path is swallowed and leaves FileInfo null. Most members then fail inside their
        /// own catch blocks and return false or an error value.
        /// </summary>
        public Softpaq(string filePath) 
        {
            try
            {
                this.FileInfo = new FileInfo(filePath);    
            }
            catch
            {
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Extracts archive contents to a subfolder depending on the filename and the SoftPaq version number contained 
        /// within the filename
        /// </summary>
        /// <param name="destFolder"></param>
        /// <param name="sol"></param>
        /// <param name="destSubFolder"></param>
        /// <returns>True <=> extraction started</returns>
        private bool ExtractViaSoftpaqCmdLine(string destFolder, SolutionSoftpaq sol, string destSubFolder = EXTRACTED_SUBFOLDER)
        {
            bool ret = false;

            using (Process process = new Process())
            {
                // Note: Process.StartInfo.ArgumentList only works for .NET Core
                process.StartInfo = new ProcessStartInfo()
                {
                    FileName = this.FileInfo.FullName,
                    Arguments = string.Format(
                        "\"-f{0}\" -S -E",
                        Path.Combine(destFolder, destSubFolder)),
                    UseShellExecute = false
                };

                process.Start();

                // Don't let the process run too long
                process.WaitForExit(300000);    // 300 seconds
                ret = process.HasExited;

                sol.SoftpaqExtracted = false;
                if (process.HasExited)
                {
                    sol.SoftpaqExtracted = this.IsExtracted;
                }
            }

            return ret;
        }

        /// <summary>
        /// Extract the Softpaq using the CabAPI
        /// </summary>
        /// <param name="destFolder"></param>
        /// <param name="sol"></param>
        /// <param name="cabOffset"></param>
        /// <returns>NULL on failure else the extracted path</returns>
        private string ExtractViaCabAPI(string destFolder, SolutionSoftpaq sol, long cabOffset, string destSubFolder = EXTRACTED_SUBFOLDER)
        {
            string extractedFolder = null;

            try
            {
                using (FileStream fs = new FileStream(this.FileInfo.FullName, FileMode.Open, FileAccess.Read))
                {
                    using (CabFile cf = new CabFile(fs, cabOffset))
                    {
                        // Extract all files in the CAB Folder to the Destination Folder.
                        extractedFolder = Path.Combine(destFolder, destSubFolder);
                        if (!cf.ExtractFiles(extractedFolder))
                        {
                            extractedFolder = null;
                        }
                    }
                }
            }
            catch
            {
                extractedFolder = null;
            }

            // sol is optional here because the single-argument Extract passes null.
            if (sol != null)
            {
                // The success flag depends only on whether a path came back. An exception and an
                // ExtractFiles failure both give null and false.
                sol.SoftpaqExtracted = string.IsNullOrEmpty(extractedFolder) ? false : true;
            }

            return extractedFolder;
        }

        /// <summary>
        /// Extract the Softpaq file to a destination folder.  TESTING PURPOSE ONLY
        /// </summary>
        /// <param name="destFolder"></param>
        /// <returns></returns>
        public bool Extract(string destFolder)
        {
            try
            {
                bool ret = false;
                long cabOffset = 0L;

                if (this.IsValidFilename)
                {
                    if ((cabOffset = CabOffset()) > 0)
                    {
                        // Passing "." as the subfolder extracts straight into destFolder instead
                        // of a bin subfolder. The returned path keeps the "." segment.
                        this.ExtractedFolderPath = ExtractViaCabAPI(destFolder, null, cabOffset, ".");
                        if (!String.IsNullOrEmpty(this.ExtractedFolderPath))
                        {
                            ret = true;
                        }
                    }
                }

                return ret;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Extract the Softpaq file to a destination folder.
        /// </summary>
        /// <param name="destFolder"></param>
        /// <returns></returns>
        /// <remarks>Maintain this as there may be internal usage by the dev team.</remarks>
        public bool Extract(SolutionSoftpaq sol, string extractFolderPath, bool createInstallCmd = true, bool cvaHTMLOnly = false, bool moveFiles = true)
        {
            try
            {
                bool ret = false;
                long cabOffset = 0L;

                if (this.IsValidFilename)
                {
                    // Unless only CVA/HTML handling is requested, extraction requires sol.HPSign
                    // to be true and a CAB header to be found in the file.
                    if (cvaHTMLOnly || (sol.HPSign && (cabOffset = CabOffset()) > 0))
                    {
                        // This is set before extraction because IsExtracted, CreateInstallCmd and
                        // the file moves below all read it.
                        this.ExtractedFolderPath = extractFolderPath;

                        string extractedPath = null;
                        if (cvaHTMLOnly)
                        {
                            // We don't extract; we update the status of the Softpaq
                            sol.SoftpaqExtracted = IsExtracted;
                            sol.UnpackFolderPath = this.ExtractedFolderPath;
                            ret = true;
                        }
                        else
                        {
                            // Extract the Softpaq and save into the desired extract folder
                            // Do not use SoftpaqCmdLineExtraction because it is unreliable
                            extractedPath = ExtractViaCabAPI(extractFolderPath, sol, cabOffset);
                            if (!string.IsNullOrEmpty(extractedPath))
                            {
                                ret = true;
                                sol.UnpackFolderPath = this.ExtractedFolderPath;
                                sol.OnExtracted(extractedPath);
                            }
                        }

                        // This is assigned even when createInstallCmd is false, so sol always
                        // reflects IsSSMCompliant after a call that reaches this point.
                        sol.CreateInstallScript = sol.IsSSMCompliant;
                        if (createInstallCmd)
                        {
                            if (cvaHTMLOnly || !string.IsNullOrEmpty(extractedPath))
                            {
                                // When no script is wanted, ret stays true, so the CVA and HTML
                                // files are still moved.
                                ret = sol.CreateInstallScript ? CreateInstallCmd(sol) : true;
                                if (ret)
                                {
                                    // Install Script was created successfully.  Move the SP's .CVA and .HTML files also
                                    try
                                    {
                                        // This gives the file name without its extension. For
                                        // example, "sp17000.exe" becomes "sp17000" and then
                                        // "sp17000.cva".
                                        string bareFilename = FileInfo.Name.Substring(0, FileInfo.Name.Length - FileInfo.Extension.Length);
                                        string cvaFilename = bareFilename + Softpaq.CVA_FILE_EXTENSION;
                                        // An existing CVA is deleted in the target first, so the
                                        // move below is not skipped by the File.Exists check.
                                        // Nothing is deleted when the target is the repository
                                        // itself, since that copy is the source.
                                        if (cvaHTMLOnly && !(Settings.Default.UseRepository && extractFolderPath.Equals(Settings.Default.OfflineRepositoryPath)))
                                        {
                                            File.Delete(Path.Combine(extractFolderPath, cvaFilename));
                                        }

                                        // Repository content is copied, never moved, so the
                                        // repository keeps its copy. When source and target are
                                        // both the repository, nothing is done.
                                        if (Settings.Default.UseRepository && FileInfo.DirectoryName.Equals(Settings.Default.OfflineRepositoryPath))
                                        {
                                            if (!extractFolderPath.Equals(Settings.Default.OfflineRepositoryPath))
                                            {
                                                // Repository mode is on and the Softpaq content is sourced from the repository.
                                                // Copy instead of move since we no longer retain the Softpaq file
                                                File.Copy(Path.Combine(FileInfo.DirectoryName, cvaFilename), Path.Combine(extractFolderPath, cvaFilename), true);
                                            }
                                        }
                                        else if (!File.Exists(Path.Combine(extractFolderPath, cvaFilename)))
                                        {
                                            // Ok to move it
                                            if (moveFiles)
                                            {
                                                // File.Move does not overwrite, which is why it runs
                                                // only after the target was confirmed absent.
                                                File.Move(Path.Combine(FileInfo.DirectoryName, cvaFilename), Path.Combine(extractFolderPath, cvaFilename));
                                            }
                                            else
                                            {
                                                File.Copy(Path.Combine(FileInfo.DirectoryName, cvaFilename), Path.Combine(extractFolderPath, cvaFilename), true);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // This returns early, so the final Success/Failure message
                                        // below is not sent a second time.
                                        OperationStatusMessage.SendFromNonUiThread(SubOperationType.ExtractSoftpaq, LastOperationStatusType.Failure, ex.GetType().FullName);
                                        Logger.Default.WriteLine(ex.Message ?? string.Empty);
                                        return false;
                                    }

                                    try
                                    {
                                        string bareFilename = FileInfo.Name.Substring(0, FileInfo.Name.Length - FileInfo.Extension.Length);
                                        string htmlFilename = bareFilename + Softpaq.HTML_FILE_EXTENSION;
                                        if (cvaHTMLOnly && !(Settings.Default.UseRepository && extractFolderPath.Equals(Settings.Default.OfflineRepositoryPath)))
                                        {
                                            File.Delete(Path.Combine(extractFolderPath, htmlFilename));
                                        }

                                        // Unlike the CVA branch, this branch does not test
                                        // Settings.Default.UseRepository and always moves rather
                                        // than honoring moveFiles.
                                        if (FileInfo.DirectoryName.Equals(Settings.Default.OfflineRepositoryPath))
                                        {
                                            if (!extractFolderPath.Equals(Settings.Default.OfflineRepositoryPath))
                                            {
                                                // Repository mode is on and the Softpaq content is sourced from the repository.
                                                // Copy instead of move since we no longer retain the Softpaq file
                                                File.Copy(Path.Combine(FileInfo.DirectoryName, htmlFilename), Path.Combine(extractFolderPath, htmlFilename), true);
                                            }
                                        }
                                        else if (!File.Exists(Path.Combine(extractFolderPath, htmlFilename)))
                                        {
                                            // Ok to move it
                                            File.Move(Path.Combine(FileInfo.DirectoryName, htmlFilename), Path.Combine(extractFolderPath, htmlFilename));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        OperationStatusMessage.SendFromNonUiThread(SubOperationType.ExtractSoftpaq, LastOperationStatusType.Failure, ex.GetType().FullName);
                                        Logger.Default.WriteLine(ex.Message ?? string.Empty);
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }

                // Exactly one status message is sent per call. Early returns inside send their own
                // Failure message.
                OperationStatusMessage.SendFromNonUiThread(SubOperationType.ExtractSoftpaq, ret? LastOperationStatusType.Success : LastOperationStatusType.Failure, string.Empty);
                return ret;
            }
            catch (Exception ex)
            {
                OperationStatusMessage.SendFromNonUiThread(SubOperationType.ExtractSoftpaq, LastOperationStatusType.Failure, ex.GetType().FullName);
                return false;
            }
        }

        /// <summary>
        /// Create an install.cmd file if the SIL is valid
        /// </summary>
        /// <returns></returns>
        public bool CreateInstallCmd(SolutionSoftpaq sol)
        {
            try
            {
                // ExtractedFolderPath must already be set and contain the bin subfolder. The
                // caller Extract sets it before calling here.
                if (!IsExtracted)
                {
                    // The extracted folder does not exist yet!?!?
                    return false;
                }

                string installPathFilename = Path.Combine(this.ExtractedFolderPath, Softpaq.INSTALL_CMD_FILENAME);
                // Precedence is CVASilentInstallOverride, then CVASilentInstall, then empty. When
                // the result is blank, no install command or bin pushd is written.
                string silCommand = String.IsNullOrEmpty(sol.CVASilentInstallOverride) ? (sol.CVASilentInstall == null ? string.Empty : sol.CVASilentInstall) : sol.CVASilentInstallOverride;
                // Any existing install.cmd is overwritten.
                using (StreamWriter sw = new StreamWriter(path: installPathFilename))
                {
                    sw.WriteLine("@echo off");

                    // Do we need elevated privilege?  Am I running as an Administrator?
                    Softpaq.WriteElevationLogicToBatch(sw);

                    sw.WriteLine();
                    sw.WriteLine("rem Switch to batch file directory");
                    // The stack depth is 1 here. It goes to 3 after the symbolic link logic, to 4
                    // inside bin, and each level is popped once, ending at 0 after :done.
                    sw.WriteLine("pushd %~dp0");                // Remember where I am: USB or PXE
                    // The value includes the surrounding quotes and the trailing backslash from
                    // %~dp0. Later lines use it without adding their own quotes.
                    sw.WriteLine(@"@set _HpSoftPaqPath=""%~dp0""");
                    sw.WriteLine();

                    // We always wrap the driver installation command within the symbolic link.
                    Softpaq.WriteSymbolicLinkLogicToBatch(sol, sw);

                    // Copy only the dependency comments from the CVA.  Commenting in case it fails to install for whatever reason,
                    // the script fails and the pack does not install
                    if (!string.IsNullOrEmpty(sol.CVASoftwareDependencies))
                    {
                        sw.WriteLine();
                        sw.WriteLine("rem Dependencies");
                        // Each dependency line is written as a rem comment, so CVA text can never
                        // run as a command. Trim also removes the carriage return left by
                        // splitting CRLF text on '\n'.
                        var depStrings = sol.CVASoftwareDependencies.Split('\n');
                        foreach (string dep in depStrings)
                        {
                            sw.WriteLine("rem " + dep.Trim());
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(silCommand))
                    {
                        sw.WriteLine();
                        
                        // Change directory to the bin folder where the actual file is in there.
                        sw.WriteLine("pushd " + Softpaq.EXTRACTED_SUBFOLDER);

                        // Actual driver installation command
                        sw.WriteLine(silCommand);
                        // The installer's exit code is captured before popd and the cleanup
                        // commands change ERRORLEVEL. It is restored as the script's exit code at
                        // the end.
                        sw.WriteLine("set _HpExitCode=%ERRORLEVEL%");

                        // Pop out from the bin
                        sw.WriteLine("popd");
                    }

                    // The cleanup is written whether or not an install command was emitted, so the
                    // pushd/popd pairs always balance.
                    Softpaq.WriteSymbolicLinkCleanUpToBatch(sw);

                    // Copy only the comments of the ERRORLEVEL. Just in case it fails to install for whatever reason,
                    // the script fails and the pack does not install
                    if (sol.CVAReturnCodes != null && sol.CVAReturnCodes.Length > 0)
                    {
                        sw.WriteLine();
                        sw.WriteLine("rem ERRORLEVEL");
                        foreach (var str in sol.CVAReturnCodes)
                        {
                            sw.WriteLine("rem " + str);
                        }
                    }

                    sw.WriteLine();
                    sw.WriteLine(":done");          // Give an exit point for the whole batch file
                    sw.WriteLine("popd");
                    // The saved installer exit code becomes the batch exit code. The helper
                    // variables are then cleared so they do not leak into the caller's
                    // environment.
                    sw.WriteLine(@"set ERRORLEVEL=%_HpExitCode%");
                    sw.WriteLine(@"@set _HpExitCode=");
                    sw.WriteLine(@"@set _HpNewPath=");
                    sw.WriteLine(@"@set _HpSoftPaqPath=");
                    sw.WriteLine("exit /b %ERRORLEVEL%");
                }

                // This is raised only after the file is fully written and closed by the using
                // block.
                sol.OnInstallScriptedCreated(installPathFilename);

                // Store the MD5 into the solution.  When the user builds the driverpack, we will check whether
                // the install.cmd has been modified before allowing it to proceed.
                using (MD5 md5 = MD5.Create())
                {
                    using (FileStream installCmdFile = File.OpenRead(installPathFilename))
                    {
                        // The hash bytes are stored as a string decoded with Encoding.Default.
                        // InstallCmdExistsAndUnmodified must convert the same way for the
                        // comparison to match.
                        sol.InstallCmdMD5 = Encoding.Default.GetString(md5.ComputeHash(installCmdFile));
                    }
                }

                return true;
            }
            catch
            {
                // An empty stored hash makes InstallCmdExistsAndUnmodified return false.
                sol.InstallCmdMD5 = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Write code that cleans up the symbolic link file used by an install command.
        /// </summary>
        /// <param name="sw"></param>
        private static void WriteSymbolicLinkCleanUpToBatch(StreamWriter sw)
        {
            // This pops the bin-less working folder pushed by the symbolic link logic. The current
            // directory must leave the link before rmdir can remove it.
            sw.WriteLine("popd");
            // rmdir on a directory symbolic link removes only the link. When mklink failed,
            // _HpNewPath points at the real Softpaq folder, and rmdir leaves it in place because
            // it is not empty.
            sw.WriteLine("rmdir %_HpNewPath%");             // Remove symbolic link, but not the folder if we didn't create the symbolic link
            // This pops the "%SystemDrive%\" push. The only entry left on the stack is the pushd
            // %~dp0, which is popped at :done.
            sw.WriteLine("popd");
        }

        /// <summary>
        /// Write code that setups a symbolic link file for an install command
        /// </summary>
        /// <param name="sol"></param>
        /// <param name="sw"></param>
        private static void WriteSymbolicLinkLogicToBatch(SolutionSoftpaq sol, StreamWriter sw)
        {
            // Make symbolic link
            sw.WriteLine("rem Make a symbolic link at the root of the system drive");
            sw.WriteLine(@"pushd ""%SystemDrive%\""");
            // The link is named after the Softpaq Id at the drive root. This keeps the installer's
            // working path short and stable whether the script runs from USB or PXE.
            sw.WriteLine(@"@set _HpNewPath=""" + sol.Info.Id + @"""");
            // mklink needs elevation, which is why the elevation block runs first. Any error
            // output is discarded because failure falls back to the real path below.
            sw.WriteLine(@">NUL 2>&1 mklink /D %_HpNewPath% %_HpSoftpaqPath%");
            sw.WriteLine(@"if %ERRORLEVEL% EQU 0 (");
            sw.WriteLine("	pushd \"%_HpNewPath%\"");
            sw.WriteLine("	Goto :continue");
            sw.WriteLine(") else (");
            sw.WriteLine("	pushd %_HpSoftpaqPath%");
            sw.WriteLine(" 	GoTo :skip");
            sw.WriteLine(")");
            sw.WriteLine(":skip");
            // On fallback, _HpNewPath is made equal to the real folder so the cleanup rmdir
            // targets a non-empty folder rather than an unrelated name.
            sw.WriteLine(@"@set _HpNewPath=%_HpSoftpaqPath%");
            sw.WriteLine(":continue");
        }

        /// <summary>
        /// Write code that elevates a batch file if needed
        /// </summary>
        /// <param name="sw"></param>
        private static void WriteElevationLogicToBatch(StreamWriter sw)
        {
            sw.WriteLine(@"rem Check if need elevation and handle if needed");
            // Querying this well-known SID hive succeeds only when elevated. Otherwise the script
            // writes a VBScript that relaunches this same file with "runas", then exits the
            // unelevated copy.
            sw.WriteLine(@">NUL 2>&1 REG.exe query ""HKU\S-1-5-19"" || (");
            sw.WriteLine(@"ECHO SET UAC = CreateObject ^ (""Shell.Application""^) > ""%TEMP%\Getadmin.vbs""");
            // Only the first batch argument (%1) is forwarded to the elevated relaunch.
            sw.WriteLine(@"ECHO UAC.ShellExecute ""%~f0"", ""%1"", """", ""runas"", 1 >> ""%TEMP%\Getadmin.vbs""");
            sw.WriteLine(@"""%TEMP%\Getadmin.vbs""");
            sw.WriteLine(@"DEL / f / q ""%TEMP%\Getadmin.vbs"" 2>NUL");
            sw.WriteLine(@"Exit / b");
            sw.WriteLine(@")");
        }

        /// <summary>
        /// Check whether the MD5 matches OR (missing, MD5 == String.Empty)
        /// </summary>
        /// <returns></returns>
        public bool InstallCmdExistsAndUnmodified(SolutionSoftpaq sol)
        {
            // This returns true only when a hash was stored, the file exists, and its current hash
            // equals the stored one.
            if (String.IsNullOrEmpty(sol.InstallCmdMD5) || !this.InstallCmdExists)
            {
                // Missing install.cmd is okay, but "modified" install.cmd is not
                return false;
            }

            // If ExtractedFolderPath is absolute, Path.Combine discards DirectoryName and the path
            // is used as is.
            string INSTALL_CMD_NAME_FULL = Path.Combine(this.FileInfo.DirectoryName, this.ExtractedFolderPath, Softpaq.INSTALL_CMD_FILENAME);
            string _currentInstallCmdMD5 = string.Empty;
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    using (FileStream installCmdFile = File.OpenRead(INSTALL_CMD_NAME_FULL))
                    {
                        _currentInstallCmdMD5 = Encoding.Default.GetString(md5.ComputeHash(installCmdFile));
                    }
                }
            }
            catch
            {
                // A read failure leaves an empty hash. Because the stored hash is known to be
                // non-empty here, the result is false.
                _currentInstallCmdMD5 = string.Empty;
            }

            return sol.InstallCmdMD5 == _currentInstallCmdMD5 ? true : false;
        }

        /// <summary>
        /// Find the offset to the CAB header
        /// </summary>
        /// <returns></returns>
        private long CabOffset()
        {
            // Every failure path, including exceptions, yields ERROR_GETTING_CABOFFSET (-1).
            // Callers only need to test for a positive offset.
            long cabOffset = ERROR_GETTING_CABOFFSET;
            try
            {
                using (FileStream fs = new FileStream(this.FileInfo.FullName, FileMode.Open, FileAccess.Read))
                {
                    using (BinaryReader br = new BinaryReader(fs))
                    {
                        int bufSize = Marshal.SizeOf(typeof(IMAGE_DOS_HEADER));
                        byte[] bufDOSHdr = new byte[bufSize];
                        // The bytes are pinned so Marshal.PtrToStructure can read them in place.
                        // The handle must be freed before the next Alloc reuses the variable.
                        GCHandle gchDOSHdr = GCHandle.Alloc(br.ReadBytes(bufSize), GCHandleType.Pinned);

                        IMAGE_DOS_HEADER dosHeader = (IMAGE_DOS_HEADER)Marshal.PtrToStructure(
                            gchDOSHdr.AddrOfPinnedObject(),
                            typeof(IMAGE_DOS_HEADER));

                        gchDOSHdr.Free();

                        // Skip past the DOS Header and its skip block (aka stub code program)
                        // NOTICE: starting to get really specific now with the structure and R/W of the .exe file structure...

                        // Validate e_magic: MZ
                        if (dosHeader.e_magic[0] != 'M' || dosHeader.e_magic[1] != 'Z')
                        {
                            return Softpaq.ERROR_GETTING_CABOFFSET;
                        }

                        // e_lfanew is the file offset of the NT headers. The read below is only
                        // meaningful after this seek.
                        fs.Seek(dosHeader.e_lfanew, SeekOrigin.Begin);

                        // The PE32 layout is assumed here. The SizeOfImage and SectionAlignment
                        // values below are taken from that layout.
                        bufSize = Marshal.SizeOf(typeof(IMAGE_NT_HEADERS32));
                        byte[] bufPEHdr = new byte[bufSize];
                        gchDOSHdr = GCHandle.Alloc(br.ReadBytes(bufSize), GCHandleType.Pinned);

                        IMAGE_NT_HEADERS32 ioh = (IMAGE_NT_HEADERS32)Marshal.PtrToStructure(
                            gchDOSHdr.AddrOfPinnedObject(),
                            typeof(IMAGE_NT_HEADERS32));

                        gchDOSHdr.Free();

                        // PE Signature = "PE\0\0"
                        if (ioh.Signature != Softpaq.IMAGE_NT_SIGNATURE)
                        {
                            return Softpaq.ERROR_GETTING_CABOFFSET;
                        }

                        /* We have found the IOH, and the next chuck of bytes will hold the PE32/PE32+ header
                         *  http://www.microsoft.com/whdc/system/platform/firmware/PECOFF.mspx
                         *  BaseOfData, ImageBase, First Section Header (.text), and then the data.
                        */

                        // The PE32 file extends to include the Image File Header (IFH), optional header, directory table,
                        // and section headers (which includes data descriptions), and the first part of the .data section
                        // in our case the Data is a CAB file.

                        // We need to search for the signature in the first part after the PE char[4]
                        if (ioh.OptionalHeader.SizeOfImage < (ioh.OptionalHeader.SectionAlignment * 2))
                        {
                            return Softpaq.ERROR_GETTING_CABOFFSET;
                        }
                        // Both operands are uint, so the subtraction is done unsigned. The guard
                        // above keeps it from wrapping. For SizeOfImage 0x40000 and
                        // SectionAlignment 0x1000, the search starts at 0x3E000.
                        cabOffset = ioh.OptionalHeader.SizeOfImage - (ioh.OptionalHeader.SectionAlignment * 2);

                        //since some binary files may have large pads after the .data section, lets search in chunks
                        //for the cab header signature
                        uint stopsearch = (ioh.OptionalHeader.SizeOfImage + (ioh.OptionalHeader.SectionAlignment * 32));
                        // The search window runs from two alignments before the image end to 32
                        // alignments past it. With the numbers above that is 0x3E000 up to
                        // 0x60000, scanned one byte at a time.
                        uint sig = 0;
                        for (; cabOffset < stopsearch; cabOffset++)
                        {
                            fs.Seek(cabOffset, SeekOrigin.Begin);
                            // The uint is read little-endian and compared to the CAB header magic.
                            // If the window runs past the end of the file, ReadUInt32 throws and
                            // the catch below returns ERROR_GETTING_CABOFFSET.
                            sig = br.ReadUInt32();
                            if (sig == Softpaq.CAB_SIGNATURE)
                            {
                                fs.Seek(cabOffset, SeekOrigin.Begin);
                                break;
                            }
                        }
                        //did we find it?
                        if (sig != Softpaq.CAB_SIGNATURE)
                        {
                            return Softpaq.ERROR_GETTING_CABOFFSET;
                        }
                    }
                }

                // On success this is the absolute file offset of the CAB header. The callers treat
                // only a value above zero as usable.
                return cabOffset;
            }
            catch
            {
                // Don't want client code to check what it is...
                return Softpaq.ERROR_GETTING_CABOFFSET;
            }
        }

        /// <summary>
        /// Get a string about the return code
        /// </summary>
        /// <param name="retCode"></param>
        /// <param name="cvaRetCodes"></param>
        /// <param name="successful"></param>
        /// <param name="rebootRequired"></param>
        /// <returns></returns>
        public static string InstallReturnCodeString(int retCode, string[] cvaRetCodes, out bool successful, out bool rebootRequired)
        {
            successful = false;
            rebootRequired = false;

            // Success every so often
            if ((int)retCode == 0)
            {
                successful = true;
                return Strings.INSTALLED_SUCCESSFULLY;
            }

            // Because the zero case has already returned, any code reaching here with no CVA codes
            // reports a generic failure.
            if (cvaRetCodes == null || cvaRetCodes.Length < 1)
            {
                // Not knowing what these return codes are mean, generic fail
                if ((int)retCode != 0)
                {
                    return Strings.INSTALLATION_FAILED;
                }
            }

            int rc;
            foreach (var str in cvaRetCodes)
            {
                // Entries have the form "code:SUCCESS-or-other:KEY=text". The split is limited to
                // 3 parts so colons inside the text are kept. For example,
                // "3010:SUCCESS:REBOOT=Reboot required" gives successful and rebootRequired both
                // true and returns "Reboot required".
                var sa = str.Split(new char[] { ':' }, 3);
                if (sa == null || sa.Length < 3)
                {
                    continue;
                }

                if (Int32.TryParse(sa[0], out rc))
                {
                    if (rc != retCode)
                    {
                        continue;
                    }

                    // The flag is set before the '=' check. A matching entry without '=' can
                    // therefore leave successful true while the search continues.
                    if (String.Compare(sa[1].Trim(),"SUCCESS",true) == 0)
                    {
                        successful = true;
                    }

                    var sa2 = sa[2].Split(new char[] { '=' }, 2);
                    if (sa2 == null || sa2.Length < 2)
                    {
                        continue;
                    }
                    
                    string val = sa2[0].Trim();
                    if (String.Compare(val,"REBOOT",true) == 0)
                    {
                        rebootRequired = true;
                    }

                    return sa2[1].Trim();
                }
            }

            // Null means no usable entry matched retCode. The out flags may still have been set.
            return null;
        }

        #endregion

        #region Virtual Properties
        /// <summary>
        /// Checks the embedded signatures of IXVEVO Softpaqs
        /// Structure stored in PKCS#7 format http://en.wikipedia.org/wiki/PKCS_7 
        /// </summary>
        public bool IsSignedByHP
        {
            get
            {
                bool hpSigned = false;

                // Both results are reset on every read, so they describe only the most recent
                // evaluation.
                this.IsSignedByHPResult = IntegrityResults.NoError;
                this.IsSignedByHPExceptionErr = string.Empty;
                try
                {
                    // Exception will be thrown if the file does not 
                    // have an Authenticode/embedded certificate signature.
                    X509Certificate x509 = X509Certificate.CreateFromSignedFile(this.FileInfo.FullName);
                    X509Certificate2 pkcs7cert = new X509Certificate2(x509);

                    X509Chain chain = new X509Chain();
                    // Online revocation checking can make each read of this property perform
                    // network requests.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    // Certificates outside their validity period are not rejected on time grounds
                    // alone.
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;

                    // Check whether it is from IXVEVO
                    hpSigned = false;
                    // The checks run in order: the subject organization first, then the
                    // Authenticode signature, then the chain. Each failure records its own
                    // IntegrityResults value.
                    foreach (string companyName in HP_ORG_COMPANY_NAMES)
                    {
                        // Build entire string - organization then comma - to avoid comparing to e.g., 'O=Hp Institute of Tech,'
                        if (x509.Subject.Contains($"O={companyName},"))
                        {
                            hpSigned = true;
                            break;
                        }
                    }
                        
                    if (hpSigned)
                    {
                        //  Additional check to prevent replay attack!
                        //  Uses the internal WinTrust.cs (e.g., WinVerifyTrust())
                        hpSigned = WinTrust.VerifyEmbeddedSignature(this.FileInfo.FullName);
                        if (!hpSigned)
                        {
                            this.IsSignedByHPResult = IntegrityResults.AuthenticodeFailed;
                        }
                        else
                        {
                            //  Additional check
                            //  Build the X509Chain to validate the certificate
                            hpSigned = chain.Build(pkcs7cert);
                            if (!hpSigned)
                            {
                                this.IsSignedByHPResult = IntegrityResults.CertificateChainFailed;
                                // Secondary check.. see if it is only offline revocation, which for our purposes we would like to allow
                                if (chain.ChainStatus != null)
                                {
                                    // One OfflineRevocation entry in ChainStatus is enough to turn
                                    // the chain failure back into NoError, whatever other statuses
                                    // are present.
                                    foreach (X509ChainStatus status in chain.ChainStatus)
                                    {
                                        // WHY: IXVEVO CodeSigning firewall rules prevent embedded certificates from perform a revocation check.  Thus
                                        // anything tool invoking us will fail because of networking trouble (and not that the certificate chain is bad)
                                        if (status.Status == X509ChainStatusFlags.OfflineRevocation)
                                        {
                                            this.IsSignedByHPResult = IntegrityResults.NoError;
                                            hpSigned = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        this.IsSignedByHPResult = IntegrityResults.InvalidCompany;
                    }
                }
                catch (Exception ex)
                {
                    hpSigned = false;
                    this.IsSignedByHPResult = IntegrityResults.ExceptionOccurred;

                    // This will be catpured into another string so client codes don't see this content.
                    this.IsSignedByHPExceptionErr = ex.Message;
                }

                return hpSigned;
            }
        }

        /// <summary>
        /// Checks the format of the Softpaq filename 
        /// SPAABBB.exe where AA is the number of SoftPaqs / 500 and BBB is the LAST SoftPaq number in the group, e.g., SP17000.exe
        /// </summary>
        public bool IsValidFilename
        {
            get
            {
                try
                {
                    // The name is lowercased before the StartsWith test, which is why FILE_PREFIX
                    // must be lowercase.
                    if (!this.FileInfo.Name.ToLower().StartsWith(FILE_PREFIX))
                    {
                        return false;
                    }

                    // Allow validation with 5 or 6 digit numbers
                    Regex R = new Regex(
                        String.Format("{0}\\d{{5,6}}{1}", FILE_PREFIX, FILE_EXTENSION),
                        RegexOptions.IgnoreCase);
                    // This accepts 5 or 6 digits, case-insensitive. "sp17000.exe" and
                    // "SP123456.EXE" pass, while "sp1234.exe" fails.
                    return R.Matches(this.FileInfo.Name).Count > 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Check whether the structure folder exists, thereby assuming the SoftPaq is extracted.
        /// </summary>
        public bool IsExtracted
        {
            get
            {
                if (String.IsNullOrEmpty(this.ExtractedFolderPath))
                {
                    return false;
                }
                return Directory.Exists(Path.Combine(this.ExtractedFolderPath,
                    Softpaq.EXTRACTED_SUBFOLDER));
            }
        }

        /// <summary>
        /// Check whether the INSTALL_CMD file exists
        /// </summary>
        public bool InstallCmdExists
        {
            get
            {
                if (string.IsNullOrEmpty(this.ExtractedFolderPath))
                {
                    return false;
                }

                return File.Exists(Path.Combine(
                    this.ExtractedFolderPath,
                    Softpaq.INSTALL_CMD_FILENAME));
            }
        }

        /// <summary>
        /// This returns an empty string when either part is null or empty.
        /// </summary>
        public static string ExtractedFolderNameFormatted(string spId, string spName)
        {
            // Special characters removed like forward slashes, counter forward slashes, exclamation points, etc.
            // All dash is removed.
            // All spaces are removed.
            // This is a circular dependency with SoftpaqHelper.  It is easier to maintain at two places
            // then re-arrange the architecture.
            if (string.IsNullOrEmpty(spId) || string.IsNullOrEmpty(spName))
            {
                return string.Empty;
            }

            // For example, spId "17000" and name "Audio Driver - Win10" give
            // "17000_AudioDriverWin10".
            string normalizedDescription = new string(
                spName.Where(c => !Softpaq.InvalidSoftpaqFolderNameChars.Contains(c)).ToArray());

            return spId + "_" + normalizedDescription;
        }


        /// <summary>
        /// Characters to strip from the Softpaq Name to create a suffix to the filepath.
        /// This is circular dependency with SoftpaqHelper. We need unique set of 
        /// Softpaq characters from both the Filenames and the Names so we end up
        /// duplicating the code that creates the array.
        /// </summary>
        public static Char[] InvalidSoftpaqFolderNameChars
        {
            get
            {
                // The array is built lazily without a lock. Concurrent first calls may each build
                // it, but they produce identical contents.
                if (_InvalidSoftpaqFolderNameChars == null)
                {
                    _InvalidSoftpaqFolderNameChars = Path.GetInvalidFileNameChars().Concat(new char[] { '-', ' ' }).ToArray<Char>();
                }
                return _InvalidSoftpaqFolderNameChars;
            }
        }
        #endregion

        #region Static methods
        public static string Uri(string spId, bool addFileExtension = true, bool useHttp = false)
        {
            if (string.IsNullOrEmpty(spId))
            {
                return (null);
            }

            uint spNum;
            if (UInt32.TryParse(spId, out spNum))
            { 
                // Only digit strings that fit a uint are accepted. Anything else, including a
                // value that already carries the "sp" prefix, returns null.
                return (Softpaq.Uri(spNum, addFileExtension ? Softpaq.FILE_EXTENSION : null, useHttp));
            }

            return null;
        }

        public static string Uri(string spId, out string cvaUri, out string htmlUri, bool useHttp = false)
        {
            // If spId is invalid, sourceUri is null and Path.ChangeExtension then returns null for
            // both out values.
            string sourceUri = Softpaq.Uri(spId, true, useHttp);
            cvaUri = Path.ChangeExtension(sourceUri, Softpaq.CVA_FILE_EXTENSION);
            htmlUri = Path.ChangeExtension(sourceUri, Softpaq.HTML_FILE_EXTENSION);
            return sourceUri;
        }

        public static string Uri(uint spNum, string fileExtension, bool useHttp = false)
        {
            //  KnowledgeBase NOTE:The URL Path is any 500 consecutive.  E.g., SP25(001-500) SP25(501-1000).
            uint firstID = ((((spNum - 1) / 500) * 500) + 1);    // Integer math
            // spNum is expected to be at least 1, since both bounds subtract 1 in unsigned
            // arithmetic.
            uint lastID = (((spNum - 1) / 500 + 1) * 500);       // Integer math

            string httpOrFtp = useHttp ? "https" : "ftp";

            string fullUrl = String.Format("{0}://{1}{2}{3}-{4}/{5}{6}{7}",
                httpOrFtp,
                UrlRepository,
                Softpaq.FILE_PREFIX,
                firstID.ToString(),
                lastID.ToString(),
                Softpaq.FILE_PREFIX,
                spNum.ToString(),
                String.IsNullOrEmpty(fileExtension) ? String.Empty : fileExtension);

            return fullUrl;
        }

        public static string Filenames(string spNumber, out string cvaFilename, out string htmlFilename)
        {
            // spNumber is used verbatim. For example, "17000" gives "sp17000.exe", "sp17000.cva"
            // and "sp17000.html".
            string spFilename = String.Format("{0}{1}{2}",
                Softpaq.FILE_PREFIX,
                spNumber,
                Softpaq.FILE_EXTENSION);
            cvaFilename = Path.ChangeExtension(spFilename, Softpaq.CVA_FILE_EXTENSION);
            htmlFilename = Path.ChangeExtension(spFilename, Softpaq.HTML_FILE_EXTENSION);

            return (spFilename);
        }

        #endregion
    }
}
