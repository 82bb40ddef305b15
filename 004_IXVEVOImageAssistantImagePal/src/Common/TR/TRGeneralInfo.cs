/*
 * Reads version, creation and modification dates and two origin flags from the first row of a
 * DataView, using a default for each column that is absent. Dates in eight-character form are
 * reformatted with dashes. FromHP can come either from the caller's source or from the HPReference
 * column.
 */
using System;
using System.Data;

namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    public class TRGeneralInfo
    {
        public static readonly string ColVersion = "Version";
        public static readonly string ColHPReference = "HPReference";
        public static readonly string ColFromCapture = "FromCapture";
        public static readonly string ColDateCreated = "DateCreated";
        public static readonly string ColDateLastModified = "DateLastModified";

        public static readonly string HPReferenceYes = "Yes";
        public static readonly string FromCaptureYes = "1";

        public int XmlVersion { get; }

        public bool FromHP{ get; }

        public bool FromCapture { get; }

        public string DateCreated { get;  }

        public string DateLastModified { get;  }

        /// <summary>
        /// Row 0 is read only for columns that exist, so an empty view throws only when one of the
        /// looked-up columns is present.
        /// </summary>
        public TRGeneralInfo(DataView dv, TRConfiguration.Source source)
        {
            XmlVersion = 0;
            int xmlVersion;
            // XmlVersion stays 0 when the column is missing or its text is not an integer.
            if (dv.Table.Columns.Contains(ColVersion) && int.TryParse(dv[0][ColVersion].ToString(), out xmlVersion))
                XmlVersion = xmlVersion;

            DateCreated = string.Empty;
            if (dv.Table.Columns.Contains(ColDateCreated))
                DateCreated = FixDate(dv[0][ColDateCreated].ToString());


            DateLastModified = string.Empty;
            if (dv.Table.Columns.Contains(ColDateLastModified))
                DateLastModified = FixDate(dv[0][ColDateLastModified].ToString());

            // The column is consulted only when the source is not HPDotCom, and the match is an
            // exact, case-sensitive comparison with "Yes".
            FromHP = (source == TRConfiguration.Source.HPDotCom);
            if( !FromHP && dv.Table.Columns.Contains(ColHPReference))
                FromHP = (dv[0][ColHPReference].ToString() == HPReferenceYes);

            // A missing column counts as captured; when the column is present, only the exact text
            // "1" yields true.
            FromCapture = true;
            if(dv.Table.Columns.Contains(ColFromCapture))
                FromCapture = (dv[0][ColFromCapture].ToString() == FromCaptureYes);
        }

        /// <summary>
        /// Splits the text at positions 4 and 6, so "20210315" becomes "2021-03-15"; any other
        /// length, including empty, returns an empty string.
        /// </summary>
        private string FixDate(string date)
        {
            string myDate = string.Empty;

            if (date.Length == 8)
            {
                myDate = date.Substring(0, 4) + "-" + date.Substring(4, 2) + "-" + date.Substring(6, 2);
            }
            return myDate;
        }
    }
}
