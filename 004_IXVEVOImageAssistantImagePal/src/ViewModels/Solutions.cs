/*
 * Keeps a process-wide registry of packages in two lists, current and superseded, along with the
 * dependency records collected while loading. Clear must run first, because it creates the lists
 * that Add, GetAll and the lookups use. GetAll walks the Solutions and Solutions-Superseded tables
 * of a bound DataSet and builds each package through SolutionSoftpaq.GetInfo, adding its
 * dependencies and contents. Later steps change the registered objects in place: knowledge-base
 * release-type overrides and advisory attachment. Result rows carry their own solution list in an
 * added column, and a static event announces finished downloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using IXVEVO.ImageAssistant.ImagePal.Common;
using static IXVEVO.ImageAssistant.ImagePal.Common.KnowledgeBase;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class Solutions
    {
        #region Definitions

        public enum JobOperation
        {
            None,
            Invalid,
            DownloadOnly,
            DownloadAndExtract,
            DownloadAndInstall,
            UpdateCVA
        }

        public static readonly string XPATH_SOLUTIONS = "ImagePal/Solutions";
        public static readonly string XPATH_SOLUTIONS_SUPERSEDED = "ImagePal/Solutions-Superseded";
        /// <summary>
        /// Also names the column that AddDataColumns adds to result tables, which holds a
        /// List&lt;SolutionSoftpaq&gt;.
        /// </summary>
        public const string COL_SOLUTIONS = "Solutions";
        public const string COL_SOLUTIONS_SUPERSEDED = "Solutions-Superseded";

        #endregion

        #region Members
        public delegate void DownloadedEventHandler(Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract);

        /// <summary>
        /// Static, so subscribers stay attached until Clear removes all of them.
        /// </summary>
        public static event DownloadedEventHandler Downloaded;
        #endregion

        #region Properties
        /// <summary>
        /// Stays null until Clear runs. Add keeps the first entry for each id, ignoring case.
        /// </summary>
        public static List<SolutionSoftpaq> Items { get; private set; }
        public static List<SolutionSoftpaq> ItemsSuperseded { get; private set; }
        /// <summary>
        /// GetAll appends to this list without checking for duplicates.
        /// </summary>
        public static List<KBSoftpaq> Dependencies { get; private set; }

        /// <summary>
        /// Reflects only current, non-superseded driver packs, and is recomputed at the end of
        /// GetAll.
        /// </summary>
        public static bool DriverPackExists { get; private  set; } = false;
        #endregion

        #region Methods
        /// <summary>
        /// Ignores null and drops any solution whose id already appears in the target list,
        /// ignoring case; for example, "sp1" is skipped if "SP1" is present, and the earlier object
        /// is kept.
        /// </summary>
        private static void Add(SolutionSoftpaq sol, bool isSuperseded = false)
        {
            if (sol != null)
            {
                var items = isSuperseded ? ItemsSuperseded : Items;

                if (items.Find(x => string.Compare(x.Info.Id, sol.Info.Id, true) == 0) == null)
                {
                    items.Add(sol);
                }
            }
        }

        public static void AddDataColumns(DataTable table)
        {
            var newCols = new[] { new DataColumn(COL_SOLUTIONS, typeof(List<SolutionSoftpaq>)) };
            table.Columns.AddRange(newCols);
        }

        /// <summary>
        /// Reads the UpdateInfo children of the first Solutions child row only. It returns null
        /// rather than an empty list when nothing is found. Unlike GetAll, it does not load
        /// dependencies or contents.
        /// </summary>
        public static List<SolutionSoftpaq> GetSolutions(DataRowView solutionsRowView)
        {
            List<SolutionSoftpaq> solutions = null;

            foreach (DataRelation relation in solutionsRowView.Row.Table.ChildRelations)
            {
                if (relation.ChildTable.TableName == COL_SOLUTIONS)
                {
                    var solRows = solutionsRowView.Row.GetChildRows(relation);

                    if (solRows.Length > 0)
                    {
                        foreach (DataRelation r in solRows[0].Table.ChildRelations)
                        {
                            if (r.ChildTable.TableName == "UpdateInfo")
                            {
                                foreach (var row in solRows[0].GetChildRows(r))
                                {
                                    if (solutions == null)
                                    {
                                        solutions = new List<SolutionSoftpaq>();
                                    }
                                    var sol = SolutionSoftpaq.GetInfo(row);
                                    if (sol != null)
                                    {
                                        sol.SetAdvisories();
                                        solutions.Add(sol);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return solutions;
        }

        public static void SetSolutions(DataRow resultRow, DataRowView solutionsRowView, out bool isCritical)
        {
            // The row receives these freshly built objects. Add skips ids that are already
            // registered, so the registry may hold different instances.
            var sols = GetSolutions(solutionsRowView);
            isCritical = false;

            // Registration and the critical flag are skipped entirely while Items has not been
            // created.
            if (sols != null && Solutions.Items != null)
            {
                foreach (var sol in sols)
                {
                    Solutions.Add(sol);

                    if (sol.IsReleaseTypeCritical)
                    {
                        isCritical = true;
                    }
                }
            }
            // Written even when sols is null.
            resultRow[COL_SOLUTIONS] = sols;
        }

        public static void SetSolution(DataRow resultRow, SolutionSoftpaq sol)
        {
            if (sol != null)
            {
                var sols = new List<SolutionSoftpaq>();
                sols.Add(sol);
                resultRow[COL_SOLUTIONS] = sols;
            }
            else
            {
                resultRow[COL_SOLUTIONS] = null;
            }
        }

        /// <summary>
        /// Returns the first solution in the row's list, or null when the column is missing, holds
        /// DBNull, or holds an empty list.
        /// </summary>
        public static SolutionSoftpaq GetSolution(DataRow resultRow)
        {
            if (resultRow.Table.Columns.Contains(COL_SOLUTIONS) && resultRow[COL_SOLUTIONS] is DBNull == false)
            {
                var sols = (List<SolutionSoftpaq>)resultRow[COL_SOLUTIONS];
                if (sols != null && sols.Count > 0)
                    return sols[0];
            }
            return null;
        }

        /// <summary>
        /// Resolves through the recommendation's DataContext row; a null context gives null.
        /// </summary>
        public static SolutionSoftpaq GetSolution(Recommendation r)
        {
            if (r.DataContext != null)
            {
                return GetSolution(r.DataContext);
            }
            return null;
        }

        /// <summary>
        /// Searches only one list and returns the first case-insensitive id match.
        /// </summary>
        public static SolutionSoftpaq GetSolution(string spId, bool fromSuperseded = false)
        {
            List<SolutionSoftpaq> sols = fromSuperseded ? ItemsSuperseded : Items;

            return sols.Find(x => string.Compare(x.Info.Id, spId, true) == 0);
        }

        /// <summary>
        /// Returns the first recommendation's solution that matches the id and also has a non-empty
        /// DownloadedPath.
        /// </summary>
        public static SolutionSoftpaq GetDownloadedSolution(string solId, HashSet<Recommendation> downloadedRecommendation)
        {
            foreach (var view in downloadedRecommendation)
            {
                var sol = GetSolution(view);
                if (sol != null && string.Compare(sol.Info.Id, solId, true) == 0 && !string.IsNullOrEmpty(sol.DownloadedPath))
                {
                    return sol;
                }
            }

            return null;
        }

        /// <summary>
        /// Matching is decided by SoftpaqInfo.IsMatched. The superseded list is searched only when
        /// requested and when no current entry matched.
        /// </summary>
        public static SolutionSoftpaq FindSoftpaq(SoftpaqInfo softpaq, bool includeSuperseded = false)
        {
            SolutionSoftpaq ssp = null;

            foreach (var sp in Solutions.Items)
            {
                if (softpaq.IsMatched(sp))
                {
                    ssp = sp;
                    break;
                }
            }

            if (ssp == null && includeSuperseded)
            {
                foreach (var sp in Solutions.ItemsSuperseded)
                {
                    if (softpaq.IsMatched(sp))
                    {
                        ssp = sp;
                        break;
                    }
                }
            }
            return ssp;
        }

        /// <summary>
        /// Every matching knowledge-base entry is applied in order, so the last non-empty override
        /// wins; for example, "Critical" then "Routine" leaves "Routine". The value is stored raw,
        /// without GetInfo's normalization.
        /// </summary>
        public static void SoftpaqOverridesFromKB()
        {
            var softpaqs = Common.KnowledgeBase.Items.Softpaqs;

            foreach (var sol in Solutions.Items)
            {
                var kbs = Array.FindAll(softpaqs, kb => kb.IsMatched(sol));
                foreach (var kb in kbs)
                {
                    if (!string.IsNullOrEmpty(kb.ReleaseTypeOverride))
                    {
                        sol.Info.ReleaseType = kb.ReleaseTypeOverride;
                    }
                }
            }

            foreach (var sol in Solutions.ItemsSuperseded)
            {
                var kbs = Array.FindAll(softpaqs, kb => kb.IsMatched(sol));
                foreach (var kb in kbs)
                {
                    if (!string.IsNullOrEmpty(kb.ReleaseTypeOverride))
                    {
                        sol.Info.ReleaseType = kb.ReleaseTypeOverride;
                    }
                }
            }
        }

        /// <summary>
        /// Reads child rows of the first row of the view's table only. An exception for one
        /// UpdateInfo row is logged and skipped so the rest still load. Dependencies must already
        /// exist, which means Clear has run.
        /// </summary>
        public static void GetAll(DataView dv, StreamReader xml)
        {
            DataRow[] rows;
            bool isSuperseded;

            foreach (DataRelation r in dv.Table.ChildRelations)
            {
                isSuperseded = false;
                if (r.ChildTable.TableName == COL_SOLUTIONS || r.ChildTable.TableName == COL_SOLUTIONS_SUPERSEDED)
                {
                    // Set for each relation, so the same loop fills either list.
                    isSuperseded = (r.ChildTable.TableName == COL_SOLUTIONS_SUPERSEDED) ? true : false;
                    rows = dv.Table.Rows[0].GetChildRows(r);
                    if (rows.Length == 0)
                        continue;

                    foreach (DataRelation rc in rows[0].Table.ChildRelations)
                    {
                        if (rc.ChildTable.TableName == "UpdateInfo")
                        {
                            foreach (var row in rows[0].GetChildRows(rc))
                            {
                                try
                                {
                                    var sol = SolutionSoftpaq.GetInfo(row);
                                    if (sol != null)
                                    {
                                        var depend = sol.GetDependencies(row, xml);
                                        if (depend != null)
                                        {
                                            Solutions.Dependencies.Add(depend);
                                        }
                                        sol.SetContents(row, xml);
                                        Add(sol, isSuperseded);
                                    }
                                }
                                catch (Exception e) 
                                {
                                    Logger.Default.WriteLine($"Solution.GetAll threw an exception {e.Message}");
                                }
                            }
                        }
                    }
                }
            }
            // Derived after loading so that it covers all current entries.
            var sols = DriverPacks();
            DriverPackExists = sols != null && sols.Length > 0;
        }

        /// <summary>
        /// Uses a case-insensitive id match against each document's Softpaqs.Names, and skips
        /// solutions without an id. Advisories are assigned only when at least one document
        /// matches, so earlier advisories survive otherwise.
        /// </summary>
        public static void AttachAdvisories(CDSPlusDoc[] docs)
        {
            foreach (var sols in new List<SolutionSoftpaq>[] { Items, ItemsSuperseded })
            {
                foreach (var sol in sols)
                {
                    if (!string.IsNullOrEmpty(sol.Info.Id))
                    {
                        CDSPlusDoc[] filtered = Array.FindAll(docs, (doc) =>
                        {
                            return (doc.Softpaqs.Names != null) && Array.Exists(doc.Softpaqs.Names, (sp) =>
                            {
                                return string.Compare(sp, sol.Info.Id, true) == 0;
                            });
                        });

                        // NOTE: No condition found on hpcds site is NOT an error, continue...
                        if (filtered.Length != 0)
                        {
                            sol.Info.Advisories = filtered;
                        }
                    }
                }
            }
        }

        #region policies
        /// <summary>
        /// Returns null rather than an empty array when no entry qualifies.
        /// </summary>
        public static SolutionSoftpaq[] DriverPacks(bool superseded = false)
        {
            var sols = superseded ? ItemsSuperseded : Items;

            List<SolutionSoftpaq> dpList = new List<SolutionSoftpaq>();

            foreach (var sol in sols)
            {
                if (sol.IsDriverPack)
                {
                    dpList.Add(sol);
                }
            }

            return dpList.Count > 0 ? dpList.ToArray() : null;
        }
        #endregion

        /// <summary>
        /// Checks for subscribers first, so raising the event with none attached is harmless.
        /// </summary>
        public static void OnDownloaded(Recommendation[] downloadedRecommendations,
                                        string downloadFolder,
                                        bool isDownloadAndExtract)
        {
            if (Solutions.Downloaded != null)
            {
                Solutions.Downloaded(downloadedRecommendations, downloadFolder, isDownloadAndExtract);
            }
        }

        /// <summary>
        /// Replaces the lists with new empty ones, so references taken earlier still point to the
        /// old lists. It also drops every Downloaded subscriber.
        /// </summary>
        public static void Clear()
        {
            Solutions.Items = new List<SolutionSoftpaq>();
            Solutions.ItemsSuperseded = new List<SolutionSoftpaq>();
            Solutions.Dependencies = new List<KBSoftpaq>();
            Solutions.Downloaded = null;
        }
        #endregion
    }
}
