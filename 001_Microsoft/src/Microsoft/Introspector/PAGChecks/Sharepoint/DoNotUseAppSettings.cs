/*
 * Flags methods whose IL refers to the AppSettings getter or setter of ConfigurationSettings or
 * WebConfigurationManager. Check walks every instruction of every method in the project and
 * matches on the text of each instruction's operand. Each hit goes to _addViolation, which records
 * the declaring module, type and method, plus the source position when one is available. After the
 * scan, two reviewer comments are appended only if something was found, and the instance itself is
 * returned.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Introspector;
using System.Compiler;

namespace Microsoft.Introspector.PAGChecks.Sharepoint
{
    [CheckItemStatusAttribute(Microsoft.Introspector.CheckItemStatus.MoreBetaTesting)]
    [MexEnabledAttribute(true)]
    class DoNotUseAppSettings : CheckItem
    {
        public DoNotUseAppSettings()
            : base("DoNotUseAppSettingsGuide")
        {
        }

        public override CheckItem Check(Project p)
        {
            Reset();
            StringBuilder sb = new StringBuilder();
            //enumerate all methods in the project
            foreach (Method method in p.Methods)
            {

                // Methods without an instruction list are skipped.
                if (method.Instructions == null)
                    continue;
                InstructionList.Enumerator instructionEnumerator = method.Instructions.GetEnumerator();
                while (instructionEnumerator.MoveNext())
                {
                    Instruction instruction = instructionEnumerator.Current;
                    // These are substring tests on the operand's string form, so any operand text
                    // that contains one of the four names matches. An instruction yields at most
                    // one violation, even if its text contains several of the names.
                    if (instruction.Value != null && (instruction.Value.ToString().IndexOf("System.Configuration.ConfigurationSettings.get_AppSettings") != -1 ||
                        instruction.Value.ToString().IndexOf("System.Configuration.ConfigurationSettings.set_AppSettings") != -1 ||
                        instruction.Value.ToString().IndexOf("System.Web.Configuration.WebConfigurationManager.set_AppSettings") != -1 ||
                        instruction.Value.ToString().IndexOf("System.Web.Configuration.WebConfigurationManager.get_AppSettings") != -1))
                    {
                        _addViolation(method, instruction);
                    }

                }
            }

            if (Violations.Count > 0)
            {
                Comments.Append(ReviewerComments["Comment1"]);
                //only show this second statement if violations were found
                Comments.Append(ReviewerComments["Comment2"]);
            }

           
            return this;
        }

        private void _addViolation(Method selectedMethod, Instruction item)
        {
            Violation v = new Violation();
            v.Module = selectedMethod.DeclaringType.DeclaringModule.Name;
            v.Type = selectedMethod.DeclaringType.FullName;
            v.Member = selectedMethod.Name.ToString();

            // Source and Line stay unset when the instruction's source text is empty.
            if (item.SourceContext.SourceText != "")
            {
                v.Source = item.SourceContext.SourceText;
                v.Line = item.SourceContext.StartLine;
            }
            // The method's simple name, not its full name, fills the Comment1 template.
            v.Comments = GetFormattedViolationComments("Comment1", selectedMethod.Name.ToString());
            Violations.Add(v);
        }
    }
}
