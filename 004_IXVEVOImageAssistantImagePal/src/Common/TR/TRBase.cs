/*
 * Provides the shared base for comparisons that read a target and a reference XML stream, through
 * the abstract Compare, and turn them into a results DataTable. CreateResultsTable and NewRow
 * build that table. GetRecommendations applies knowledge base overrides to the rows in DT. The
 * remaining helpers classify rows, count them, export them to CSV or expose HTML output kept in
 * two StringBuilders. Static state is shared by all instances: the status brushes, which
 * InitTRBaseColorBrushes fills, and WorkFlow, which SetWorkflow sets. Row helpers expect the
 * columns that CreateResultsTable adds, such as "Recommendation", "RecommendationComments",
 * "CompareResultType" and "Solutions".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Xml.Serialization;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    public abstract class TRBase
    {
        /// <summary>
        /// File extensions used for signed and plain configuration files and for results output,
        /// plus the XML root element name.
        /// </summary>
        public const string CONFIGURATION_FILE_SIGNED_EXT = ".cab";
        public const string CONFIGURATION_FILE_EXT = ".xml";
        public const string RESULTS_FILE_EXT = ".html";
        public const string XML_ROOT = "ImagePal";

        /// <summary>
        /// Signature of the hook a comparison calls to hand its target and reference views back to
        /// the caller, together with the instance that produced them.
        /// </summary>
        public delegate void GetDataViewDelegate(TRBase TR, DataView dvTarget, DataView dvReference);

        /// <summary>
        /// Bundles the optional callbacks passed into Compare; NotifyGetDataView invokes them only
        /// when they are set.
        /// </summary>
        public class CompareCallbacks
        {
            public GetDataViewDelegate OnGetDataView;
        }

        /// <summary>
        /// Shared status brushes; they stay null until InitTRBaseColorBrushes runs.
        /// </summary>
        public static Brush OkColor;
        public static Brush FairStatusColor;
        public static Brush ErrorColor;
        public static Brush InfoColor;
        /// <summary>
        /// Hold HTML output; ResultsInHtml and ResultsInHtml2 read them and return an empty string
        /// while they are null.
        /// </summary>
        protected StringBuilder ResultsHtml;
        protected StringBuilder ResultsHtml2;

        /// <summary>
        /// Compares the target stream against the reference stream and returns success; on failure,
        /// error carries the message and errorInTarget tells which side caused it.
        /// </summary>
        public abstract bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget, object param = null, CompareCallbacks callbacks = null);

        /// <summary>
        /// Determines the type of work; defined by the user selected task.
        /// </summary>
        public static WorkFlowType WorkFlow { get; private set; }

        public CompareResultOverallType OverallResult { get; set; }

        public bool MergeDT { get; set; }

        /// <summary>
        /// Excluded from XML serialization, so the results table is not written with the rest of
        /// the object.
        /// </summary>
        [XmlIgnore]
        public DataTable DT { get; set; }

        /// <summary>
        /// Selects both the category filter and the counting rule in GetCount; NotSet matches no
        /// case there, so the count falls back to the plain row count.
        /// </summary>
        protected enum Parameter
        {
            NotSet,
            MissingDrivers,
            CriticalOutOfDateDrivers,
            OutOfDateDrivers,
            CriticalMissingSoftware,
            MissingSoftware,
            CriticalOutOfDateSoftware,
            OutOfDateSoftware,
            CriticalMissingFirmware,
            MissingFirmware,
            CriticalOutOfDateFirmware,
            OutOfDateFirmware
        }

        public ITRService TRSrv { get; }

        /// <summary>
        /// Must run once a WPF Application exists, because it reads Application.Current.Resources;
        /// until it has run, all four brushes are null.
        /// </summary>
        public static void InitTRBaseColorBrushes()
        {
            OkColor = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            FairStatusColor = new SolidColorBrush(Color.FromRgb(0xE8, 0x82, 0x33));
            ErrorColor = Brushes.Red;
            InfoColor = new SolidColorBrush(Color.FromRgb(0, 0x6F, 0xBE));

            // An application resource named "FairStatusColor" takes priority over the orange
            // default; when it is absent the default is kept.
            var tmp = (SolidColorBrush) System.Windows.Application.Current.Resources["FairStatusColor"];
            if (tmp != null)
            {
                FairStatusColor = tmp;
            }
        }

        public TRBase(ITRService trService = null)
        {
            // Every comparison starts as NotCompared, and when no service is given the shared
            // TRService.Default is used.
            OverallResult = CompareResultOverallType.NotCompared;
            TRSrv = trService ?? TRService.Default;
        }

        public static void SetWorkflow(WorkFlowType workflow)
        {
            // Passing NotSet keeps any workflow already chosen; only when none is set yet does it
            // default to AnalyzeImage. Example: SetWorkflow(NotSet) on first use gives
            // AnalyzeImage, and a later SetWorkflow(NotSet) leaves that value in place.
            if (workflow != WorkFlowType.NotSet)
            {
                WorkFlow = workflow;
            }
            else if (WorkFlow == WorkFlowType.NotSet)
            {
                WorkFlow = WorkFlowType.AnalyzeImage;
            }
        }

        /// <summary>
        /// Applies the release type overrides of matching knowledge base entries
        /// to the solutions of out of date rows and updates their recommendation.
        /// </summary>
        public virtual void GetRecommendations()
        {
            // Returns without work when there is no table, no "Solutions" column or no knowledge
            // base entries.
            if (DT == null || !DT.Columns.Contains("Solutions")) return;

            var items = KnowledgeBase.Items.Softpaqs;

            if (items.Length == 0) return;
            
            foreach (DataRow row in DT.Rows)
            {
                // no need for out of date critical, comes directly from KB or add recommended
                if (row["Solutions"] is DBNull) continue;
                
                var sols = (List<SolutionSoftpaq>)row["Solutions"];

                // Rows whose Solutions cell is DBNull or holds a null list are skipped, so only
                // rows that already carry solutions are touched.
                if (sols == null) continue;
                
                foreach (var sol in sols)
                {
                    // Every matching knowledge base entry is applied in turn, so when several
                    // matches carry an override, the last one sets the final release type.
                    foreach (var kb in Array.FindAll(items, kb => kb.IsMatched(sol)))
                    {
                        if (string.IsNullOrEmpty(kb.ReleaseTypeOverride)) continue;
                        //recommendation is done in driver pack builder	
                        if ((CompareResultType) row["CompareResultType"] != CompareResultType.OutOfDate)
                            continue;
                        // The row becomes a critical out-of-date recommendation only when the
                        // override equals the critical release type, ignoring case; any other
                        // override yields a non-critical one. The solution's release type is then
                        // replaced with the override text.
                        row.RecommendationOutOfDate(
                            string.Compare(kb.ReleaseTypeOverride,
                                Softpaq.RELEASE_TYPE_CRITICAL, true) == 0);
                        sol.Info.ReleaseType = kb.ReleaseTypeOverride;
                    }
                }
            }
        }

        public void SaveToCSV(DataTable dt, string[] columnNames, string defFilename)
        {
            Logger.Default.WriteLine("Exporting data to CSV started");
            // An empty path, for example when the dialog is cancelled, skips the export, but the
            // start and completion log lines are still written.
            string pathCsv = FileDialog.GetSaveFilename(Strings.FILEDIALOG_CSV_FILTER, null, defFilename);
            if (!string.IsNullOrEmpty(pathCsv))
            {
                StringBuilder sb = new StringBuilder();
                // The header joins columnNames as given, with no quoting, so column names
                // containing commas would shift the header.
                sb.AppendLine(string.Join(",", columnNames));

                foreach (DataRow dr in dt.Rows)
                {
                    // Every field is quoted and its inner quotes doubled. Example: He said "hi" is
                    // written as "He said ""hi""". A DBNull cell becomes an empty quoted field.
                    IEnumerable<string> fields = dr.ItemArray.Select(field => string.Format("\"{0}\"", field.ToString().Replace("\"", "\"\"")));
                    sb.AppendLine(string.Join(",", fields));
                }
                // A write failure is logged and shown to the user and is not rethrown, so the
                // caller always continues.
                try
                {
                    ReportCSV.WriteAllText(pathCsv, sb.ToString());
                }
                catch (Exception ex)
                {
                    Logger.Default.WriteLine("Exporting data to CSV failed: {0}", ex.Message);
                    PopupMsg.Show(string.Format(Strings.ERR_UNABLE_TO_EXPORT_TO_CSV_FMT, ex.Message), Strings.APP_TITLE, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, ExitCodeType.Continue);
                }
            }
            Logger.Default.WriteLine("Exporting data to CSV completed");
        }

        /// <summary>
        /// Creates data table for compare results.
        /// </summary>
        /// <param name="cols">Columns from base class - by overloading parent class</param>
        protected DataTable CreateResultsTable(DataColumn[] cols, bool addRecommendationColumns = true, bool addSolutionsColumns = true)
        {
            // Column order is the caller's columns, then the compare result columns, then, as the
            // flags allow, recommendation and solution columns.
            DataTable dt = new DataTable();
            dt.Columns.AddRange(cols);
            CompareResult.AddDataColumns(dt);
            if (addRecommendationColumns) Recommendation.AddDataColumns(dt);
            if (addSolutionsColumns) Solutions.AddDataColumns(dt);
            return dt;
        }

        /// <summary>
        /// The row is created but not added to dt; the caller must add it after filling it. The
        /// recommendation is reset and the solution cleared so that no cell is left unset.
        /// </summary>
        protected DataRow NewRow(DataTable dt)
        {
            DataRow row = dt.NewRow();
            row.RecommendationClear();
            Solutions.SetSolution(row, null);
            return row;
        }

        protected void NotifyGetDataView(CompareCallbacks callbacks, DataView dvTarget, DataView dvReference)
        {
            // Calls the hook only when both the callbacks object and its delegate are set, so
            // Compare can pass null callbacks.
            if (callbacks != null && callbacks.OnGetDataView != null)
            {
                callbacks.OnGetDataView(this, dvTarget, dvReference);
            }
        }

        #region Results As Html

        public string ResultsInHtml
        {
            get
            {
                if (ResultsHtml == null)
                {
                    return string.Empty;
                }
                return ResultsHtml.ToString();
            }
        }

        public string ResultsInHtml2
        {
            get
            {
                if (ResultsHtml2 == null)
                {
                    return string.Empty;
                }
                return ResultsHtml2.ToString();
            }
        }

        #endregion

        // internal helper functions
        protected bool IsRowUpdate(DataRow row)
        {
            // Field<int> requires "Recommendation" to hold an int; a DBNull cell throws instead of
            // returning false.
            return row.Field<int>("Recommendation") == (int)RecommendationType.UpdateRecommended ||
                   row.Field<int>("Recommendation") == (int)RecommendationType.UpdateCritical;
        }

        protected bool IsRowAdd(DataRow row)
        {
            return row.Field<int>("Recommendation") == (int) RecommendationType.AddRecommended ||
                   row.Field<int>("Recommendation") == (int) RecommendationType.AddCritical;
        }

        protected bool IsRowAddOrUpdate(DataRow row)
        {
            return row.Field<int>("Recommendation") == (int)RecommendationType.AddRecommended ||
                   row.Field<int>("Recommendation") == (int)RecommendationType.AddCritical ||
                   row.Field<int>("Recommendation") == (int)RecommendationType.UpdateRecommended ||
                   row.Field<int>("Recommendation") == (int)RecommendationType.UpdateCritical;
        }
        /// <summary>
        /// Rows whose comments point to Microsoft Update or to checking the web site are never
        /// actionable. Any other row is actionable only when it has a solution whose Info has both
        /// a URL and a name.
        /// </summary>
        protected bool IsActionable(DataRow row)
        {
            if ((row.Field<string>("RecommendationComments").Contains(Strings.MICROSOFT_UPDATE_RECOMMENDED)) ||
                (row.Field<string>("RecommendationComments").Contains(Strings.CHECK_HPDOTCOM_FOR_UPDATE)))
                return false;

            SolutionSoftpaq sol = Solutions.GetSolution(row);
            if ((sol == null) || (sol.Info == null))
            {
                return false;
            }
            return (!string.IsNullOrEmpty(sol.Info.Url) && !string.IsNullOrEmpty(sol.Info.Name));
        }

        protected static void ReplaceBaseVersionWithTarget(DataRow row, string baseVersionColumnName, string targetVersionColumnName, string displayVersionColumnName)
        {
            // The chained assignment copies the target version into the base column and then into
            // the display column, so all three end up equal.
            row[displayVersionColumnName] = row[baseVersionColumnName] = row[targetVersionColumnName];
            //comparison again after the version is equaled
            row["CompareResultType"] = CompareResultType.YellowBang;
            // The comment is set to the Installed text, replacing any earlier recommendation
            // comment.
            row["RecommendationComments"] = Strings.INSTALLED;
        }

        /// <summary>
        /// Counts distinct solutions by Id among the rows. An existing entry with a null solution,
        /// Info or Id never counts as a match, so duplicates are detected only between solutions
        /// whose Ids are set. Example: rows with Ids X1, X1 and X2 give 2.
        /// </summary>
        protected int GetSoftPaqCount(IEnumerable<DataRow> distinctList)
        {
            int count = 0;
            // An empty or null list returns 0 before any solution is read.
            if (distinctList.IsNullOrEmpty())
                return count;
            var solution = new List<SolutionSoftpaq>();

            foreach (var row in distinctList)
            {
                var sol = Solutions.GetSolution(row);
                if (solution.All(s => !(s?.Info?.Id?.EqualsIgnoreCase(sol.Info.Id)).GetValueOrDefault(true)))
                    solution.Add(sol);
            }
                

            return count = solution.Count;
        }

        protected int GetCount(IEnumerable<DataRow> distinctList, IWorkflowCtrl workflow, Parameter mode, bool fromHp, bool isComponent)
        {
            // The view model counts apply only to the analyze image workflow whose view models
            // have the expected types; every other case, including fromHp false, returns the plain
            // row count at the end.
            if (fromHp)
            {
                if (workflow is WorkFlowCtrlAnalyzeImage wfAnalyzeImageWorkflow &&
                    wfAnalyzeImageWorkflow.WorkflowViewModel is WfAnalyzeImageViewModel &&
                    wfAnalyzeImageWorkflow.RecommendationsViewModel is RecommendationsAnalyzeImageViewModel
                        recommendationsAnalyzeImageViewModel)
                {
                    var recommendations =
                        recommendationsAnalyzeImageViewModel.RecommendationsSource.Cast<Recommendation>()
                            .ToList();
                    var filterList = new List<Recommendation>();
                    // First pass: choose the category for the mode. With isComponent the full
                    // recommendation source is filtered; otherwise SoftpaqViewSource is used.
                    switch (mode)
                    {
                        case Parameter.MissingDrivers:
                        case Parameter.CriticalOutOfDateDrivers:
                        case Parameter.OutOfDateDrivers:
                            filterList = isComponent
                                ? recommendations.Where(r => r.CategoryInt == RecommendationCategory.Drivers).ToList()
                                : recommendationsAnalyzeImageViewModel.SoftpaqViewSource
                                    .Where(r => r.CategoryInt == RecommendationCategory.Drivers).ToList();
                            break;
                        case Parameter.CriticalMissingSoftware:
                        case Parameter.MissingSoftware:
                        case Parameter.CriticalOutOfDateSoftware:
                        case Parameter.OutOfDateSoftware:
                            filterList = isComponent
                                ? recommendations.Where(r => r.CategoryInt == RecommendationCategory.Software)
                                    .ToList()
                                : recommendationsAnalyzeImageViewModel.SoftpaqViewSource
                                    .Where(r => r.CategoryInt == RecommendationCategory.Software).ToList();
                            break;
                        case Parameter.CriticalMissingFirmware:
                        case Parameter.MissingFirmware:
                        case Parameter.CriticalOutOfDateFirmware:
                        case Parameter.OutOfDateFirmware:
                            filterList = isComponent
                                ? recommendations.Where(r => r.CategoryInt == RecommendationCategory.Firmware)
                                    .ToList()
                                : recommendationsAnalyzeImageViewModel.SoftpaqViewSource
                                    .Where(r => r.CategoryInt == RecommendationCategory.Firmware).ToList();
                            break;
                    }

                    // Second pass: count by compare result and recommendation type. Non-critical
                    // out-of-date modes count only UpdateRecommended, and critical ones count only
                    // UpdateCritical. Missing drivers count both add types but, unlike software
                    // and firmware, exclude knowledge base items.
                    switch (mode)
                    {
                        case Parameter.MissingDrivers:
                            return filterList.Count(r =>
                                (r.ImageId == CompareResultType.YellowBang ||
                                 r.ImageId == CompareResultType.OnlyInBase) &&
                                (r.RecommendationType == RecommendationType.AddRecommended ||
                                 r.RecommendationType == RecommendationType.AddCritical));
                        case Parameter.MissingSoftware:
                        case Parameter.MissingFirmware:
                            return filterList.Count(r =>
                                (r.ImageId == CompareResultType.YellowBang ||
                                 r.ImageId == CompareResultType.OnlyInBase ||
                                 r.ImageId == CompareResultType.YellowBang ||
                                 r.ImageId == CompareResultType.FromKnowledgeBase) &&
                                (r.RecommendationType == RecommendationType.AddRecommended ||
                                 r.RecommendationType == RecommendationType.AddCritical));
                        case Parameter.CriticalMissingSoftware:
                        case Parameter.CriticalMissingFirmware:
                            return filterList.Count(r =>
                                (r.ImageId == CompareResultType.YellowBang ||
                                 r.ImageId == CompareResultType.OnlyInBase) &&
                                r.RecommendationType == RecommendationType.AddCritical);
                        case Parameter.OutOfDateDrivers:
                        case Parameter.OutOfDateSoftware:
                        case Parameter.OutOfDateFirmware:
                            return filterList.Count(r =>
                                (r.ImageId == CompareResultType.OutOfDate ||
                                 r.ImageId == CompareResultType.YellowBang ||
                                 r.ImageId == CompareResultType.FromKnowledgeBase) &&
                                r.RecommendationType == RecommendationType.UpdateRecommended);
                        case Parameter.CriticalOutOfDateDrivers:
                        case Parameter.CriticalOutOfDateSoftware:
                        case Parameter.CriticalOutOfDateFirmware:
                            return filterList.Count(r =>
                                (r.ImageId == CompareResultType.OutOfDate ||
                                 r.ImageId == CompareResultType.YellowBang) &&
                                r.RecommendationType == RecommendationType.UpdateCritical);
                    }
                }
            }

            // Reached when the view model conditions fail, or when mode is NotSet and neither
            // switch returns.
            return distinctList.Count();
        }
    }
}
