// Stand-in for FxCopCmd.exe, the command-line host of Microsoft FxCop, which is not on these machines.
// It takes the arguments FxCopAutomator passes (/gac /igc [/d:dir] /p:project /o:output), reads the FxCop
// project and writes a report XML to the output path that names each target and whether its file exists.
// It runs no rules.
namespace FxCopCmd
{
    using System;
    using System.IO;
    using System.Xml;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            string project = null;
            string output = null;
            foreach (string arg in args)
            {
                if (arg.StartsWith("/p:", StringComparison.OrdinalIgnoreCase))
                {
                    project = arg.Substring(3).Trim('"');
                }
                else if (arg.StartsWith("/o:", StringComparison.OrdinalIgnoreCase))
                {
                    output = arg.Substring(3).Trim('"');
                }
            }

            if (project == null || output == null)
            {
                Console.Error.WriteLine("Usage: FxCopCmd [/gac] [/igc] [/d:directory] /p:project /o:output");
                return 1;
            }

            XmlDocument source = new XmlDocument();
            source.Load(project);
            using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("FxCopReport");
                writer.WriteAttributeString("Version", "10.0");
                writer.WriteStartElement("Targets");
                foreach (XmlElement target in source.SelectNodes("/FxCopProject/Targets/Target"))
                {
                    string name = target.GetAttribute("Name");
                    writer.WriteStartElement("Target");
                    writer.WriteAttributeString("Name", name);
                    writer.WriteAttributeString("Exists", File.Exists(name) ? "True" : "False");
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            Console.WriteLine("Done: " + output);
            return 0;
        }
    }
}
