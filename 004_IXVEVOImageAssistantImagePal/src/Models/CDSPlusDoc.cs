/*
 * Maps an "ImagePal" XML document describing a support document onto fields that XmlSerializer
 * fills, with small nested structs that collect repeated child elements into arrays. Three
 * computed properties classify the document by comparing DocType and the type-detail names,
 * ignoring case, against the constant labels declared at the top. WebLink builds a web address
 * from LanguageCode and ObjectName. DocBase and the Links array are marked XmlIgnore, so they are
 * never read from or written to the XML and must be set by other code after deserialization.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Xml.Serialization;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    /// <summary>
    /// IsNullable = false means the serializer emits no xsi:nil marker for a null root; the root
    /// element name must be "ImagePal" for deserialization to match.
    /// </summary>
    [XmlRoot("ImagePal", IsNullable = false)]
    public class CDSPlusDoc
    {
        /// <summary>
        /// DocType labels are compared to the document_type element, while the more specific labels
        /// below are matched against entries of document_type_details.
        /// </summary>
        public static readonly string DOCTYPE_PCN = "Product Change Notification";
        public static readonly string DOCTYPE_PCN_PCN = "Product Change Notification";
        public static readonly string DOCTYPE_SUPPORTINFO = "Support Information";

        public static readonly string DOCTYPE_ADVISORY = "Advisory";
        public static readonly string DOCTYPE_ADVISORY_CUSTOMER = "Customer Advisory";

        public static readonly string DOCTYPE_BULLETIN = "Bulletin";
        public static readonly string DOCTYPE_BULLETIN_CUSTOMER = "Customer Bulletin";
        public static readonly string DOCTYPE_BULLETIN_SECURITY = "Security Bulletin";

        /// <summary>
        /// Groups the detail labels that the classification properties look for, in one array.
        /// </summary>
        public static readonly string[] DOCTYPE_DETAILS = { DOCTYPE_PCN_PCN, DOCTYPE_ADVISORY_CUSTOMER, DOCTYPE_BULLETIN_CUSTOMER, DOCTYPE_BULLETIN_SECURITY };

        /// <summary>
        /// Splits LanguageCode at '_' and swaps the two halves, so "en_US" yields the segment
        /// "us-en", followed by the lowercased ObjectName. Only the first two parts are used if
        /// there are more underscores, and null is returned when LanguageCode has no underscore.
        /// </summary>
        public string WebLink()
        {
            string[] parts = LanguageCode.Split(new char[] { '_' });
            if (parts.Length > 1)
            {
                return $"https://support.vendor.example/{parts[1].ToLower()}-{parts[0].ToLower()}/document/{ObjectName.ToLower()}";
            }
            return null;
        }
        /// <summary>
        /// True only when the main type is "Advisory" and one detail entry is exactly "Customer
        /// Advisory", both compared ignoring case.
        /// </summary>
        public bool IsCustomerAdvisory =>
            string.Compare(DocType, DOCTYPE_ADVISORY, true) == 0 &&
            TypeDetails.Names.Contains(DOCTYPE_ADVISORY_CUSTOMER, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both operands use the same "Product Change Notification" text, so DocType and one detail
        /// entry must each carry that label.
        /// </summary>
        public bool IsProductChangeNotification =>
            string.Compare(DocType, DOCTYPE_PCN, true) == 0 &&
            TypeDetails.Names.Contains(DOCTYPE_PCN_PCN, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Accepts either "Bulletin" or "Security Bulletin" as the main type, paired with either a
        /// customer or a security bulletin detail, so four combinations qualify.
        /// </summary>
        public bool IsBulletin =>
            (string.Compare(DocType, DOCTYPE_BULLETIN, true) == 0 || string.Compare(DocType, DOCTYPE_BULLETIN_SECURITY, true) == 0) &&
            (TypeDetails.Names.Contains(DOCTYPE_BULLETIN_CUSTOMER, StringComparer.OrdinalIgnoreCase) || TypeDetails.Names.Contains(DOCTYPE_BULLETIN_SECURITY, StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Has no XmlElement attribute, so XmlSerializer maps it to an element named "ZipName" by
        /// default.
        /// </summary>
        public string ZipName;

        /// <summary>
        /// Excluded from serialization, so it is empty after loading unless code sets it.
        /// </summary>
        [XmlIgnore]
        public string DocBase;

        [XmlElement("priority")]
        public int Priority;

        [XmlElement("document_type")]
        public string DocType;

        [XmlElement("document_type_details")]
        public DocTypeDetails TypeDetails;

        [XmlElement("full_title")]
        public string FullTitle { get; set; }

        [XmlElement("original_docid")]
        public string OriginalDocId;

        [XmlElement("content_version")]
        public int ContentVersion;

        [XmlElement("creation_date")]
        public DateTime CreationDate;

        [XmlElement("content_update_date")]
        public DateTime UpdateDate;

        [XmlElement("object_name")]
        public string ObjectName;

        [XmlElement("ia_identifier")]
        public string CrossReferenceId;

        [XmlElement("language_code")]
        public string LanguageCode;

        [XmlElement("regions")]
        public DocRegions Regions;

        [XmlElement("product_group_names")]
        public DocProducts Products;

        [XmlElement("OperatingSystems")]
        public DocOperatingSystems OSes;

        [XmlElement("Softpaqs")]
        public DocSoftpaqs Softpaqs;

        [XmlElement("ComponentVersions")]
        public DocComponentVersions ComponentVersions;

        /// <summary>
        /// Because the array carries XmlElement, each "region" child sits directly inside the
        /// "regions" element with no extra wrapper. The other nested structs follow the same
        /// pattern.
        /// </summary>
        public struct DocRegions
        {
            [XmlElement("region")]
            public string[] Names;
        }

        public struct DocComponentVersions
        {
            [XmlElement("Version")]
            public string[] Names;
        }

        /// <summary>
        /// Keeps two parallel lists, raw OS strings from "OSRaw" and names from "OS", both children
        /// of the same "OperatingSystems" element.
        /// </summary>
        public struct DocOperatingSystems
        {
            [XmlElement("OSRaw")]
            public string[] RawNames;

            [XmlElement("OS")]
            public string[] Names;
        }

        public struct DocProducts
        {
            [XmlElement("product_group_name")]
            public string[] Names;

            /// <summary>
            /// Not part of the XML, so it stays null after deserialization until code fills it.
            /// </summary>
            [XmlIgnore]
            public string[] Links;
        }

        public struct DocSoftpaqs
        {
            [XmlElement("Softpaq")]
            public string[] Names;
        }

        public struct DocTypeDetails
        {
            [XmlElement("document_type_detail")]
            public string[] Names;
        }
    }
}
