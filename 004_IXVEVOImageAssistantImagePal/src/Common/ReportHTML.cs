using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;
using System.Windows.Media;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Base of the HTML reports: writes a self-contained HTML page (styles inline) to the report stream.
    /// Cards are collapsible sections, tables are lists with a header row, resources tables are label/value lists.
    /// </summary>
    public class ReportHTML : IDisposable
    {
        #region Constants
        public const string CHECKMARK = "&#x2714;";
        public const string XMARK = "&#x2718;";
        public const string ITEM_GOOD = "good";          // CSS classes of the status colours
        public const string ITEM_WARNING = "warning";
        public const string ITEM_ERROR = "error";
        public const string NEW_LINE = "<br/>";
        public const string SPACE = "&nbsp;";
        /// <summary>{0} label, {1} attributes of the value cell (ItemColor), {2} value</summary>
        public const string PROPERTY_ROW_FMT = "<tr><td class=\"label\">{0}</td><td{1}>{2}</td></tr>";
        /// <summary>{0} label 1, {1} value 1, {2} label 2, {3} value 2</summary>
        public const string PROPERTY_DOUBLE_ROW_FMT = "<tr><td class=\"label\">{0}</td><td>{1}</td><td class=\"label\">{2}</td><td>{3}</td></tr>";
        /// <summary>{0} status class (ITEM_GOOD, ITEM_WARNING, ITEM_ERROR), {1} comment</summary>
        public const string COMMENT_STATUS_FMT = "<span class=\"{0}\">&#x2B24;</span>&nbsp;{1}";

        private const string STYLE =
            "body{font-family:Segoe UI,Arial,sans-serif;font-size:10pt;margin:16px;color:#222}" +
            "h1{font-size:16pt;color:#0096D6;margin-bottom:4px}h3{font-size:11pt;margin:12px 0 4px 0}" +
            ".subtitle{color:#666;margin-bottom:12px}" +
            "details.card{border:1px solid #ccc;margin:8px 0;padding:0 8px 8px 8px}" +
            "details.card>summary{font-size:12pt;font-weight:bold;background:#0096D6;color:#fff;margin:0 -8px 8px -8px;padding:4px 8px;cursor:pointer}" +
            "details.card.error>summary{background:#D0021B}details.card.warning>summary{background:#E8A317}" +
            ".cardSubTitle{font-weight:normal;font-size:10pt;margin-left:8px}" +
            "table{border-collapse:collapse;margin:4px 0}table.list{width:100%}" +
            "table.list th{background:#e8e8e8;text-align:left;padding:4px;border-bottom:1px solid #aaa}" +
            "table.list td{padding:4px;vertical-align:top;border-bottom:1px solid #eee}" +
            "tr.odd{background:#f7f7f7}tr.separator td{font-weight:bold;background:#eef6fb}" +
            "table.resources td{padding:2px 12px 2px 0;vertical-align:top}td.label{font-weight:bold;white-space:nowrap}" +
            ".good{color:#3C8A2E}.warning{color:#E8A317}.error{color:#D0021B}";
        #endregion

        protected FileStream mFS;
        private StreamWriter _writer;
        private int _tableColumns;

        public ReportHTML(FileStream fs)
        {
            mFS = fs;
            _writer = new StreamWriter(fs, new UTF8Encoding(false), 4096, true);
        }

        /// <summary>
        /// The stream the report is written to
        /// </summary>
        public Stream BaseStream
        {
            get { return mFS; }
        }

        #region Static helpers
        /// <summary>
        /// The style attribute that gives a value the colour of the brush (empty when it has no single colour)
        /// </summary>
        public static string ItemColor(Brush brush)
        {
            SolidColorBrush solid = brush as SolidColorBrush;
            if (solid == null || !(solid.IsFrozen || solid.CheckAccess()))
            {
                return string.Empty;
            }
            Color c = solid.Color;
            return string.Format(CultureInfo.InvariantCulture, " style=\"color:#{0:X2}{1:X2}{2:X2}\"", c.R, c.G, c.B);
        }

        /// <summary>
        /// Path of a file or folder relative to a folder (absolute when they have no common root)
        /// </summary>
        public static string RelativePath(string fromFolder, string toPath)
        {
            if (string.IsNullOrEmpty(fromFolder) || string.IsNullOrEmpty(toPath))
            {
                return toPath;
            }

            string from = Path.GetFullPath(fromFolder);
            if (!from.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                from += Path.DirectorySeparatorChar;
            }
            string to = Path.GetFullPath(toPath);

            Uri fromUri = new Uri(from);
            Uri toUri = new Uri(to);
            if (!string.Equals(fromUri.Scheme, toUri.Scheme, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetPathRoot(from), Path.GetPathRoot(to), StringComparison.OrdinalIgnoreCase))
            {
                return to;
            }

            string relative = Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());
            return relative.Replace('/', Path.DirectorySeparatorChar);
        }

        private static string Href(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }
            if (!url.Contains("://") && Path.IsPathRooted(url))
            {
                try
                {
                    url = new Uri(url).AbsoluteUri;
                }
                catch (UriFormatException)
                {
                }
            }
            return HttpUtility.HtmlAttributeEncode(url);
        }

        private static string CellAttributes(bool middle, bool right)
        {
            if (!middle && !right)
            {
                return string.Empty;
            }
            return string.Format(" style=\"{0}{1}\"", middle ? "vertical-align:middle;" : string.Empty, right ? "text-align:right;" : string.Empty);
        }
        #endregion

        #region Page
        /// <summary>
        /// Starts the page: head, styles and the banner with the title
        /// </summary>
        /// <param name="title">Report title</param>
        /// <param name="showDate">Show the date and time the report was created</param>
        /// <param name="location">Folder or file the report is about, shown under the title</param>
        public void BeginHTML(string title, bool showDate, string location = null)
        {
            string encodedTitle = HttpUtility.HtmlEncode(title ?? string.Empty);
            _writer.WriteLine("<!DOCTYPE html>");
            _writer.WriteLine("<html><head><meta charset=\"utf-8\"/>");
            _writer.WriteLine("<title>{0}</title>", encodedTitle);
            _writer.WriteLine("<style>{0}</style>", STYLE);
            _writer.WriteLine("</head><body>");
            _writer.WriteLine("<h1>{0}</h1>", encodedTitle);
            if (showDate || !string.IsNullOrEmpty(location))
            {
                _writer.Write("<div class=\"subtitle\">");
                if (showDate)
                {
                    _writer.Write(HttpUtility.HtmlEncode(DateTime.Now.ToString(CultureInfo.CurrentCulture)));
                }
                if (!string.IsNullOrEmpty(location))
                {
                    if (showDate)
                    {
                        _writer.Write(NEW_LINE);
                    }
                    _writer.Write(HttpUtility.HtmlEncode(location));
                }
                _writer.WriteLine("</div>");
            }
        }

        public void EndHTML()
        {
            _writer.WriteLine("</body></html>");
            _writer.Flush();
        }

        public void WriteLine(string html)
        {
            _writer.WriteLine(html);
        }

        public void WriteNewLine()
        {
            _writer.WriteLine(NEW_LINE);
        }

        public void WriteParagraph(string text)
        {
            _writer.WriteLine("<p>{0}</p>", HttpUtility.HtmlEncode(text));
        }

        /// <summary>
        /// Writes a link; only the text when there is no address
        /// </summary>
        public void WriteLink(string text, string url, bool newWindow = false)
        {
            string encodedText = HttpUtility.HtmlEncode(text);
            if (string.IsNullOrEmpty(url))
            {
                _writer.Write(encodedText);
                return;
            }
            _writer.Write("<a href=\"{0}\"{1}>{2}</a>", Href(url), newWindow ? " target=\"_blank\"" : string.Empty, encodedText);
        }
        #endregion

        #region Cards
        /// <summary>
        /// Starts a collapsible card
        /// </summary>
        /// <param name="title">Card title</param>
        /// <param name="subTitle">Text beside the title</param>
        /// <param name="collapsed">Card shown closed</param>
        /// <param name="headerTableRow">The card holds a list table whose header row is emphasised</param>
        /// <param name="cardType">Status class of the card (ITEM_WARNING, ITEM_ERROR) or null</param>
        public void StartCard(string title, string subTitle = "", bool collapsed = false, bool headerTableRow = false, string cardType = null)
        {
            _writer.WriteLine("<details class=\"card{0}{1}\"{2}>",
                string.IsNullOrEmpty(cardType) ? string.Empty : " " + cardType,
                headerTableRow ? " headerTableRow" : string.Empty,
                collapsed ? string.Empty : " open");
            _writer.Write("<summary>{0}", HttpUtility.HtmlEncode(title));
            if (!string.IsNullOrEmpty(subTitle))
            {
                _writer.Write("<span class=\"cardSubTitle\">{0}</span>", HttpUtility.HtmlEncode(subTitle));
            }
            _writer.WriteLine("</summary>");
        }

        public void EndCard()
        {
            _writer.WriteLine("</details>");
        }

        public void AddCardSubSectionLabel(string label)
        {
            _writer.WriteLine("<h3>{0}</h3>", HttpUtility.HtmlEncode(label));
        }
        #endregion

        #region List tables
        /// <summary>
        /// Starts a list table with its header row
        /// </summary>
        /// <param name="headers">Column headers</param>
        /// <param name="fullWidth">The table takes the whole width of the page</param>
        public void StartTable(string[] headers, bool fullWidth = true)
        {
            _tableColumns = headers == null ? 1 : Math.Max(1, headers.Length);
            _writer.WriteLine(fullWidth ? "<table class=\"list\">" : "<table class=\"list\" style=\"width:auto\">");
            if (headers != null && headers.Length > 0)
            {
                _writer.Write("<tr>");
                foreach (string header in headers)
                {
                    _writer.Write("<th>{0}</th>", HttpUtility.HtmlEncode(header));
                }
                _writer.WriteLine("</tr>");
            }
        }

        public void EndTable()
        {
            _writer.WriteLine("</table>");
        }

        public void TableRowStart()
        {
            _writer.Write("<tr>");
        }

        /// <summary>
        /// Starts the next row; rows alternate their background
        /// </summary>
        public void TableRowStart(ref int row)
        {
            row++;
            _writer.Write(row % 2 == 0 ? "<tr class=\"odd\">" : "<tr>");
        }

        public void TableRowEnd()
        {
            _writer.WriteLine("</tr>");
        }

        /// <summary>
        /// A row spanning the whole table that titles the rows after it
        /// </summary>
        public void TableRowSeparator(string text)
        {
            _writer.WriteLine("<tr class=\"separator\"><td colspan=\"{0}\">{1}</td></tr>", _tableColumns, HttpUtility.HtmlEncode(text));
        }

        /// <summary>
        /// A whole cell; the content is HTML
        /// </summary>
        public void TableCell(string html, bool middle = false, bool right = false)
        {
            _writer.Write("<td{0}>{1}</td>", CellAttributes(middle, right), html);
        }

        /// <summary>
        /// Opens a cell and writes its first content (HTML); close it with TableCellEnd
        /// </summary>
        public void TableCellStart(string html, bool middle = false, bool right = false)
        {
            _writer.Write("<td{0}>{1}", CellAttributes(middle, right), html);
        }

        /// <summary>
        /// Closes a cell
        /// </summary>
        /// <param name="newLine">Start a new line in the HTML text after the cell</param>
        public void TableCellEnd(bool newLine = true)
        {
            if (newLine)
            {
                _writer.WriteLine("</td>");
            }
            else
            {
                _writer.Write("</td>");
            }
        }

        /// <summary>
        /// Opens a cell holding a link; close it with TableCellEnd
        /// </summary>
        public void TableCellLink(string text, string url)
        {
            _writer.Write("<td>");
            WriteLink(text, url, true);
        }
        #endregion

        #region Resources tables
        public void StartResourcesTable()
        {
            _writer.WriteLine("<table class=\"resources\">");
        }

        public void StartResourcesTableAnalyze()
        {
            _writer.WriteLine("<table class=\"resources\" style=\"width:100%\">");
        }

        public void EndResourcesTable()
        {
            _writer.WriteLine("</table>");
        }

        /// <summary>
        /// A label/value row
        /// </summary>
        /// <param name="label">Label text</param>
        /// <param name="value">Value (HTML)</param>
        /// <param name="valueClass">Status class of the value (ITEM_GOOD, ITEM_WARNING, ITEM_ERROR) or empty</param>
        public void AddResourcesTableRow(string label, string value, string valueClass)
        {
            _writer.WriteLine("<tr><td class=\"label\">{0}</td><td{1}>{2}</td></tr>",
                HttpUtility.HtmlEncode(label),
                string.IsNullOrEmpty(valueClass) ? string.Empty : " class=\"" + valueClass + "\"",
                value);
        }
        #endregion

        public void Dispose()
        {
            if (_writer != null)
            {
                try
                {
                    _writer.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // the report stream was closed first
                }
                _writer = null;
            }
        }
    }
}
