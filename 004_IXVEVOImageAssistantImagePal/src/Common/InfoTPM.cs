using System.IO;
using System.Xml.Serialization;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// The TPM of a captured system (/ImagePal/SystemInfo/TPM: Version, ManufacturerId, ManufacturerVersion, as Win32_Tpm gives them)
    /// </summary>
    public class InfoTPM : InfoBase
    {
        public const string XPATH = "/ImagePal/SystemInfo/TPM";

        [XmlElement]
        public string Version { get; set; }

        [XmlElement]
        public uint ManufacturerId { get; set; }

        [XmlElement]
        public string ManufacturerVersion { get; set; }

        /// <summary>
        /// Reads the TPM of the XML, null if it has none
        /// </summary>
        public static InfoTPM Serialize(StreamReader xml)
        {
            return Serialize<InfoTPM>(xml, XPATH);
        }
    }
}
