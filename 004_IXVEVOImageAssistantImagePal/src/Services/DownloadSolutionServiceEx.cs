/*
 * Runs the download in a modal progress window owned by the main window, then copies its result
 * lists back to the caller. Afterwards it can write a batch script that installs each suitable
 * package one after another. Every package gets its own block in the script, and the script file
 * is removed again if no package qualified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using static IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;
using IXVEVO.ImageAssistant.ImagePal.Views;

namespace IXVEVO.ImageAssistant.ImagePal.Services
{
    internal class DownloadSolutionServiceEx :
        DownloadSolutionService
    {
        /// <summary>
        /// Blocks until the progress dialog closes, showing a wait cursor the whole time. The ref
        /// lists are replaced by the dialog's lists, not appended to. The result is true unless the
        /// dialog was cancelled.
        /// </summary>
        public override bool DownloadSolutions
        (
            Recommendations downloadList,
            string downloadFilepath,
            JobOperation jobOperation,
            ref List<SolutionSoftpaq> successfullyDownloaded,
            ref List<SolutionSoftpaq> failedToDownload,
            bool cvaHtmlOnly=false,
            PasswordBIOSAdmin biosAdminPassword = null,
            bool moveFiles=true
        )
        {
            var mainWindow = (MainWindow)Application.Current.MainWindow;
            // The request settings come from the workflow of the main view model that is currently
            // active.
            var wparm = new WebRequestParam(
                ViewModelLocator.Locator.MainViewModel.CurrentWorkFlow.WorkFlow, true);

            using (new WaitCursor())
            {
                using (var dlg = new GetSolutionProgressWnd(
                    Resources.Strings.GETTING_SOLUTIONS,
                    downloadList,
                    downloadFilepath,
                    biosAdminPassword,
                    jobOperation, wparm, cvaHtmlOnly, moveFiles))
                {
                    dlg.Owner = mainWindow;
                    dlg.ShowDialog();
                    successfullyDownloaded = dlg.SuccessfullyDownloaded;
                    failedToDownload = dlg.FailedToDownload;
                    return !dlg.Cancelled;
                }
            }
        }

        /// <summary>
        /// No script is written when sols is null or the operation is DownloadAndInstall.
        /// </summary>
        public override void DoCreateInstallAllScript(
            SolutionSoftpaq[] sols,
            JobOperation jobOperation,
            string downloadFolder)
        {
            if (sols == null ||
                jobOperation == JobOperation.DownloadAndInstall)
                return;

            var s = CfgSettings.Default;
            // Returns the script path and, through downPath, the folder that every package path in
            // the script is made relative to.
            var cmdPath = s.InstallAllFilePath(downloadFolder, out var downPath);

            var count = 0;

            // The StreamWriter creates the script file or overwrites an existing one before any
            // package is checked.
            using (var sw = new StreamWriter(cmdPath))
            {
                sw.WriteLine("@echo off");
                sw.WriteLine();
                sw.WriteLine("rem Switch to batch file directory");
                // pushd "%~dp0" makes the relative paths resolve from the script's own folder,
                // wherever the script is started from. The popd in the footer undoes it.
                sw.WriteLine("pushd \"%~dp0\"");

                foreach (var sp in sols)
                {
                    // Packages that are not SSM-compliant never get an entry.
                    if (!sp.IsSSMCompliant)
                        continue;

                    // The lowercased id names both the expected executable and the default extract
                    // folder. For example, id "SP123" gives sp123.exe.
                    var id = sp.Info.Id.ToLower();

                    // Relative path from the script folder to the package's download folder for
                    // DownloadOnly, or to its unpack folder for any other operation.
                    var extPath =
                        ReportHTML.RelativePath(downPath,
                            jobOperation == JobOperation.DownloadOnly
                                ? s.DownloadFolder(sp, downloadFolder, false)
                                : s.UnpackFolder(sp, null, false, downloadFolder));

                    var downPath2 = s.DownloadFolder(sp, downloadFolder, false);

                    // For a package kept in a subfolder, the subfolder is added to the absolute
                    // download path and put in front of the relative path.
                    if (sp.DownloadSubFolder != null)
                    {
                        downPath2 = Path.Combine(downPath2, sp.DownloadSubFolder);
                        extPath = Path.Combine(sp.DownloadSubFolder, extPath);
                    }


                    // A package gets an entry only if one of two cases holds. Under
                    // DownloadAndExtract, its unpack folder must already contain install.cmd.
                    // Under DownloadOnly, <id>.exe must exist in the download folder, a
                    // silent-install command must be set, and CreateInstallScript must be true.
                    // Any other operation never qualifies.
                    var create = (jobOperation == JobOperation.DownloadAndExtract &&
                                  File.Exists(Path.Combine(sp.UnpackFolderPath, "install.cmd")))
                                 || (jobOperation == JobOperation.DownloadOnly &&
                                     File.Exists(Path.Combine(downPath2, id + ".exe")) &&
                                     !string.IsNullOrEmpty(sp.CVASilentInstall) &&
                                     sp.CreateInstallScript);

                    if (!create)
                        continue;

                    // The count of written entries decides at the end whether the script is kept.
                    ++count;

                    sw.WriteLine();
                    sw.WriteLine("echo " + string.Format(Strings.INSTALLING_SOLUTION_FMT, sp.Info.Name));

                    if (jobOperation == JobOperation.DownloadOnly)
                    {
                        // If the relative path is empty, the package extracts to
                        // %SystemDrive%\SWSetup\<id>. The folder is passed after -f.
                        var extractPath = string.IsNullOrEmpty(extPath)
                            ? "%SystemDrive%\\SWSetup\\" + id
                            : extPath;

                        var passwordBin = Path.Combine(downPath2, "currentbiossetuppwd.bin");
                        sw.WriteLine(id + ".exe -s -e -f \"" + extractPath + "\"");

                        // The password-file copy line is written only when the package needs the
                        // BIOS admin password and the file existed when the script was generated.
                        // At run time the line checks for the file again and hides its output.
                        var passwordProtected = sp.BIOSAdminPasswordRequired && File.Exists(passwordBin);

                        if (passwordProtected)
                        {
                            sw.WriteLine("if exist \"" + "currentbiossetuppwd.bin" +
                                         "\" copy \"" + "currentbiossetuppwd.bin" + "\" \"" +
                                         Path.Combine(extractPath, "currentbiossetuppwd.bin") + "\" >NUL " +
                                         " 2>NUL");
                        }

                        sw.WriteLine("pushd \"" + extractPath + "\"");
                        // An override command is used in place of the CVA silent-install command
                        // when one is set.
                        sw.WriteLine((sp.CVASilentInstallOverride ?? sp.CVASilentInstall) ?? string.Empty);
                        sw.WriteLine("popd");
                    }
                    else
                    {
                        if (jobOperation == JobOperation.DownloadAndExtract)
                        {
                            // DownloadAndExtract packages run their own install.cmd from inside
                            // their extracted folder.
                            sw.WriteLine("pushd \"" + extPath + "\"");
                            sw.WriteLine("call install.cmd");
                            sw.WriteLine("popd");
                        }
                    }
                }

                // The footer restores the directory that the header pushed.
                sw.WriteLine();
                sw.WriteLine(":done");
                sw.WriteLine("popd");
            }

            // A script with no package entries is deleted. Any error during the delete is ignored,
            // so the method never fails at this step.
            if (count == 0)
            {
                try
                {
                    File.Delete(cmdPath);
                }
                catch
                {
                }
            }
        }
    }
}
