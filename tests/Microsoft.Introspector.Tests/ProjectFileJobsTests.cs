/*
 * Uses the shared LoadedFixture, loaded and analysed once for the class, to check what Project
 * reads from files other than IL. It covers web.config settings and their defaults, text search
 * across loaded files, export tables of native DLLs for COM detection, interop assemblies paired
 * with their native DLL, and parsed .aspx pages linked to their code-behind type. Tests that need
 * other files write them into a fresh temp folder, load it into a new Project, and delete it in a
 * finally block. NativeDll builds the minimal PE images those tests need.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Microsoft.Introspector.Tests
{
    /// <summary>The config-file queries, text search, COM detection and ASP.NET page parsing of a loaded project.</summary>
    public class ProjectFileJobsTests : IClassFixture<LoadedFixture>
    {
        private readonly LoadedFixture fixture;

        /// <summary>
        /// xUnit creates LoadedFixture once and passes the same instance to every test here, so
        /// tests must not change its project.
        /// </summary>
        public ProjectFileJobsTests(LoadedFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ConfigQueriesReadTheLoadedWebConfig()
        {
            Project p = fixture.Project;
            Assert.Equal(Path.Combine(LoadedFixture.FixtureDirectory, "web.config"), p.WebConfig);
            Assert.Contains(p.WebConfig, p.ConfigFiles.Cast<string>());
            Assert.True(p.IsDebugTrue(p.WebConfig));
            Assert.False(p.IsBufferingEnabledInConfig(p.WebConfig));
            Assert.False(p.IsSessionStateEnabled(p.WebConfig));
            Assert.True(p.IsViewStateEnabled(p.WebConfig));
            Assert.Equal("SQLServer", p.GetSessionStateMode(p.WebConfig));
            KeyValuePair<string, string> module = Assert.Single(p.GetHttpModules(p.WebConfig));
            Assert.Equal(new KeyValuePair<string, string>("SPRequest", "Microsoft.SharePoint.ApplicationRuntime.SPRequestModule"), module);
            // Values come back as the strings written in the config, not as parsed numbers.
            Assert.Equal("12", p.GetMaxConnectionValue(p.WebConfig));
            Assert.Equal("600", p.GetExecutionTimeoutValue(p.WebConfig));
            Assert.Equal("true", p.GetXmlAttributeValue(p.WebConfig, "/configuration/system.web/identity", "impersonate"));
            DataRow path = Assert.Single(p.GetPageParserPaths(p.WebConfig).Rows.Cast<DataRow>());
            Assert.Equal(new object[] { "1", "/pages/*", "Always", "true", "true" }, path.ItemArray);
        }

        [Fact]
        public void ConfigQueriesFallBackToDefaultsWhenSettingsAreMissing()
        {
            string folder = LoadedFixture.NewFolder();
            try
            {
                // Only sessionState is present, so every other query falls back to its default,
                // giving the values asserted below: 2, 110, no modules, no parser paths and an
                // empty attribute.
                File.WriteAllText(Path.Combine(folder, "web.config"), "<configuration><system.web><sessionState mode=\"Off\" /></system.web></configuration>");
                Project p = LoadedFixture.Load(folder, new List<string>());
                Assert.False(p.IsDebugTrue(p.WebConfig));
                Assert.True(p.IsBufferingEnabledInConfig(p.WebConfig));
                Assert.False(p.IsSessionStateEnabled(p.WebConfig));
                Assert.True(p.IsViewStateEnabled(p.WebConfig));
                Assert.Equal("2", p.GetMaxConnectionValue(p.WebConfig));
                Assert.Equal("110", p.GetExecutionTimeoutValue(p.WebConfig));
                Assert.Empty(p.GetHttpModules(p.WebConfig));
                Assert.Equal(0, p.GetPageParserPaths(p.WebConfig).Rows.Count);
                Assert.Equal("", p.GetXmlAttributeValue(p.WebConfig, "/configuration/system.web/identity", "impersonate"));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TextSearchFindsTokensInTheLoadedFiles()
        {
            ProjectFiles files = fixture.Project.projectFiles;
            // Ordinal sorting fixes the expected order whatever order the files were found in.
            Assert.Equal(new[] { "Default.aspx", "Fixture.SharePoint.dll", "web.config" },
                files.Cast<ProjectFile>().Select(f => Path.GetFileName(f.FilePath)).OrderBy(n => n, StringComparer.Ordinal));
            // The count is of token occurrences across the loaded .aspx files.
            Assert.Equal(2, files.SearchInFileTypesWithTokenCount(".aspx", "runat"));
            Assert.True(files.SearchInFileTypes(".config", "BlobCache"));
            Assert.False(files.SearchInFileTypes(".config", "NoSuchSetting"));

            string webConfig = fixture.Project.WebConfig;
            string[] lines = File.ReadAllLines(webConfig);
            int index = Array.FindIndex(lines, l => l.Contains("SPRequest"));
            // For a hit, the result is the trimmed line, then the file path, " : " and the 1-based
            // line number, each part ended by \n.
            Assert.Equal(lines[index].Trim() + "\n" + webConfig + " : " + (index + 1) + "\n", files.SearchInConfigFiles("SPRequest"));
        }

        [Fact]
        public void AComObjectExportsDllGetClassObjectAndDllCanUnloadNow()
        {
            string folder = LoadedFixture.NewFolder();
            try
            {
                string native = Path.Combine(folder, "native.dll");
                // Three exports including DllGetClassObject and DllCanUnloadNow make the file
                // count as COM, while DllGetClassObject alone, below, does not.
                File.WriteAllBytes(native, NativeDll("DllCanUnloadNow", "DllGetClassObject", "DllRegisterServer"));
                ProjectFile com = new ProjectFile(native);
                // Exports come back in the order of the names table.
                Assert.Equal(new[] { "DllCanUnloadNow", "DllGetClassObject", "DllRegisterServer" }, com.GetExports().Cast<string>());
                Assert.True(com.IsComObject());

                File.WriteAllBytes(native, NativeDll("DllGetClassObject"));
                Assert.False(new ProjectFile(native).IsComObject());

                ProjectFile managed = new ProjectFile(Path.Combine(LoadedFixture.FixtureDirectory, "Fixture.SharePoint.dll"));
                // A managed assembly has no export table and gives an empty list.
                Assert.Empty(managed.GetExports());
                Assert.False(managed.IsComObject());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ComInteropTypesAreLoadedWhenTheirNativeDllCantBeRegistered()
        {
            string folder = LoadedFixture.NewFolder();
            // The working folder is process-wide, so it is saved here and restored in finally for
            // the tests that follow.
            string workingFolder = Environment.CurrentDirectory;
            try
            {
                // The interop assembly sits next to a native MsDia.dll whose exports mark it as
                // COM, and each interop class is expected to carry that DLL's path.
                File.Copy(Path.Combine(LoadedFixture.BinDirectory, "Interop.MsDia.dll"), Path.Combine(folder, "Interop.MsDia.dll"));
                File.WriteAllBytes(Path.Combine(folder, "MsDia.dll"), NativeDll("DllCanUnloadNow", "DllGetClassObject", "DllRegisterServer"));
                // Mono finds the regsvr32.exe stand-in by its bare name in the working folder, as in the example's output folder.
                Environment.CurrentDirectory = LoadedFixture.BinDirectory;
                Project p = LoadedFixture.Load(folder, new List<string>());

                // Both interop types are listed with their CLSIDs, sorted ordinally so the order
                // is fixed.
                Assert.Equal(new[] { "Fixture.Interop.DiaSource E6756135-1E65-4D17-8576-610761398C3C", "Fixture.Interop.DiaSourceClass E6756135-1E65-4D17-8576-610761398C3D" },
                    p.ComObjs.Cast<ComObject>().Select(c => c.interopClass + " " + c.ClsId).OrderBy(n => n, StringComparer.Ordinal));
                Assert.All(p.ComObjs.Cast<ComObject>(), c => Assert.Equal(Path.Combine(folder, "MsDia.dll"), c.FilePath));
            }
            finally
            {
                Environment.CurrentDirectory = workingFolder;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AspxPagesAreParsedAndLinkedToTheirCodeBehindType()
        {
            AspxPage page = Assert.Single(fixture.Project.Pages.Cast<AspxPage>());
            Assert.Equal("C#", page.Language);
            Assert.Equal("Fixture.SharePoint.TasksPage", page.Inherits);
            Assert.False(page.EnableViewState);
            Assert.False(page.Buffer);
            Assert.Equal("true", page.EnableSessionState);
            // CciMember links the page to the loaded type named in its Inherits attribute.
            Assert.Equal("Fixture.SharePoint.TasksPage", page.CciMember.FullName);

            HtmlTag form = Assert.Single(page.GetTags("form").Cast<HtmlTag>());
            Assert.Equal("tasksForm", form.GetAttribute("ID"));
            Assert.Equal("server", form.GetAttribute("RUNAT"));
            Assert.True(page.ContainsTag("asp:Label"));
            // Each code block keeps the text between its delimiters, including the surrounding
            // spaces.
            Assert.Equal(new[] { " Response.Write(System.DateTime.Now); ", " TasksTitle.Text " },
                page.CodeBlocks.Cast<AspCodeBlock>().Select(c => c.Code));
        }

        // A minimal PE32 image whose export table names the given functions.
        private static byte[] NativeDll(params string[] exports)
        {
            // The first 0x200 bytes hold the headers and the second 0x200 hold the export
            // section's raw data.
            byte[] image = new byte[0x400];
            Action<int, int> put16 = (offset, value) => BitConverter.GetBytes((ushort)value).CopyTo(image, offset);
            Action<int, int> put32 = (offset, value) => BitConverter.GetBytes(value).CopyTo(image, offset);
            put16(0, 0x5A4D);                       // MZ
            put32(0x3C, 0x40);                      // e_lfanew
            put32(0x40, 0x4550);                    // PE\0\0
            // NumberOfSections at 0x46 and SizeOfOptionalHeader at 0x54 lie in the file header
            // that starts at 0x44.
            put16(0x46, 1);                         // one section
            put16(0x54, 0xE0);                      // optional header size
            put16(0x58, 0x10B);                     // PE32
            // NumberOfRvaAndSizes sits 92 bytes into the PE32 optional header. The first
            // directory, the export table, follows at 96, with its size at 100.
            put32(0x58 + 92, 16);                   // data directories
            put32(0x58 + 96, 0x1000);               // export table RVA
            put32(0x58 + 100, 0x100);
            // The section table follows the 0xE0-byte optional header, at 0x138.
            int section = 0x58 + 0xE0;
            Encoding.ASCII.GetBytes(".edata").CopyTo(image, section);
            // The section maps RVA 0x1000 to file offset 0x200, so an RVA r inside it lies at r -
            // 0x1000 + 0x200 in the file.
            put32(section + 8, 0x200);              // virtual size
            put32(section + 12, 0x1000);            // virtual address
            put32(section + 16, 0x200);             // raw size
            put32(section + 20, 0x200);             // raw offset
            // The export directory sits at the section start, 0x200. NumberOfNames is at +24, and
            // AddressOfNames at +32 holds RVA 0x1040, which is file offset 0x240.
            put32(0x200 + 24, exports.Length);      // number of names
            put32(0x200 + 32, 0x1040);              // names table
            int name = 0x1080;
            // Name strings start at RVA 0x1080, file offset 0x280, and are spaced 0x20 apart. The
            // zero bytes left after each name end the string, and three names stay well inside the
            // 0x400 image.
            for (int i = 0; i < exports.Length; i++, name += 0x20)
            {
                put32(0x240 + i * 4, name);
                Encoding.ASCII.GetBytes(exports[i]).CopyTo(image, name - 0x1000 + 0x200);
            }
            return image;
        }
    }
}
