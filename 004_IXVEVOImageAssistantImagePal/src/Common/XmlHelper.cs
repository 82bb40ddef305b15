/*
 * Static helpers that load XML and pull values out of it by XPath. Overloads that take a file path
 * build a fresh XmlDocument with XmlResolver set to null. Overloads that take a StreamReader
 * rewind it and skip a byte order mark first, so one reader can be queried several times. Results
 * come back as DataSets, two-row string arrays or string lists. The class also strips characters
 * that XML does not allow, processing large builders chunk by chunk, reads XmlEnum names from enum
 * values, and loads a whitespace-preserving document.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
  public static class XmlHelper
  {
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 characters per chunk in RemoveInvalidChars.
    /// </summary>
    public const int ChunkSize = 8 * 1024 * 1024;

    /// <summary>
    /// Returns null when the XPath matches nothing; load and parse errors propagate to the caller.
    /// </summary>
    public static DataSet LoadConfig(string fileSpec, string xPath)
    {
      // we're NOT interested in external references
      XmlDocument doc = new XmlDocument() { XmlResolver = null };

      doc.Load(fileSpec);

      // The XPath is evaluated from the root element, and only the first match is used.
      System.Xml.XmlNode node = doc.DocumentElement.SelectSingleNode(xPath);

      if (node == null)
        return null;

      // Only the selected node's OuterXml is reparsed as a fragment, so the DataSet infers its
      // tables from that subtree.
      XmlTextReader reader = new XmlTextReader(node.OuterXml, XmlNodeType.Element, null);

      DataSet ds = new DataSet();

      ds.ReadXml(reader);

      return ds;
    }

    /// <summary>
    /// The reader's base stream must be seekable, because every call rewinds it to the start.
    /// </summary>
    public static XmlNode SelectNode(System.IO.StreamReader sr, string xPath)
    {
      // we're NOT interested in external references
      XmlDocument doc = new XmlDocument() { XmlResolver = null };

      // discard buffer contents and reset fileReader to the beginning of the
      // file
      sr.DiscardBufferedData();
      // Buffered data is discarded first; otherwise the reader would return characters left over
      // from its old position.
      sr.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);

      // reset the FileReader's position to the beginning
      sr.BaseStream.Position = 0;

      // read past the byte order mark if one is present
      if (sr.Peek() == 0xfeff)
        sr.Read();

      doc.Load(sr);

      return doc.DocumentElement.SelectSingleNode(xPath);
    }



    public static DataSet LoadConfig(System.IO.StreamReader sr, string xPath)
    {
      System.Xml.XmlNode node = SelectNode(sr, xPath);

      if (node == null)
        return null;

      XmlTextReader reader = new XmlTextReader(node.OuterXml, XmlNodeType.Element, null);

      DataSet ds = new DataSet();

      ds.ReadXml(reader);

      return ds;
    }

    /// <summary>
    /// Row 0 holds child names and row 1 their inner text, so
    /// &lt;a&gt;&lt;b&gt;1&lt;/b&gt;&lt;c&gt;2&lt;/c&gt;&lt;/a&gt; yields {{"b","c"},{"1","2"}}.
    /// Text and comment children are included under names like "#text".
    /// </summary>
    public static string[,] GetChildNodeNameValues(System.IO.StreamReader sr, string xPath)
    {
      System.Xml.XmlNode node = SelectNode(sr, xPath);

      if (node == null)
        return null;

      string[,] result = new string[2, node.ChildNodes.Count];

      int index = 0;
      foreach (XmlNode childNode in node.ChildNodes)
      {
        result[0, index] = childNode.Name;
        result[1, index] = childNode.InnerText;

        index += 1;
      }

      return result;
    }

    /// <summary>
    /// Any exception, including a matched node that lacks the attribute, ends with null and the
    /// message in error.
    /// </summary>
    public static List<string> GetAllNodesAttributeValue(string fileSpec, string xPath, string attributeName, out string error)
    {
      error = string.Empty;

      try
      {
        // we're NOT interested in external references
        XmlDocument doc = new XmlDocument() { XmlResolver = null };

        doc.Load(fileSpec);

        XmlNodeList nodes = doc.DocumentElement.SelectNodes(xPath);

        if (nodes.Count == 0)
        {
          error = "Invalid input (no node satisfying the XPath)";
          return null;
        }

        List<string> resultList = new List<string>(nodes.Count);

        foreach (XmlNode node in nodes)
        {
          string attributeValue = node.Attributes[attributeName].Value;
          resultList.Add(attributeValue);
        }

        return resultList;
      }
      catch (Exception e)
      {
        error = e.Message;
        return null;
      }
    }

    /// <summary>
    /// Unlike the stream overload, a node with no children also returns null. In both null cases
    /// without an exception, error stays empty, so a caller can tell them apart from failures.
    /// </summary>
    public static string[,] GetChildNodeNameValues(string fileSpec, string xPath, out string error)
    {
      error = string.Empty;

      try
      {
        // we're NOT interested in external references
        XmlDocument doc = new XmlDocument() { XmlResolver = null };

        doc.Load(fileSpec);

        XmlNode node = doc.DocumentElement.SelectSingleNode(xPath);

        if (node == null)
          return null;

        if (!node.HasChildNodes)
          return null;

        string[,] result = new string[2, node.ChildNodes.Count];

        int index = 0;
        foreach (XmlNode childNode in node.ChildNodes)
        {
          result[0, index] = childNode.Name;
          result[1, index] = childNode.InnerText;

          index += 1;
        }

        return result;
      }
      catch (Exception e)
      {
        error = e.Message;
        return null;
      }
    }

    /// <summary>
    /// The distinct test uses List.Contains, so it is ordinal and case-sensitive and keeps
    /// first-seen order. On an exception the caller gets the items collected so far, with error
    /// set.
    /// </summary>
    public static List<string> GetListOfInnerText(string fileSpec, string xPath, out string error, bool distinct)
    {
      error = string.Empty;
      List<string> result = new List<string>();

      try
      {
        // we're NOT interested in external references
        XmlDocument doc = new XmlDocument() { XmlResolver = null };

        doc.Load(fileSpec);

        XmlNodeList nodes = doc.DocumentElement.SelectNodes(xPath);

        foreach (XmlNode node in nodes)
        {
          if (distinct)
          {
            if (!result.Contains(node.InnerText))
              result.Add(node.InnerText);
          }
          else
            result.Add(node.InnerText);
        }

        return result;
      }
      catch (Exception e)
      {
        error = e.Message;
        return result;
      }
    }

        /// <summary>
        /// Removes characters outside the listed ranges, high surrogates not followed by a low
        /// surrogate, and low surrogates not preceded by a high surrogate.
        /// </summary>
        public static string RemoveInvalidChars(string xmlString)
        {
            // from <xs:pattern value="[#x9#xA#xD#x20-#xD7FF#xE000-#xFFFD#x10000-#x10FFFF]*" />
            // in https://schemastore.azurewebsites.net/schemas/xml/web.release.transform.xsd
            // <pattern value="[#x9#xA#xD#x20-#xD7FF#xE000-#xFFFD#x10000-#x10FFFF]*" />

            Regex r = new Regex("[^\\x09\\x0A\\x0D\\x20-\\uD7FF\\uE000-\\uFFFD\\uD800-\\uDFFF]|[\\uD800-\\uDBFF](?![\\uDC00-\\uDFFF])|(?<![\\uD800-\\uDBFF])[\\uDC00-\\uDFFF]");
            return r.Replace(xmlString, "");
        }

        /// <summary>
        /// Empties the input builder as it works. For 20 Mi characters this means 2 full chunks
        /// plus a 4 Mi remainder.
        /// </summary>
        public static StringBuilder RemoveInvalidChars(StringBuilder xmlStringBuilder)
        {
            int index = 0;
            int iterations = xmlStringBuilder.Length / ChunkSize;
            int residual = xmlStringBuilder.Length % ChunkSize;
            StringBuilder resultBuilder = new StringBuilder();
            string result;

            while (index < iterations)
            {
                // Always reads from index 0, because the previous chunk was already removed.
                result = RemoveInvalidChars(xmlStringBuilder.ToString(0, ChunkSize));
                xmlStringBuilder.Remove(0, ChunkSize);
                resultBuilder.Append(result);
                index++;
            }

            if (residual > 0)
            {
                result = RemoveInvalidChars(xmlStringBuilder.ToString(0, residual));
                xmlStringBuilder.Clear();
                resultBuilder.Append(result);
            }

            return resultBuilder;
        }

        /// <summary>
        /// Returns empty when TEnum is not an enum, when ToString names no single member (for
        /// example an undefined number), or when that member has no XmlEnum attribute.
        /// </summary>
        public static string GetXmlEnumAttributeValueFromEnum<TEnum>(this TEnum value) where TEnum : struct, IConvertible
    {
      var type = typeof(TEnum);
      if (!type.IsEnum) return string.Empty;

      var memInfo = typeof(TEnum).GetMember(value.ToString()).FirstOrDefault();
      if (memInfo == null) return string.Empty;

      var att = memInfo.GetCustomAttributes(false).OfType<XmlEnumAttribute>().FirstOrDefault();
      if (att == null) return string.Empty;

      return att.Name;
    }

    /// <summary>
    /// Rewinds by setting Position only; parse failures are logged and return null.
    /// </summary>
    public static XmlDocument ToXmlDoc(System.IO.StreamReader sr)
    {
      sr.DiscardBufferedData();
      sr.BaseStream.Position = 0;

      // read past the byte order mark if one is present
      if (sr.Peek() == 0xfeff)
        sr.Read();

      using (XmlReader reader = XmlReader.Create(sr))
      {
        XmlDocument doc = new XmlDocument();

        // Whitespace nodes are kept, so saving the document reproduces the original spacing.
        doc.PreserveWhitespace = true;

        try
        {
          doc.Load(reader);
        }
        catch (Exception e)
        {
          Logger.Default.WriteLine("ToXmlDocument exception {0}", e.Message);
          return null;
        }

        return doc;
      }
    }
  }

}
