/*
 * Loads compiled fixture assemblies into Project, runs its analysis, and checks what it pulled out
 * of method bodies: try blocks, handlers, object creations, dispose and other calls, assignments,
 * loop shapes and printed text. Source lines are read from the fixtures' debug symbols. Check
 * picks one named CheckItem out of all check lists so that its violations can be asserted.
 * SPDisposeCheck runs in-process through its entry point with the console captured, and its report
 * is split into blank-line-separated blocks for matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Compiler;
using Microsoft.Introspector.PAGChecks;
using Xunit;

namespace Microsoft.Introspector.Tests
{
    // Jobs that rest on method bodies read from IL: Project's traces and queries, the printer, the two trace-based
    // SharePoint checks and the SPDisposeCheck program.
    public class BodyTests
    {
        /// <summary>
        /// Fixtures are looked up next to the test assembly, under FixtureData and BodyFixtures, so
        /// they must be copied to the output folder.
        /// </summary>
        private static readonly string Bin = Path.GetDirectoryName(typeof(BodyTests).Assembly.Location);
        private static readonly string SharePointFixture = Path.Combine(Bin, "FixtureData", "Fixture.SharePoint.dll");

        private static string BodyFixture(string name)
        {
            // Each body fixture has its own folder named like its assembly.
            return Path.Combine(Bin, "BodyFixtures", name, name + ".dll");
        }

        private static Project LoadAndAnalyze(params string[] paths)
        {
            // This changes the process-wide working folder, and it stays changed after the call
            // returns.
            Environment.CurrentDirectory = Bin;
            Project project = new Project();
            project.Load(paths, new string[0]);
            project.Analyze();
            return project;
        }

        private static CheckItem Check(Project project, string name)
        {
            // Single throws unless exactly one item across all check lists carries the name, so a
            // duplicate name fails here.
            return project.CheckLists.Cast<CheckList>().SelectMany(cl => cl.CheckListItems.Cast<CheckItem>()).Single(ci => ci.Name == name);
        }

        private static Project.MethodTrace Trace(Project project, string methodName)
        {
            // Matching the full name plus "(" stops Write from also matching a method whose name
            // merely begins with Write, and Single then requires exactly one overload.
            return project.MethodTraces.Values.Single(mt => mt.Method.FullName.StartsWith("Fixture.SharePoint.ReportWriter." + methodName + "("));
        }

        [Fact]
        public void LoadAndAnalyzeTracesTheDecompiledBodies()
        {
            Project project = LoadAndAnalyze(SharePointFixture);

            Project.MethodTrace write = Trace(project, "Write");
            Assert.Equal(2, write.TryBlocks.Count);
            Assert.Equal("System.IO.IOException", Assert.Single(write.ExceptionHandlers).Type.FullName);
            Assert.Contains(write.ObjectInstances, o => o.Type.FullName == "System.IO.StreamWriter");
            // PrintNode renders nodes as C#-like text with generated local names such as writer1,
            // so assertions compare against that text.
            Assert.Contains(project.DisposeCalls, c => Project.PrintNode(c) == "writer1.Dispose()");
            Assert.Contains(project.AssignmentStatements, a => Project.PrintNode(a) == "settings.impersonate = false;");
            Assert.Contains(project.MethodCalls, c => ((MemberBinding)c.Callee).BoundMember.FullName == "System.Text.StringBuilder.Append(System.String)");

            // First takes the first loop traced in the method. For TotalLength's foreach, the
            // source expression and element type come back as strings.
            Project.LoopTrace forEach = project.LoopTraces.First(l => l.Method.Name.Name == "TotalLength");
            Assert.True(forEach.IsForEach);
            Assert.Equal("titles", forEach.ForEachSourceEnumerable);
            Assert.Equal("System.String", forEach.ForEachTargetType);
            Project.LoopTrace countDown = project.LoopTraces.First(l => l.Method.Name.Name == "CountDown");
            Assert.False(countDown.IsForEach);
            // A loop that is not a foreach keeps its node type, here While.
            Assert.Equal(NodeType.While, countDown.LoopType);
        }

        [Fact]
        public void QueriesSearchTheTracedCalls()
        {
            Project project = LoadAndAnalyze(SharePointFixture);
            CheckItem item = Check(project, "ObjectTrackingEnabledProperty");

            Assert.True(project.DoesCodeUseStringBuilder());
            // Exactly one call to TextWriter.Write(String) is found. Its violation names the
            // calling method, the printed statement and the line number taken from the PDB.
            Violation call = Assert.Single(project.SearchMethodCallsWithComments("System.IO.TextWriter.Write(System.String)", "Comment1", item, false));
            Assert.Equal("Fixture.SharePoint.ReportWriter.Write(System.String,System.String)", call.Member);
            Assert.Equal("writer1.Write(text)", call.Statement);
            Assert.Equal(25, call.Line);
            Assert.Equal(2, project.SearchMethodsWithCallCount("System.Text.StringBuilder.Append(System.String)"));
        }

        [Fact]
        public void PrintMethodPrintsTheDecompiledCSharp()
        {
            Project project = LoadAndAnalyze(SharePointFixture);
            Method countDown = Trace(project, "CountDown").Method;

            string text = Project.PrintMethod(countDown);

            // The printer fully parenthesises expressions, so conditions and arithmetic appear
            // with extra brackets.
            Assert.Contains("while ((start > 0))", text);
            Assert.Contains("start = (start - 1);", text);
            Assert.Contains("return int2;", text);
            // Printing the statement adds the trailing semicolon, which is absent when the call
            // expression alone is printed, as with writer1.Dispose() above.
            Assert.Equal("writer1.Write(text);", Project.PrintNode(Trace(project, "Write").Statements.First(s => s is ExpressionStatement)));
        }

        [Fact]
        public void DoNotChangeValueIdentityElementReportsCodeAndConfig()
        {
            // The folder and web.config are created in the shared temp folder and left in place.
            // CreateDirectory does nothing when the folder exists, and WriteAllText overwrites the
            // file.
            string folder = Path.Combine(Path.GetTempPath(), "BodyTests-identity");
            Directory.CreateDirectory(folder);
            string webConfig = Path.Combine(folder, "web.config");
            File.WriteAllText(webConfig, "<configuration><system.web><identity impersonate=\"false\" /></system.web></configuration>");

            CheckItem code = Check(LoadAndAnalyze(SharePointFixture), "DoNotChangeValueIdentityElement");
            // Loading the web.config alongside the assembly adds its identity element as a second
            // violation, whose Source is the config path rather than the assembly name.
            CheckItem both = Check(LoadAndAnalyze(SharePointFixture, webConfig), "DoNotChangeValueIdentityElement");

            // impersonate = false is reported once, impersonate = true is not.
            Assert.Equal("Fixture.SharePoint", Assert.Single(code.Violations).Source);
            Assert.Equal(2, both.Violations.Count);
            Assert.Contains(both.Violations, v => v.Source == webConfig);
        }

        [Fact]
        public void ObjectTrackingEnabledPropertyReportsTrackingAndDataContextUse()
        {
            // These are two separate loads. One fixture sets ObjectTrackingEnabled to true, the
            // other only constructs a data context, and each yields one violation.
            Violation tracking = Assert.Single(Check(LoadAndAnalyze(SharePointFixture), "ObjectTrackingEnabledProperty").Violations);
            Violation use = Assert.Single(Check(LoadAndAnalyze(BodyFixture("Fixture.SharePointLinq")), "ObjectTrackingEnabledProperty").Violations);

            Assert.Equal("Fixture.SharePoint.DataAccess", tracking.Type);
            Assert.Equal("context1.ObjectTrackingEnabled = true;", tracking.Statement);
            Assert.Equal(11, tracking.Line);
            Assert.EndsWith("DataAccess.cs", tracking.Source);
            Assert.Equal("Fixture.SharePointLinq.TasksContext", use.Type);
            Assert.Equal("Fixture.SharePointLinq.TaskReader.Read(System.String)", use.Member);
            Assert.Equal("context1 = new Fixture.SharePointLinq.TasksContext(url)", use.Statement);
        }

        /// <summary>
        /// Invokes the program's entry point with the argument array, and its int return is the
        /// exit code.
        /// </summary>
        private static int RunSPDisposeCheck(out string output, params string[] args)
        {
            Assembly program = Assembly.LoadFrom(Path.Combine(Bin, "SPDisposeCheck.exe"));
            TextWriter console = Console.Out;
            TextWriter error = Console.Error;
            StringWriter writer = new StringWriter();
            // Standard output and standard error go to one writer, so their messages interleave in
            // the captured text.
            Console.SetOut(writer);
            Console.SetError(writer);
            try
            {
                return (int)program.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // The finally block restores both console writers even when the entry point
                // throws, and reads the output only after restoring them.
                Console.SetOut(console);
                Console.SetError(error);
                output = writer.ToString();
            }
        }

        [Fact]
        public void SPDisposeCheckReportsUndisposedSharePointObjects()
        {
            string output;
            Assert.Equal(0, RunSPDisposeCheck(out output, BodyFixture("Fixture.SPDisposeLeaks"), "-v1"));

            // Each problem is printed as a block followed by a blank line, so splitting on two
            // newlines gives one entry per problem.
            string[] problems = output.Split(new[] { Environment.NewLine + Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            string site = problems.Single(p => p.Contains("Assignment: site = new {Microsoft.SharePoint.SPSite}.ctor(url);"));
            Assert.Contains("ID: SPDisposeCheckID_110", site);
            Assert.Contains("Module: Fixture.SPDisposeLeaks.dll", site);
            Assert.Contains("Method: Fixture.SPDisposeLeaks.SiteReader.CountLists(System.String)", site);
            Assert.Contains("SiteReader.cs (line 11)", site);
            Assert.Contains(problems, p => p.Contains("ID: SPDisposeCheckID_120") && p.Contains("web = site.{Microsoft.SharePoint.SPSite}OpenWeb();") && p.Contains("(line 12)"));
            Assert.Contains(problems, p => p.Contains("ID: SPDisposeCheckID_130") && p.Contains("CountSubWebLists") && p.Contains("(line 18)"));
            Assert.Contains(problems, p => p.Contains("ID: SPDisposeCheckID_140") && p.Contains("CountRootLists") && p.Contains("(line 24)"));
            // A constructor result that is never assigned still yields an ID 110 finding,
            // described in its Notes.
            Assert.Contains(problems, p => p.Contains("ID: SPDisposeCheckID_110") && p.Contains("CountOpenedLists") && p.Contains("Notes: Constructor called for Microsoft.SharePoint.SPSite but not assigned."));
            // OpenSite never appears, so that method's pattern yields no finding.
            Assert.DoesNotContain("OpenSite", output);
            Assert.Contains("Total Found: 6", output);
            Assert.Contains("Modules Checked: 1", output);
        }

        [Fact]
        public void SPDisposeCheckOnAFolderChecksOnlyItsSharePointCode()
        {
            string output;
            // Pointing at the folder gives the same six findings from one module, so nothing else
            // in the folder is counted as checked.
            Assert.Equal(0, RunSPDisposeCheck(out output, Path.GetDirectoryName(BodyFixture("Fixture.SPDisposeLeaks")), "-v1"));

            Assert.Contains("Total Found: 6", output);
            Assert.Contains("Modules Checked: 1", output);
        }

        [Fact]
        public void SPDisposeCheckReportsNothingForDisposedObjects()
        {
            string output;
            Assert.Equal(0, RunSPDisposeCheck(out output, BodyFixture("Fixture.SPDisposeClean"), "-v1"));

            Assert.DoesNotContain("ID:", output);
            Assert.Contains("Total Found: 0", output);
        }

        /// <summary>
        /// Exit code 1 is expected for an unknown switch, for a switch with no assembly, and for a
        /// path that does not exist.
        /// </summary>
        [Theory]
        [InlineData("Fixture.dll", "-unknown")]
        [InlineData("-v1")]
        [InlineData("no-such-assembly.dll")]
        public void SPDisposeCheckRejectsBadArguments(params string[] arguments)
        {
            string output;
            Assert.Equal(1, RunSPDisposeCheck(out output, arguments));
        }
    }
}
