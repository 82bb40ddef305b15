using System;
using System.Runtime.InteropServices;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Platform calls of the application
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Always On Always Connected (Connected Standby / Modern Standby) support
        /// </summary>
        internal static class AOAC
        {
            private const int SystemPowerCapabilities = 4;
            private const uint STATUS_SUCCESS = 0;

            // SYSTEM_POWER_CAPABILITIES: AoAc is the 21st BOOLEAN (byte) of the structure
            private const int SYSTEM_POWER_CAPABILITIES_SIZE = 76;
            private const int AOAC_OFFSET = 20;

            [DllImport("powrprof.dll", SetLastError = true)]
            private static extern uint CallNtPowerInformation(int informationLevel, IntPtr inputBuffer, int inputBufferLength,
                                                              IntPtr outputBuffer, int outputBufferLength);

            /// <summary>
            /// True if the power capabilities of this computer report AOAC (connected standby)
            /// </summary>
            public static bool IsSupported()
            {
                IntPtr buffer = Marshal.AllocHGlobal(SYSTEM_POWER_CAPABILITIES_SIZE);
                try
                {
                    uint status = CallNtPowerInformation(SystemPowerCapabilities, IntPtr.Zero, 0, buffer, SYSTEM_POWER_CAPABILITIES_SIZE);
                    return status == STATUS_SUCCESS && Marshal.ReadByte(buffer, AOAC_OFFSET) != 0;
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
                {
                    // not Windows
                    return false;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
    }
}
