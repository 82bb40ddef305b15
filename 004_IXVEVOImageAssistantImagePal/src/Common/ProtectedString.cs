using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Encrypts the passwords kept in the settings with the Windows data protection API (current user scope).
    /// The encrypted form is a base64 string.
    /// </summary>
    public static class ProtectedString
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("IXVEVO.ImageAssistant.ImagePal");

        public static string Encrypt(SecureString value)
        {
            if (value == null || value.Length == 0)
            {
                return string.Empty;
            }

            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Encrypt(Marshal.PtrToStringUni(ptr));
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        public static string Encrypt(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            byte[] data = Encoding.Unicode.GetBytes(value);
            try
            {
                return Convert.ToBase64String(ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
            }
            finally
            {
                Array.Clear(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Decrypts a value written by Encrypt. Returns an empty SecureString when there is nothing to decrypt
        /// or the value cannot be decrypted (e.g. it was encrypted by another user).
        /// </summary>
        public static SecureString Decrypt(string encrypted)
        {
            SecureString result = new SecureString();
            if (string.IsNullOrEmpty(encrypted))
            {
                return result;
            }

            byte[] data = null;
            try
            {
                data = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), Entropy, DataProtectionScope.CurrentUser);
                char[] chars = Encoding.Unicode.GetChars(data);
                foreach (char c in chars)
                {
                    result.AppendChar(c);
                }
                Array.Clear(chars, 0, chars.Length);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                Logger.Default.WriteLine("Unable to decrypt a protected setting: {0}", ex.Message);
                result.Clear();
            }
            finally
            {
                if (data != null)
                {
                    Array.Clear(data, 0, data.Length);
                }
            }
            return result;
        }
    }
}
