using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Application log: writes time-stamped lines to a log file in the log folder
    /// </summary>
    public class Logger
    {
        private static Logger _default;
        private readonly object _lock = new object();
        private readonly string _logPath;
        private int _indentLevel;

        /// <summary>
        /// The application log. Until InitializeDefault is called, lines go to the trace output only.
        /// </summary>
        public static Logger Default
        {
            get { return _default ?? (_default = new Logger(null)); }
        }

        private Logger(string logPath)
        {
            _logPath = logPath;
        }

        /// <summary>
        /// Creates the default log in the log folder (Settings LogFolder, else the temporary folder)
        /// </summary>
        /// <param name="appName">Name of the log file, null for the assembly name</param>
        /// <param name="logPath">Full path of the log file</param>
        public static void InitializeDefault(string appName, out string logPath)
        {
            string folder = Properties.Settings.Default.LogFolder;
            folder = string.IsNullOrEmpty(folder) ? Path.GetTempPath() : Environment.ExpandEnvironmentVariables(folder);

            string name = string.IsNullOrEmpty(appName) ? Assembly.GetExecutingAssembly().GetName().Name : appName;
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }

            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception)
            {
                folder = Path.GetTempPath();
            }

            logPath = Path.Combine(folder, string.Format("{0}_{1:yyyyMMdd_HHmmss}.log", name, DateTime.Now));
            _default = new Logger(logPath);
        }

        /// <summary>
        /// Indents (true) or un-indents (false) the following lines
        /// </summary>
        public void Indent(bool indent = true)
        {
            lock (_lock)
            {
                _indentLevel = indent ? _indentLevel + 1 : Math.Max(0, _indentLevel - 1);
            }
        }

        public void WriteLine(string message)
        {
            Append(message, true);
        }

        public void WriteLine(string format, params object[] args)
        {
            Append(args == null || args.Length == 0 ? format : string.Format(format, args), true);
        }

        public void Write(string message)
        {
            Append(message, false);
        }

        public void Error(string message)
        {
            Error(message, false);
        }

        /// <summary>
        /// Logs an error
        /// </summary>
        /// <param name="message">Error text</param>
        /// <param name="withStackTrace">Also log where the error was reported from</param>
        public void Error(string message, bool withStackTrace)
        {
            Append("ERROR: " + message, true);
            if (withStackTrace)
            {
                Append(Environment.StackTrace, true);
            }
        }

        public void HandledException(Exception ex)
        {
            HandledException(ex, false);
        }

        /// <summary>
        /// Logs an exception that was caught
        /// </summary>
        /// <param name="ex">The exception</param>
        /// <param name="withStackTrace">Also log the stack trace of the exception</param>
        public void HandledException(Exception ex, bool withStackTrace)
        {
            if (ex == null)
            {
                return;
            }

            StringBuilder sb = new StringBuilder("Handled exception: ");
            sb.Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                sb.Append(" ---> ").Append(inner.GetType().FullName).Append(": ").Append(inner.Message);
            }
            if (withStackTrace && ex.StackTrace != null)
            {
                sb.AppendLine().Append(ex.StackTrace);
            }
            Append(sb.ToString(), true);
        }

        private void Append(string text, bool newLine)
        {
            lock (_lock)
            {
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now,
                    System.Threading.Thread.CurrentThread.ManagedThreadId, new string(' ', _indentLevel * 2), text);
                System.Diagnostics.Trace.Write(newLine ? line + Environment.NewLine : line);
                if (_logPath == null)
                {
                    return;
                }
                try
                {
                    File.AppendAllText(_logPath, newLine ? line + Environment.NewLine : line, Encoding.UTF8);
                }
                catch (IOException)
                {
                    // the log must never stop the application
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
