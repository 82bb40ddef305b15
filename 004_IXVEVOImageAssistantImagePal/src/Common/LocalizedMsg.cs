using System;
using System.Globalization;
using System.Xml.Serialization;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
  /// <summary>
  /// A message given in several languages (knowledge base and reference files):
  /// &lt;Msg Lang="en"&gt;text&lt;/Msg&gt;&lt;Msg Lang="fr"&gt;texte&lt;/Msg&gt;
  /// </summary>
  public class LocalizedMsg
  {
    /// <summary>
    /// One text of the message in one language
    /// </summary>
    public class Msg
    {
      [XmlAttribute]
      public string Lang { get; set; }

      [XmlText]
      public string Text { get; set; }
    }

    /// <summary>
    /// Gets or sets the texts of the message
    /// </summary>
    [XmlElement("Msg")]
    public Msg[] Messages { get; set; }

    /// <summary>
    /// Gets the text chosen for the current UI language (set by Localize)
    /// </summary>
    [XmlIgnore]
    public string DisplayMsg { get; private set; }

    /// <summary>
    /// Chooses the text for the current UI culture: full name (fr-CA), then language (fr), then English, then the first one.
    /// </summary>
    public void Localize()
    {
      DisplayMsg = null;
      if (Messages == null || Messages.Length == 0)
      {
        return;
      }

      CultureInfo culture = CultureInfo.CurrentUICulture;
      string[] langs = { culture.Name, culture.TwoLetterISOLanguageName, "en", string.Empty };
      foreach (string lang in langs)
      {
        foreach (Msg msg in Messages)
        {
          string msgLang = msg.Lang ?? string.Empty;
          if (string.Compare(msgLang, lang, StringComparison.OrdinalIgnoreCase) == 0 ||
              (lang.Length == 2 && msgLang.StartsWith(lang + "-", StringComparison.OrdinalIgnoreCase)))
          {
            DisplayMsg = msg.Text;
            return;
          }
        }
      }

      DisplayMsg = Messages[0].Text;
    }
  }
}
