// Example: analyzes a folder with the Introspector's checklists, then (optionally) runs FxCop on its assemblies.
// Usage, from the output folder (checklists are loaded from its Checklists folder):
//   mono Introspector.Example.exe <folder> [<path of FxCopCmd.exe>]
namespace Introspector.Example
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using FxCopAutomator;
    using Microsoft.Introspector;
    using Microsoft.Introspector.PAGChecks;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // With no folder argument, the program prints the usage and exits with code 1.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Introspector.Example <folder> [<FxCopCmd.exe>]");
                return 1;
            }

            // A relative folder is resolved against the current directory.
            string folder = Path.GetFullPath(args[0]);
            Project project = new Project();
            project.Load(new[] { folder }, new string[0]);
            project.Analyze();

            // For each checklist, prints each item's title, severity and violation count, then
            // each violation's type, member, source and line.
            foreach (CheckList checkList in project.CheckLists)
            {
                Console.WriteLine(checkList.Name);
                foreach (CheckItem item in checkList.CheckListItems)
                {
                    Console.WriteLine("  {0} [{1}]: {2} violation(s)", item.Title, item.Severity, item.Violations.Count);
                    foreach (Violation violation in item.Violations)
                    {
                        Console.WriteLine("    {0} {1} ({2}:{3})", violation.Type, violation.Member, violation.Source, violation.Line);
                    }
                }
            }

            // FxCop runs only when a second argument is given.
            if (args.Length > 1)
            {
                // Only the folder's top level is searched, with the .dll files listed before the
                // .exe files.
                List<string> assemblies = Directory.GetFiles(folder, "*.dll").Concat(Directory.GetFiles(folder, "*.exe")).ToList();
                Console.WriteLine("FxCop report: " + new FxCop(Path.GetFullPath(args[1])).Load(assemblies));
            }

            return 0;
        }
    }
}
