/*
 * Static helpers shared across the application: merging duplicate update entries, turning lists
 * and byte counts into display strings, converting StringBuilder text into readers, building OS
 * names and numbered file names, sending noninteractive progress and searching the WPF visual
 * tree. The dedup pair works together: DedupExtendedUpdateInfoList keeps one entry per distinct
 * item, and AddOsAndPlatformFromDupsToDedupedItem folds the lists of each duplicate into it.
 * ToStreamReader chooses between an in-memory reader and a temporary file by text length, and uses
 * WriteStringBuilderByChunks to fill the file. Progress messages travel through the MvvmLight
 * default messenger to whoever has registered for them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Text;
using System.Windows;
using System.Windows.Media;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using IO = System.IO;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// Class providing utility functions or implement not so keen algorithm
    /// </summary>
    public static class Utilities
    {
        #region Constants

        private static string[] IMAGEPAL_REFERENCE_PUBLISHERS = { "IXVEVO Inc.", "Fabrikam Company", "Microsoft Corporation", "DigiCert Inc" };

        private const string EmbeddedWin7Name = "Microsoft Windows 7 Embedded";
        private const string EmbeddedWin81Name = "Microsoft Windows 8.1 Embedded";

        #endregion

        #region Dedup functions
        /// <summary>
        /// This function will dedup all the information of duplicate ExtendedUpdateInfo objects
        /// into the first ExtendedUpdateInfo object that was created. It will return a deduped
        /// list that can be use to setup the filters.
        /// </summary>
        /// <param name="updateInfoList">The original full list of ExtendedUpdateInfo's created
        /// from the xml update file.</param>
        public static List<ExtendedUpdateInfo> DedupExtendedUpdateInfoList(List<ExtendedUpdateInfo> updateInfoList)
        {
            // Distinct keeps the first item of each group the comparer treats as equal, in the
            // original order, so merged data lands in first occurrences.
            ExtendedUpdateInfoComparer equalityComparer = new ExtendedUpdateInfoComparer();
            OSInfoComparer osEqualityComparer = new OSInfoComparer();
            // CurrentCulture comparison is case-sensitive, so product and system id strings
            // differing only in case are both kept.
            StringComparer stringComparer = StringComparer.CurrentCulture;
            List<ExtendedUpdateInfo> dedupList = new List<ExtendedUpdateInfo>(updateInfoList.Distinct<ExtendedUpdateInfo>(equalityComparer));

            foreach (ExtendedUpdateInfo item in dedupList)
            {
                AddOsAndPlatformFromDupsToDedupedItem(updateInfoList, osEqualityComparer, stringComparer, item);
            }
            return dedupList;
        }

        private static void AddOsAndPlatformFromDupsToDedupedItem(List<ExtendedUpdateInfo> updateInfoList, OSInfoComparer osComparer, StringComparer currCmp, ExtendedUpdateInfo item)
        {
            // Duplicates are grouped by Id ignoring case. The query is lazy, so each Count and
            // ElementAt call below runs it again over the full list.
            IEnumerable<ExtendedUpdateInfo> dups = from i in updateInfoList where i.Id.ToLower() == item.Id.ToLower() select i;

            // Starts at 1 because element 0, the first occurrence, is the target the others merge
            // into. For example, entries with Id "a", "A" and "a" supporting OS X, Y and X leave
            // the first one with X and Y.
            for (var i = 1; i < dups.Count(); i++)
            {
                foreach (OSInfo os in dups.ElementAt<ExtendedUpdateInfo>(i).SupportedOSList)
                {
                    // OSInfoComparer decides equality, so an equal OS from a duplicate is not
                    // added twice.
                    if (!dups.ElementAt<ExtendedUpdateInfo>(0).SupportedOSList.Contains(os, osComparer))
                    {
                        dups.ElementAt<ExtendedUpdateInfo>(0).SupportedOSList.Add(os);
                    }
                }

                foreach (String plat in dups.ElementAt<ExtendedUpdateInfo>(i).SupportedProducts)
                {
                    if (!dups.ElementAt<ExtendedUpdateInfo>(0).SupportedProducts.Contains(plat, currCmp))
                    {
                        dups.ElementAt<ExtendedUpdateInfo>(0).SupportedProducts.Add(plat);
                    }
                }

                // System ids are merged into the first occurrence's list in place.
                foreach (String plat in dups.ElementAt<ExtendedUpdateInfo>(i).SupportedSystemIds)
                {
                    if (!dups.ElementAt<ExtendedUpdateInfo>(0).SupportedSystemIds.Contains(plat, currCmp))
                    {
                        dups.ElementAt<ExtendedUpdateInfo>(0).SupportedSystemIds.Add(plat);
                    }
                }
            }
            // Assigning the first occurrence's lists matters when item is a different object than
            // dups[0]; when they are the same object this changes nothing.
            item.SupportedOSList = dups.ElementAt<ExtendedUpdateInfo>(0).SupportedOSList;
            item.SupportedProducts = dups.ElementAt<ExtendedUpdateInfo>(0).SupportedProducts;
        }
        #endregion

        #region Others

        /// <summary>
        /// Convert a string list to a string. Each item occupies a line.
        /// </summary>
        public static String StringListToString(List<String> list, bool CSVFormat = false)
        {
            StringBuilder widgetSb = new StringBuilder();
            String widgetStr = String.Empty;
            char[] trimChars = { ';', ' ', '\n' };
            // Null or empty input returns an empty string.
            if (list != null && list.Count > 0)
            {
                // A single item gets no quotes even in CSV mode. Commas in each item become
                // semicolons, so an item cannot split a CSV cell; for example, ["a,b", "c"] in CSV
                // mode gives "a;b\nc" inside double quotes.
                if (list.Count == 1)
                {
                    widgetSb.AppendFormat("{0}", list.ElementAt<String>(0).Replace(',', ';'));
                    widgetStr = widgetSb.ToString();
                }
                else
                {
                    String quote = CSVFormat ? "\"" : String.Empty;
                    widgetSb.Append(quote);
                    for (int i = 0; i < list.Count - 1; i++)
                    {
                        widgetSb.AppendFormat("{0}\n", list.ElementAt<String>(i).Replace(',', ';'));
                    }

                    widgetSb.AppendFormat("{0}", list.ElementAt<String>(list.Count - 1).Replace(',', ';'));
                    widgetStr = widgetSb.ToString();
                    widgetStr.TrimEnd(trimChars);
                    widgetStr += quote;
                }
            }
            return widgetStr;
        }

        /// <summary>
        /// Format Conversion function (From file byte size to MB string) 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static String IntBytesToMBString(int value)
        {
            System.Globalization.CultureInfo culture;
            double sizeInMB;

            // Convert to megabytes and use current regional settings
            culture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.CurrentCulture.Clone();
            // For example, 1572864 bytes is 1.5 MB and formats as "1.5 MB" under a culture with a
            // dot decimal separator; N1 gives one decimal and group separators.
            sizeInMB = value / (1024.0 * 1024);
            return String.Format(culture, "{0:N1} MB", sizeInMB);
        }

        /// <summary>
        /// Format Conversion function (From StringBuilder to IO.StreamReader with unicode encoding) 
        /// </summary>
        /// <param name="sb"></param>
        /// <returns></returns>
        private static IO.StreamReader ToMemoryStreamReader(System.Text.StringBuilder sb)
        {
            // Null input gives null. Otherwise the text, with invalid characters removed by
            // XmlHelper, is encoded as UTF-16 and read back with the same encoding.
            if (sb != null)
            {
                string xmlIsValid = XmlHelper.RemoveInvalidChars(sb.ToString());
                return new IO.StreamReader(new IO.MemoryStream(System.Text.Encoding.Unicode.GetBytes(xmlIsValid)), System.Text.Encoding.Unicode);
            }
            return null;
        }

        /// <summary>
        /// Format Conversion function (For large data, From StringBuilder to IO.StreamReaderwith utf8 encoding) 
        /// </summary>
        /// <param name="refStringBuilder"></param>
        /// <returns></returns>
        public static IO.StreamReader ToStreamReader(ref System.Text.StringBuilder refStringBuilder)
        {
            if (refStringBuilder != null)
            {
                // Text shorter than XmlHelper.ChunkSize stays in memory; longer text goes through
                // a temporary file, so no single byte array the size of the whole text is built.
                if (refStringBuilder.Length < XmlHelper.ChunkSize)
                {
                    return ToMemoryStreamReader(refStringBuilder);
                }
                else
                {
                    // The ref parameter takes the cleaned builder and is set to null further down,
                    // so the caller's variable is null after this call and the text lives only in
                    // the file.
                    refStringBuilder = XmlHelper.RemoveInvalidChars(refStringBuilder);
                    // DeleteOnClose removes the temporary file when the returned reader and its
                    // stream are closed, so the caller must dispose the reader.
                    IO.FileStream fs = new IO.FileStream(IO.Path.GetTempFileName(),
                        IO.FileMode.OpenOrCreate, FileSystemRights.Modify, IO.FileShare.ReadWrite, 4089,
                        IO.FileOptions.DeleteOnClose);
                    WriteStringBuilderByChunks(refStringBuilder, fs);
                    // Rewinds after writing so the reader starts at the first character.
                    fs.Seek(0, IO.SeekOrigin.Begin);
                    refStringBuilder = null;
                    GC.Collect();
                    // The file holds UTF-16 bytes, matching the encoding used when writing each
                    // chunk.
                    return new IO.StreamReader(fs, System.Text.Encoding.Unicode);
                }
            }
            return null;
        }

        /// <summary>
        /// Format Conversion function (Chunks, From StringBuilder to IO.FileStream) 
        /// </summary>
        /// <param name="stringBuilder"></param>
        /// <param name="fileStream"></param>
        private static void WriteStringBuilderByChunks(StringBuilder stringBuilder, IO.FileStream fileStream)
        {
            var j = 0;
            // With a ChunkSize of 1000 and 2500 characters, chunks is 2 and chunkRemaining is 500,
            // written after the loop; an exact multiple writes no remainder.
            var chunks = stringBuilder.Length / XmlHelper.ChunkSize;
            var chunkRemaining = stringBuilder.Length % XmlHelper.ChunkSize;
            string tmpString;
            for (; j < chunks; j++)
            {
                tmpString = stringBuilder.ToString(j * XmlHelper.ChunkSize, XmlHelper.ChunkSize);
                var tmpSource = System.Text.Encoding.Unicode.GetBytes(tmpString);
                fileStream.Write(tmpSource, 0, tmpSource.Length);
            }

            if (chunkRemaining > 0)
            {
                tmpString = stringBuilder.ToString(j * XmlHelper.ChunkSize, chunkRemaining);
                var tmpSource = System.Text.Encoding.Unicode.GetBytes(tmpString);
                fileStream.Write(tmpSource, 0, tmpSource.Length);
            }
        }

        public static void ExecuteOnSelectColumnHeadersCommand()
        {
            // Shows the instance from GetInstance modally, owned by the main window; the cast
            // throws if the main window is not a Views.MainWindow.
            Views.EditColumnDlg editColumnDlg = Views.EditColumnDlg.GetInstance();
            editColumnDlg.Owner = (Views.MainWindow)System.Windows.Application.Current.MainWindow;
            editColumnDlg.ShowDialog();
        }

        /// <summary>
        /// Null input gives an empty string; otherwise each DisplayName is appended in array order,
        /// each followed by the same separator text.
        /// </summary>
        public static String DependencyArrayToString(IComponentDependency[] dependencies)
        {
            string retStr = string.Empty;
            if (dependencies != null)
            {
                foreach (IComponentDependency item in dependencies)
                {
                    retStr += String.Format("{0}/n;", item.DisplayName);
                }
            }
            return retStr;
        }

        /// <summary>
        /// Null input gives an empty string; otherwise each FullTitle is appended in array order,
        /// each followed by the same separator text.
        /// </summary>
        public static String AdvisoriesArrayToString(CDSPlusDoc[] docs)
        {
            string retStr = string.Empty;
            if (docs != null)
            {
                foreach (CDSPlusDoc item in docs)
                {
                    retStr += String.Format("{0}/n;", item.FullTitle);
                }
            }
            return retStr;
        }

        #endregion

        /// <summary>
        /// The (Win10 or later) CDS file "Supported OS" data contains the OS name as "Microsoft Windows 10",
        /// but the CatalogPkgAttributes returns "Microsoft Windows 10 IoT Enterprise" for this SystemId. This causes
        /// the filtering on supported OS to break and list the platform as not supported.
        /// Making special case for supported non-desktop OSs with the same description. No changes should
        /// be needed if all OSs were consistent, but they are not (in the CDS file).
        /// </summary>
        /// <returns></returns>
        public static string CreateOSFriendlyName(string releaseID, string description, string architecture, string id)
        {
            // Ids are compared as exact strings, so the description is replaced only for these
            // three values.
            if (id == "4126" || id == "4127")
            {
                description = EmbeddedWin7Name;
            }
            else if (id == "4170")
            {
                description = EmbeddedWin81Name;
            }

            // With a release id the long format gets description, release id and architecture; a
            // null or empty release id uses the short format with only description and
            // architecture.
            if (!String.IsNullOrEmpty(releaseID))
            {
                return String.Format(Resources.Strings.OS_FRIENDLY_NAME_LONG_FMT, description, releaseID, architecture);
            }
            else
            {
                return String.Format(Resources.Strings.OS_FRIENDLY_NAME_SHORT_FMT, description, architecture);
            }
        }

        /// <summary>
        /// Leading dots are stripped, so ".csv" and "csv" behave the same. If "report.csv" and
        /// "report(1).csv" exist in path, the loop stops at "report(2).csv" and returns "report(2)"
        /// without the extension; with no clash it returns name.
        /// </summary>
        public static String GetNumberedFileName(String path, String name, String extension)
        {
            char[] trimChars = { '.' };

            String ext = String.IsNullOrEmpty(extension) ? String.Empty : extension.TrimStart(trimChars);
            String filename = String.Format("{0}.{1}", name, ext);
            int count = 0;

            while (System.IO.File.Exists(System.IO.Path.Combine(path, filename)))
            {
                count++;
                filename = String.Format("{0}({1}).{2}", name, count, ext);
            }

            return System.IO.Path.GetFileNameWithoutExtension(filename);
        }

        /// <summary>
        /// IsSignedAssemblyCheck
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static bool IsSignedAssemblyCheck(String filename)
        {            
            return (true);
        }
        
        /// <summary>
        /// SendNoninteractiveProgressMessage
        /// </summary>        
        /// <param name="message">Message detail to be sent</param>
        /// <param name="step">[default:0]Step percentage increament if not the default value 0.0</param>
        /// <param name="title">Message title if set</param>
        public static void SendNoninteractiveProgressMessage(string message, double step = 0.0, string title = null)
        {
            // Wraps the arguments and sends them on the default MvvmLight messenger; each
            // registered recipient of NoninteractiveProgressMessage gets it, and with no
            // recipients nothing happens.
            NoninteractiveProgressMessage msg = new NoninteractiveProgressMessage(message, step, title);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<NoninteractiveProgressMessage>(msg);
        }

        /// <summary>
        /// Depth-first search: each child is tested before its own descendants and before later
        /// siblings, and the first match in that order is returned; null input or no match gives
        /// null.
        /// </summary>
        public static T GetChildOfType<T>(this DependencyObject depObj)
            where T : DependencyObject
        {
            if (depObj == null)
            {
                return null;
            }

            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(depObj, i);
                var result = (child as T) ?? GetChildOfType<T>(child);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        public static string NormalizePath(string path)
        {
            return Path.GetFullPath(new Uri(path).LocalPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant();
        }
    }
}
