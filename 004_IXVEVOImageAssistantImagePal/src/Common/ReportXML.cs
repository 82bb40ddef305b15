using System.Xml;
using System.Reflection;
using System;


namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Builds an in-memory XML report. All nodes are created by Doc, because nodes from another
    /// document can't be appended to it.
    /// </summary>
    public class ReportXML
    {
        public XmlDocument Doc { get; set; }
        public XmlNode RootNode { get; set; }
        protected const int VERSION = 1;

        public ReportXML()
        {
            Doc = new XmlDocument();

            // Create root node
            RootNode = Doc.CreateElement("HPIA");
            Doc.AppendChild(RootNode);
            XmlDeclaration declaration = Doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            // The root is appended first, then the declaration is inserted before it so that it
            // comes first in the output.
            Doc.InsertBefore(declaration, RootNode);

            // Version of report
            AddNode(RootNode, "Version", VERSION.ToString());

            // HPIA tool version
            Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            AddNode(RootNode, "ToolVersion", $"{ver.Major}.{ver.Minor}.{ver.Build}");



            // Date report created
            AddNode(RootNode, "DateCreated", DateTime.Now.ToString("yyyy-MM-dd"));
        }


        /// <summary>
        /// Adds a child node to a parent node
        /// </summary>
        /// <param name="parent">XMLnode the to-be parent of the child node</param>
        /// <param name="elementName">element name of the child node</param>
        /// <returns>returns the child node created</returns>

        public XmlNode AddNode(XmlNode parent, string elementName)
        {
            XmlNode childNode = Doc.CreateElement(elementName);
            parent.AppendChild(childNode);
            return childNode;
        }


        /// <summary>
        /// Adds a child node to a parent node
        /// </summary>
        /// <param name="parent">XMLnode the to-be parent of the child node</param>
        /// <param name="elementName">element name of the child node</param>
        /// <param name="innerText">inner text of the child node</param>
        /// <returns>returns the child node created</returns>

        public XmlNode AddNode(XmlNode parent, string elementName , string innerText)
        {
            XmlNode childNode = AddNode(parent, elementName);
            childNode.InnerText = innerText;
            return childNode;
        }


        public void WriteAsXml(string filename) {
            // Save replaces any existing file with the same name.
            Doc.Save(filename);
        }
    }
}
