using System.IO;
using System.Xml.Serialization;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// The disks of a captured system (/ImagePal/SystemInfo/Disks/Disk), the system disk first
    /// </summary>
    public class InfoDisks : InfoBase
    {
        public const string XPATH = "/ImagePal/SystemInfo/Disks";

        /// <summary>
        /// A disk: its index and partition style (GPT, MBR)
        /// </summary>
        public class Disk
        {
            [XmlElement]
            public int Index { get; set; }

            [XmlElement]
            public string PartitionStyle { get; set; } = string.Empty;
        }

        [XmlElement("Disk")]
        public Disk[] Items { get; set; }

        /// <summary>
        /// Reads the disks of the XML, null if it has none
        /// </summary>
        public static InfoDisks Serialize(StreamReader xml)
        {
            return Serialize<InfoDisks>(xml, XPATH);
        }
    }
}
