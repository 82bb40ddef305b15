using System.IO;
using System.Xml.Serialization;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// The .NET Frameworks installed on a captured system (/ImagePal/SystemInfo/DotNetFramework/Framework: Version, SP, Release)
    /// </summary>
    public class InfoDotNet : InfoBase
    {
        public const string XPATH = "/ImagePal/SystemInfo/DotNetFramework";

        /// <summary>
        /// An installed .NET Framework
        /// </summary>
        public class Framework
        {
            [XmlElement]
            public string Version { get; set; }

            [XmlElement]
            public string SP { get; set; }

            [XmlElement]
            public string Release { get; set; }
        }

        [XmlElement("Framework")]
        public Framework[] Items { get; set; }

        /// <summary>
        /// Reads the .NET Frameworks of the XML, null if it has none
        /// </summary>
        public static InfoDotNet Serialize(StreamReader xml)
        {
            return Serialize<InfoDotNet>(xml, XPATH);
        }

        /// <summary>
        /// True if one installed framework meets the version (and service pack) the dependency asks for
        /// </summary>
        public bool? Evaluate(KnowledgeBase.CondItemDotNetFramework dependency, Recommendations recommendations)
        {
            if (Items == null || Items.Length == 0)
            {
                return dependency.Satisfies(KnowledgeBase.ComparisonOp.NotExist);
            }

            foreach (var fw in Items)
            {
                if (string.IsNullOrEmpty(fw.Version))
                {
                    continue;
                }

                var found = KnowledgeBase.ComparisonOp.Exist;
                if (!string.IsNullOrEmpty(dependency.Version))
                {
                    int cmp = TRService.Default.CompareVersion(fw.Version, dependency.Version, true);
                    if (cmp == 0 && !string.IsNullOrEmpty(dependency.SP))
                    {
                        int spFound, spWanted;
                        int.TryParse(fw.SP, out spFound);
                        int.TryParse(dependency.SP, out spWanted);
                        cmp = spFound.CompareTo(spWanted);
                    }
                    found = cmp == 0 ? KnowledgeBase.ComparisonOp.EqualTo
                          : (cmp < 0 ? KnowledgeBase.ComparisonOp.LessThan : KnowledgeBase.ComparisonOp.GreaterThan);
                }

                if (dependency.Satisfies(found) == true)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
