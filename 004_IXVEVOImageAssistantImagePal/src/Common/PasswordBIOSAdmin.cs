using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// The BIOS administrator password handed to BIOS and firmware SoftPaqs as a password file (-p&lt;file&gt;).
    /// The file comes, in this order, from a given password file (/BIOSPwdFile:), from the encoded file data
    /// (/BIOSPwdData:, base64), from the encoder behind the /ipc: channel, or else it is written protected
    /// for this machine.
    /// </summary>
    public class PasswordBIOSAdmin : IDisposable
    {
        /// <summary>
        /// What the password is used for
        /// </summary>
        public enum Usage
        {
            None,
            Set,        // set a new BIOS password
            WithSPM,    // Secure Platform Management: no password file
            WithoutSPM  // the current BIOS password authorises the update
        }

        private SecureString _currentPassword;
        private SecureString _newPassword;
        private readonly List<string> _createdFiles = new List<string>();

        public PasswordBIOSAdmin(Usage usage, SecureString currentPassword, SecureString newPassword)
        {
            For = usage;
            _currentPassword = currentPassword;
            _newPassword = newPassword;
        }

        public Usage For { get; }

        public string CurrentPwdFileName
        {
            get { return "currentbiossetuppwd.bin"; }
        }

        public string NewPwdFileName
        {
            get { return "newbiossetuppwd.bin"; }
        }

        private string PwdFileName
        {
            get { return For == Usage.Set ? NewPwdFileName : CurrentPwdFileName; }
        }

        private SecureString Password
        {
            get { return For == Usage.Set ? _newPassword : _currentPassword; }
        }

        /// <summary>
        /// Creates the password file in the folder
        /// </summary>
        /// <param name="folder">Destination folder</param>
        /// <param name="ipc">Channel to the encoder of the calling process, or null</param>
        /// <param name="pwdFile">An existing password file to use instead, or null</param>
        public void CreatePasswordFile(string folder, InterProc ipc, string pwdFile = null)
        {
            if (For == Usage.None || For == Usage.WithSPM)
            {
                return;
            }

            string destination = Path.Combine(folder, PwdFileName);
            Directory.CreateDirectory(folder);

            if (!string.IsNullOrEmpty(pwdFile) && File.Exists(pwdFile))
            {
                if (!string.Equals(Path.GetFullPath(pwdFile), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(pwdFile, destination, true);
                }
                Remember(destination);
                return;
            }

            SecureString password = Password;
            if (password == null || password.Length == 0)
            {
                Logger.Default.WriteLine("No BIOS administrator password given, password file '{0}' not created", destination);
                return;
            }

            byte[] fileData = null;
            string clear = null;
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                clear = Marshal.PtrToStringUni(ptr);
                if (ipc != null)
                {
                    fileData = ipc.Request(clear);
                }
                if (fileData == null || fileData.Length == 0)
                {
                    byte[] data = Encoding.Unicode.GetBytes(clear);
                    fileData = ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
                    Array.Clear(data, 0, data.Length);
                }
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }

            File.WriteAllBytes(destination, fileData);
            Remember(destination);
            Logger.Default.WriteLine("BIOS password file '{0}' created", destination);
        }

        /// <summary>
        /// Writes the password file from its encoded data (/BIOSPwdData:, base64)
        /// </summary>
        public void WritePasswordFile(string folder, string pwdData)
        {
            if (string.IsNullOrEmpty(pwdData))
            {
                return;
            }

            Directory.CreateDirectory(folder);
            string destination = Path.Combine(folder, PwdFileName);
            File.WriteAllBytes(destination, Convert.FromBase64String(pwdData));
            Remember(destination);
            Logger.Default.WriteLine("BIOS password file '{0}' written", destination);
        }

        /// <summary>
        /// Copies the password file(s) created into another folder
        /// </summary>
        public void CopyTo(string folder)
        {
            foreach (string file in _createdFiles)
            {
                if (File.Exists(file))
                {
                    Directory.CreateDirectory(folder);
                    string destination = Path.Combine(folder, Path.GetFileName(file));
                    if (!string.Equals(Path.GetFullPath(file), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(file, destination, true);
                    }
                }
            }
        }

        private void Remember(string file)
        {
            if (!_createdFiles.Contains(file))
            {
                _createdFiles.Add(file);
            }
        }

        public void Dispose()
        {
            _currentPassword?.Dispose();
            _newPassword?.Dispose();
            _currentPassword = null;
            _newPassword = null;
        }
    }
}
