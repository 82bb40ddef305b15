/*
 * Checks a project's configuration file for SharePoint blob cache settings and records violations.
 * FindBlobcacheSettings picks the file, which is the project's WebConfig or, failing that, the
 * first ConfigFiles entry named app.config in any letter case. It then reads attributes of
 * /configuration/SharePoint/BlobCache from that file. When enabled is exactly "true", the location
 * attribute is checked for format and for surrounding whitespace; otherwise a disabled violation
 * is recorded. If no config file is found, nothing is recorded, and Check returns the instance
 * itself.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Introspector;

namespace Microsoft.Introspector.PAGChecks.Sharepoint
{
    [CheckItemStatusAttribute(Microsoft.Introspector.CheckItemStatus.NotDone)]
    [MexEnabledAttribute(true)]
    /// <summary>
    /// Detects whether Blob cache has enabled="true" and also if the location has a '\\' before servername
    /// </summary>
    class BlobcacheSettingsCheck : CheckItem
    {
        public BlobcacheSettingsCheck() : base("BlobcacheSettingsCheck") { }

        private void FindBlobcacheSettings(Project p)
        {
            //Let's check the Web.config first.
            string configFile = p.WebConfig;
            //if web.config was not found look for app.config
            if (string.IsNullOrEmpty(configFile))
            {
                // This loop runs only when WebConfig is null or empty, and the break keeps the
                // first matching app.config.
                foreach (string file in p.ConfigFiles)
                {
                    string fileName = Path.GetFileName(file);
                    if (string.Compare(fileName, "app.config", true) == 0)
                    {
                        configFile = file;
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(configFile))
            {
                // The comparison is case-sensitive, so "True" or "TRUE" goes to the else branch
                // and is reported as disabled.
                if (p.GetXmlAttributeValue(configFile, "/configuration/SharePoint/BlobCache", "enabled").Equals("true"))
                {
                    // The pattern accepts a drive letter and colon, or a leading backslash. That
                    // must be followed by a single backslash or by segments made of a backslash, a
                    // non-backslash character and any characters other than / : * ? < > " |. For
                    // example, "D:\BlobCache" and "\\server\share" match, while "BlobCache" or
                    // "D:" alone do not.
                    Regex UNCPathRegExp = new Regex(@"^(([a-zA-Z]\:)|(\\))(\\{1}|((\\{1})[^\\]([^/:*?<>""|]*))+)$");
                    string location = p.GetXmlAttributeValue(configFile, "/configuration/SharePoint/BlobCache", "location");

                    //Check for # or other invalid chars
                    if (!UNCPathRegExp.IsMatch(location))
                    {
                        Violation v = new Violation();
                        v.Source = configFile;
                        v.Comments = GetViolationComments("BlobcacheLocationFormat");
                        Violations.Add(v);
                    }

                    //Check for leading or trailing whitespaces within location parameter
                    if (!(location.Trim().Length == location.Length))
                    {
                        // Trim removes only leading and trailing whitespace, so a length change
                        // means such whitespace was present. This test does not depend on the
                        // pattern test: " D:\BlobCache" fails both and gives two violations for
                        // the same file.
                        Violation v1 = new Violation();
                        v1.Source = configFile;
                        v1.Comments = GetViolationComments("BlobcacheLocationWhiteSpace");
                        Violations.Add(v1);
                    }
                
                }
                else
                {
                    Violation v2 = new Violation();
                    v2.Source = configFile;
                    v2.Comments = GetViolationComments("BlobcacheDisabled");
                    Violations.Add(v2);
                }
            }
            
        }

        public override CheckItem Check(Project p)
        {
            Reset();
            FindBlobcacheSettings(p);

            return this;
        }
    }
}
