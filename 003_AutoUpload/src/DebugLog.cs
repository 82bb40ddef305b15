namespace AutoUpload
{
    using System;
    using System.IO;

    /// <summary>
    /// Singleton class allowing easy logging of messages, warnings, and errors
    /// to a log file and the console.
    /// </summary>
    public sealed class DebugLog
    {
        /// <summary>
        /// Created once on first use of the class; every static method goes through this instance,
        /// so all callers share one path and one lock.
        /// </summary>
        private static readonly DebugLog instance = new DebugLog();
        /// <summary>
        /// Empty means Open has not been called yet. Writes made in that state are dropped without
        /// an error.
        /// </summary>
        private string filePath = string.Empty;
        private int pid;

        /// <summary>
        /// Initializes the logger with the current process id.
        /// </summary>
        private DebugLog()
        {
            this.pid = System.Diagnostics.Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        /// <value>The singleton instance.</value>
        public static DebugLog Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Sets the filename of the log file.
        /// If the file exists, its contents will be erased.
        /// </summary>
        /// <param name="filePath">The absolute log file path.</param>
        public static void Open(string filePath)
        {
            Instance.Instance_Open(filePath);
        }

        /// <summary>
        /// Gets the absolute filename of the log file.
        /// </summary>
        /// <value>The path of the log file.</value>
        public static string FilePath
        {
            get
            {
                return Instance.Instance_FilePath;
            }
        }

        /// <summary>
        /// Writes an empty line to the log.
        /// </summary>
        public static void Write()
        {
            Instance.Instance_WriteLine(string.Empty);
        }

        /// <summary>
        /// Writes a message to the log file.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        public static void Write(string message)
        {
            Instance.Instance_WriteLine(message);
        }

        /// <summary>
        /// Writes a message to the log file.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        /// <param name="msgParams">
        /// Collection of format parameters that will be inserted in to <c>message</c>.
        /// </param>
        public static void Write(string message, params object[] msgParams)
        {
            // With no format arguments the text is written as is, so braces in it need no
            // escaping.
            if (msgParams.Length == 0)
            {
                Write(message);
                return;
            }

            Write(string.Format(message, msgParams));
        }

        /// <summary>
        /// Writes an exception's error message to the trace log.
        /// </summary>
        /// <param name="exc">Exception object.</param>
        public static void Write(System.Exception exc)
        {
            Write(exc.ToString());
        }

        /// <summary>
        /// Instance method to set the filename of the log file.
        /// If the file exists, its contents will be erased.
        /// </summary>
        /// <param name="fileName">The absolute log file path.</param>
        private void Instance_Open(string fileName)
        {
            filePath = fileName;

            // Deleting the file here means the next write recreates it through FileMode.Append, so
            // each run starts with an empty log.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            // This first line is what recreates the file, and it goes through the same lock as
            // every other write.
            Write("SELDATOR AutoUpload started");
        }

        /// <summary>
        /// Gets the absolute filename of the log file.
        /// </summary>
        private string Instance_FilePath
        {
            get
            {
                return filePath;
            }
        }

        /// <summary>
        /// Writes a string to the log file.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        private void Instance_WriteLine(string message)
        {
            // Locking on the instance keeps concurrent writers from interleaving lines or
            // colliding when they open the file. The finally block always releases it.
            System.Threading.Monitor.Enter(this);

            FileStream logFile = null;
            StreamWriter log = null;

            try
            {
                System.DateTime timestamp = System.DateTime.Now;

                // This throw lands in the catch below, which is how a write before Open gets
                // silently discarded.
                if (filePath.Equals(string.Empty))
                {
                    throw new InvalidOperationException("Open must be called to set filename.");
                }

                // The file is reopened and closed for every line, so each line is on disk when the
                // call returns. FileShare.Read lets other programs read the log meanwhile.
                logFile = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                log = new StreamWriter(logFile);
                // Only the file gets the timestamp; the console gets the bare message.
                log.WriteLine(string.Format("{0} - {1}", System.DateTime.Now.ToString(), message));
                System.Console.WriteLine(message);
            }
            catch
            {
                // swallow any exceptions from logging
            }
            finally
            {
                // Closing the writer first flushes its buffer into the stream. The stream is
                // closed separately in case the writer was never created.
                if (log != null)
                {
                    log.Close();
                }

                if (logFile != null)
                {
                    logFile.Close();
                }

                // ensure the lock is always released
                System.Threading.Monitor.Exit(this);
            }
        }
    }
}
