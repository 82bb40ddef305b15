/*
 * Checks the SharePoint checklist as the shared LoadedFixture loads and analyzes it. Exactly seven
 * check items must come up enabled and not Production, and each check must report the expected
 * violations with module, type, member, called statement, source line and comment text. Most tests
 * read results from the one fixture instance that xUnit shares across the class, so they only read
 * it. The BLOB cache theory instead writes its own config file into a fresh folder, then loads and
 * analyzes a separate Project for that single item, which keeps its cases apart from the fixture
 * and from each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Introspector.PAGChecks;
using Xunit;

namespace Microsoft.Introspector.Tests
{
    public class SharepointChecklistTests : IClassFixture<LoadedFixture>
    {
        private readonly LoadedFixture fixture;

        public SharepointChecklistTests(LoadedFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void LoadsTheSevenChecksOfTheChecklistWithTheirGuidelines()
        {
            Assert.Empty(fixture.Errors);
            Assert.True(fixture.Project.SharepointChecklistEnabled());
            // Cast throws InvalidCastException if any checklist entry is not a CheckItem, so this
            // also asserts the type of every entry.
            CheckItem[] items = fixture.Checklist.CheckListItems.Cast<CheckItem>().ToArray();
            // Sorting makes the comparison independent of load order. Ordinal comparison uses
            // character codes, so DoNotSetSPJobLockType... precedes DoNotUseAppSettingsGuide
            // because 'S' is below 'U'.
            Assert.Equal(new[] { "BlobcacheSettingsCheck", "DoNotChangeValueIdentityElement", "DoNotSetSPJobLockTypeCheckToContentDB",
                "DoNotUseAppSettingsGuide", "DoNotUseSPListCollectionDirectly", "ObjectTrackingEnabledProperty", "SPWebSiteAdministratorsRemoveCallCheck" },
                items.Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal));
            // [MexEnabled(true)] on all; NotDone / MoreBetaTesting are not Production
            Assert.All(items, i => Assert.True(i.MexEnabled && !i.Production));
            // Severity differs by check: the timer-job check is a Warning, while the removal of
            // site administrators is an Error.
            CheckItem job = fixture.Item("DoNotSetSPJobLockTypeCheckToContentDB");
            Assert.Equal("Do not lock timer jobs by content database", job.Title);
            Assert.Equal(CheckItem.SeverityLevel.Warning, job.Severity);
            Assert.Equal(CheckItem.SeverityLevel.Error, fixture.Item("SPWebSiteAdministratorsRemoveCallCheck").Severity);
        }

        [Fact]
        public void DoNotUseAppSettingsReportsConfigurationSettingsAndWebConfigurationManager()
        {
            CheckItem item = fixture.Item("DoNotUseAppSettingsGuide");
            Violation[] vs = item.Violations.OrderBy(v => v.Line).ToArray();
            // This check gives Member as the plain method name, while the checks below give the
            // full CCI signature.
            Assert.Equal(new[] { "ReadFromConfigurationSettings", "ReadFromWebConfigurationManager" }, vs.Select(v => v.Member));
            Assert.All(vs, v => Assert.Equal("Fixture.SharePoint", v.Module));
            Assert.All(vs, v => Assert.Equal("Fixture.SharePoint.AppSettingsUsers", v.Type));
            // Here Source holds the statement text, whereas the timer-job and BLOB cache checks
            // put a file path in Source.
            Assert.Equal("return ConfigurationSettings.AppSettings[\"ListName\"];", vs[0].Source);
            Assert.Equal(10, vs[0].Line);
            Assert.Equal(15, vs[1].Line);
            Assert.Equal("The method ReadFromConfigurationSettings uses AppSettings.", vs[0].Comments);
            // The item's comment text must begin with Comment1 directly followed by Comment2; any
            // text after them is allowed.
            Assert.StartsWith(item.ReviewerComments["Comment1"] + item.ReviewerComments["Comment2"], item.Comments.ToString());
        }

        [Fact]
        public void SPJobLockTypeCheckReportsTheWebApplicationConstructorWithContentDatabaseLock()
        {
            // Assert.Single fails on zero or several violations, so the check must fire once, for
            // the one constructor passing SPJobLockType.ContentDatabase.
            Violation v = Assert.Single(fixture.Item("DoNotSetSPJobLockTypeCheckToContentDB").Violations);
            Assert.Equal("Fixture.SharePoint", v.Module);
            Assert.Equal("Fixture.SharePoint.ContentDatabaseLockedJob", v.Type);
            // Constructors appear as #ctor with fully qualified parameter types, and Statement
            // names the base SPJobDefinition constructor the call goes to.
            Assert.Equal("Fixture.SharePoint.ContentDatabaseLockedJob.#ctor(System.String,Microsoft.SharePoint.Administration.SPWebApplication)", v.Member);
            Assert.Equal("Microsoft.SharePoint.Administration.SPJobDefinition.#ctor(System.String,Microsoft.SharePoint.Administration.SPWebApplication,"
                + "Microsoft.SharePoint.Administration.SPServer,Microsoft.SharePoint.Administration.SPJobLockType)", v.Statement);
            // Only the file name is compared, so the assertion does not depend on where the
            // fixture sources sit on disk.
            Assert.Equal("TimerJobs.cs", Path.GetFileName(v.Source));
            Assert.Equal(": base(name, webApplication, null, SPJobLockType.ContentDatabase)", LoadedFixture.LineOf(v));
            Assert.Equal("The timer job is locked by content database (SPJobLockType.ContentDatabase).", v.Comments);
        }

        [Fact]
        public void SPListCollectionCallCheckReportsTheFirstOfRepeatedLookupsOfAList()
        {
            // Two lookups of the same list through web.Lists yield a single violation, placed on
            // the first lookup, with the count of 2 carried in the comment.
            Violation v = Assert.Single(fixture.Item("DoNotUseSPListCollectionDirectly").Violations);
            Assert.Equal("Fixture.SharePoint.ListLookups", v.Type);
            Assert.Equal("Fixture.SharePoint.ListLookups.DescribeTasks(Microsoft.SharePoint.SPWeb)", v.Member);
            Assert.Equal("Microsoft.SharePoint.SPWeb.get_Lists", v.Statement);
            Assert.Equal("SPList first = web.Lists[\"Tasks\"];", LoadedFixture.LineOf(v));
            Assert.Equal("The list collection is looked up 2 times for the list \"Tasks\".", v.Comments);
        }

        [Fact]
        public void SPWebSiteAdministratorsRemoveCallCheckReportsRemovalsFromSiteAdministrators()
        {
            Violation[] vs = fixture.Item("SPWebSiteAdministratorsRemoveCallCheck").Violations.OrderBy(v => v.Line).ToArray();
            Assert.Equal(new[]
            {
                "Fixture.SharePoint.SiteAdministration.RemoveAdministrators(Microsoft.SharePoint.SPWeb)",
                "Fixture.SharePoint.SiteAdministration.RemoveAdministrator(Microsoft.SharePoint.SPWeb,System.String)",
                "Fixture.SharePoint.SiteAdministration.RemoveAdministratorById(Microsoft.SharePoint.SPWeb,System.Int32)",
            }, vs.Select(v => v.Member));
            // RemoveAdministrators is reported at the SiteAdministrators getter, whereas the
            // single removals are reported at SPUserCollection.Remove and RemoveByID themselves.
            Assert.Equal(new[]
            {
                "Microsoft.SharePoint.SPWeb.get_SiteAdministrators",
                "Microsoft.SharePoint.SPUserCollection.Remove(System.String)",
                "Microsoft.SharePoint.SPUserCollection.RemoveByID(System.Int32)",
            }, vs.Select(v => v.Statement));
            Assert.Equal(new[]
            {
                "Site administrators are removed with SiteAdministrators.RemoveCollection.",
                "A site administrator is removed with SiteAdministrators.Remove.",
                "A site administrator is removed with SiteAdministrators.RemoveByID.",
            }, vs.Select(v => v.Comments));
            // Only the first two violations are matched against their source line text.
            Assert.Equal("web.SiteAdministrators.RemoveCollection(new string[] { firstAdministrator, secondAdministrator });", LoadedFixture.LineOf(vs[0]));
            Assert.Equal("web.SiteAdministrators.Remove(loginName);", LoadedFixture.LineOf(vs[1]));
        }

        [Fact]
        public void BlobcacheSettingsCheckReportsTheDisabledCacheOfTheLoadedWebConfig()
        {
            // The fixture's loaded web.config has the BLOB cache off, giving exactly one violation
            // whose Source is that config file's path.
            Violation v = Assert.Single(fixture.Item("BlobcacheSettingsCheck").Violations);
            Assert.Equal(fixture.Project.WebConfig, v.Source);
            Assert.Equal("The BLOB cache is not enabled.", v.Comments);
        }

        /// <summary>
        /// Each row gives the config file to write, its BlobCache attributes and the
        /// space-separated ViolationComments keys expected in report order, where an empty string
        /// means no violation. Drive and UNC locations pass. A leading space yields both format and
        /// whitespace comments, and a bare name yields the format comment. A missing enabled
        /// attribute counts as disabled, and app.config is checked like web.config.
        /// </summary>
        [Theory]
        [InlineData("web.config", "enabled=\"true\" location=\"C:\\BlobCache\\14\"", "")]
        [InlineData("web.config", "enabled=\"true\" location=\"\\\\server\\BlobCache\"", "")]
        [InlineData("web.config", "enabled=\"true\" location=\" D:\\BlobCache\"", "BlobcacheLocationFormat BlobcacheLocationWhiteSpace")]
        [InlineData("web.config", "enabled=\"true\" location=\"BlobCache\"", "BlobcacheLocationFormat")]
        [InlineData("web.config", "location=\"C:\\BlobCache\"", "BlobcacheDisabled")]
        [InlineData("app.config", "enabled=\"false\" location=\"C:\\BlobCache\"", "BlobcacheDisabled")]
        public void BlobcacheSettingsCheckRules(string configFile, string blobCacheAttributes, string expectedKeys)
        {
            // Each case uses a fresh folder, deleted with its contents in finally even when an
            // assertion fails.
            string folder = LoadedFixture.NewFolder();
            try
            {
                File.WriteAllText(Path.Combine(folder, configFile),
                    "<configuration><SharePoint><BlobCache " + blobCacheAttributes + " /></SharePoint></configuration>");
                Project project = LoadedFixture.Load(folder, new List<string>());
                // Single fails unless exactly one loaded checklist is named SharepointChecklist.
                CheckList checklist = project.CheckLists.Cast<CheckList>().Single(c => c.Name == "SharepointChecklist");
                CheckItem item = LoadedFixture.Item(checklist, "BlobcacheSettingsCheck");
                // Only this item is analyzed, so the violations asserted come from the BLOB cache
                // check alone.
                project.Analyze(item);

                // RemoveEmptyEntries turns an empty expectedKeys into zero keys. The leading-space
                // row splits into BlobcacheLocationFormat then BlobcacheLocationWhiteSpace, and
                // the sequence comparison below needs the violations in that same order.
                string[] keys = expectedKeys.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Keys are looked up in the item's own ViolationComments, so the expected texts
                // come from the checklist rather than from literals here.
                Assert.Equal(keys.Select(k => item.ViolationComments[k]), item.Violations.Select(v => v.Comments));
                Assert.All(item.Violations, v => Assert.Equal(Path.Combine(folder, configFile), v.Source));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
