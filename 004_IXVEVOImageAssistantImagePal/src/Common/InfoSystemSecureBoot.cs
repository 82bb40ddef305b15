using System.IO;
using System.Xml.Serialization;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Secure Boot state of a captured system (/ImagePal/SystemInfo/SecureBoot/State: On, Off or Unsupported)
    /// </summary>
    public class InfoSystemSecureBoot : InfoBase
    {
        public const string XPATH = "/ImagePal/SystemInfo/SecureBoot";

        [XmlElement]
        public string State { get; set; }

        /// <summary>
        /// Reads the Secure Boot state of the XML, null if it has none
        /// </summary>
        public static InfoSystemSecureBoot Serialize(StreamReader xml)
        {
            return Serialize<InfoSystemSecureBoot>(xml, XPATH);
        }
    }
}
