/*
 * Opens the debug log, reads a zip path, username and password from positional arguments, hands
 * them to Uploader.BrowserUpload, and turns the result into an exit code: 0 on success, -1
 * otherwise.
 */
namespace AutoUpload
{
    using System;
    using System.IO;

    internal class Program
    {
        private static int FILEPATH_ARG_INDEX = 0;
        private static int USERNAME_ARG_INDEX = 1;
        private static int PASSWORD_ARG_INDEX = 2;

        /// <summary>
        /// The log goes in the working directory, and Open deletes any earlier copy.
        /// </summary>
        private static string DEBUG_LOG_NAME = Path.Combine(System.Environment.CurrentDirectory, "QuateNex_debug.log");

        private static int Main(string[] args)
        {
            DebugLog.Open(DEBUG_LOG_NAME);

            try
            {
                // With fewer than three arguments, indexing throws here and the catch returns -1.
                string zipFilePath = args[FILEPATH_ARG_INDEX];
                string username = args[USERNAME_ARG_INDEX];
                string password = args[PASSWORD_ARG_INDEX];

                if (Uploader.BrowserUpload(zipFilePath, username, password))
                {
                    DebugLog.Write("Upload successful");
                    return 0;
                }

                return -1;
            }
            catch (Exception exc)
            {
                DebugLog.Write(exc.Message);
                DebugLog.Write(exc.StackTrace);
                return -1;
            }
        }
    }
}
