/*
 * Loads this test assembly's own image into a Project alongside the SharePoint checklist, then
 * asserts how calls and try blocks appear to the analyzer. The project is built once, in a static
 * field, and every test shares it. The nested Sample classes are the input: these tests never run
 * them and only read them as IL.
 */
namespace Microsoft.Introspector.Tests
{
    using System.Collections.Generic;
    using System.Compiler;
    using System.IO;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// The CCI naming and instruction-list conventions the Introspector's queries rely on, read through Project
    /// from this test assembly itself (loaded as an in-memory image), whose Sample classes hold the cases.
    /// </summary>
    public class SystemCompilerTests
    {
        /// <summary>
        /// Nested types are named with '+' between the outer and inner type.
        /// </summary>
        private const string SampleName = "Microsoft.Introspector.Tests.SystemCompilerTests+Sample";
        private static readonly Project Analyzed = LoadSelf();

        private static Project LoadSelf()
        {
            string folder = Path.GetDirectoryName(typeof(SystemCompilerTests).Assembly.Location);
            // The checklist DLL is looked for in a Checklists folder beside the test assembly.
            Project project = new Project(new[] { Path.Combine(folder, "Checklists", "SharepointChecklist.dll") });
            project.Load(File.ReadAllBytes(typeof(SystemCompilerTests).Assembly.Location), true);
            return project;
        }

        /// <summary>
        /// Each name occurs as a call in exactly one place in the Sample classes, hence a count of
        /// 1. A parameterless method carries no parentheses (.Describe), generics show arity and
        /// type arguments (List`1&lt;...&gt;), and the out parameter of TryGetValue ends in @.
        /// </summary>
        [Theory]
        [InlineData(SampleName + ".#ctor(System.String)")]
        [InlineData(SampleName + ".Describe")]
        [InlineData(SampleName + ".Join(" + SampleName + "[])")]
        [InlineData("System.Collections.Generic.List`1<" + SampleName + ">.Add(" + SampleName + ")")]
        [InlineData("System.Collections.Generic.Dictionary`2<System.String," + SampleName + ">.TryGetValue(System.String," + SampleName + "@)")]
        public void CallsAreCountedByTheirCciFullName(string fullName)
        {
            Assert.Equal(1, Analyzed.SearchMethodsWithCallCount(fullName));
        }

        [Fact]
        public void EachTryBlockIsMarkedByATryPseudoInstruction()
        {
            // Matching up to the opening parenthesis selects Use itself and no method whose name
            // merely starts with Use.
            Method use = Analyzed.Methods.Single(m => m.FullName.StartsWith("Microsoft.Introspector.Tests.SystemCompilerTests+DerivedSample.Use("));

            // Use declares a local, and its instruction list begins with the _Locals
            // pseudo-instruction.
            Assert.Equal(OpCode._Locals, use.Instructions[0].OpCode);
            // One try/finally and one try/catch give two _Try markers, one per try whatever the
            // handler kind.
            Assert.Equal(2, Analyzed.SearchOpCodesWithCount(use, OpCode._Try));
        }

        public class Sample
        {
            public Sample(string name)
            {
            }

            public static string Join(Sample[] samples)
            {
                return samples.Length.ToString();
            }

            public string Describe()
            {
                return Join(new[] { this });
            }
        }

        public class DerivedSample : Sample
        {
            public DerivedSample()
                : base("derived")
            {
            }

            public string Use(List<Sample> samples, Dictionary<string, Sample> byName)
            {
                Sample found;
                samples.Add(this);
                try
                {
                    byName.TryGetValue("a", out found);
                }
                finally
                {
                    samples.Clear();
                }
                try
                {
                    found = samples[0];
                }
                catch (IOException)
                {
                    found = null;
                }
                return found.Describe();
            }
        }
    }
}
