using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Writes comma separated value reports (UTF-8 with byte order mark, so spreadsheets read the accents)
    /// </summary>
    public class ReportCSV : IDisposable
    {
        private StreamWriter _writer;

        public ReportCSV(string path)
        {
            _writer = new StreamWriter(path, false, new UTF8Encoding(true));
        }

        public void WriteLine(string format, params object[] args)
        {
            _writer.WriteLine(format, args);
        }

        /// <summary>
        /// Makes a value safe for one CSV field: quoted when it holds a separator, a quote or a line break
        /// </summary>
        public static string Sanitize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }

        /// <summary>
        /// Size in bytes given as text, converted to whole kilobytes (rounded up)
        /// </summary>
        public static string SizeInKb(string sizeInBytes)
        {
            long bytes;
            if (long.TryParse(sizeInBytes, NumberStyles.Integer, CultureInfo.InvariantCulture, out bytes))
            {
                return ((bytes + 1023) / 1024).ToString(CultureInfo.InvariantCulture);
            }
            return Sanitize(sizeInBytes);
        }

        public static void WriteAllText(string path, string contents)
        {
            File.WriteAllText(path, contents, new UTF8Encoding(true));
        }

        public void Dispose()
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
