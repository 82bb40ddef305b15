/*
 * Writes FxCop project files, which are XML documents naming the assemblies to analyze and the
 * rule files to apply. Each Save overload opens its target path with FileMode.Create, so an
 * existing file is overwritten, and writes through an FxCopXmlTextWriter. Two overloads build the
 * document from scratch: a FxCopProject root, the default options from a new ProjectOptions, the
 * Targets list, then a Rules element holding RuleFiles and an empty Settings. The third copies the
 * root, attributes and children of a template project and appends Targets. All three record the
 * opened file's full name in the shared static m_fileName.
 */
namespace FxCopAutomator
{
    using System;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Collections.Generic;

    internal class FxCopProject
    {
        private static string m_fileName;

        public static void Save(string fileName, List<string> targets)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
            {
                if (fs == null)
                {
                    throw new ArgumentNullException("outStream");
                }
                FxCopProject.m_fileName = fs.Name;
                // Close on this writer does not close a stream it was handed, so fs is closed by
                // the outer using block; the Flush at the end is what pushes the buffered XML into
                // fs before that happens.
                using (FxCopXmlTextWriter writer = new FxCopXmlTextWriter(fs, Encoding.UTF8))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.Indentation = 1;
                    writer.WriteStartDocument();
                    writer.WriteStartElement("FxCopProject");
                    writer.WriteAttributeString("Version", "10.0");
                    writer.WriteAttributeString("Name", "AutomatedFxCopProject");

                    // A fresh ProjectOptions carries only its field defaults, so every project
                    // written here gets the same option block.
                    ProjectOptions options = new ProjectOptions();
                    options.Save(writer);
                    OutputTargets(targets, writer);

                    // Rules stays open across OutputRuleFiles so that Settings ends up nested
                    // inside it; the three WriteEndElement calls then close Settings, Rules and
                    // the FxCopProject root, in that order.
                    writer.WriteStartElement("Rules");
                    OutputRuleFiles(writer);

                    writer.WriteStartElement("Settings");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteWhitespace(Environment.NewLine);
                    writer.Flush();
                }
            }
        }

        private static void CopyStream(Stream input, Stream output)
        {
            // Copies input to output in 4096-byte chunks until Read returns 0 at end of stream;
            // each Write passes n, so a short final read copies only the bytes actually read.
            byte[] buffer = new byte[0x1000];
            int n;

            while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, n);
            }
        }

        public static void Save(string targetFile, string sourceFile, List<string> targets)
        {
            using (FileStream fs = new FileStream(targetFile, FileMode.Create))
            {
                if (fs == null)
                {
                    throw new ArgumentNullException("outStream");
                }
                FxCopProject.m_fileName = fs.Name;
                XmlDocument template = new XmlDocument();
                // The template is loaded after fs has been opened with FileMode.Create, so a
                // missing or malformed template throws here and leaves the target file truncated.
                template.Load(sourceFile);
                using (FxCopXmlTextWriter writer = new FxCopXmlTextWriter(fs, Encoding.UTF8))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartDocument();
                    writer.WriteStartElement(template.DocumentElement.Name);
                    // Attributes must be copied while the root start tag is still open, before any
                    // child node is written.
                    foreach (XmlAttribute attribute in template.DocumentElement.Attributes)
                    {
                        attribute.WriteTo(writer);
                    }
                    // Every child of the template root, including any whitespace or comment nodes
                    // it kept, is copied as is; Targets is then appended as the root's last child.
                    foreach (XmlNode node in template.DocumentElement.ChildNodes)
                    {
                        node.WriteTo(writer);
                    }
                    OutputTargets(targets, writer);
                    writer.WriteEndElement();
                    writer.WriteWhitespace(Environment.NewLine);
                    writer.Flush();
                }
            }
        }

        public static void Save(string fileName, List<string> targets, List<FxCopRules> rules)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
            {
                if (fs == null)
                {
                    throw new ArgumentNullException("outStream");
                }
                FxCopProject.m_fileName = fs.Name;
                using (FxCopXmlTextWriter writer = new FxCopXmlTextWriter(fs, Encoding.UTF8))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.Indentation = 1;
                    writer.WriteStartDocument();
                    writer.WriteStartElement("FxCopProject");
                    writer.WriteAttributeString("Version", "10.0");
                    writer.WriteAttributeString("Name", "AutomatedFxCopProject");

                    ProjectOptions options = new ProjectOptions();
                    options.Save(writer);
                    OutputTargets(targets, writer);

                    writer.WriteStartElement("Rules");
                    // Each FxCopRules entry becomes one RuleFile and no default rule files are
                    // added, so an empty list yields an empty RuleFiles element and a null list
                    // throws when the foreach starts.
                    OutputRuleFiles(writer, rules);

                    writer.WriteStartElement("Settings");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteWhitespace(Environment.NewLine);
                    writer.Flush();
                }
            }
        }


        private static void OutputRuleFiles(FxCopXmlTextWriter writer)
        {
            // Paths use the $(FxCopDir) macro rather than an absolute path, and all nine files are
            // written enabled with every rule on.
            string[] systemRules = new string[] 
			{
				"$(FxCopDir)\\Rules\\DesignRules.dll",
				"$(FxCopDir)\\Rules\\GlobalizationRules.dll",
				"$(FxCopDir)\\Rules\\InteroperabilityRules.dll",
				"$(FxCopDir)\\Rules\\MobilityRules.dll",
				"$(FxCopDir)\\Rules\\NamingRules.dll",
				"$(FxCopDir)\\Rules\\PerformanceRules.dll",
				"$(FxCopDir)\\Rules\\PortabilityRules.dll",
				"$(FxCopDir)\\Rules\\SecurityRules.dll",
				"$(FxCopDir)\\Rules\\UsageRules.dll" 
			};

            writer.WriteStartElement("RuleFiles");
            foreach (var ruleFile in systemRules)
            {
                writer.WriteStartElement("RuleFile");
                writer.WriteAttributeString("Name", ruleFile);
                writer.WriteAttributeString("Enabled", "True");
                writer.WriteAttributeString("AllRulesEnabled", "True");
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        private static void OutputRuleFiles(FxCopXmlTextWriter writer, List<FxCopRules> rules)
        { 
            writer.WriteStartElement("RuleFiles");
            foreach (var rule in rules)
            {
                writer.WriteStartElement("RuleFile");
                writer.WriteAttributeString("Name", rule.RuleFile);
                writer.WriteAttributeString("Enabled", rule.Enabled.ToString());
                writer.WriteAttributeString("AllRulesEnabled", rule.AllRulesEnabled.ToString());
                // Rule children are written only when AllRulesEnabled is false; when it is true,
                // any entries in Rules are ignored.
                if (!rule.AllRulesEnabled)
                {
                    foreach (var r in rule.Rules)
                    {
                        // Disabled rules are left out rather than written with Enabled False, so
                        // the Enabled attribute below is always True. Example: an enabled CciRule
                        // with TypeName X gives a Rule element with Name X and Enabled True.
                        if (r.Enabled)
                        {
                            writer.WriteStartElement("Rule");
                            // CciRule entries are identified by TypeName and PhoenixRule entries
                            // by Name; a rule type matching neither gets a Rule element with no
                            // Name attribute.
                            if (r.RuleType == FxCopRuleType.CciRule)
                                writer.WriteAttributeString("Name", r.TypeName);
                            else if (r.RuleType == FxCopRuleType.PhoenixRule)
                                writer.WriteAttributeString("Name", r.Name);
                                                        
                            writer.WriteAttributeString("Enabled", r.Enabled.ToString());
                            writer.WriteEndElement();
                        }
                    }
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }


        private static void OutputTargets(List<string> targets, FxCopXmlTextWriter writer)
        {
            writer.WriteStartElement("Targets");

            // Each path becomes a Target marked for analysis of itself and all its children; an
            // empty list writes an empty Targets element.
            foreach (var target in targets)
            {
                writer.WriteStartElement("Target");
                writer.WriteAttributeString("Name", target);
                writer.WriteAttributeString("Analyze", "True");
                writer.WriteAttributeString("AnalyzeAllChildren", "True");

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
    }
}
