/*
 * Checks how a settings file given with /File: feeds the application settings, and how saving
 * writes it back. WriteConfig builds a user-settings config file in a fresh temp folder. Each test
 * first clears shared state with AppState.Reset. It then constructs AppParam with the switches,
 * which loads the file and applies later switches over it.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using Xunit;

namespace ImagePal.Tests
{
    public class CfgSettingsTests
    {
        private const string SystemAssembly = "System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";

        /// <summary>a /File: config as the program saves it: userSettings/&lt;GroupName&gt;/setting</summary>
        private static string WriteConfig(params string[] nameValues)
        {
            // The section name is read from the settings context under the CfgSettings.GROUPNAME
            // key, so the section written here carries the same name the settings use.
            string group = Settings.Default.Context[CfgSettings.GROUPNAME].ToString();
            // nameValues is read as name, value pairs: ("A", "1", "B", "2") gives two setting
            // elements, and an odd trailing name is dropped by the integer division.
            string settings = string.Concat(Enumerable.Range(0, nameValues.Length / 2).Select(i =>
                string.Format("<setting name=\"{0}\" serializeAs=\"String\"><value>{1}</value></setting>", nameValues[2 * i], nameValues[2 * i + 1])));
            string path = Path.Combine(AppState.TempDir(), "custom.config");
            File.WriteAllText(path,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><configSections>" +
                $"<sectionGroup name=\"userSettings\" type=\"System.Configuration.UserSettingsGroup, {SystemAssembly}\">" +
                $"<section name=\"{group}\" type=\"System.Configuration.ClientSettingsSection, {SystemAssembly}\" allowExeDefinition=\"MachineToLocalUser\" requirePermission=\"false\" />" +
                $"</sectionGroup></configSections><userSettings><{group}>{settings}</{group}></userSettings></configuration>");
            return path;
        }

        [Fact]
        public void FileConfigIsLoadedAndSwitchesOverrideIt()
        {
            AppState.Reset();
            string config = WriteConfig("ReportFolder", "/data/reports", "MaxDownloadNum", "3", "DownloadFolder", "/data/sp");

            // The /SoftpaqDownloadFolder switch follows /File:, and the assertions expect its
            // value to win over the DownloadFolder value in the file.
            new AppParam(new[] { "/File:" + config, "/SoftpaqDownloadFolder:/data/other" });

            Assert.True(CfgSettings.Default.IsCustomConfigFile);
            Assert.Equal(config, CfgSettings.Default.ConfigFile);
            Assert.Equal("/data/reports", Settings.Default.ReportFolder);
            // MaxDownloadNum is read through the indexer and turned into text, so the check holds
            // whatever type the setting is declared with.
            Assert.Equal("3", Convert.ToString(Settings.Default["MaxDownloadNum"]));
            Assert.Equal("/data/other", Settings.Default.DownloadFolder);
        }

        [Fact]
        public void SaveWritesChangedAndFileSettingsButNeverTheCommandLineOnes()
        {
            AppState.Reset();
            string config = WriteConfig("ReportFolder", "/data/reports", "Operation", "Analyze");
            new AppParam(new[] { "/File:" + config });

            Settings.Default.DownloadFolder = "/data/sp";   // changed: written
            Settings.Default.Silent = true;                  // never written
            Settings.Default.UseFTP = true;                  // private, not in the file: not written
            Assert.True(CfgSettings.Default.Save());

            var doc = new XmlDocument();
            doc.Load(config);
            // Settings are keyed by their name attribute, and ToDictionary throws on a repeated
            // name, so this also shows each setting is written once.
            var saved = doc.SelectNodes("//setting").Cast<XmlElement>().ToDictionary(e => e.GetAttribute("name"), e => e.InnerText);
            Assert.Equal("/data/reports", saved["ReportFolder"]);
            Assert.Equal("/data/sp", saved["DownloadFolder"]);
            Assert.False(saved.ContainsKey("Operation") || saved.ContainsKey("Silent") || saved.ContainsKey("UseFTP"));
            // Save is expected to rewrite the file in place without leaving a .bak copy beside it.
            Assert.False(File.Exists(config + ".bak"));
        }
    }
}
