/*
 * Looks for SPJobDefinition constructor calls whose SPJobLockType argument is the integer constant
 * 1. For a matching call, Check inspects the instruction just before it, because the lock type is
 * the last constructor parameter and its constant is pushed immediately before the call. Each hit
 * records the module, type, method, the constructor's full name and the call's source position.
 * PrintInstructions and GetIndent form a separate helper that dumps a method's instructions as
 * text; Check does not use them.
 */
using System;
using System.Linq;
using System.Text;
using System.Compiler;
using Microsoft.Introspector;

namespace Microsoft.Introspector.PAGChecks.Sharepoint
{
    [CheckItemStatusAttribute(Microsoft.Introspector.CheckItemStatus.NotDone)]
    [MexEnabledAttribute(true)]
    class SPJobLockTypeCheck : CheckItem
    {
        private const string successorMethod = "Microsoft.SharePoint.SPBaseCollection.get_Count";
        /// <summary>
        /// This is the number of dashes PrintInstructions puts before each line, and its recursive
        /// calls share it.
        /// </summary>
        private int indentCount = 1;
        /// <summary>
        /// PrintInstructions appends to this buffer and never clears it, so each dump also holds
        /// the text of every earlier dump on this instance.
        /// </summary>
        StringBuilder sb = new StringBuilder();

        public SPJobLockTypeCheck()
            : base("DoNotSetSPJobLockTypeCheckToContentDB")
        {

        }

        /// <summary>
        /// Looks for calls to the SPJobDefinition constructor whose lock type argument is the constant 1.
        /// </summary>
        /// <param name="p">The project that is currently being inspected</param>
        /// <returns>
        ///Retourns self to be used if chaining calls was preferrable
        /// </returns>
        public override CheckItem Check(Project p)
        {
            Reset();

            foreach (Method method in p.Methods)
            {
                if (method.Instructions != null)
                {
                    for (int i = 0; i < method.Instructions.Count; i++)
                    {
                        // Only OpCode.Call is examined, which is the opcode a derived constructor
                        // uses to invoke a base constructor. A newobj of SPJobDefinition is not
                        // matched.
                        if (method.Instructions[i].OpCode == OpCode.Call)
                        {
                            Method methodInvoked = method.Instructions[i].Value as Method;
                            if (methodInvoked != null && methodInvoked.FullName == "Microsoft.SharePoint.Administration.SPJobDefinition.#ctor(System.String,Microsoft.SharePoint.Administration.SPWebApplication,Microsoft.SharePoint.Administration.SPServer,Microsoft.SharePoint.Administration.SPJobLockType)")
                            {
                                foreach (Parameter p1 in methodInvoked.Parameters)
                                {
                                    if (p1.Type.ToString().Equals("Microsoft.SharePoint.Administration.SPJobLockType"))
                                    {
                                        // The i > 0 guard keeps the lookback in range. The
                                        // previous operand must be a boxed Int32 equal to 1, so a
                                        // value loaded from a variable is not reported.
                                        if (i > 0 && method.Instructions[i - 1].Value is int && (int)method.Instructions[i - 1].Value == 1)
                                        {
                                            Violation v = new Violation();
                                            v.Module = method.DeclaringType.DeclaringModule.Name;
                                            v.Type = method.DeclaringType.FullName;
                                            v.Member = method.FullName;
                                            v.Statement = methodInvoked.FullName;
                                            v.Source = p.GetSourceDocument(method.Instructions[i]);
                                            v.Line = p.GetSourceLine(method.Instructions[i]);
                                            v.Comments = GetViolationComments("BlobcacheLocationFormat");
                                            Violations.Add(v);
                                            // This leaves only the parameter loop, and scanning
                                            // continues with the next instruction.
                                            break;
                                        }
                                    }
                                }

                            }
                        }
                    }
                } 


            }

            return this;
        }


        /// <summary>
        /// Writes one line per instruction: dashes for the current depth, then the node type,
        /// offset and opcode. When the operand is a method whose full name contains ContentDatabase
        /// after its first character, the name is appended. If that method has instructions, it is
        /// dumped recursively with indentCount raised by one, and the depth is never lowered
        /// afterwards. When each level finishes, the whole buffer is written to a fixed file path
        /// and to the console.
        /// </summary>
        public void PrintInstructions(Method method)
        {
            
            foreach (Instruction i in method.Instructions)
            {
                sb.Append(GetIndent(indentCount));
                sb.Append(i.NodeType.ToString() + " - " + i.Offset + " - " + i.OpCode);
                Method mtd = i.Value as Method;
                if (mtd != null)
                {
                    if (mtd.FullName.IndexOf("ContentDatabase") > 0)
                    {
                        sb.Append(" - " + mtd.FullName);
                        if (mtd.Instructions.Count > 0)
                        {
                            this.indentCount = this.indentCount + 1;
                            PrintInstructions(mtd);
                        }

                    }
                }
                sb.Append(System.Environment.NewLine);
            }
            System.IO.File.WriteAllText(@"F:\Temp\New folder\SPUsage\CheckItemTestCases\bin\Debug\Instructions.txt", sb.ToString());
            Console.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Builds a string of count dashes by repeated concatenation. A count of 3 gives "---", and
        /// zero or a negative count gives an empty string.
        /// </summary>
        public string GetIndent(int count)
        {
            string s = "";
            for (int i = 0; i < count; i++)
            {
                s = s + "-";
            }
            return s;
        }

    }
}
