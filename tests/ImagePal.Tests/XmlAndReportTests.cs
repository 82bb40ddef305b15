/*
 * Exercises the XML helpers and the two report writers. The helpers read one node of a captured
 * document from a StreamReader into a DataSet or a name/value grid, and strip characters that XML
 * cannot hold. The writers produce an XML report and a JSON results file, which are then parsed
 * again with XmlDocument and Json.NET and checked. Readers are built over in-memory bytes, and
 * report files go to AppState's temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ImagePal.Tests
{
    public class XmlAndReportTests
    {
        private const string Capture =
            "<ImagePal><Version>3</Version><SystemInfo><System><SystemID>83B2</SystemID><BiosVersion>Q78 01.10</BiosVersion></System></SystemInfo></ImagePal>";

        /// <summary>
        /// The preamble is prepended so the bytes begin with a byte order mark, as a file saved in
        /// that encoding would, and the reader is given the same encoding.
        /// </summary>
        private static StreamReader Reader(string xml, Encoding encoding)
        {
            return new StreamReader(new MemoryStream(encoding.GetPreamble().Concat(encoding.GetBytes(xml)).ToArray()), encoding);
        }

        [Fact]
        public void LoadConfigReadsANodeIntoADataSetFromTheStartOfTheStream()
        {
            using (var sr = Reader(Capture, Encoding.Unicode))
            {
                sr.ReadToEnd();   // a reader already read through is rewound
                // Each child element of the selected node becomes a column of the first row, so
                // SystemID and BiosVersion are read by column name.
                var ds = XmlHelper.LoadConfig(sr, "/ImagePal/SystemInfo/System");
                Assert.Equal("83B2", ds.Tables[0].Rows[0]["SystemID"]);
                Assert.Equal("Q78 01.10", ds.Tables[0].Rows[0]["BiosVersion"]);
                // A path that matches nothing gives null rather than an empty DataSet. The same
                // reader is reused here, so each call has to seek back to the start on its own.
                Assert.Null(XmlHelper.LoadConfig(sr, "/ImagePal/Devices"));

                // The grid's first row holds the child names and its second row holds their
                // values, in document order.
                string[,] values = XmlHelper.GetChildNodeNameValues(sr, "/ImagePal/SystemInfo/System");
                Assert.Equal(new[,] { { "SystemID", "BiosVersion" }, { "83B2", "Q78 01.10" } }, values);
            }
        }

        [Fact]
        public void RemoveInvalidCharsDropsControlCharactersOnly()
        {
            // U+0001, U+0008 and U+FFFF are removed, while tab, CR, LF and the accented letter
            // stay, in line with the characters XML 1.0 allows.
            Assert.Equal("a\tb\r\nc\u00e9", XmlHelper.RemoveInvalidChars("a\u0001\tb\r\n\u0008c\u00e9\uFFFF"));
            // The StringBuilder overload applies the same rule, and vertical tab U+000B is not a
            // valid XML character.
            Assert.Equal("xy", XmlHelper.RemoveInvalidChars(new StringBuilder("x\u000By")).ToString());
            // A character outside the BMP arrives as a surrogate pair and must be kept whole, not
            // dropped as two lone halves.
            Assert.Equal("Camera \U0001F4F7", XmlHelper.RemoveInvalidChars("Camera \U0001F4F7"));
        }

        [Fact]
        public void ReportXmlWritesTheHeaderAndNodes()
        {
            string file = Path.Combine(AppState.TempDir(), "report.xml");
            var report = new ReportXML();
            // AddNode returns the new element, which then serves as the parent of the next node,
            // so SystemID ends up under /HPIA/Summary.
            var summary = report.AddNode(report.RootNode, "Summary");
            report.AddNode(summary, "SystemID", "83B2");
            report.WriteAsXml(file);

            var doc = new XmlDocument();
            doc.Load(file);
            // ToolVersion is compared with the assembly's major.minor.build, so the revision
            // number is left out.
            Version version = typeof(ReportXML).Assembly.GetName().Version;
            Assert.Equal("1", doc.SelectSingleNode("/HPIA/Version").InnerText);
            Assert.Equal($"{version.Major}.{version.Minor}.{version.Build}", doc.SelectSingleNode("/HPIA/ToolVersion").InnerText);
            // DateCreated holds the local date in yyyy-MM-dd form.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), doc.SelectSingleNode("/HPIA/DateCreated").InnerText);
            Assert.Equal("83B2", doc.SelectSingleNode("/HPIA/Summary/SystemID").InnerText);
        }

        [Fact]
        public void ResultsJsonWritesMetadataAndOverallResults()
        {
            // ResultsJSON is internal: driven by reflection, as SaveRecommendationsJSON calls it
            Type type = typeof(ReportXML).Assembly.GetType("IXVEVO.ImageAssistant.ImagePal.Common.ResultsJSON");
            // The true argument lets Activator call a non-public constructor.
            object results = Activator.CreateInstance(type, true);
            string file = Path.Combine(AppState.TempDir(), "results.json");
            type.GetMethod("AddMetadata").Invoke(results, null);
            // Both values are written as their enum names, health first and then security.
            type.GetMethod("AddOverallResults").Invoke(results, new object[] { CompareResultOverallType.Good, CompareResultOverallType.Error });
            type.GetMethod("Save").Invoke(results, new object[] { file });

            var json = JObject.Parse(File.ReadAllText(file));
            Assert.Equal("1", (string)json["HPIA"]["Metadata"]["Version"]);
            Assert.Equal("Good", (string)json["HPIA"]["OverallResults"]["OverallHealth"]);
            Assert.Equal("Error", (string)json["HPIA"]["OverallResults"]["OverallSecurity"]);
            // SystemInfo is absent because only metadata and overall results were added before
            // Save.
            Assert.Null(json["HPIA"]["SystemInfo"]);
        }
    }
}
