/*
 * Drives the FxCop wrapper against a fixed pair of targets: the wrapper's own assembly and a
 * Missing.dll that is never created. Each test checks the project file the wrapper writes under
 * the user's application data folder and the report FxCopCmd produces. Load is called with the
 * default rules, with a custom project, with a rule list, and with the path of a saved project.
 * Each report is read, deleted, and checked to name both targets in order and mark which one
 * exists.
 */
namespace Microsoft.Introspector.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using FxCopAutomator;
    using Xunit;

    public class FxCopAutomatorTests
    {
        private static readonly string Folder = Path.GetDirectoryName(typeof(FxCopAutomatorTests).Assembly.Location);
        /// <summary>
        /// The project path is fixed, so every Load overwrites the same file and each test reads it
        /// back from there.
        /// </summary>
        private static readonly string ProjectFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Practices Checker", "AutomatorTargetFile.fxcop");
        /// <summary>
        /// The second target does not exist, and the report marks it with Exists False.
        /// </summary>
        private readonly List<string> targets = new List<string> { typeof(FxCop).Assembly.Location, Path.Combine(Folder, "Missing.dll") };
        private readonly FxCop fxCop = new FxCop(Path.Combine(Folder, "FxCopCmd.exe"));

        [Fact]
        public void LoadWritesAProjectWithTheDefaultRulesAndRunsFxCopOnIt()
        {
            string report = this.fxCop.Load(this.targets);

            XmlDocument project = Load(ProjectFile);
            Assert.Equal(this.targets, Names(project, "/FxCopProject/Targets/Target"));
            Assert.Equal(9, project.SelectNodes("/FxCopProject/Rules/RuleFiles/RuleFile[@AllRulesEnabled='True']").Count);
            this.AssertReportNamesTargets(report);
        }

        [Fact]
        public void LoadWithACustomProjectPutsTheTargetsInsideItsRoot()
        {
            string custom = Path.Combine(Folder, "custom.fxcop");
            // The custom project has no Targets element, so Load has to add one inside its
            // FxCopProject root while keeping its Name and rule files.
            File.WriteAllText(custom, "<?xml version=\"1.0\"?><FxCopProject Version=\"10.0\" Name=\"Custom\"><Rules><RuleFiles><RuleFile Name=\"Mine.dll\" Enabled=\"True\" AllRulesEnabled=\"True\" /></RuleFiles></Rules></FxCopProject>");

            string report = this.fxCop.Load(this.targets, custom);

            XmlDocument project = Load(ProjectFile);
            Assert.Equal("Custom", project.DocumentElement.GetAttribute("Name"));
            Assert.Equal(new[] { "Mine.dll" }, Names(project, "/FxCopProject/Rules/RuleFiles/RuleFile"));
            Assert.Equal(this.targets, Names(project, "/FxCopProject/Targets/Target"));
            this.AssertReportNamesTargets(report);
        }

        [Fact]
        public void LoadWithRulesListsOnlyTheEnabledRulesOfAPartlyEnabledFile()
        {
            var some = new FxCopRules { RuleFile = "Some.dll", Enabled = true, AllRulesEnabled = false };
            some.Add(new FxCopRule { TypeName = "Cci.On", RuleType = FxCopRuleType.CciRule, Enabled = true });
            some.Add(new FxCopRule { TypeName = "Cci.Off", RuleType = FxCopRuleType.CciRule, Enabled = false });
            some.Add(new FxCopRule { Name = "PhoenixOn", RuleType = FxCopRuleType.PhoenixRule, Enabled = true });
            var all = new FxCopRules { RuleFile = "All.dll", Enabled = true, AllRulesEnabled = true };
            all.Add(new FxCopRule { TypeName = "Cci.Listed", Enabled = true });

            // For a file with AllRulesEnabled false, only enabled rules are listed, named from
            // TypeName for Cci rules and from Name for Phoenix rules. A file with all rules
            // enabled gets no Rule children.
            string report = this.fxCop.Load(this.targets, new List<FxCopRules> { some, all });

            XmlDocument project = Load(ProjectFile);
            Assert.Equal(new[] { "Cci.On", "PhoenixOn" }, Names(project, "//RuleFile[@Name='Some.dll']/Rule"));
            Assert.Empty(Names(project, "//RuleFile[@Name='All.dll']/Rule"));
            Assert.StartsWith("FxCopOutput_", Path.GetFileName(report));
            this.AssertReportNamesTargets(report);
        }

        [Fact]
        public void LoadOfAnExistingProjectRunsFxCopOnIt()
        {
            this.fxCop.Load(this.targets);
            string saved = Path.Combine(Folder, "saved.fxcop");
            // The project is copied elsewhere and the original deleted, so the run can only
            // succeed by reading the path it is given.
            File.Copy(ProjectFile, saved, true);
            File.Delete(ProjectFile);

            this.AssertReportNamesTargets(this.fxCop.Load(saved));
        }

        private static XmlDocument Load(string path)
        {
            var document = new XmlDocument();
            document.Load(path);
            return document;
        }

        private static string[] Names(XmlDocument document, string xpath)
        {
            // Returns the Name attribute of each matched element in document order, or an empty
            // array when nothing matches.
            return document.SelectNodes(xpath).Cast<XmlElement>().Select(e => e.GetAttribute("Name")).ToArray();
        }

        private void AssertReportNamesTargets(string reportPath)
        {
            XmlDocument report = Load(reportPath);
            // The report is deleted right after loading and before the asserts, so a failing
            // assert does not leave it behind.
            File.Delete(reportPath);
            Assert.Equal(this.targets, Names(report, "/FxCopReport/Targets/Target"));
            // Exists follows target order: the wrapper's assembly exists and Missing.dll does not.
            Assert.Equal(new[] { "True", "False" }, report.SelectNodes("/FxCopReport/Targets/Target/@Exists").Cast<XmlNode>().Select(n => n.Value));
        }
    }
}
