using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Introspector.PAGChecks;

namespace Microsoft.Introspector.Tests
{
    /// <summary>
    /// The fixture folder (tests/Fixture.SharePoint built into FixtureData: assembly, PDB, web.config, Default.aspx)
    /// loaded through Project and analysed with the SharepointChecklist from the Checklists folder, as a caller does.
    /// </summary>
    public class LoadedFixture
    {
        public static readonly string BinDirectory = Path.GetDirectoryName(typeof(LoadedFixture).Assembly.Location);
        public static readonly string FixtureDirectory = Path.Combine(BinDirectory, "FixtureData");

        public readonly Project Project;
        public readonly CheckList Checklist;
        public readonly List<string> Errors = new List<string>();

        public LoadedFixture()
        {
            // Errors fills through the AnalysisError handler during Load, so tests can assert that
            // it stayed empty.
            Project = Load(FixtureDirectory, Errors);
            Checklist = Project.CheckLists.Cast<CheckList>().Single(c => c.Name == "SharepointChecklist");
            // Only this checklist is analysed. Tests read violations from its items.
            Project.Analyze(Checklist);
        }

        public static Project Load(string folder, List<string> errors)
        {
            Project project = new Project();
            // Only Error severity is recorded. Warnings and other messages are dropped.
            project.AnalysisError += (sender, e) => { if (e.Severity == MessageSeverity.Error) errors.Add(e.Module + ": " + e.Comments); };
            project.Load(new[] { folder }, new string[0]);
            return project;
        }

        public static CheckItem Item(CheckList checklist, string name)
        {
            return checklist.CheckListItems.Cast<CheckItem>().Single(i => i.Name == name);
        }

        public CheckItem Item(string name)
        {
            return Item(Checklist, name);
        }

        /// <summary>The source line a violation points at (Source is the document the PDB names).</summary>
        public static string LineOf(Violation v)
        {
            return File.ReadAllLines(v.Source)[v.Line - 1].Trim();
        }

        public static string NewFolder()
        {
            // Each call gets a new folder, named with 32 hex digits and no dashes, so tests never
            // share files. The caller deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "introspector-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
