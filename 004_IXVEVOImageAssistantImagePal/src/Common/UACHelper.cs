/*
 * Checks whether the current Windows identity is in the built-in Administrators role, which under
 * UAC holds only for an elevated token.
 */
using System;
using System.Security.Principal;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// User Account Control helpers
    /// </summary>
    public static class UACHelper
    {
        /// <summary>
        /// True when this process runs with administrator rights
        /// </summary>
        public static bool IsProcessElevated
        {
            get
            {
                // Any failure while reading the identity is logged and reported as not elevated
                // instead of being thrown.
                try
                {
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Default.WriteLine("Unable to determine whether the process is elevated: {0}", ex.Message);
                    return false;
                }
            }
        }
    }
}
