// Stand-in for regsvr32.exe, the Windows program that loads a COM server DLL and calls its DllRegisterServer
// (or, with /u, DllUnregisterServer). It takes the same arguments ([/u] [/s] <dll>); a native Windows DLL can't be
// loaded on these machines, so it says so (unless /s) and exits non-zero, as regsvr32 does when a module fails to load.
// It writes no registry value.
namespace Regsvr32
{
    using System;
    using System.Collections.Generic;

    internal static class Program
    {
        private const int InvalidArguments = 1;
        private const int LoadLibraryFailed = 3;

        private static int Main(string[] args)
        {
            bool silent = false;
            List<string> modules = new List<string>();
            foreach (string arg in args)
            {
                if (arg.Equals("/s", StringComparison.OrdinalIgnoreCase))
                {
                    silent = true;
                }
                else if (!arg.Equals("/u", StringComparison.OrdinalIgnoreCase))
                {
                    modules.Add(arg.Trim('"'));
                }
            }

            if (modules.Count == 0)
            {
                if (!silent)
                {
                    Console.Error.WriteLine("Usage: regsvr32 [/u] [/s] <dll>");
                }

                return InvalidArguments;
            }

            if (!silent)
            {
                Console.Error.WriteLine("The module \"{0}\" failed to load: native Windows DLLs can't be loaded on this machine.", modules[0]);
            }

            return LoadLibraryFailed;
        }
    }
}
