using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// The knowledge base: corrections and extra rules applied on top of the reference file when analysing.
    /// It is an XML file (root &lt;KnowledgeBase&gt;, see kb/common/latest.xml shipped with the program) downloaded by
    /// HPKBDownloadJob (kb/common/latest.cab) or read from the program folder with /UseLocalKB.
    /// </summary>
    public class KnowledgeBase
    {
        #region Enums

        /// <summary>
        /// What a knowledge item asks for
        /// </summary>
        public enum Action
        {
            Undefined,
            Add,
            AddIfInReference,
            Update,
            Remove,
            Recommend,
            RecommendDriver
        }

        /// <summary>
        /// Result of looking an item up in the analysed system, and the comparison a condition asks for
        /// </summary>
        public enum ComparisonOp
        {
            Undefined,
            Exist,
            NotExist,
            EqualTo,
            LessThan,
            GreaterThan
        }

        /// <summary>
        /// How a KBFindReplace item matches
        /// </summary>
        public enum FindReplaceType
        {
            FullMatch,
            FullMatchIgnoreCase,
            PartialMatch,
            PartialMatchIgnoreCase,
            RegexMatch
        }

        /// <summary>
        /// What a KBDriver item does with the matching devices
        /// </summary>
        public enum KBDriverModes
        {
            Undefined,
            Ignore,
            IgnoreExcept,
            InfRequired
        }

        /// <summary>
        /// Importance of a knowledge item
        /// </summary>
        public enum KnowledgeType
        {
            Undefined,
            Critical,
            Recommended
        }

        #endregion

        #region Knowledge items

        /// <summary>
        /// An item that applies only when its IsApplicable conditions hold on the analysed system
        /// </summary>
        public class KBNode
        {
            [XmlElement("IsApplicable")]
            public ConditionItems IsApplicable { get; set; }
        }

        /// <summary>
        /// The advice of a knowledge item: &lt;Info Action="Update" Type="Critical"&gt;&lt;Comments&gt;..&lt;/Comments&gt;&lt;/Info&gt;
        /// </summary>
        public class KBInfo : KBNode
        {
            [XmlAttribute]
            public Action Action { get; set; }

            [XmlAttribute]
            public KnowledgeType Type { get; set; }

            [XmlElement]
            public string Comments { get; set; }
        }

        /// <summary>
        /// Identifies a softpaq by any of its Id, Name, Category, Vendor and Version (elements, as in the reference UpdateInfo)
        /// </summary>
        public class SoftpaqInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Category { get; set; }
            public string Vendor { get; set; }
            public string Version { get; set; }

            /// <summary>
            /// True if every criterion given matches the solution (Category as a prefix, blanks ignored), and at least one is given
            /// </summary>
            public bool IsMatched(Solution sol)
            {
                if (sol == null || sol.Info == null)
                {
                    return false;
                }

                bool any = false;
                if (!string.IsNullOrEmpty(Id))
                {
                    any = true;
                    if (string.Compare(Id, sol.Info.Id, StringComparison.OrdinalIgnoreCase) != 0) return false;
                }
                if (!string.IsNullOrEmpty(Name))
                {
                    any = true;
                    if (string.Compare(Name, sol.Info.Name, StringComparison.OrdinalIgnoreCase) != 0) return false;
                }
                if (!string.IsNullOrEmpty(Category))
                {
                    any = true;
                    if (string.IsNullOrEmpty(sol.Info.Category) ||
                        !sol.Info.Category.Replace(" ", string.Empty).StartsWith(Category.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                if (!string.IsNullOrEmpty(Vendor))
                {
                    any = true;
                    if (string.Compare(Vendor, sol.Info.Vendor, StringComparison.OrdinalIgnoreCase) != 0) return false;
                }
                if (!string.IsNullOrEmpty(Version))
                {
                    any = true;
                    if (string.Compare(Version, sol.Info.Version, StringComparison.OrdinalIgnoreCase) != 0) return false;
                }
                return any;
            }
        }

        /// <summary>
        /// A recommendation to drop for a category (None: all) in a workflow (None: all)
        /// </summary>
        public class IgnoreRecommendation
        {
            [XmlAttribute]
            public RecommendationCategory Category { get; set; }

            [XmlAttribute]
            public WorkFlowType Workflow { get; set; }
        }

        /// <summary>
        /// A softpaq known to the knowledge base (also the shape of a reference UpdateInfo with its Dependencies)
        /// </summary>
        public class KBSoftpaq : SoftpaqInfo
        {
            public string ReleaseTypeOverride { get; set; }

            [XmlElement("Info")]
            public KBInfo[] Info { get; set; }

            [XmlElement("IgnoreRecommendation")]
            public IgnoreRecommendation[] IgnoreRecommendations { get; set; }

            [XmlElement("Dependencies")]
            public KBDependencyItems[] Dependencies { get; set; }
        }

        /// <summary>
        /// Order in which the matching softpaqs are installed (higher first)
        /// </summary>
        public class KBInstallSequence
        {
            [XmlAttribute]
            public int Sequence { get; set; }

            public SoftpaqInfo Softpaq { get; set; }
        }

        /// <summary>
        /// Solutions known for a KBDriver
        /// </summary>
        public class KBSolutions
        {
            [XmlElement("UpdateInfo")]
            public Solution.UpdateInfo[] UpdatesInfo { get; set; }
        }

        /// <summary>
        /// A driver rule: recommends, updates, ignores or requires an INF install for the matching devices
        /// </summary>
        public class KBDriver
        {
            [XmlAttribute]
            public KBDriverModes Mode { get; set; }

            [XmlAttribute]
            public bool Offline { get; set; }

            public string DeviceId { get; set; }
            public string ClassGuid { get; set; }
            public string ClassName { get; set; }
            public string ClassDesc { get; set; }
            public string FriendlyName { get; set; }
            public string Manufacturer { get; set; }
            public string DriverProvider { get; set; }
            public string DriverDate { get; set; }
            public string DriverVersion { get; set; }
            public SoftpaqInfo Softpaq { get; set; }
            public KBSolutions Solutions { get; set; }

            [XmlElement("Info")]
            public KBInfo[] Info { get; set; }
        }

        /// <summary>
        /// A software rule (add, update, remove)
        /// </summary>
        public class KBSoftware
        {
            public string Name { get; set; }
            public string UpgradeCode { get; set; }
            public string Vendor { get; set; }
            public string Version { get; set; }

            [XmlElement("Info")]
            public KBInfo[] Info { get; set; }
        }

        /// <summary>
        /// A file whose version tells the installed version of a softpaq (Path: folder captured, SubPath: file in it)
        /// </summary>
        public class KBInstalledFile
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public string SubPath { get; set; }
            public SoftpaqInfo Softpaq { get; set; }

            [XmlElement("Info")]
            public KBInfo[] Info { get; set; }
        }

        /// <summary>
        /// A BIOS version rule
        /// </summary>
        public class KBBIOS
        {
            public string Version { get; set; }

            [XmlElement("Info")]
            public KBInfo[] Info { get; set; }
        }

        /// <summary>
        /// Firmware carried by a softpaq (Content/Firmware of a reference UpdateInfo): the device it updates and its revision
        /// </summary>
        public class KBFirmware
        {
            /// <summary>USB vendor id (hex), empty for UEFI firmware</summary>
            public string VendorId { get; set; }

            /// <summary>USB product id (hex), or the GUID of a UEFI firmware resource</summary>
            public string ProductId { get; set; }

            /// <summary>Revision (USB REV_xxxx or UEFI version) the softpaq installs</summary>
            public string RevisionId { get; set; }
        }

        /// <summary>
        /// A find/replace applied to the software names of target and reference before they are compared
        /// </summary>
        public class KBFindReplace
        {
            [XmlAttribute("Type")]
            public FindReplaceType FindReplaceType { get; set; }

            public string Find { get; set; }
            public string Replace { get; set; }
        }

        /// <summary>
        /// A named dependency (referred to by DepId) whose conditions all have to hold
        /// </summary>
        public class Dependency
        {
            [XmlAttribute]
            public string Id { get; set; }

            [XmlAttribute]
            public ComponentDependencyType Type { get; set; }

            [XmlAttribute]
            public string DisplayName { get; set; }

            [XmlAttribute]
            public string DisplayNameLink { get; set; }

            [XmlElement]
            public ComponentDependency.DisplayNameLocalized LocalizedDisplayName { get; set; }

            [XmlElement("Conditions")]
            public ConditionItems[] Dependencies { get; set; }

            [XmlIgnore]
            public bool? IsMet { get; set; }
        }

        /// <summary>
        /// Links a recommendation with the knowledge it gets dependencies from
        /// </summary>
        public class KBItem
        {
            public Recommendation Recommendation { get; set; }
        }

        /// <summary>
        /// A &lt;Dependencies&gt; element: dependency items that all (Type="AND") or any (Type="OR") have to be met
        /// </summary>
        public class KBDependencyItems
        {
            [XmlAttribute]
            public ComponentDependencyType Type { get; set; } = ComponentDependencyType.AND;

            [XmlElement("CustomMessage", typeof(ComponentDependency.CustomMessage))]
            [XmlElement("BIOSSetting", typeof(ComponentDependency.BIOSSetting))]
            [XmlElement("Device", typeof(ComponentDependency.Device))]
            [XmlElement("DotNetFramework", typeof(ComponentDependency.DotNetFramework))]
            [XmlElement("BIOS", typeof(ComponentDependency.BIOS))]
            [XmlElement("QFE", typeof(ComponentDependency.QFE))]
            [XmlElement("Softpaq", typeof(ComponentDependency.Softpaq))]
            [XmlElement("Software", typeof(ComponentDependency.InstalledSoftware))]
            public object[] Items { get; set; }

            /// <summary>
            /// Builds the dependency tree (an AND or OR group of the items, each with its own sub-dependencies)
            /// </summary>
            internal IComponentDependency ToDependency()
            {
                var list = new List<IComponentDependency>();
                if (Items != null)
                {
                    foreach (IComponentDependency dep in Items.OfType<IComponentDependency>())
                    {
                        list.Add(dep);
                        SetSubDependencies(dep);
                    }
                }

                IComponentDependency group;
                if (Type == ComponentDependencyType.OR)
                {
                    group = new ComponentDependency.DependencyORs();
                }
                else
                {
                    group = new ComponentDependency.DependencyANDs();
                }
                group.Dependencies = list;
                return group;
            }

            private static void SetSubDependencies(IComponentDependency dep)
            {
                // each dependency class of ComponentDependency reads its own <Dependencies> into KBDependencyItems
                var subItems = dep.GetType().GetProperty("KBDependencyItems")?.GetValue(dep) as KBDependencyItems[];
                if (subItems != null && subItems.Length > 0)
                {
                    dep.Dependencies = subItems.Select(s => s.ToDependency()).ToList();
                }
            }

            /// <summary>
            /// Attaches to each recommendation of the view the dependencies that the reference file and the knowledge
            /// base give for its softpaq.
            /// </summary>
            public static void Set(ICollectionView view)
            {
                if (view == null)
                {
                    return;
                }

                var kbSoftpaqs = new List<KBSoftpaq>();
                if (ViewModels.Solutions.Dependencies != null)
                {
                    kbSoftpaqs.AddRange(ViewModels.Solutions.Dependencies);
                }
                if (KnowledgeBase.Items != null)
                {
                    kbSoftpaqs.AddRange(KnowledgeBase.Items.Softpaqs);
                }
                kbSoftpaqs.RemoveAll(k => k.Dependencies == null || k.Dependencies.Length == 0);
                if (kbSoftpaqs.Count == 0)
                {
                    return;
                }

                foreach (Recommendation r in view.SourceCollection.OfType<Recommendation>())
                {
                    Solution sol = ViewModels.Solutions.GetSolution(r);
                    if (sol == null)
                    {
                        continue;
                    }

                    foreach (var kbsp in kbSoftpaqs.Where(k => k.IsMatched(sol)))
                    {
                        foreach (var depItems in kbsp.Dependencies)
                        {
                            var kbItem = new KBItem { Recommendation = r };
                            new ComponentDependency(depItems.ToDependency()).SetupDependencies(kbItem);
                        }
                    }
                }
            }
        }

        #endregion

        #region Condition items

        /// <summary>
        /// What a condition is evaluated against: the analysis results of the target
        /// </summary>
        internal class EvalContext
        {
            public TRSystemInfo System;
            public TRBIOSSettings BIOSSettings;
            public TRDevices Devices;
            public TRSoftwareInstalled Software;
            public TRQFEs QFEs;
            public Recommendations Recommendations;
            public bool TargetOnly = true;

            public static EvalContext From(Recommendations recommendations, bool targetOnly = true)
            {
                return new EvalContext
                {
                    System = recommendations?.InfoSystem,
                    BIOSSettings = recommendations?.InfoBIOSSettings,
                    Devices = recommendations?.InfoDevices,
                    Software = recommendations?.InfoInstalledSoftware,
                    QFEs = recommendations?.InfoInstalledQFEs,
                    Recommendations = recommendations,
                    TargetOnly = targetOnly
                };
            }

            public static EvalContext From(TargetInformation target)
            {
                return new EvalContext
                {
                    System = target?.SystemInfo,
                    BIOSSettings = target?.BIOSSettings,
                    Devices = target?.DevicesInfo,
                    Software = target?.Software,
                    QFEs = target?.QFEs
                };
            }
        }

        /// <summary>
        /// Base of the conditions (attributes of the condition elements)
        /// </summary>
        public abstract class CondItem
        {
            [XmlAttribute]
            public ComparisonOp Comparison { get; set; }

            /// <summary>
            /// Evaluates the condition on the recommendations' analysis results: null when it can't be told
            /// </summary>
            protected static bool? IsTrue(CondItem item, Recommendations recommendations)
            {
                return item.Check(EvalContext.From(recommendations));
            }

            internal abstract bool? Check(EvalContext ctx);

            /// <summary>
            /// Whether the found state satisfies the comparison asked (Undefined asks for existence)
            /// </summary>
            internal bool? Satisfies(ComparisonOp found)
            {
                if (found == ComparisonOp.Undefined)
                {
                    return null;
                }
                switch (Comparison)
                {
                    case ComparisonOp.NotExist:
                        return found == ComparisonOp.NotExist;
                    case ComparisonOp.EqualTo:
                    case ComparisonOp.LessThan:
                    case ComparisonOp.GreaterThan:
                        return found == Comparison;
                    default:
                        return found != ComparisonOp.NotExist;
                }
            }

            internal ComparisonOp CompareVersions(string found, string wanted)
            {
                if (string.IsNullOrEmpty(found))
                {
                    return ComparisonOp.NotExist;
                }
                if (string.IsNullOrEmpty(wanted))
                {
                    return ComparisonOp.Exist;
                }
                int cmp = TRService.Default.CompareVersion(found, wanted);
                return cmp == 0 ? ComparisonOp.EqualTo : (cmp < 0 ? ComparisonOp.LessThan : ComparisonOp.GreaterThan);
            }
        }

        /// <summary>
        /// A message shown as a dependency; its state comes from the named dependency DepId
        /// </summary>
        public class CondItemCustomMessage : CondItem
        {
            [XmlAttribute]
            public string DepId { get; set; }

            [ThreadStatic]
            private static HashSet<string> _evaluating;

            internal override bool? Check(EvalContext ctx)
            {
                if (string.IsNullOrEmpty(DepId))
                {
                    return null;
                }

                // a named dependency whose conditions refer to itself can't be told
                _evaluating = _evaluating ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!_evaluating.Add(DepId))
                {
                    return null;
                }
                try
                {
                    bool isMet = false;
                    if (ComponentDependency.Evaluate(DepId, new ComponentDependency.CustomMessage { DepId = DepId }, ctx.Recommendations, ref isMet))
                    {
                        return isMet;
                    }
                    return null;
                }
                finally
                {
                    _evaluating.Remove(DepId);
                }
            }
        }

        /// <summary>
        /// A BIOS setting of the target has (or can take, Comparison="Exist") the value
        /// </summary>
        public class CondItemBIOSSetting : CondItem
        {
            [XmlAttribute]
            public string Name { get; set; }

            [XmlAttribute]
            public string Value { get; set; }

            internal override bool? Check(EvalContext ctx)
            {
                if (ctx.BIOSSettings?.DT == null || string.IsNullOrEmpty(Name))
                {
                    return null;
                }
                bool found = ctx.BIOSSettings.Find(Name, Value, null) != null;
                if (!found && Comparison == ComparisonOp.Exist)
                {
                    found = ctx.BIOSSettings.IsPossibleValue(Name, Value, null);
                }
                return Satisfies(found ? ComparisonOp.Exist : ComparisonOp.NotExist);
            }
        }

        /// <summary>
        /// A device (id prefix) is in the target, optionally with a driver version
        /// </summary>
        public class CondItemDevice : CondItem
        {
            [XmlAttribute]
            public string DeviceId { get; set; }

            [XmlAttribute]
            public string Version { get; set; }

            internal override bool? Check(EvalContext ctx)
            {
                if (ctx.Devices?.DT == null || string.IsNullOrEmpty(DeviceId))
                {
                    return null;
                }
                return Satisfies(ctx.Devices.FindStartWith(DeviceId, null, null, Version, ctx.TargetOnly));
            }
        }

        /// <summary>
        /// A .NET Framework version (and service pack) is installed
        /// </summary>
        public class CondItemDotNetFramework : CondItem
        {
            [XmlAttribute]
            public string Version { get; set; }

            [XmlAttribute]
            public string SP { get; set; }

            internal override bool? Check(EvalContext ctx)
            {
                var dotNet = ctx.System?.DotNetFramework;
                return dotNet == null ? null : dotNet.Evaluate(this, ctx.Recommendations);
            }
        }

        /// <summary>
        /// The BIOS version of the target compared to Version
        /// </summary>
        public class CondItemBIOS : CondItem
        {
            [XmlAttribute]
            public string Version { get; set; }

            internal override bool? Check(EvalContext ctx)
            {
                if (ctx.System?.DT == null)
                {
                    return null;
                }
                string biosVersion = null;
                foreach (DataRow row in ctx.System.DT.Rows)
                {
                    if (row[TRSystemInfo.COL_PROPERTY].ToString() == TRSystemInfo.PROP_NAME_BIOS_VERSION)
                    {
                        biosVersion = row[TRSystemInfo.COL_TARGET_SYSTEM].ToString();
                        break;
                    }
                }
                return Satisfies(CompareVersions(biosVersion, Version));
            }
        }

        /// <summary>
        /// A QFE (KB number) is installed on the target
        /// </summary>
        public class CondItemQFE : CondItem
        {
            [XmlAttribute]
            public string Id { get; set; }

            internal override bool? Check(EvalContext ctx)
            {
                if (ctx.QFEs?.DT == null || string.IsNullOrEmpty(Id))
                {
                    return null;
                }
                return Satisfies(ctx.QFEs.Find(Id, ctx.TargetOnly) ? ComparisonOp.Exist : ComparisonOp.NotExist);
            }
        }

        /// <summary>
        /// A softpaq is installed: the analysis knows it and recommends neither adding nor updating it
        /// </summary>
        public class CondItemSoftpaq : CondItem
        {
            [XmlAttribute]
            public string Id { get; set; }

            internal override bool? Check(EvalContext ctx)
            {
                if (ctx.Recommendations?.Items == null || string.IsNullOrEmpty(Id))
                {
                    return null;
                }
                foreach (Recommendation r in ctx.Recommendations.Items)
                {
                    var sol = ViewModels.Solutions.GetSolution(r);
                    if (sol != null && string.Compare(sol.Info.Id, Id, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        bool pending = r.RecommendationType.IsAddOrUpdate();
                        return Satisfies(pending ? ComparisonOp.NotExist : ComparisonOp.Exist);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// A software (name, registry key or upgrade code) is installed, optionally compared to a version
        /// </summary>
        public class CondItemSoftware : CondItem
        {
            [XmlAttribute]
            public string Name { get; set; }

            [XmlAttribute]
            public string RegKey { get; set; }

            [XmlAttribute]
            public string UpgradeCode { get; set; }

            [XmlAttribute]
            public string Version { get; set; }

            internal override bool? Check(EvalContext ctx)
            {
                if (ctx.Software?.DT == null)
                {
                    return null;
                }
                return Satisfies(ctx.Software.Find(Name, RegKey, UpgradeCode, Version, ctx.TargetOnly));
            }
        }

        /// <summary>
        /// An &lt;IsApplicable&gt; element: conditions that all (Operator="AND") or any (Operator="OR") have to hold
        /// </summary>
        public class ConditionItems
        {
            [XmlAttribute]
            public ComponentDependencyType Operator { get; set; } = ComponentDependencyType.AND;

            [XmlElement("BIOSSetting", typeof(CondItemBIOSSetting))]
            [XmlElement("Device", typeof(CondItemDevice))]
            [XmlElement("DotNetFramework", typeof(CondItemDotNetFramework))]
            [XmlElement("BIOS", typeof(CondItemBIOS))]
            [XmlElement("QFE", typeof(CondItemQFE))]
            [XmlElement("Softpaq", typeof(CondItemSoftpaq))]
            [XmlElement("Software", typeof(CondItemSoftware))]
            [XmlElement("CustomMessage", typeof(CondItemCustomMessage))]
            public CondItem[] Items { get; set; }

            /// <summary>
            /// Evaluates the conditions on the recommendations' analysis results; null when none can be told
            /// </summary>
            public bool? Evaluate(Recommendations recommendations, bool targetOnly)
            {
                return Evaluate(EvalContext.From(recommendations, targetOnly));
            }

            internal bool? Evaluate(EvalContext ctx)
            {
                if (Items == null || Items.Length == 0)
                {
                    return true;
                }

                bool isOr = Operator == ComponentDependencyType.OR;
                bool? result = null;
                foreach (var item in Items)
                {
                    bool? r = item.Check(ctx);
                    if (r == null)
                    {
                        continue;
                    }
                    if (isOr && r == true)
                    {
                        return true;
                    }
                    if (!isOr && r == false)
                    {
                        return false;
                    }
                    result = r;
                }
                return result;
            }
        }

        #endregion

        #region The file

        /// <summary>
        /// URL of the map: &lt;Url Key="..."&gt;address&lt;/Url&gt;
        /// </summary>
        public class KBUrl
        {
            [XmlAttribute]
            public string Key { get; set; }

            [XmlText]
            public string Value { get; set; }
        }

        /// <summary>
        /// One knowledge base file
        /// </summary>
        [XmlRoot("KnowledgeBase")]
        public class KBFile
        {
            [XmlArray("DownloadPathURLMap")]
            [XmlArrayItem("Url")]
            public KBUrl[] Urls { get; set; }

            [XmlArray("FindReplaceItems")]
            [XmlArrayItem("FindReplace")]
            public KBFindReplaceItems FindReplaceItems { get; set; }

            [XmlElement("BIOS")]
            public KBBIOS[] BIOS { get; set; }

            [XmlElement("Driver")]
            public KBDriver[] Drivers { get; set; }

            [XmlElement("Software")]
            public KBSoftware[] Software { get; set; }

            [XmlElement("InstalledFile")]
            public KBInstalledFile[] InstalledFiles { get; set; }

            [XmlElement("Softpaq")]
            public KBSoftpaq[] Softpaqs { get; set; }

            [XmlElement("InstallSequence")]
            public KBInstallSequence[] InstallSequences { get; set; }

            [XmlElement("Dependency")]
            public Dependency[] Dependencies { get; set; }
        }

        /// <summary>
        /// A loaded knowledge base file and where it comes from
        /// </summary>
        public class KBSource
        {
            public string Name { get; set; }
            public KBFile KB { get; set; }
        }

        /// <summary>
        /// Items of all the loaded knowledge base files
        /// </summary>
        public class KBItems
        {
            public KBSoftpaq[] Softpaqs { get; internal set; } = new KBSoftpaq[0];
            public KBDriver[] Drivers { get; internal set; } = new KBDriver[0];
            public KBInstallSequence[] InstallSequences { get; internal set; } = new KBInstallSequence[0];
            public KBInstalledFile[] InstalledFiles { get; internal set; } = new KBInstalledFile[0];
            public KBSoftware[] Software { get; internal set; } = new KBSoftware[0];
            public Dependency[] Dependencies { get; internal set; } = new Dependency[0];
            public KBBIOS[] BIOS { get; internal set; } = new KBBIOS[0];
        }

        #endregion

        #region Members

        public const string KB_FOLDER = "kb";
        public const string COMMON_FOLDER = "common";
        public const string SYSIDS_FOLDER = "sysids";
        public static readonly string[] LocalCommonFilenames = { "latest.xml", "previous.xml" };

        private static readonly object _lock = new object();
        private static XmlSerializer _serializer;

        /// <summary>
        /// The knowledge base in use (null until the first Init)
        /// </summary>
        public static KnowledgeBase Instance { get; private set; }

        /// <summary>
        /// Items of the knowledge base in use (null until the first Init)
        /// </summary>
        public static KBItems Items { get; private set; }

        /// <summary>
        /// Named addresses given by the knowledge base
        /// </summary>
        public static Dictionary<string, string> DownloadPathURLMap { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The loaded files: the common one first, then the platform specific one
        /// </summary>
        public List<KBSource> AllKBs { get; } = new List<KBSource>();

        private KBSource _common;
        private KBSource _specific;

        /// <summary>
        /// The analysed target the IsApplicable conditions are evaluated against
        /// </summary>
        public TargetInformation Target { get; private set; }

        #endregion

        #region Init

        /// <summary>
        /// Loads the common knowledge base: the downloaded one, or with useLocalKb the file kb\common\latest.xml of the program folder
        /// </summary>
        public static void Init(bool useLocalKb, MemoryStream kbCommon)
        {
            Init(useLocalKb, null, kbCommon, null, null);
        }

        /// <summary>
        /// Loads the common and platform specific knowledge bases (a null stream keeps what is loaded) and sets the analysed target
        /// </summary>
        public static void Init(bool useLocalKb, TRKey trKey, MemoryStream kbCommon, MemoryStream kbSpecific, TargetInformation targetInfo)
        {
            lock (_lock)
            {
                var kb = Instance ?? new KnowledgeBase();
                KBFile common = null;
                KBFile specific = null;
                string commonName = "common";
                string specificName = "specific";

                if (useLocalKb)
                {
                    string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, KB_FOLDER);
                    foreach (var name in LocalCommonFilenames)
                    {
                        commonName = Path.Combine(folder, COMMON_FOLDER, name);
                        if (File.Exists(commonName))
                        {
                            common = LoadFile(commonName);
                            break;
                        }
                    }
                    if (trKey != null)
                    {
                        string filenameLegacy, cdsFilename;
                        specificName = Path.Combine(folder, SYSIDS_FOLDER, trKey.Filenames(TRBase.CONFIGURATION_FILE_EXT, out filenameLegacy, out cdsFilename));
                        if (!File.Exists(specificName))
                        {
                            specificName = Path.Combine(folder, SYSIDS_FOLDER, filenameLegacy);
                        }
                        if (File.Exists(specificName))
                        {
                            specific = LoadFile(specificName);
                        }
                    }
                }
                else
                {
                    common = Parse(kbCommon);
                    specific = Parse(kbSpecific);
                }

                if (common != null)
                {
                    kb._common = new KBSource { Name = commonName, KB = common };
                }
                if (trKey != null || specific != null)
                {
                    kb._specific = specific == null ? null : new KBSource { Name = specificName, KB = specific };
                }
                kb.AllKBs.Clear();
                kb.AllKBs.AddRange(new[] { kb._common, kb._specific }.Where(s => s != null));

                kb.Target = targetInfo ?? kb.Target;
                Instance = kb;
                kb.Merge();

                // named dependencies are evaluated again for each analysed target
                foreach (var dependency in Items.Dependencies)
                {
                    dependency.IsMet = null;
                }
                Logger.Default.WriteLine("Knowledge base initialized: {0} file(s), {1} softpaq(s), {2} driver(s), {3} software",
                    kb.AllKBs.Count, Items.Softpaqs.Length, Items.Drivers.Length, Items.Software.Length);
            }
        }

        private void Merge()
        {
            var items = new KBItems();
            var urls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kb in AllKBs.Select(s => s.KB))
            {
                items.Softpaqs = Concat(items.Softpaqs, kb.Softpaqs);
                items.Drivers = Concat(items.Drivers, kb.Drivers);
                items.InstallSequences = Concat(items.InstallSequences, kb.InstallSequences);
                items.InstalledFiles = Concat(items.InstalledFiles, kb.InstalledFiles);
                items.Software = Concat(items.Software, kb.Software);
                items.Dependencies = Concat(items.Dependencies, kb.Dependencies);
                items.BIOS = Concat(items.BIOS, kb.BIOS);
                if (kb.Urls != null)
                {
                    foreach (var url in kb.Urls.Where(u => !string.IsNullOrEmpty(u.Key)))
                    {
                        urls[url.Key] = url.Value?.Trim();
                    }
                }
            }
            Items = items;
            DownloadPathURLMap = urls;
        }

        private static T[] Concat<T>(T[] current, T[] more)
        {
            return more == null || more.Length == 0 ? current : current.Concat(more).ToArray();
        }

        private static XmlSerializer Serializer
        {
            get
            {
                if (_serializer == null)
                {
                    _serializer = new XmlSerializer(typeof(KBFile));
                }
                return _serializer;
            }
        }

        private static KBFile LoadFile(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    return Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                Logger.Default.WriteLine("Unable to read the knowledge base {0}: {1}", path, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads a downloaded knowledge base: the XML text (taken out of the signed CAB), or a zip holding the XML file
        /// </summary>
        public static KBFile Parse(MemoryStream stream)
        {
            if (stream == null || stream.Length == 0)
            {
                return null;
            }

            try
            {
                var bytes = stream.ToArray();
                if (bytes.Length > 4 && bytes[0] == 'P' && bytes[1] == 'K' && bytes[2] == 3 && bytes[3] == 4)
                {
                    using (var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                    {
                        var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                        if (entry == null)
                        {
                            Logger.Default.WriteLine("The knowledge base archive holds no XML file");
                            return null;
                        }
                        using (var s = entry.Open())
                        {
                            return Deserialize(s);
                        }
                    }
                }
                return Deserialize(new MemoryStream(bytes));
            }
            catch (Exception ex)
            {
                Logger.Default.WriteLine("Unable to read the knowledge base: {0}", ex.Message);
                return null;
            }
        }

        private static KBFile Deserialize(Stream stream)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(stream, settings))
            {
                return (KBFile)Serializer.Deserialize(reader);
            }
        }

        #endregion

        #region Evaluation

        /// <summary>
        /// Gets the first advice of the list that applies to the target and asks for the action (Undefined: any)
        /// </summary>
        public KBInfo ProcessKBInfos(KBInfo[] infos, Action action)
        {
            if (infos == null)
            {
                return null;
            }
            foreach (var info in infos)
            {
                if (info != null && (action == Action.Undefined || info.Action == action) && IsApplicable(info))
                {
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// Whether the IsApplicable conditions of the node hold on the target (true when they can't be told)
        /// </summary>
        public bool IsApplicable(KBNode node)
        {
            // without conditions, or without an analysed target to tell them, the node applies
            if (node?.IsApplicable == null || Target == null)
            {
                return true;
            }
            return node.IsApplicable.Evaluate(EvalContext.From(Target)) != false;
        }

        #endregion
    }

    /// <summary>
    /// Display of KnowledgeBase.ComparisonOp
    /// </summary>
    public static class ComparisonOpExtension
    {
        /// <summary>
        /// Symbol of a comparison as shown before a version (empty for Undefined and Exist)
        /// </summary>
        public static string ToSymbol(KnowledgeBase.ComparisonOp op)
        {
            switch (op)
            {
                case KnowledgeBase.ComparisonOp.NotExist:
                    return "!";
                case KnowledgeBase.ComparisonOp.EqualTo:
                    return "=";
                case KnowledgeBase.ComparisonOp.LessThan:
                    return "<";
                case KnowledgeBase.ComparisonOp.GreaterThan:
                    return ">";
                default:
                    return string.Empty;
            }
        }
    }
}
