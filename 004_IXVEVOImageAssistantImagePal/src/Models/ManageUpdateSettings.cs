/*
 * Holds the stored layout of an updates data grid: a list of column positions and widths, one
 * visibility flag per optional column, and two flags for row detail sections, all mapped to XML
 * elements for XmlSerializer. The constructor sets the defaults a new or partly stored file falls
 * back to. Clone makes a second instance whose flags are copied by value but whose ColumnSettings
 * points to the same list object.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    [XmlRoot("ManageUpdateSettings", IsNullable = false)]
    public class ManageUpdateSettings
    {
        /// <summary>
        /// Because XmlElement is on the list, each entry is written as its own repeated
        /// ColumnSettings element under the root, with no wrapping list element.
        /// </summary>
        [XmlElement("ColumnSettings")]
        public List<DataGridColumnSettings> ColumnSettings { get; set; }

        [XmlElement("IsColMD5Visible")]
        public bool IsColMD5Visible { get; set; }

        [XmlElement("IsColInstallCmdVisible")]
        public bool IsColInstallCmdVisible { get; set; }

        [XmlElement("IsColProductVisible")]
        public bool IsColProductVisible { get; set; }

        [XmlElement("IsColSystemIDVisible")]
        public bool IsColSystemIDVisible { get; set; }

        [XmlElement("IsColDownloadedVisible")]
        public bool IsColDownloadedVisible { get; set; }

        [XmlElement("IsColCategoryVisible")]
        public bool IsColCategoryVisible { get; set; }

        [XmlElement("IsColVersionVisible")]
        public bool IsColVersionVisible { get; set; }

        [XmlElement("IsColVendorVisible")]
        public bool IsColVendorVisible { get; set; }

        [XmlElement("IsColReleaseTypeVisible")]
        public bool IsColReleaseTypeVisible { get; set; }

        /// <summary>
        /// The XML tag here is ColSizeVisibility, not the property name, so stored files must use
        /// that tag for this value to load.
        /// </summary>
        [XmlElement("ColSizeVisibility")]
        public bool IsColSizeVisible { get; set; }

        [XmlElement("IsColReleaseDateVisible")]
        public bool IsColReleaseDateVisible { get; set; }

        [XmlElement("IsColSupportedOSVisible")]
        public bool IsColSupportedOSVisible { get; set; }

        [XmlElement("IsColInstallationNotesVisible")]
        public bool IsColInstallationNotesVisible { get; set; }

        [XmlElement("IsColDescriptionVisible")]
        public bool IsColDescriptionVisible { get; set; }

        [XmlElement("IsRowAdvisoriesVisible")]
        public bool IsRowAdvisoriesVisible { get; set; }

        [XmlElement("IsRowPrerequisitesVisible")]
        public bool IsRowPrerequisitesVisible { get; set; }

        /// <summary>
        /// XmlSerializer creates instances through this parameterless constructor before reading
        /// elements, so a flag missing from the stored XML keeps the value set here.
        /// </summary>
        public ManageUpdateSettings()
        {
            // Starting with an empty list means that a fresh object, or one loaded from XML with
            // no column entries, has zero items rather than null.
            ColumnSettings = new List<DataGridColumnSettings>();

            // Default values
            IsColMD5Visible = false;
            // Only the MD5, install command and system ID columns start hidden; every other column
            // and both row sections start visible.
            IsColInstallCmdVisible = false;
            IsColProductVisible = true;
            IsColSystemIDVisible = false;
            IsColDownloadedVisible = true;
            IsColCategoryVisible = true;
            IsColVersionVisible = true;
            IsColVendorVisible = true;
            IsColReleaseTypeVisible = true;
            IsColSizeVisible = true;
            IsColReleaseDateVisible = true;
            IsColSupportedOSVisible = true;
            IsColInstallationNotesVisible = true;
            IsColDescriptionVisible = true;
            IsRowAdvisoriesVisible = true;
            IsRowPrerequisitesVisible = true;
        }

        public ManageUpdateSettings Clone()
        {
            // The copy shares the original's ColumnSettings list object, so adding, removing or
            // editing column entries through either instance shows in both; only the bool flags
            // are independent afterwards.
            var copy = new ManageUpdateSettings()
            {
                ColumnSettings = this.ColumnSettings,
                IsColCategoryVisible = this.IsColCategoryVisible,
                IsColDownloadedVisible = this.IsColDownloadedVisible,
                IsColInstallCmdVisible = this.IsColInstallCmdVisible,
                IsColMD5Visible = this.IsColMD5Visible,
                IsColProductVisible = this.IsColProductVisible,
                IsColReleaseDateVisible = this.IsColReleaseDateVisible,
                IsColSizeVisible = this.IsColSizeVisible,
                IsColSupportedOSVisible = this.IsColSupportedOSVisible,
                IsColReleaseTypeVisible = this.IsColReleaseTypeVisible,
                IsColVendorVisible = this.IsColVendorVisible,
                IsColVersionVisible = this.IsColVersionVisible,
                IsColInstallationNotesVisible = IsColInstallationNotesVisible,
                IsColDescriptionVisible = IsColDescriptionVisible,
                IsRowAdvisoriesVisible = IsRowAdvisoriesVisible,
                IsRowPrerequisitesVisible = IsRowPrerequisitesVisible,
            };

            return copy;
        }

    }

    /// <summary>
    /// Layout of one grid column: its display position and its width, each stored as its own XML
    /// element.
    /// </summary>
    [XmlRoot("DataGridColumnSettings", IsNullable = false)]
    public class DataGridColumnSettings
    {
        [XmlElement("DisplayIndex")]
        public int DisplayIndex { get; set; }

        [XmlElement("Width")]
        public double Width { get; set; }

        /// <summary>
        /// Parameterless form for XmlSerializer; a column element without DisplayIndex or Width
        /// reads back as 0 for that value.
        /// </summary>
        public DataGridColumnSettings()
        {
            DisplayIndex = 0;
            Width = 0;
        }

        public DataGridColumnSettings(int displayIndex, double width)
        {
            this.DisplayIndex = displayIndex;
            this.Width = width;
        }
    }
}
