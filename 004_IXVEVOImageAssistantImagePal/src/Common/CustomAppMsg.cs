/*
 * Parses the application messages XML into static properties. Each Parse call clears them all and
 * then reads the trimmed child texts, the launch flag and the user-guide list. It then picks the
 * first Message whose version range holds the application version and that has a text, choosing
 * the text by UI culture. Invalid XML is logged and leaves everything cleared, so readers see
 * nulls and false until a later Parse succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// The application messages file (HPIAMsg) read at start-up:
    /// <code>
    /// &lt;HPIAMsg&gt;
    ///   &lt;LatestVersion&gt;5.2.1&lt;/LatestVersion&gt;
    ///   &lt;DownloadPage LaunchOnOK="true"&gt;https://...&lt;/DownloadPage&gt;
    ///   &lt;HttpUrlDownloads&gt;https://...&lt;/HttpUrlDownloads&gt;
    ///   &lt;ForumUrl&gt;https://...&lt;/ForumUrl&gt;
    ///   &lt;UserGuides Url="https://.../"&gt;&lt;UserGuide Lang="en" File="guide_en.pdf"/&gt;...&lt;/UserGuides&gt;
    ///   &lt;Message MinVersion="1.0" MaxVersion="5.2.0"&gt;&lt;Text Lang="en"&gt;{0} {1} ... {2}&lt;/Text&gt;...&lt;/Message&gt;
    /// &lt;/HPIAMsg&gt;
    /// </code>
    /// A message applies to the application versions from MinVersion to MaxVersion (both optional); its text is a
    /// format with {0} the application title, {1} the current and {2} the latest version.
    /// </summary>
    public static class CustomAppMsg
    {
        /// <summary>
        /// A user guide file for one language
        /// </summary>
        public class UserGuide
        {
            public string LangId { get; set; }
            public string Filename { get; set; }
        }

        public static string LocalizedMessage { get; private set; }
        public static string HPIADownloadPage { get; private set; }
        public static string HPIALastestVersion { get; private set; }
        public static bool LaunchDownloadPageOnOK { get; private set; }
        public static string HttpUrlDownloads { get; private set; }
        public static string UserGuideURL { get; private set; }
        public static string ViewForumURL { get; private set; }
        public static List<UserGuide> UserGuides { get; private set; }

        /// <summary>
        /// Reads the messages file for this application version and the current UI language
        /// </summary>
        public static void Parse(string xml, string appVersion)
        {
            // Clearing everything first keeps a failed or partial parse from leaving values of an
            // earlier call behind.
            LocalizedMessage = null;
            HPIADownloadPage = null;
            HPIALastestVersion = null;
            LaunchDownloadPageOnOK = false;
            HttpUrlDownloads = null;
            UserGuideURL = null;
            ViewForumURL = null;
            UserGuides = null;

            XmlDocument doc = new XmlDocument();
            try
            {
                // Only XmlException is caught; any other exception from loading propagates to the
                // caller.
                doc.LoadXml(xml);
            }
            catch (XmlException ex)
            {
                Logger.Default.WriteLine("Invalid application messages file: {0}", ex.Message);
                return;
            }

            // The root element's name is not checked. Lookups by plain name select direct children
            // of the root.
            XmlElement root = doc.DocumentElement;
            HPIALastestVersion = Text(root, "LatestVersion");
            HPIADownloadPage = Text(root, "DownloadPage");
            HttpUrlDownloads = Text(root, "HttpUrlDownloads");
            ViewForumURL = Text(root, "ForumUrl");

            XmlElement downloadPage = root.SelectSingleNode("DownloadPage") as XmlElement;
            // GetAttribute returns an empty string for a missing attribute, so an absent
            // LaunchOnOK means false; "True" or "TRUE" also enable it.
            LaunchDownloadPageOnOK = downloadPage != null &&
                                     string.Equals(downloadPage.GetAttribute("LaunchOnOK"), "true", StringComparison.OrdinalIgnoreCase);

            XmlElement guides = root.SelectSingleNode("UserGuides") as XmlElement;
            if (guides != null)
            {
                UserGuideURL = guides.GetAttribute("Url");
                // The list exists only when a UserGuides element exists, so it stays null without
                // one and is empty for an element with no UserGuide children; missing Lang or File
                // attributes become empty strings.
                UserGuides = new List<UserGuide>();
                foreach (XmlElement guide in guides.SelectNodes("UserGuide"))
                {
                    UserGuides.Add(new UserGuide { LangId = guide.GetAttribute("Lang"), Filename = guide.GetAttribute("File") });
                }
            }

            // An unparsable application version becomes null, and then the range check lets every
            // message through.
            Version current = ParseVersion(appVersion);
            foreach (XmlElement message in root.SelectNodes("Message"))
            {
                // Missing or unparsable bounds leave that side open. For example, version 5.2.1
                // with MaxVersion 5.2.0 is skipped. Version treats missing parts as lower, so
                // MaxVersion 5.2 also excludes 5.2.0.
                Version min = ParseVersion(message.GetAttribute("MinVersion"));
                Version max = ParseVersion(message.GetAttribute("MaxVersion"));
                if (current != null && ((min != null && current < min) || (max != null && current > max)))
                {
                    continue;
                }
                // A message in range with no Text children gives null, and the search continues
                // with the next message in document order.
                LocalizedMessage = LocalizedText(message);
                if (LocalizedMessage != null)
                {
                    break;
                }
            }
        }

        private static string Text(XmlElement root, string name)
        {
            XmlNode node = root.SelectSingleNode(name);
            // Whitespace-only or empty content, like a missing element, yields null.
            string text = node?.InnerText.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// The text in the UI language: exact culture, then its neutral language, then English, then the first one
        /// </summary>
        private static string LocalizedText(XmlElement message)
        {
            CultureInfo ui = CultureInfo.CurrentUICulture;
            // For example, under fr-CA the lookup tries "fr-CA", then "fr", then "en", each
            // compared case-insensitively.
            string[] wanted = { ui.Name, ui.TwoLetterISOLanguageName, "en" };
            XmlNodeList texts = message.SelectNodes("Text");
            foreach (string lang in wanted)
            {
                foreach (XmlElement text in texts)
                {
                    if (string.Equals(text.GetAttribute("Lang"), lang, StringComparison.OrdinalIgnoreCase))
                    {
                        return text.InnerText;
                    }
                }
            }
            // If no language matches, the first Text is used as it is, untrimmed; a message with
            // no Text gives null.
            return texts.Count > 0 ? texts[0].InnerText : null;
        }

        private static Version ParseVersion(string text)
        {
            Version version;
            // Null, empty or single-part strings such as "5" fail TryParse and give null; a
            // version needs two to four parts.
            return Version.TryParse(text, out version) ? version : null;
        }
    }
}
