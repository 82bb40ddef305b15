/*
 * Loads the QFE section of the target and reference XML into views sorted by ID and merges them
 * into DT. Each target QFE gets a row, marked BothSame when the reference has the same ID and
 * OnlyInTarget otherwise. Each reference QFE the target lacks gets an OnlyInBase row.
 * GetRecommendations turns the OnlyInBase rows into update recommendations, and GetSummary and
 * Find read the same rows afterwards. DT is rebuilt on each Compare unless MergeDT keeps the
 * earlier rows.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    /// <summary>
    /// Installed Windows updates (QFEs): /ImagePal/QFEs/QFE with ID, Description, FixComments, InstallDate and Link,
    /// compared between target and reference; those only in the reference are recommended.
    /// </summary>
    public class TRQFEs : TRBase
    {
        public const string XPATH = @"/ImagePal/QFEs";

        /// <summary>
        /// Compare depends on this ID sort, because DataView.Find searches the sort key; with a
        /// different sort passed to GetDataView, Find would match on another column.
        /// </summary>
        private const string DEFAULT_DATA_SORT = @"ID ASC";
        public const string COL_ID = @"ID";
        public const string COL_DESCRIPTION = @"Description";
        public const string COL_FIX_COMMENTS = @"FixComments";
        public const string COL_INSTALL_DATE = @"InstallDate";
        public const string COL_LINK = @"Link";

        public struct SummaryDisplay
        {
            public string InstalledCount { get; set; }
            public string MissingLabel { get; set; }
            public string MissingCount { get; set; }
            public Brush MissingFontColor { get; set; }
            public Visibility MissingIconVisibility { get; set; }
        }

        public TRQFEs() : base(null)
        {
        }

        #region TRBase Overriding Virtual Methods

        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget, object param = null, CompareCallbacks callbacks = null)
        {
            Logger.Default.WriteLine("Analyzing QFEs information");
            error = string.Empty;
            // errorInTarget starts true and turns false once the target loads, so after an
            // exception it tells the caller which file failed: the target if true, the reference
            // if false.
            errorInTarget = true;
            DataSet dsTarget, dsReference;
            try
            {
                dsTarget = XmlHelper.LoadConfig(xmlTarget, XPATH);
                errorInTarget = false;
                dsReference = XmlHelper.LoadConfig(xmlReference, XPATH);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            // A set with no table or no ID column gives a null view, which the loops below treat
            // as an empty side.
            DataView dvTarget = GetDataView(dsTarget);
            DataView dvReference = GetDataView(dsReference);
            NotifyGetDataView(callbacks, dvTarget, dvReference);

            // DT is recreated with a Good result unless MergeDT keeps an existing table; in that
            // case these rows are appended to it.
            if (DT == null || !MergeDT)
            {
                OverallResult = CompareResultOverallType.Good;
                DT = CreateResultsTable();
            }

            if (dvTarget != null)
            {
                // Example: target KB1, KB2 and reference KB2, KB3 give KB1 OnlyInTarget, KB2
                // BothSame and, from the second loop, KB3 OnlyInBase.
                foreach (DataRowView target in dvTarget)
                {
                    DataRow reference = null;
                    if (dvReference != null)
                    {
                        // A target ID that appears twice gets one row per occurrence, each looked
                        // up in the reference separately.
                        int index = dvReference.Find(target[COL_ID].ToString());
                        reference = index >= 0 ? dvReference[index].Row : null;
                    }
                    AddRowToTable(target.Row, reference);
                }
            }

            if (dvReference != null)
            {
                foreach (DataRowView reference in dvReference)
                {
                    // The second loop adds only reference IDs the target lacks, so an ID present
                    // on both sides comes only from the first loop.
                    if (dvTarget == null || dvTarget.Find(reference[COL_ID].ToString()) < 0)
                    {
                        AddRowToTable(null, reference.Row);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Recommends the QFEs of the reference that the target lacks
        /// </summary>
        public override void GetRecommendations()
        {
            Logger.Default.WriteLine("Setting up recommendations for QFEs");
            base.GetRecommendations();
            if (DT == null)
            {
                return;
            }

            foreach (DataRow row in DT.Rows)
            {
                // Only OnlyInBase rows are recommended, each passing OverallResult through
                // Warning(); QFEs found only in the target get nothing here.
                if ((int)row["CompareResultType"] == (int)CompareResultType.OnlyInBase)
                {
                    row["Recommendation"] = (int)RecommendationType.AddRecommended;
                    row["RecommendationComments"] = Strings.MICROSOFT_UPDATE_RECOMMENDED;
                    OverallResult = OverallResult.Warning();
                }
            }
        }

        #endregion

        #region Public methods

        public SummaryDisplay GetSummary(WorkFlowType workFlow)
        {
            ResultsHtml = new StringBuilder();
            // Installed counts every row that is not OnlyInBase, that is, BothSame and
            // OnlyInTarget; missing counts the rest, so the two add up to all rows of DT.
            int installed = DT == null ? 0 : DT.Select(string.Format("CompareResultType <> {0}", (int)CompareResultType.OnlyInBase)).Length;
            int missing = DT == null ? 0 : DT.Select(string.Format("CompareResultType = {0}", (int)CompareResultType.OnlyInBase)).Length;
            // In OSMigration, missing QFEs are still counted but shown in the OK colour without
            // the icon.
            bool showMissing = missing > 0 && workFlow != WorkFlowType.OSMigration;

            var summary = new SummaryDisplay
            {
                InstalledCount = installed.ToString(),
                MissingLabel = Strings.MISSING,
                MissingCount = missing.ToString(),
                MissingFontColor = showMissing ? TRBase.FairStatusColor : TRBase.OkColor,
                MissingIconVisibility = showMissing ? Visibility.Visible : Visibility.Collapsed
            };

            // ResultsHtml is replaced on each call with two property rows; the installed row has
            // no colour.
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, Strings.INSTALLED, string.Empty, summary.InstalledCount);
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, summary.MissingLabel, ReportHTML.ItemColor(summary.MissingFontColor), summary.MissingCount);
            return summary;
        }

        /// <summary>
        /// True if the QFE (KB id) is in the results, in the target only when targetOnly
        /// </summary>
        public bool Find(string id, bool targetOnly)
        {
            // A null table or an empty id returns false; otherwise the first row whose ID matches,
            // ignoring case, decides, and with targetOnly a reference-only row does not count.
            if (DT == null || string.IsNullOrEmpty(id))
            {
                return false;
            }
            foreach (DataRow row in DT.Rows)
            {
                if (string.Compare(row[COL_ID].ToString(), id, StringComparison.OrdinalIgnoreCase) == 0 &&
                    (!targetOnly || (int)row["CompareResultType"] != (int)CompareResultType.OnlyInBase))
                {
                    return true;
                }
            }
            return false;
        }

        public static DataView GetDataView(DataSet ds, string sort = DEFAULT_DATA_SORT)
        {
            if (ds == null || ds.Tables.Count == 0 || !ds.Tables[0].Columns.Contains(COL_ID))
            {
                return null;
            }
            // The empty row filter keeps all current rows; the sort both orders the rows and sets
            // the key Find uses.
            return new DataView(ds.Tables[0], string.Empty, sort, DataViewRowState.CurrentRows);
        }

        #endregion

        #region Private methods

        private static string Value(DataRow row, string col)
        {
            // Absent rows and columns read as empty text, so a QFE that lacks an element still
            // gets a row.
            return row != null && row.Table.Columns.Contains(col) ? row[col].ToString() : string.Empty;
        }

        private void AddRowToTable(DataRow drTarget, DataRow drBase)
        {
            // Description, comments and link come from the target row when there is one; the
            // install date comes only from the target, so OnlyInBase rows have an empty date.
            DataRow source = drTarget ?? drBase;
            DataRow dr = NewRow(DT);
            dr[COL_ID] = Value(source, COL_ID);
            dr[COL_DESCRIPTION] = Value(source, COL_DESCRIPTION);
            dr[COL_FIX_COMMENTS] = Value(source, COL_FIX_COMMENTS);
            dr[COL_INSTALL_DATE] = Value(drTarget, COL_INSTALL_DATE);
            // The link goes to the RecommendationLink column, not to one of the columns listed in
            // CreateResultsTable.
            dr["RecommendationLink"] = Value(source, COL_LINK);

            if (drTarget != null && drBase != null)
            {
                dr["CompareResultType"] = (int)CompareResultType.BothSame;
            }
            else if (drTarget != null)
            {
                dr["CompareResultType"] = (int)CompareResultType.OnlyInTarget;
            }
            else
            {
                dr["CompareResultType"] = (int)CompareResultType.OnlyInBase;
            }
            DT.Rows.Add(dr);
        }

        private DataTable CreateResultsTable()
        {
            DataColumn[] cols = { new DataColumn(COL_ID, typeof(string)), new DataColumn(COL_DESCRIPTION, typeof(string)),
                                  new DataColumn(COL_FIX_COMMENTS, typeof(string)), new DataColumn(COL_INSTALL_DATE, typeof(string)) };
            return CreateResultsTable(cols);
        }

        #endregion
    }
}
