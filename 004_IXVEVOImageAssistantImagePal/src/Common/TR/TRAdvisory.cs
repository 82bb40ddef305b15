using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    /// <summary>
    /// Deserialized CDS data must have an &lt;ImagePal&gt; root holding &lt;doc&gt; elements.
    /// </summary>
    [XmlRoot("ImagePal", IsNullable = false)]
    public class TRAdvisory : TRBase
    {
        /// <summary>
        /// Newest advisories first.
        /// </summary>
        public static readonly string DEFAULT_DATA_SORT = COL_LAST_UPDATED + " DESC";

        #region Table Columns

        public const string COL_DOCID = "Id";
        public const string COL_CDSPLUSDOC = "CDSDoc";
        public const string COL_TYPE = "Type";
        public const string COL_TITLE = "Title";
        public const string COL_LAST_UPDATED = "LastUpdated";
        public const string COL_LAST_UPDATED_FORMATTED = "LastUpdatedFormatted";
        public const string COL_TITLE_URL = "TitleUrl";
        #endregion Table Columns

        [XmlElement("doc")]
        public CDSPlusDoc[] Docs { get; set; }

        public TRAdvisory()
            : base(null)
        {
        }

        #region Product Name Match

        /// <summary>
        /// RECONCILE MUST FIRST!!!
        /// CDS sometimes contains family names as product names for groups (used by AKC notebooks/desktops to show these advisories).
        /// These are bubbled up from using the "family" field in the response.
        /// </summary>
        private static readonly ProductGroupFamilies[] ProductFamilies = new[] {
      new ProductGroupFamilies("notebook pcs", new[] {"103C_5336AN"}),
      new ProductGroupFamilies("desktop pcs", new[] {"103C_53307F"}),
      new ProductGroupFamilies("point of sale systems", new[] {"103C_5330US"}),
      new ProductGroupFamilies("thin clients", new[] {"103C_53302C"}),
      new ProductGroupFamilies("workstations", new[] {"103C_53335X"}),
      new ProductGroupFamilies("x2 pcs", new[] {"103C_5336AN"}),
    };

        /// <summary>
        /// RECONCILE MUST NEXT!!!
        /// If a product name contains any of the words below, those words will be ignored when matching with the CDS (after the above process).
        /// Not all uses are categorized in Tagging and CDS. This is occasionally missed where a product name is well known, but not in the "family" list.
        /// </summary>
        private static readonly string[] ProductNameIgnoreWords = new[] { "hp", "bundle" };

        /// <summary>
        /// LAST RECONCILE STEP!!!
        /// If a product name contains any of the tags below, those tags will be removed when matching with the CDS (after the other steps).
        /// </summary>
        private static readonly string[] ProductNameIgnoreTags = new[] { "notebook pc", "mobile workstation", "convertible workstation", "desktop mini pc", "microtower pc", "small form factor pc", "tower pc", "all-in-one pc", "all-in-one business pc", "base model", "(energy star)", "limited edition", "special edition", "(with pci slot)", "tablet", "folio", "model 5810" };

        /// <summary>
        /// Characters the are used to split a product name for matching.
        /// </summary>
        private static readonly char[] ProductNameSeparators = new char[] { ' ', ',', ':', ';', '-', '(', ')' };

        /// <summary>
        /// Groups together a certain collection of family IDs into one easy-to-manage grouping
        /// notebook pc, desktop pc, etc.
        /// </summary>
        private class ProductGroupFamilies
        {
            public string Name;
            public string[] Families;

            public ProductGroupFamilies(string prodGroup, string[] families)
            {
                Name = prodGroup;
                Families = families;
            }
        }

        /// <summary>
        /// Tags are removed as plain substrings before splitting, so a tag containing a shorter one
        /// must come first ("microtower pc" before "tower pc"). Callers pass lowercase text, which
        /// the case-sensitive Replace and Contains depend on. Example: "hp elitebook 840 g3
        /// notebook pc" gives { "elitebook", "840", "g3" }.
        /// </summary>
        private string[] SanitizeProductName(string prodName, out string sanitizedName)
        {
            foreach (string tag in ProductNameIgnoreTags)
                prodName = prodName.Replace(tag, string.Empty);

            string[] sanitized = prodName.Split(ProductNameSeparators, System.StringSplitOptions.RemoveEmptyEntries).Where(word => !ProductNameIgnoreWords.Contains(word)).ToArray();
            sanitizedName = string.Join(" ", sanitized);
            return sanitized;
        }

        /// <summary>
        /// When a family group matches, its result is final and the word comparison is skipped.
        /// Otherwise both names must have the same words in any order, duplicates included, so
        /// "elitebook 840 g3" equals "g3 elitebook 840".
        /// </summary>
        private bool IsProductNameEqual(string cdsProdName, string targetProdName, string family)
        {
            // sometimes the CDS is inconsistent in their use of capital letters (often replacing IT with It for example), causing false negatives
            cdsProdName = cdsProdName.Trim().ToLower();
            targetProdName = targetProdName.Trim().ToLower();

            if (!string.IsNullOrEmpty(family))
            {
        //          The word Business can be dropped, so since CDS uses examples like:
        //          Business Desktops
        //          Desktops
        //          Business Desktop 4403
        //          8403

        //--Anything that ends with Desktops could also end with Business Desktops.
        //--Anything that ends with Desktop could also end with business Desktop.

        //If "IXVEVO Business" start the title, then Business can be dropped because the title could end with either "Desktops" or "Business Desktops," and those would be the same.
				
				foreach(ProductGroupFamilies familyGroup in ProductFamilies)
				{
                    // Reads as (ends with group name and target starts with the rest, or the
                    // prodesk case) or exact group name. Example: CDS "hp business desktop pcs"
                    // against target "hp business desktop 800" leaves prefix "hp business ", so
                    // the family decides. Replace removes every occurrence of the group name, not
                    // only the suffix.
                    if (
                        cdsProdName.Length > familyGroup.Name.Length && 
                        cdsProdName.EndsWith(familyGroup.Name) && //Ends with "Desktops"
                        (targetProdName.StartsWith(cdsProdName.Replace(familyGroup.Name, string.Empty)) || //TargetName starts with - "IXVEVO Business "
                         (targetProdName.Contains("prodesk") && cdsProdName.Contains("business desktop")) //Special case for "IXVEVO Business Desktops PCs"
                         )
                        || 
                        cdsProdName == familyGroup.Name)
                    {
                        // The family must start with one of the group's IDs, ignoring case.
                        return familyGroup.Families.Any(fam => family.IndexOf(fam, 0, System.StringComparison.CurrentCultureIgnoreCase) == 0);
                    }
				}
			}
            else if (targetProdName.Contains("prodesk") && cdsProdName.Equals("hp business desktop pcs"))
            {
                return true; // in some cases the family is no longer filter so we just need to check this case. Its too generic.
            }

			// The out values overwrite the local names; only the word arrays are compared from
			// here on.
			string[] resultSet1 = SanitizeProductName(cdsProdName, out cdsProdName);
            string[] resultSet2 = SanitizeProductName(targetProdName, out targetProdName);

            if (resultSet1.Length == resultSet2.Length)
            {
                return resultSet1.OrderBy(a => a).SequenceEqual(resultSet2.OrderBy(b => b), System.StringComparer.CurrentCultureIgnoreCase);
            }
            return false;
        }

        private CDSPlusDoc[] FindProduct(Models.CDSPlusDoc[] docs, string langCode, string productName, string family)
        {
            // Keeps docs whose LanguageCode starts with langCode, then those listing a matching
            // product name.
            var find = System.Array.FindAll(System.Array.FindAll(docs, (CDSPlusDoc d) => d.LanguageCode.IndexOf(langCode, 0, System.StringComparison.OrdinalIgnoreCase) == 0),
              (CDSPlusDoc d) => d.Products.Names.Any(p => IsProductNameEqual(p, productName, family)));

            return find;
        }
        #endregion Product Name Match

        /// <summary>
        /// Rebuilds DT on every call, carrying the earlier rows over first when MergeDT is set.
        /// Failures are only logged; error is never set here.
        /// </summary>
        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReferenceCDS, out string error, out bool errorInTarget, object param = null, CompareCallbacks callbacks = null)
        {
			Logger.Default.WriteLine("Analyzing advisory information");

			errorInTarget = false;
			error = string.Empty;
			
			TRKey target;
			try
			{
				TRKey.Get(xmlTarget, out target);
			}
			catch
			{
				Logger.Default.WriteLine("Exception analyzing advisories : can't get TRKey ");
				return string.IsNullOrEmpty(error);
			}

            string tempProdName = target.ProductName;

            NotifyGetDataView(callbacks, null, null);

            List<AdvisoryData> rowsToMerge = new List<AdvisoryData>();

            // Must run before DT is replaced below, or the earlier rows are lost.
            if (MergeDT)
                GetDataFromCurrentDT(rowsToMerge);

            DT = CreateResultsTable();
            AddAnyRowsFromMergedDT(rowsToMerge);

			if (xmlReferenceCDS != null)
			{
				TRAdvisory cdsData = null;
				try
				{
					System.Xml.Serialization.XmlSerializer xmls = new System.Xml.Serialization.XmlSerializer(GetType());
					cdsData = (TRAdvisory)xmls.Deserialize(xmlReferenceCDS);
				}
				catch (System.Exception ex)
				{
					Logger.Default.WriteLine("Exception deserializing advisories for: " + tempProdName);
					Logger.Default.WriteLine("Exception " + ex.Message);
				}

				try
				{
					if (cdsData?.Docs != null)
					{
						string isoLang = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

						Docs = FindProduct(cdsData.Docs, isoLang, target.ProductName, target.SystemFamily);
            // Both searches return instances from the same cdsData.Docs, so Union drops docs found
            // twice.
            if (target.ProductName == "IXVEVO EliteBook Folio 1040 G3")
            {
              var folioDoc = FindProduct(cdsData.Docs, isoLang, "IXVEVO EliteBook 1040 G3", target.SystemFamily);
              Docs = Docs.Union(folioDoc).ToArray();
            }

            List<CDSPlusDoc> documents = new List<CDSPlusDoc>();

						foreach (CDSPlusDoc d in Docs)
						{
							DataRow dr = DT.NewRow();

              bool foundTypesForDoc = true;

							// A doc matching several kinds takes the first: customer advisory,
							// then PCN, then bulletin. Docs matching none are neither added to the
							// table nor attached.
							if (d.IsCustomerAdvisory)
							{
								dr[COL_TYPE] = CDSPlusDoc.DOCTYPE_ADVISORY_CUSTOMER;
								dr["CompareResultType"] = 2;
							}
							else if (d.IsProductChangeNotification)
							{
								dr[COL_TYPE] = CDSPlusDoc.DOCTYPE_PCN_PCN;
								dr["CompareResultType"] = 4;
							}
							else if (d.IsBulletin)
							{
								dr[COL_TYPE] = CDSPlusDoc.DOCTYPE_BULLETIN;
								dr["CompareResultType"] = 3;
							}
							else
								foundTypesForDoc = false;

              if (foundTypesForDoc)
              {
                // Id falls back from OriginalDocId to ObjectName to empty.
                string tempId = string.IsNullOrEmpty(d.OriginalDocId) ? (string.IsNullOrEmpty(d.ObjectName) ? string.Empty : d.ObjectName) : d.OriginalDocId;
                // Rows are unique by Id and Type, merged rows included. A duplicate doc still goes
                // into documents and is attached below.
                string expression = COL_DOCID + " = '" + TRSrv.EscSqlValue(tempId) + "' AND " + COL_TYPE + " = '" + TRSrv.EscSqlValue(dr[COL_TYPE].ToString()) + "'";
                if (DT.Select(expression).Length == 0)
                {
                  dr[COL_DOCID] = tempId;
                  dr[COL_CDSPLUSDOC] = d;
                  dr[COL_TITLE] = d.FullTitle;
                  dr[COL_LAST_UPDATED] = d.UpdateDate;
                  dr[COL_LAST_UPDATED_FORMATTED] = d.UpdateDate.ToShortDateString();
                  dr[COL_TITLE_URL] = d.WebLink();
                  DT.Rows.Add(dr);
                }

                documents.Add(d);
              }
						}

            Solutions.AttachAdvisories(documents.ToArray());
          }
        }
				catch
				{
					Logger.Default.WriteLine("Exception analyzing advisories for: " + tempProdName + " ");
				}
      }

      return string.IsNullOrEmpty(error);
		}

    /// <summary>
    /// Holds one row's values so they survive DT being recreated.
    /// </summary>
    public class AdvisoryData
    {
      public string type { get; set; }
      public string docID { get; set; }
      public CDSPlusDoc doc { get; set; }
      public string title { get; set; }
      public System.DateTime update { get; set; }
      public string formattedUpdate { get; set; }
      public int resultType { get; set; }
      public string titleUrl { get; set; }
    }
    private void AddAnyRowsFromMergedDT (List<AdvisoryData> rowsToMerge)
    {
      // re-enter all the rows added from the earlier refreshes
      foreach (AdvisoryData advisory in rowsToMerge)
      {
        DataRow dr = DT.NewRow();

        dr[COL_TYPE] = advisory.type;
        dr[COL_DOCID] = advisory.docID;
        dr[COL_CDSPLUSDOC] = advisory.doc;
        dr[COL_TITLE] = advisory.title;
        dr[COL_LAST_UPDATED] = advisory.update;
        dr[COL_LAST_UPDATED_FORMATTED] = advisory.formattedUpdate;
        dr["CompareResultType"] = advisory.resultType;
        dr[COL_TITLE_URL] = advisory.titleUrl;

        DT.Rows.Add(dr);
      }
    }

    /// <summary>
    /// The casts throw if LastUpdated, CDSDoc or CompareResultType holds DBNull.
    /// </summary>
    public void GetDataFromCurrentDT (List<AdvisoryData> rowsToMerge)
    {
      foreach (DataRow fromDT in DT.Select())
      {
        AdvisoryData advisory = new AdvisoryData();
        DataRow dr = fromDT;

        if (dr != null)
        {
          advisory.type = dr[COL_TYPE] as string;
          advisory.title = dr[COL_TITLE] as string;
          advisory.formattedUpdate = dr[COL_LAST_UPDATED_FORMATTED] as string;
          advisory.update = (System.DateTime)dr[COL_LAST_UPDATED];
          advisory.docID = dr[COL_DOCID] as string;
          advisory.doc = (CDSPlusDoc)dr[COL_CDSPLUSDOC];
          advisory.resultType = (int)dr["CompareResultType"];
          advisory.titleUrl = dr[COL_TITLE_URL] as string;

          rowsToMerge.Add(advisory);
        }
      }

    }

    public override void GetRecommendations()
		{
			Logger.Default.WriteLine("Setting up recommendations for advisories");
			base.GetRecommendations();
		}

    public void Reset()
    {
      DT = CreateResultsTable();
    }

    private DataTable CreateResultsTable()
    {
      DataColumn[] columns = new DataColumn[] {
        new DataColumn(COL_DOCID, typeof(System.String)),
        new DataColumn(COL_CDSPLUSDOC, typeof(CDSPlusDoc)),
        new DataColumn(COL_TYPE, typeof(System.String)),
        new DataColumn(COL_TITLE, typeof(System.String)),
        new DataColumn(COL_LAST_UPDATED, typeof(System.DateTime)),
        new DataColumn(COL_LAST_UPDATED_FORMATTED, typeof(System.String)),
        new DataColumn(COL_TITLE_URL, typeof(System.String))
      };

      return CreateResultsTable(columns);
    }
  }
}
