using System.IO;
using System.Xml.Serialization;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Versions of files captured in known folders (/ImagePal/Files/Folder Path="..."/File SubPath="..." Version="...")
    /// </summary>
    public class InfoFiles : InfoBase
    {
        public const string XPATH = "/ImagePal/Files";

        /// <summary>
        /// A captured file of a folder
        /// </summary>
        public class File
        {
            [XmlAttribute]
            public string SubPath { get; set; }

            [XmlAttribute]
            public string Version { get; set; }
        }

        /// <summary>
        /// A captured folder
        /// </summary>
        public class Folder
        {
            [XmlAttribute]
            public string Path { get; set; }

            [XmlElement("File")]
            public File[] Files { get; set; }
        }

        [XmlElement("Folder")]
        public Folder[] Items { get; set; }

        /// <summary>
        /// Reads the captured files of the XML, null if it has none
        /// </summary>
        public static InfoFiles Serialize(StreamReader xml)
        {
            return Serialize<InfoFiles>(xml, XPATH);
        }
    }
}
