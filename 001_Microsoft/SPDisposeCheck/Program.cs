/*
 * Parses the command line into one path and six flags, passes them to Disposablizer.Check and
 * prints each returned Problem as a block of labelled lines, then totals. The six flags are all
 * bools passed by position, so their order here must match Check's parameter order. Exit code 1
 * means bad arguments or an ArgumentException from the check. Exit code 0 means the check ran,
 * however many problems it found.
 */
using System;
using Disposition;

namespace SPDisposeCheck
{
    /// <summary>
    /// Starts the SharePoint dispose checker on a file or folder of assemblies and prints what it finds.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "Usage: SPDisposeCheck <assembly or folder> [-debug] [-v1] [-showundocumented] [-onlyundocumented] [-onlydisposed] [-onlynotdisposed]";

        private static int Main(string[] args)
        {
            string path = null;
            bool debug = false, v1 = false, showUndocumented = false, onlyUndocumented = false, onlyDisposed = false, onlyNotDisposed = false;
            // Options match case-insensitively. Any other dash-prefixed argument, or a second
            // non-option argument, prints the usage and exits with 1.
            foreach (string arg in args)
            {
                switch (arg.ToLowerInvariant())
                {
                    case "-debug": debug = true; break;
                    case "-v1": v1 = true; break;
                    case "-showundocumented": showUndocumented = true; break;
                    case "-onlyundocumented": onlyUndocumented = true; break;
                    case "-onlydisposed": onlyDisposed = true; break;
                    case "-onlynotdisposed": onlyNotDisposed = true; break;
                    default:
                        if (arg.StartsWith("-") || path != null)
                        {
                            Console.Error.WriteLine(Usage);
                            return 1;
                        }
                        path = arg;
                        break;
                }
            }
            if (path == null)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            Disposablizer disposablizer = new Disposablizer();
            Problem[] problems;
            // Only ArgumentException is turned into a message and exit code 1; any other exception
            // from Check propagates out of Main.
            try
            {
                problems = disposablizer.Check(path, debug, v1, showUndocumented, onlyUndocumented, onlyDisposed, onlyNotDisposed);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            foreach (Problem problem in problems)
            {
                Console.WriteLine("ID: " + problem.ID);
                Console.WriteLine("Module: " + problem.Module);
                Console.WriteLine("Method: " + problem.Method);
                Console.WriteLine("Assignment: " + problem.Assignment);
                Console.WriteLine("Source: " + problem.Source + " (line " + problem.Line + ")");
                // The Notes line is printed only when Notes is non-null; the other fields are
                // printed even when null, as empty text after the label.
                if (problem.Notes != null)
                    Console.WriteLine("Notes: " + problem.Notes);
                Console.WriteLine();
            }
            // The module counts come from the Disposablizer state filled in by the Check call
            // above, so they must be read after it.
            Console.WriteLine("Total Found: " + problems.Length);
            Console.WriteLine("Modules Checked: " + disposablizer.ModulesChecked.Count);
            Console.WriteLine("Modules Ignored: " + disposablizer.ModulesIgnored.Count);
            return 0;
        }
    }
}
