/*
 * Parses an XML catalogue of platforms (root ImagePal) into Platform objects, each holding a
 * system ID, a family string, product names, supported OSes and in-progress OSes. Static helpers
 * then search a Platform array to map product IDs to names or system IDs, OS IDs to display names,
 * and Win10 builds, release IDs, display versions and file names to one another. They also pick
 * the next Win10 release and build a flat DataTable for display. Support checks walk from platform
 * to OS to feature flags. The shared static Items array is assigned separately from the
 * constructor, which only fills the instance's Platforms, and CreateTable and the static
 * IsSupported fall back to it.
 */
using System.Data;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Xml.Serialization;
using System;
using System.Text.RegularExpressions;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Common;
using System.IO;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    public class SupportedPlatforms
    {
        /// <summary>
        /// Public column names let code that reads the table returned by CreateTable address its
        /// columns; the architecture and last-modified names stay private.
        /// </summary>
        public static readonly string ColFamily = "Family";
        public static readonly string ColProductName = "ProductName";
        private static readonly object SupportedPlatformsLock = new object();
        public static readonly string ColOs = "OS";
        private const string ColArchitecture = "Architecture";

        private const string ColLastModified = "LastModified";

        /// <summary>
        /// Only the array reference is guarded by the lock and volatile; setting Items swaps in a
        /// whole new array, and the Platform objects inside are not protected.
        /// </summary>
        private static volatile Platform[] _items;
        /// <summary>
        /// Stays null when the XML could not be deserialized.
        /// </summary>
        private readonly SPRoot _spRoot;

        /// <summary>
        /// Parse errors are caught and logged with the exception message only, so construction
        /// never throws for bad XML; callers then see Platforms as null.
        /// </summary>
        public SupportedPlatforms(StringBuilder xml)
        {
            try
            {
                XmlSerializer os = new XmlSerializer(typeof(SPRoot));

                using (StringReader sr = new StringReader(xml.ToString()))
                {
                    _spRoot = (SPRoot)os.Deserialize(sr);
                }
            }
            catch (Exception e)
            {
                Logger.Default.WriteLine("SupportedPlatforms Exception " + e.Message);
            }
        }

        public static Platform[] Items
        {
            get
            {
                lock (SupportedPlatformsLock)
                {
                    return _items;
                }
            }
            set
            {
                lock (SupportedPlatformsLock)
                {
                    _items = value;
                }
            }
        }

        /// <summary>
        /// Returns the Win10 release ID, among those listed for the key's SystemID, that sorts
        /// after the key's ReleaseId: the greatest such one when useLatest is true, else the
        /// smallest. Returns null when the key is invalid, its OSVersion does not start with
        /// "10.0", it has no ReleaseId, no platform matches, or nothing sorts later. Sorting is
        /// OrdinalIgnoreCase string order, not numeric: with current "1909" and available "1809",
        /// "2004" and "20H2", the candidates are "2004" and "20H2", and '0' sorts before 'H', so
        /// useLatest gives "20H2" and otherwise "2004".
        /// </summary>
        public static string NextWin10Release(TRKey trkey, Platform[] supportedPlatforms, bool useLatest = true)
        {
            string nextWin10Release = null;

            if (supportedPlatforms != null && trkey != null && trkey.IsValid && trkey.OSVersion.IndexOf("10.0", StringComparison.Ordinal) == 0 && !string.IsNullOrEmpty(trkey.ReleaseId))
            {
                var platform = Array.Find(supportedPlatforms,
                    (Platform p) => string.Compare(p.SystemID, trkey.SystemID, StringComparison.OrdinalIgnoreCase) == 0);

                if (platform?.OSes != null)
                {
                    // Only OS entries whose OSVersion is exactly "10.0" and that carry a release
                    // ID are considered.
                    var availableReleases = Array.FindAll(platform.OSes, (OS os) => os.OSVersion == "10.0" && !string.IsNullOrEmpty(os.OSReleaseId));
                    if (availableReleases != null)
                    {
                        // System supports a Win10 release
                        // Find the next one for this SystemID

                        // Start by finding ones that are less recent than our current one.
                        // Since we don't know what Releases might go backwards (version 21, 21.09, etc) just assume that anything that is sorted before the current one is the older one.
                        // We're simply trying to eliminate the latest release since they are not newer.
                        // Otherwise we don't want to rule anything out.

                        foreach (var availableOS in availableReleases)
                        {
                            // Releases equal to or sorting before the installed one are skipped,
                            // so the current release is never returned.
                            if (string.Compare(availableOS.OSReleaseId, trkey.ReleaseId, StringComparison.OrdinalIgnoreCase) > 0)
                            {
                                // Available release is newer than our Installed release

                                // See if we already have a newer option to compare to
                                if (!string.IsNullOrEmpty(nextWin10Release))
                                {
                                    // Determine which option we want to keep based on useLatest:
                                    // useLatest = true: compare nextWin10Release is LESS than availableOS.OSReleaseId  (latest is bigger value)
                                    // useLatest = false: compare nextWin10Release is GREATER than availableOS.OSReleaseId  (earliest is smaller value)
                                    if (string.Compare((useLatest ? availableOS.OSReleaseId : nextWin10Release), (useLatest ? nextWin10Release : availableOS.OSReleaseId), StringComparison.OrdinalIgnoreCase) <= 0)
                                    {
                                        continue;
                                    }
                                }
                                // Reached for the first candidate, or when the candidate beats the
                                // kept one in the direction chosen by useLatest; ties keep the
                                // earlier entry.
                                nextWin10Release = availableOS.OSReleaseId;
                            }
                        }
                    }
                }
            }

            return nextWin10Release;
        }

        /// <summary>
        /// Joins matching product names with commas and drops the trailing comma by cutting the
        /// last character. With stopOnFirstMatch, the result is the first matching name in the
        /// first platform that has one. Otherwise every match in every platform is included,
        /// duplicates too, for example "A,B,A". Returns an empty string when nothing matches;
        /// supportedPlatforms and each platform's ProductNames must be non-null.
        /// </summary>
        public static string ProductNameFromId(Platform[] supportedPlatforms, string productId, bool stopOnFirstMatch = true)
        {
            var sb = new StringBuilder();
            foreach (var platform in supportedPlatforms)
            {
                var prodNames = platform.ProductNames;
                foreach (var prodName in prodNames)
                {
                    if (string.Compare(prodName.ID, productId, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        sb.Append(prodName.Name + ",");
                        if (stopOnFirstMatch) break;
                    }
                }

                // Leaves the platform loop once any name has been collected, but only in
                // stop-on-first mode.
                if (sb.Length > 0 & stopOnFirstMatch) break;
            }

            string productName = string.Empty;
            if (sb.Length > 0) productName = sb.ToString().Substring(0, sb.Length - 1);
            
            return productName;
        }

        /// <summary>
        /// Collects the SystemID of every platform listing the product ID, matched
        /// case-insensitively. The HashSet uses the default case-sensitive comparer, so each
        /// SystemID appears once, but IDs that differ only in case are both kept.
        /// </summary>
        public static string[] SystemIdsFromProductId(Platform[] supportedPlatforms, string productId)
        {
            var results = new HashSet<string>();
            foreach (var platform in supportedPlatforms)
            {
                var prodNames = platform.ProductNames;
                foreach (var prodName in prodNames)
                {
                    if (string.Compare(prodName.ID, productId, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        results.Add(platform.SystemID);
                    }
                }
            }
            return results.ToArray();
        }

        /// <summary>
        /// Returns the platforms that list the product ID: only the first such platform when
        /// stopOnFirstMatch is true, otherwise all of them in array order, each added once because
        /// of the inner break.
        /// </summary>
        public static Platform[] PlatformInfoFromId(Platform[] supportedPlatforms, string productId, bool stopOnFirstMatch = true)
        {
            var platforms = new List<Platform>();
            foreach (var platform in supportedPlatforms)
            {
                var prodNames = platform.ProductNames;
                foreach (var prodName in prodNames)
                {
                    if (string.Compare(prodName.ID, productId, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        platforms.Add(platform);
                        if (stopOnFirstMatch) break;
                    }
                }

                if (platforms.Count > 0 & stopOnFirstMatch) break;
            }
            return platforms.ToArray();
        }

        /// <summary>
        /// Finds the first OS whose ID matches case-insensitively and returns its description. The
        /// display release is appended when present, otherwise the raw release ID. Returns an empty
        /// string when no OS matches.
        /// </summary>
        public static string OsNameFromId(Platform[] supportedPlatforms, string osId)
        {
            string osName = string.Empty;

            bool foundMatch = false;

            foreach (var platform in supportedPlatforms)
            {
                var oses = platform.OSes;
                foreach (var os in oses)
                {
                    if (string.Compare(os.ID, osId, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        osName = os.OSDescription;
                        if (!string.IsNullOrEmpty(os.OSReleaseIdDisplay))
                        {
                            osName = ImagePalOsWin10.AddVersionReleaseToDescription(os.OSDescription, os.OSReleaseIdDisplay);
                        }
                        else if (!string.IsNullOrEmpty(os.OSReleaseId))
                        {
                            osName = ImagePalOsWin10.AddVersionReleaseToDescription(os.OSDescription, os.OSReleaseId);
                        }
                        foundMatch = true;
                        break;
                    }
                }
                if (foundMatch) break;
            }

            return osName;
        }

        /// <summary>
        /// Matches by containment: an entry applies when the lowercased input contains the entry's
        /// lowercased OSBuild. If an entry's OSBuild were "19041", an input of "10.0.19041.1" would
        /// match. The first match in array order wins, so an entry whose build is a substring of
        /// another's can take the match first. supportedPlatforms is not null-checked here, unlike
        /// the sibling methods.
        /// </summary>
        public static string Win10GetReleaseFromVersion(Platform[] supportedPlatforms, string osBuild)
        {
            string version = string.Empty;

            if (string.IsNullOrEmpty(osBuild))
            {
                return version;
            }

            foreach (var platform in supportedPlatforms)
            {
                var oses = platform.OSes;
                foreach (var os in oses)
                {
                    if (!string.IsNullOrEmpty(os.OSReleaseId) && !string.IsNullOrEmpty(os.OSBuild) &&
                        osBuild.ToLower().Contains(os.OSBuild.ToLower()))
                    {
                        return os.OSReleaseId;
                    }
                }
            }

            return version;
        }

        /// <summary>
        /// Same containment match on OSBuild as Win10GetReleaseFromVersion, but it returns the
        /// display version and needs entries that have one.
        /// </summary>
        public static string Win10GetDisplayVersionFromOsVersion(Platform[] supportedPlatforms, string osBuild)
        {
            string version = string.Empty;

            if (string.IsNullOrEmpty(osBuild) || supportedPlatforms == null) return version;

            foreach (var platform in supportedPlatforms)
            {
                var oses = platform.OSes;
                foreach (var os in oses)
                {
                    if (!string.IsNullOrEmpty(os.OSReleaseIdDisplay) && !string.IsNullOrEmpty(os.OSBuild) &&
                        osBuild.ToLower().Contains(os.OSBuild.ToLower()))
                    {
                        return os.OSReleaseIdDisplay;
                    }
                }
            }

            return version;
        }

        /// <summary>
        /// When the input is empty or the array is null, the input itself comes back (an empty
        /// string for null). When nothing matches, an empty string is returned instead. A match
        /// needs the input to contain the entry's release ID, ignoring case.
        /// </summary>
        public static string Win10GetReleaseDisplayFromReleaseId(Platform[] supportedPlatforms, string releaseId)
        {
            string release = string.Empty;

            if (string.IsNullOrEmpty(releaseId) || supportedPlatforms == null) return releaseId ?? release;

            foreach (var platform in supportedPlatforms)
            {
                var oses = platform.OSes;
                foreach (var os in oses)
                {
                    if (!string.IsNullOrEmpty(os.OSReleaseIdDisplay) && !string.IsNullOrEmpty(os.OSReleaseId) &&
                        releaseId.ToLower().Contains(os.OSReleaseId.ToLower()))
                    {
                        return os.OSReleaseIdDisplay;
                    }
                }
            }

            return release;
        }

        /// <summary>
        /// The display version is searched first; the release ID is searched only when no display
        /// version is given. Here the entry's value must contain the argument, the reverse of the
        /// other lookups, using current-culture case-insensitive comparison. When the matched OS
        /// has no file name, the releaseId argument is returned as passed, even when the match came
        /// through displayVersion.
        /// </summary>
        public static string Win10GetVersionFilename(Platform[] supportedPlatforms, string releaseId, string displayVersion)
        {
            if (supportedPlatforms == null || (releaseId.IsNullOrEmpty() && displayVersion.IsNullOrEmpty())) return string.Empty;

            foreach (var platform in supportedPlatforms)
            {
                OS os = null;

                if (displayVersion.IsNotNullOrEmpty())
                {
                    os = platform.OSes.FirstOrDefault(o => o.OSReleaseIdDisplay?
                                    .Contains(displayVersion, StringComparison.CurrentCultureIgnoreCase) ?? false);
                }
                else if (releaseId.IsNotNullOrEmpty())
                {

                    os = platform.OSes.FirstOrDefault(o => o.OSReleaseId?
                                    .Contains(releaseId, StringComparison.CurrentCultureIgnoreCase) ?? false);
                }

                if (os != null)
                {
                    return os.OSReleaseIdFilename.IsNotNullOrEmpty() ? os.OSReleaseIdFilename : releaseId;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Inverse of Win10GetReleaseDisplayFromReleaseId: the input must contain an entry's
        /// display version, and that entry's release ID is returned. Input-empty and no-match cases
        /// behave the same way as there.
        /// </summary>
        public static string Win10GetReleaseIdFromReleaseDisplay(Platform[] supportedPlatforms, string displayVersion)
        {
            string release = string.Empty;

            if (string.IsNullOrEmpty(displayVersion) || supportedPlatforms == null) return displayVersion ?? release;

            foreach (var platform in supportedPlatforms)
            {
                var oses = platform.OSes;
                foreach (var os in oses)
                {
                    if (!string.IsNullOrEmpty(os.OSReleaseIdDisplay) && !string.IsNullOrEmpty(os.OSReleaseId) &&
                        displayVersion.ToLower().Contains(os.OSReleaseIdDisplay.ToLower()))
                    {
                        return os.OSReleaseId;
                    }
                }
            }

            return release;
        }

        /// <summary>
        /// Returns an int code for the table's Family column. A whole-word VR in the product name
        /// wins before any family check, so a VR-named product in the notebook family gives 5, not
        /// 1. In the family with the "Retail System" exception, such products give 1 instead of 3.
        /// Any family not listed gives 0. sysFamily must be non-null.
        /// </summary>
        private static int SystemFamilyToStatus(string sysFamily, string productName = null)
        {
            // Look up status by product name:

            // vr notebooks
            if (!string.IsNullOrEmpty(productName))
            {
                if (DoesProductNameContainVr(productName))
                {
                    return 5;
                }
            }

            // status by system family GUID

            // DesktopHP
            if (sysFamily.Contains("103C_5336AN"))
            {
                return 2;
            }

            // Thin Client
            if (sysFamily.Contains("103C_53307F"))
            {
                if (!string.IsNullOrEmpty(productName) && productName.IndexOf("Retail System", StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    // New Retail Systems have System flag and they are desktops 
                    return 1;
                }
                else
                {
                    return 3;
                }
            }

            // WorkStations 
            if (sysFamily.Contains("103C_53335X"))
            {
                return 4;
            }

            // Notebook
            if (sysFamily.Contains("103C_5330US"))
            {
                return 1;
            }

            // vr
            if (sysFamily.Contains("103C_5333BQ"))
            {
                return 5;
            }

            return 0;
        }

        /// <summary>
        /// The inline (?i) flag makes "VR" case-insensitive, and \b requires word boundaries, so
        /// "Model vr 2" matches while "Envrx" does not.
        /// </summary>
        private static bool DoesProductNameContainVr(string productName)
        {
            // Match whole word using word boundary \b and case insensitive (?i)
            var rx = new Regex(@"\b(?i)VR\b");
            return rx.IsMatch(productName);
        }

        /// <summary>
        /// Produces one row per product name and OS pair of each platform; two names and three OSes
        /// give six rows. A platform with null ProductNames or OSes adds no rows. With no
        /// platforms, the table has its five columns and no rows.
        /// </summary>
        public static DataTable CreateTable(Platform[] platforms = null)
        {
            DataTable productXrefTable = new DataTable();

            // A null argument falls back to the shared Items, which may also be null.
            platforms = platforms ?? Items;

            DataColumn[] dataColumn =
            {
                new DataColumn(ColFamily, typeof(int)),
                new DataColumn(ColProductName, typeof(string)),
                new DataColumn(ColOs, typeof(string)),
                new DataColumn(ColArchitecture, typeof(string)),
                new DataColumn(ColLastModified, typeof(string))
            };
            productXrefTable.Columns.AddRange(dataColumn);

            if (platforms != null)
            {
                foreach (var sp in platforms)
                {
                    if (sp.ProductNames != null)
                    {
                        foreach (var productNameInfo in sp.ProductNames)
                        {
                            if (sp.OSes != null)
                            {
                                foreach (var os in sp.OSes)
                                {
                                    DataRow row = productXrefTable.NewRow();
                                    row[ColFamily] = SystemFamilyToStatus(sp.SystemFamily, productNameInfo.Name);
                                    row[ColProductName] = productNameInfo.Name;
                                    row[ColOs] = os.OSDescription;
                                    row[ColArchitecture] = os.OSArchitecture;
                                    row[ColLastModified] = os.DateLastModifiedFromXML;

                                    // The OS text prefers the display release over the raw release
                                    // ID, the same choice OsNameFromId makes.
                                    if (!string.IsNullOrEmpty(os.OSReleaseIdDisplay))
                                    {
                                        row[ColOs] = ImagePalOsWin10.AddVersionReleaseToDescription(os.OSDescription, os.OSReleaseIdDisplay);
                                    }
                                    else if (!string.IsNullOrEmpty(os.OSReleaseId))
                                    {
                                        row[ColOs] = ImagePalOsWin10.AddVersionReleaseToDescription(os.OSDescription, os.OSReleaseId);
                                    }

                                    productXrefTable.Rows.Add(row);
                                }
                            }
                        }
                    }
                }
            }

            return productXrefTable;
        }

        /// <summary>
        /// When no catalogue is loaded, current OSes count as supported and in-progress ones do
        /// not. A key without a SystemID is never supported. Otherwise the platform is looked up
        /// case-insensitively and the check is passed to it.
        /// </summary>
        public static bool IsSupported(TRKey trKey, WorkFlowType workflow, bool inProgress = false)
        {
            if (Items == null || Items.Length < 1) { return !inProgress; }
            if (trKey == null || string.IsNullOrEmpty(trKey.SystemID)) { return false; }

            var platform = Array.Find(Items, x => string.Compare(x.SystemID, trKey.SystemID, StringComparison.OrdinalIgnoreCase) == 0);

            return platform != null && platform.IsSupported(trKey, workflow, inProgress);
        }

        /// <summary>
        /// Null when the constructor's deserialization failed.
        /// </summary>
        public Platform[] Platforms => _spRoot?.Platforms;

        // The root element.
        [XmlRoot("ImagePal", IsNullable = false)]
        public class SPRoot
        {
            [XmlElement(ElementName = "Platform")]
            public Platform[] Platforms;
        }

        /// <summary>
        /// Bit values combine; for example 13 means AnalyzeImage, DownloadSoftpaqs and
        /// BuildDriverPack (1 + 4 + 8).
        /// </summary>
        [Flags]
        public enum FeatureFlag
        {
            Default = 0,
            AnalyzeImage = 1,
            MigrateOS = 2,
            DownloadSoftpaqs = 4,
            BuildDriverPack = 8
        }

        public class ProductNameInfo
        {
            [XmlAttribute(AttributeName = "Id")]
            public string ID;
            [XmlAttribute(AttributeName = "DPBCompliant")]
            public bool DPBCompliant;
            [XmlText()]
            public string Name;
        }
        public class OS
        {
            [XmlAttribute(AttributeName = "Id")]
            public string ID;
            [XmlAttribute(AttributeName = "DateAdded")]
            public string DateAdded;
            [XmlAttribute(AttributeName = "DateLastModifiedFromXML")]
            public string DateLastModifiedFromXML;
            [XmlElement(ElementName = "OSVersion")]
            public string OSVersion;
            [XmlElement(ElementName = "OSArchitecture")]
            public string OSArchitecture;
            [XmlElement(ElementName = "OSDescription")]
            public string OSDescription;
            [XmlElement(ElementName = "OSReleaseId")]
            public string OSReleaseId;
            [XmlElement(ElementName = "OSReleaseIdDisplay")]
            public string OSReleaseIdDisplay;
            [XmlElement(ElementName = "OSReleaseIdFilename")]
            public string OSReleaseIdFilename;
            [XmlElement(ElementName = "OSBuildId")]
            public string OSBuild;
            /// <summary>
            /// Keeps the raw attribute text so serialization writes back exactly what was read.
            /// </summary>
            private string _featureFlagsRaw;
            [XmlAttribute(AttributeName = "FeatureFlags")]
            public string FeatureFlagsRaw
            {
                get => _featureFlagsRaw;
                // FeatureFlags changes only when the text parses as an integer; empty or
                // unparseable text leaves it as it was, which is 0 on a newly created object.
                set
                {
                    _featureFlagsRaw = value;
                    // ReSharper disable once InlineOutVariableDeclaration
                    int platOSFlags;
                    if (!string.IsNullOrEmpty(_featureFlagsRaw) &&
                        int.TryParse(_featureFlagsRaw, out platOSFlags))
                    {
                        FeatureFlags = (FeatureFlag)platOSFlags;
                    }
                }
            }
            /// <summary>
            /// Excluded from XML so its only source is the FeatureFlagsRaw setter.
            /// </summary>
            [XmlIgnore()]
            public FeatureFlag FeatureFlags;

            /// <summary>
            /// With flags set, only the AnalyzeImage and DownloadSoftpaqs workflows can return
            /// true, and only when their own bit is present. Flags 8 alone make every workflow
            /// unsupported. With no flags at all, every workflow is supported.
            /// </summary>
            public bool IsSupported(WorkFlowType workflow)
            {
                if ((int)FeatureFlags != 0)
                {
                    if ((workflow == WorkFlowType.AnalyzeImage &&
                         FeatureFlags.HasFlag(FeatureFlag.AnalyzeImage)) ||
                        (workflow == WorkFlowType.DownloadSoftpaqs &&
                         FeatureFlags.HasFlag(FeatureFlag.DownloadSoftpaqs)))
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    return true;          // Assume supported...legacy Supported Platforms XML
                }
            }
            /// <summary>
            /// Unlike IsSupported, zero flags give false here, because HasFlag needs the
            /// BuildDriverPack bit to be set.
            /// </summary>
            public bool IsDriverPackSupported()
            {
                return FeatureFlags.HasFlag(FeatureFlag.BuildDriverPack);
            }
        }

        /// <summary>
        /// One hardware platform from the catalogue, with its products, supported OSes, and a
        /// separate OSInProgress list that FindOS searches instead when inProgress is true.
        /// </summary>
        public class Platform
        {
            [XmlAttribute(AttributeName = "DateAdded")]
            public string DateAdded;
            [XmlAttribute(AttributeName = "DateLastModified")]
            public string DateLastModified;
            [XmlElement(ElementName = "SystemID")]
            public string SystemID;
            [XmlElement(ElementName = "SystemFamily")]
            public string SystemFamily;
            [XmlElement("ProductName")]
            public ProductNameInfo[] ProductNames;
            [XmlElement("OS")]
            public OS[] OSes;
            [XmlElement("OSInProgress")]
            public OS[] OSesInProgress;

            /// <summary>
            /// Needs a version and an architecture. For version "10.0" it also needs a release ID
            /// and matches it exactly, ignoring case; other versions ignore the release ID. When
            /// several OSes match and a branch is given, the first one whose description yields
            /// that branch is chosen; otherwise the first match is returned.
            /// </summary>
            public OS FindOS(string osVersion, string osArchitecture, string osReleaseId, string osBranch, bool inProgress = false)
            {
                if (string.IsNullOrEmpty(osVersion) ||
                    string.IsNullOrEmpty(osArchitecture)) { return null; }

                var isWin10 = osVersion == "10.0";

                if (isWin10 && string.IsNullOrEmpty(osReleaseId)) { return null; }
                if (inProgress && OSesInProgress == null) { return null; }

                var matches =
                    Array.FindAll(
                        inProgress ? OSesInProgress : OSes,
                        x => string.Compare(x.OSVersion, osVersion, StringComparison.OrdinalIgnoreCase) == 0 &&
                             string.Compare(x.OSArchitecture, osArchitecture, StringComparison.OrdinalIgnoreCase) == 0 &&
                             (!isWin10 || string.Compare(x.OSReleaseId, osReleaseId, StringComparison.OrdinalIgnoreCase) == 0));
                if (matches.Length > 0)
                {
                    var foundOS = matches[0];
                    if (matches.Length > 1 && !string.IsNullOrEmpty(osBranch))
                    {
                        foreach (var os in matches)
                        {
                            if (osBranch == OSWindows.BranchFromDescription(os.OSDescription))
                            {
                                foundOS = os;
                                break;
                            }
                        }
                    }
                    return foundOS;
                }

                return null;
            }
            public OS FindOS(TRKey trKey, bool inProgress = false)
            {
                if (trKey == null ||
                    string.IsNullOrEmpty(trKey.OSVersion) ||
                    string.IsNullOrEmpty(trKey.OSArchitecture)) { return null; }
                // The key's version must have at least three dot-separated parts: "10.0.19041" is
                // cut to "10.0" for matching, while a bare "10.0" gives null.
                var v = trKey.OSVersion.Split('.');
                if (v.Length < 3) { return null; }

                // since the deployed XML are truncated to major.minor only
                var ver = v[0] + "." + v[1];
                return FindOS(ver, trKey.OSArchitecture, trKey.ReleaseId, trKey.OSBranch, inProgress);
            }
            /// <summary>
            /// Unsupported when no OS entry matches the key; otherwise the matched OS's feature
            /// flags decide.
            /// </summary>
            public bool IsSupported(TRKey trKey, WorkFlowType workflow, bool inProgress = false)
            {
                var os = FindOS(trKey, inProgress);
                return os != null && os.IsSupported(workflow);
            }
            /// <summary>
            /// Same check as the key-based overload, but with the OS fields given one by one.
            /// </summary>
            public bool IsSupported(string osVersion, string osArchitecture, string osReleaseId, string osBranch, WorkFlowType workflow, bool inProgress = false)
            {
                var os = FindOS(osVersion, osArchitecture, osReleaseId, osBranch, inProgress);
                return os != null && os.IsSupported(workflow);
            }
            /// <summary>
            /// Needs a matching OS whose flags include BuildDriverPack; zero flags never qualify.
            /// </summary>
            public bool IsDriverPackSupported(TRKey trKey, bool inProgress = false)
            {
                var os = FindOS(trKey, inProgress);
                return os != null && os.IsDriverPackSupported();
            }
        }
    }
}
