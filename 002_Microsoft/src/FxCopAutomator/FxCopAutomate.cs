using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace FxCopAutomator
{   /// <summary>
    /// Class to execute FxCop from Code
    /// </summary>
    /// <remarks>
    /// You will need to set the path to FxCop in code
    /// </remarks>
    /// 
    public class FxCop
    {
        /// <summary>
        /// Default install location used by the parameterless constructor. FxCopCmd.exe must exist
        /// there, or starting the process fails.
        /// </summary>
        private const string FXCOP_PATH = @"C:\Program Files (x86)\Microsoft FxCop 10.0\FxCopCmd.exe";
        string workingFxCopPath;
        private string _referencePath;

        public FxCop()
        { 
            workingFxCopPath = FXCOP_PATH;
        }
        public FxCop(string fxCopPath)
        {
            workingFxCopPath = fxCopPath;
        }

        /// <summary>
        /// A non-empty referencePath makes ExecuteFxCop add a /d: switch with that path. A null or
        /// empty one leaves the switch out.
        /// </summary>
        public FxCop(string fxCopPath, string referencePath)
        {
            workingFxCopPath = fxCopPath;
            _referencePath = referencePath;
        }

        /// <summary>
        /// Executes FxCop on the given assemblies with all FxCop options defaulted
        /// This is the minimum way to run the FxCop
        /// </summary>
        /// <remarks>
        /// Writes an FxCop project for the given assemblies using the default rule files and
        /// runs FxCop on it. The report is generated in XML format only.
        /// The output XML path returned holds the resulting FxCop messages.
        /// </remarks>
        /// <param name="moduleList">List of assembly paths to analyze</param>
        /// <returns>Output XML File full path</returns>
        public string Load(List<string> moduleList)
        {
            // Both file names are fixed, so each call to this overload overwrites the project and
            // the report left by the previous call.
            string basePath = GetFolderPath();
            string fxCopFile = Path.Combine(basePath, "AutomatorTargetFile.fxcop");
            FxCopProject.Save(fxCopFile, moduleList);
            string outputXmlPath = Path.Combine(basePath, "FxCopOutput.xml");
            ExecuteFxCop(fxCopFile, outputXmlPath);
            return outputXmlPath;
        }


        public string Load(List<string> moduleList, string customFxCopFile)
        {
            string basePath = GetFolderPath();
            string fxCopFile = Path.Combine(basePath, "AutomatorTargetFile.fxcop");
            FxCopProject.Save(fxCopFile, customFxCopFile, moduleList);
            string outputXmlPath = Path.Combine(basePath, "FxCopOutput.xml");
            ExecuteFxCop(fxCopFile, outputXmlPath);
            return outputXmlPath;
        }

        public string Load(List<string> moduleList, List<FxCopRules> rules)
        {
            string basePath = GetFolderPath();
            string fxCopFile = Path.Combine(basePath, "AutomatorTargetFile.fxcop");
            FxCopProject.Save(fxCopFile, moduleList, rules);
            // A new GUID gives each call its own report file, for example FxCopOutput_ followed by
            // 36 GUID characters and .xml, so earlier results are kept.
            string outputXmlPath = Path.Combine(basePath, GetFxCopOutputFileName());
            ExecuteFxCop(fxCopFile, outputXmlPath);
            return outputXmlPath;
        }

        private string GetFxCopOutputFileName()
        { 
            Guid fileResultID = Guid.NewGuid();
            return "FxCopOutput_" + fileResultID.ToString() + ".xml";
        }



        /// <summary>
        /// Working files live in a "Practices Checker" folder under the roaming application data
        /// folder, which is created on first use.
        /// </summary>
        private string GetFolderPath()
        { 
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string basePath = Path.Combine(appDataPath, @"Practices Checker");
            if (!Directory.Exists(basePath))
                Directory.CreateDirectory(basePath);
            return basePath;
        }

        /// <summary>
        /// Executes FxCop on an existing FxCop project
        /// This is the minimum way to run the FxCop
        /// </summary>
        /// <remarks>
        /// Runs FxCop on the FxCop project saved at the path passed.
        /// The report is generated in XML format only.
        /// The output XML path returned holds the resulting FxCop messages.
        /// </remarks>
        /// <param name="fxCopProjectPath">FxCopProject save File Path</param>
        /// <returns>Output XML File full path</returns>
        public string Load(string fxCopProjectPath)
        {
            string basePath = GetFolderPath();
            string outputXmlPath = Path.Combine(basePath, "FxCopOutput.xml");
            ExecuteFxCop(fxCopProjectPath, outputXmlPath);
            return outputXmlPath;
        }


        /// <summary>
        /// Every path goes through QuoteArgument so that spaces and trailing backslashes survive
        /// command-line parsing. The exit code is not read, so the XML at outputXmlPath is the only
        /// result.
        /// </summary>
        private void ExecuteFxCop(string configPath, string outputXmlPath)
        {
            string argument = string.Empty;
            if (!string.IsNullOrEmpty(_referencePath))
                argument = "/gac /igc /d:" + QuoteArgument(_referencePath) + " /p:" + QuoteArgument(configPath) + " /o:" + QuoteArgument(outputXmlPath);
            else
                argument = "/gac /igc /p:" + QuoteArgument(configPath) + " /o:" + QuoteArgument(outputXmlPath);
                
            // Configure the process using the StartInfo properties.
            using (Process myProcess = new Process())
            {
                ProcessStartInfo pi = new ProcessStartInfo(workingFxCopPath, argument);
                pi.RedirectStandardOutput = false;
                // The path is started directly rather than through the shell. CreateNoWindow only
                // takes effect when UseShellExecute is false.
                pi.UseShellExecute = false;
                pi.CreateNoWindow = true;
                myProcess.StartInfo = pi;

                // start the process and wait for it to finish
                myProcess.Start();
                // Blocks with no timeout until FxCopCmd exits, so the report is finished before
                // Load returns.
                myProcess.WaitForExit();
            }
        }

        /// <summary>
        /// Removes embedded quotes and doubles trailing backslashes so that the closing quote is
        /// not read as escaped. Example: C:\out\ becomes "C:\out\\". Null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string text = (value ?? string.Empty).Replace("\"", string.Empty);
            int trailingSlashes = text.Length - text.TrimEnd('\\').Length;
            return "\"" + text + new string('\\', trailingSlashes) + "\"";
        }


    }

    public enum FxCopRuleType
    {
        CciRule = 0,
        PhoenixRule = 1
    }


    /// <summary>
    /// RuleType decides which name is written to the project: TypeName for CciRule, Name for
    /// PhoenixRule.
    /// </summary>
    public class FxCopRule
    {
        public string TypeName;
        public string Name;
        public string CheckId;
        public string Description;
        public string HelpUrl;
        public FxCopRuleType RuleType;
        public bool Enabled;
    }


    /// <summary>
    /// One rule file entry. Rules is only written when AllRulesEnabled is false, and even then only
    /// the enabled entries are written.
    /// </summary>
    public class FxCopRules
    {
        public string Name;
        public string RuleFile;
        public bool Enabled;
        public bool AllRulesEnabled;
        public FxCopRuleType RuleType;
        public List<FxCopRule> Rules;

        public FxCopRules()
        {
            Rules = new List<FxCopRule>();
        }

        public void Add(FxCopRule rule)
        {
            Rules.Add(rule);
        }
    }
}
