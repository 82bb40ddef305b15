using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Base of the readers of a part of a capture / reference XML (ImagePal root) into objects
    /// </summary>
    public abstract class InfoBase
    {
        // serializers built with a root attribute are not cached by the framework (each one generates an assembly)
        private static readonly Dictionary<Tuple<Type, string>, XmlSerializer> _serializers = new Dictionary<Tuple<Type, string>, XmlSerializer>();

        /// <summary>
        /// Deserializes an XML node into T, whatever the node name
        /// </summary>
        public static T DeserializeNode<T>(XmlNode node) where T : class
        {
            if (node == null)
            {
                return null;
            }

            XmlSerializer serializer;
            var key = Tuple.Create(typeof(T), node.Name);
            lock (_serializers)
            {
                if (!_serializers.TryGetValue(key, out serializer))
                {
                    serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(node.Name));
                    _serializers.Add(key, serializer);
                }
            }
            using (var reader = new XmlNodeReader(node))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Reads the node of the XML at xPath into T; null when the XML has no such node
        /// </summary>
        protected static T Serialize<T>(StreamReader xml, string xPath) where T : class
        {
            if (xml == null)
            {
                return null;
            }

            try
            {
                return DeserializeNode<T>(XmlHelper.SelectNode(xml, xPath));
            }
            catch (Exception ex)
            {
                Logger.Default.WriteLine("Unable to read {0}: {1}", xPath, ex.Message);
                return null;
            }
        }
    }
}
