/*
 * Checks that the knowledge base loads from the sample file beside the tests, and that a
 * downloaded one is accepted either as a zip holding latest.xml or as plain XML.
 * AssertSampleLoaded reads the static Items and URL map after each Init, so each load must replace
 * what the previous one set.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using IXVEVO.ImageAssistant.ImagePal.Common;
using Xunit;

namespace ImagePal.Tests
{
    public class KnowledgeBaseTests
    {
        /// <summary>
        /// The sample sits in kb/common under the test output folder.
        /// </summary>
        private static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kb", "common", "latest.xml");

        private static void AssertSampleLoaded()
        {
            var items = KnowledgeBase.Items;
            // The second softpaq has no id and comes through as null, with the entries kept in
            // file order.
            Assert.Equal(new[] { "sp12345", null, "sp23456" }, items.Softpaqs.Select(s => s.Id));
            Assert.Equal("Critical", items.Softpaqs[0].ReleaseTypeOverride);
            Assert.Equal(3, items.Drivers.Length);
            Assert.Equal(2, items.Software.Length);
            Assert.Single(items.InstalledFiles);
            Assert.Equal(new[] { 100, 50 }, items.InstallSequences.Select(s => s.Sequence));
            Assert.Equal("ModernStandby", items.Dependencies.Single().Id);
            Assert.Single(items.BIOS);
            Assert.Equal("https://support.vendor.example/document/bcu-versions", KnowledgeBase.DownloadPathURLMap["BCUVersions"]);
        }

        [Fact]
        public void LocalKnowledgeBaseIsReadFromTheProgramFolder()
        {
            KnowledgeBase.Init(true, null);
            AssertSampleLoaded();
            Assert.Equal("Intel Wireless", KnowledgeBase.Instance.AllKBs[0].KB.FindReplaceItems.FindReplace("Intel(r) Wireless"));
        }

        [Fact]
        public void DownloadedKnowledgeBaseIsReadAsXmlOrZip()
        {
            var zip = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the archive is disposed, since
            // disposing finishes writing the zip.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var entry = archive.CreateEntry("latest.xml").Open())
            using (var file = File.OpenRead(Sample))
                file.CopyTo(entry);

            KnowledgeBase.Init(false, zip);
            AssertSampleLoaded();

            KnowledgeBase.Init(false, new MemoryStream(File.ReadAllBytes(Sample)));
            AssertSampleLoaded();

            // Text that is neither a zip nor knowledge-base XML makes Parse return null rather
            // than throw.
            Assert.Null(KnowledgeBase.Parse(new MemoryStream(Encoding.ASCII.GetBytes("not a knowledge base"))));
        }
    }
}
