using System;
using System.Compiler;

namespace SharepointChecklist
{
    /// <summary>
    /// Helpers shared by the SharePoint check items.
    /// </summary>
    public class SPHelper
    {
        private const string SharePointAssembly = "Microsoft.SharePoint";

        /// <summary>
        /// Returns whether the module is built against SharePoint 2010 (a Microsoft.SharePoint* reference of version 14).
        /// </summary>
        public static bool IsSharePoint2010(Module module)
        {
            if (module == null || module.AssemblyReferences == null)
                return false;

            foreach (AssemblyReference reference in module.AssemblyReferences)
            {
                if (reference.Name != null && reference.Name.StartsWith(SharePointAssembly, StringComparison.OrdinalIgnoreCase)
                    && reference.Version != null && reference.Version.Major == 14)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether the call that precedes the instruction at index by the given number of calls
        /// (1 = the nearest call before it) invokes the method with the given full name.
        /// </summary>
        public static bool CheckPredeccessor(InstructionList instructions, int index, string methodFullName, int distance)
        {
            int calls = 0;
            for (int i = index - 1; i >= 0; i--)
            {
                Method method = instructions[i].Value as Method;
                if (method == null)
                    continue;

                if (++calls == distance)
                    return method.FullName == methodFullName;
            }
            return false;
        }
    }
}
