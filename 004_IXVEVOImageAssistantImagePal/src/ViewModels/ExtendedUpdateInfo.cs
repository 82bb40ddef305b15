/*
 * Extends a parsed UpdateInfo entry with selection and download state, links to dependencies,
 * advisories and superseded recommendations, and the products, systems and operating systems it
 * applies to. Several read-only properties flatten those lists or parse string fields into values
 * for display, sorting and export. Setters of the state and link properties raise PropertyChanged
 * so bound views refresh.
 */
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Models;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class ExtendedUpdateInfo : Solution.UpdateInfo, INotifyPropertyChanged
    {
        private bool isSelected;
        private bool isDownloaded;
        private IComponentDependency[] dependencies;
        private CDSPlusDoc[] advisories;
        private Recommendation[] supersedes;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The base constructor reads its fields from the given XmlNode; the lists declared here
        /// stay null until a caller assigns them.
        /// </summary>
        public ExtendedUpdateInfo(XmlNode item) : base(item)
        {
        }

        public List<string> SupportedProducts { get; set; }

        public string SupportedProductsString
        {
            get
            {
                // Joins entries with no separator, so ["A", "B"] gives "AB"; a null list gives an
                // empty string.
                string temp = string.Empty;

                if (SupportedProducts != null)
                {
                    foreach (string product in SupportedProducts)
                    {
                        temp += product;
                    }
                }

                return temp;
            }
        }

        public List<OSInfo> SupportedOSList { get; set; }

        public string SupportedOSString
        {
            get
            {
                string temp = string.Empty;

                if (SupportedOSList != null)
                {
                    // A single OS yields its bare name; otherwise the names are joined by newlines
                    // inside double quotes, so ["Win10", "Win11"] gives "\"Win10\nWin11\"".
                    if (SupportedOSList.Count == 1)
                        return SupportedOSList.First().Name;
                    else
                    {
                        char[] charsToTrim = { ';', ' ', '\n' };
                        temp = string.Format("\"");
                        foreach (OSInfo os in SupportedOSList)
                        {
                            temp += string.Format("{0}\n", os.Name);
                        }
                        // Removes the final newline, and also any trailing ';' or spaces at the
                        // end of the last name. An empty list reaches this branch and yields just
                        // two quote characters.
                        temp = temp.TrimEnd(charsToTrim);

                        temp += string.Format("\"");
                    }
                }

                return temp;
            }
        }

        public bool IsDriver { get; set; }

        public int? SizeAsInt
        {
            get
            {
                int? value = null;
                int fileSize = 0;
                // Null when Size is empty or not a whole number: "1048576" gives 1048576, while
                // "1.5" or a value above int.MaxValue gives null.
                if (!string.IsNullOrEmpty(Size) && int.TryParse(Size, out fileSize))
                    value = fileSize;
                return value;
            }
        }

        // Get the tooltip that show on the list
        public string SolutionTooltip
        {
            get
            {
                // Puts Name on the first line, then adds version and release-date lines only when
                // those fields are present.
                string tooltipStr = Name;
                if (!string.IsNullOrEmpty(Version))
                    tooltipStr += "\n" + string.Format(Resources.Strings.VERSION_FMT, Version);
                if (!string.IsNullOrEmpty(DateReleased))
                    tooltipStr += "\n" + string.Format(Resources.Strings.RELEASED_DATE_FMT, DateReleased);
                return tooltipStr;
            }
        }

        public List<string> SupportedSystemIds { get; set; }

        public string SupportedSystemIdsString
        {
            get
            {
                string temp = string.Empty;

                if (SupportedSystemIds != null)
                {
                    foreach (string systemId in SupportedSystemIds)
                    {
                        // Same as SupportedProductsString: the IDs are concatenated with no
                        // separator.
                        temp += systemId;
                    }
                }

                return temp;
            }
        }

        public bool IsLatest { get; set; }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
                // Raised on every assignment, even when the value does not change.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSelected"));
            }
        }

        public bool IsDownloaded
        {
            get
            {
                return isDownloaded;
            }
            set
            {
                isDownloaded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsDownloaded"));
            }
        }

        private List<Recommendation> recommendationList;
        public List<Recommendation> RecommendationList
        {
            get
            {
                // Creates an empty list on first read so callers can add to it without a null
                // check; this creation raises no PropertyChanged.
                if (recommendationList == null)
                {
                    recommendationList = new List<Recommendation>();
                }
                return recommendationList;
            }
            set
            {
                recommendationList = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RecommendationList"));
            }
        }

        public IComponentDependency[] Dependencies
        {
            get
            {
                return dependencies;
            }
            set
            {
                dependencies = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Dependencies"));
            }
        }

        public CDSPlusDoc[] Advisories
        {
            get
            {
                return advisories;
            }
            set
            {
                advisories = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Advisories"));
            }
        }

        public Recommendation[] SupersedesRecommendationList
        {
            get
            {
                return supersedes;
            }
            set
            {
                supersedes = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SupersedesRecommendationList"));
            }
        }

        public int IdAsInt
        {
            get
            {
                if (string.IsNullOrEmpty(Id))
                    return 0;
                // Lowercases, then strips spaces, 's' and 'p' from both ends: "SP12345" gives
                // 12345, "sp" trims to empty and gives 0, and "SP12a" gives 0 because parsing
                // fails.
                string idString = Id.ToLower().Trim(new char[] {' ', 's', 'p' });
                if (idString.Length < 1)
                    return 0;
                int result;
                if (!int.TryParse(idString, out result))
                    return 0;
                return result;
            }
        }
    }
}
