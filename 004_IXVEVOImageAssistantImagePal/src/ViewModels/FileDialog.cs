/*
 * Finds the user's Downloads folder and shows the application's file and folder dialogs. The
 * Downloads folder comes from the shell's known-folder call and falls back to a folder under the
 * user profile where that call is not available. Open and save dialogs are owned by the main
 * window when it is visible. Default save names are first cleaned of characters that are not
 * allowed in file names. The configuration helpers add filters and default names from the Strings
 * resources.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// The open, save and folder dialogs of the application. Each returns the path chosen, or null when cancelled.
    /// </summary>
    public static class FileDialog
    {
        private static readonly Guid FOLDERID_Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>
        /// Returns an HRESULT, where 0 is S_OK, and passes back a string buffer that the caller
        /// must release with CoTaskMemFree.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        /// <summary>
        /// The user's Downloads folder
        /// </summary>
        public static string ShellDownloadFolder
        {
            get
            {
                try
                {
                    IntPtr path;
                    // Only a zero result gives a path; a failing HRESULT falls through to the
                    // profile-based path below.
                    if (SHGetKnownFolderPath(FOLDERID_Downloads, 0, IntPtr.Zero, out path) == 0)
                    {
                        try
                        {
                            return Marshal.PtrToStringUni(path);
                        }
                        finally
                        {
                            // Runs after the buffer has been copied into a managed string, and
                            // also when the copy throws, so the shell's buffer is always released.
                            Marshal.FreeCoTaskMem(path);
                        }
                    }
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
                {
                    // not on Windows: fall back to the profile folder
                }
                // For example, a profile folder of /home/u gives /home/u/Downloads.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }

        public static string GetSaveFilename(string filter, string title, string defaultFilename)
        {
            // OverwritePrompt asks before an existing file is replaced; AddExtension appends the
            // filter's extension when the user types a name without one.
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = filter,
                FileName = SafeFilename(defaultFilename),
                OverwritePrompt = true,
                AddExtension = true
            };
            // A null or empty title keeps the dialog's own default title.
            if (!string.IsNullOrEmpty(title))
            {
                dlg.Title = title;
            }
            return Show(dlg) ? dlg.FileName : null;
        }

        public static string GetOpenFilename(string filter, string title, string defaultFile)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = filter,
                CheckFileExists = true
            };
            if (!string.IsNullOrEmpty(title))
            {
                dlg.Title = title;
            }
            // The default file's folder becomes the start folder only when it exists, but its file
            // name is always prefilled: "C:\x\a.xml" with no folder C:\x still suggests a.xml.
            if (!string.IsNullOrEmpty(defaultFile))
            {
                string folder = Path.GetDirectoryName(defaultFile);
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    dlg.InitialDirectory = folder;
                }
                dlg.FileName = Path.GetFileName(defaultFile);
            }
            return Show(dlg) ? dlg.FileName : null;
        }

        /// <summary>
        /// Chooses a target or reference configuration (captured image XML)
        /// </summary>
        public static string GetConfigurationFile(string title)
        {
            return GetOpenFilename(Strings.FILEDIALOG_CONFIG_FILTER, title, null);
        }

        /// <summary>
        /// Chooses the zip file the target and reference configurations are saved into
        /// </summary>
        public static string GetSaveConfigurationFilesZip(string title, string productName)
        {
            // For example, a null or empty productName gives "Configurations.zip", and a null
            // title gives Strings.CONFIG_FILES_ZIP_HPIA.
            string name = string.IsNullOrEmpty(productName) ? "Configurations" : productName;
            return GetSaveFilename(Strings.FILEDIALOG_CONFIGZIP_FILTER, title ?? Strings.CONFIG_FILES_ZIP_HPIA, name + ".zip");
        }

        /// <summary>
        /// Chooses a folder
        /// </summary>
        public static string GetSaveFolder(string description)
        {
            // A Windows Forms dialog that is disposed by the using block; unlike Show, it is given
            // no owner window.
            using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = description,
                ShowNewFolderButton = true
            })
            {
                return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        private static bool Show(Microsoft.Win32.CommonDialog dlg)
        {
            // The dialog gets the main window as owner only when there is one and it is shown;
            // otherwise it opens with no owner. ShowDialog returns a nullable bool, and both null
            // and false count as cancelled.
            Window owner = Application.Current?.MainWindow;
            return (owner != null && owner.IsVisible ? dlg.ShowDialog(owner) : dlg.ShowDialog()) == true;
        }

        private static string SafeFilename(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            // Each invalid character becomes '_', so "Elite/800" becomes "Elite_800".
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }
    }
}
