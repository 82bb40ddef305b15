/*
 * Wraps one DataRow of a comparison table as a view model for a single update recommendation, and
 * supplies the row helpers, comparer and category mappings it relies on. The constructor fills
 * display defaults from the row. Callers then enrich the object through SetSoftpaqInfo, the Set...
 * adjusters and dependency evaluation, and several of these write RecommendationType and
 * CompareResultType back into the same row. Category is held as localized text and turned back
 * into the RecommendationCategory enum by SetCategorySortOrder, which must run before
 * SetIgnoreFromKB so category-specific ignore entries can match. RecommendationComparer matches
 * and orders recommendations by trimmed component, versions and solution link text, while the two
 * static category classes translate between the enum, resource text and catalog category names.
 */
namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using GalaSoft.MvvmLight;
    using IXVEVO.ImageAssistant.ImagePal.Common;
    using static IXVEVO.ImageAssistant.ImagePal.Common.KnowledgeBase;
    using IXVEVO.ImageAssistant.ImagePal.Common.TR;
    using IXVEVO.ImageAssistant.ImagePal.Models;
    using IXVEVO.ImageAssistant.ImagePal.Resources;

    /// <summary>
    /// Recommendation
    /// ImagePal Recommendation
    /// </summary>
    public class Recommendation : ObservableObject
    {
        /// <summary>
        /// Column names shared by AddDataColumns, the RecommendationType property and
        /// SetIgnoreFromKB; the row helper class below repeats them as literals, so renaming one
        /// means changing every copy.
        /// </summary>
        internal const string COL_RECOMMENDATION = "Recommendation";
        internal const string COL_RECOMMENDATION_COMMENTS = "RecommendationComments";
        internal const string COL_RECOMMENDATION_LINK = "RecommendationLink";
        internal const string COL_RECOMMENDATION_TOOLTIP = "RecommendationsTooltip";

        /// <summary>
        /// Process-wide cache for UwpUrl, filled on first read and filled again on any read while
        /// it is still null or empty.
        /// </summary>
        private static string _uwpUrl;
        private bool _isSelected;
        public int InstallSequence = 0;

        /// <summary>
        /// Sets most display fields to an empty or collapsed default before any binding reads them.
        /// TargetVersion, SolutionVersion, SoftpaqName and the Uri, array and Contents properties
        /// stay null until a caller sets them. CategoryInt starts as None even though Category is
        /// set, so call SetCategorySortOrder or SetCategory before anything that reads CategoryInt.
        /// The tooltip column is read only when the row's table has it, so rows from tables without
        /// AddDataColumns still construct.
        /// </summary>
        public Recommendation(DataRow dr, RecommendationCategory category, string componentName, string componentVersion, bool isUwp = false)
        {
            this.IsUwp = isUwp;
            this.IsIgnoreFromKB = false;
            this.InstallSequence = 0;
            this.CategoryInt = RecommendationCategory.None;
            this.SolutionText = string.Empty;
            this.SolutionReleaseDate = string.Empty;
            this.SolutionUri = string.Empty;
            this.SolutionUriText = string.Empty;
            this.SolutionCVAUri = string.Empty;
            this.SolutionReleaseNotesUri = string.Empty;
            this.SolutionTooltip = string.Empty;
            this.SolutionVisibility = Visibility.Collapsed;
            this.SolutionCVAVisibility = Visibility.Collapsed;
            this.SolutionReleaseNotesVisibility = Visibility.Collapsed;
            this.SoftpaqSSMCompliantVisibility = Visibility.Collapsed;
            this.SoftpaqDPBCompliantVisibility = Visibility.Collapsed;
            this.TargetVersionCheckmarkVisibility = Visibility.Collapsed;
            this.TargetVersionCrossmarkVisibility = Visibility.Collapsed;
            this.DataContext = dr;
            this.ReferenceVersion = componentVersion;
            this.Component = componentName;
            this.Category = category.ToLocalizedString();
            this.Comments = string.Empty;
            this.CommentsTooltip = dr.Table.Columns.Contains(COL_RECOMMENDATION_TOOLTIP) ? dr[COL_RECOMMENDATION_TOOLTIP].ToString() : string.Empty;
            this.CommentsTooltipVisibility = Visibility.Collapsed;
            // A DBNull tooltip converts to an empty string, so the tooltip icon is shown only for
            // real text.
            if (!string.IsNullOrEmpty(this.CommentsTooltip))
            {
                this.CommentsTooltipVisibility = Visibility.Visible;
            }

            this.IsSelected = false;

            this.CheckBoxVisibility = CheckBoxVisibilityMode.Auto;
        }

        /// <summary>
        /// Lets callers force the row's check box shown or hidden; Auto is the constructor default
        /// and nothing in this class reads the value.
        /// </summary>
        public enum CheckBoxVisibilityMode
        {
            Auto,
            Visible,
            Hidden
        }

        /// <summary>
        /// The backing row; several members below write straight into it, so this object and the
        /// table stay in step.
        /// </summary>
        public DataRow DataContext { get; }
        public bool IsIgnoreFromKB { get; private set; }
        /// <summary>
        /// Enum form of Category, used for sorting and KB ignore matching; only
        /// SetCategorySortOrder and SetCategory refresh it, so it lags behind Category after
        /// SetToIfFirmwareCategory or SetToIfAccessoriesCategory.
        /// </summary>
        public RecommendationCategory CategoryInt { get; private set; }
        public string Category { get; private set; }
        public string Component { get; private set; }
        public bool IsUwp { get; }
        public string TargetVersion { get; set; }
        public Uri TargetVersionUri { get; set; }
        public string TargetVersionUriText { get; set; }
        public Visibility TargetVersionCheckmarkVisibility { get; private set; }
        public Visibility TargetVersionCrossmarkVisibility { get; private set; }
        public string ReferenceVersion { get; set; }
        public Uri ReferenceVersionUri { get; set; }
        public string ReferenceVersionUriText { get; set; }
        public string ReferenceVersionHighlightText { get; set; }
        /// <summary>
        /// Must stay non-null, because SetIgnoreNonActionable calls Equals on it; the constructor
        /// starts it as an empty string.
        /// </summary>
        public string Comments { get; set; }
        public string CommentsTooltip { get; }
        public Visibility CommentsTooltipVisibility { get; }
        public CheckBoxVisibilityMode CheckBoxVisibility { get; set; }
        public CompareResultType ImageId { get; set; }
        public string SolutionReleaseDate { get; private set; }
        public Visibility SolutionVisibility { get; private set; }
        public string SolutionText { get; private set; }
        public string SolutionUri { get; private set; }
        public string SolutionUriText { get; private set; }
        /// <summary>
        /// Filled by SetSoftpaqInfo only when the solution has a URL.
        /// </summary>
        public string SolutionVersion { get; private set; }

        // SoftpakIDAsInt: Returns just the number portion of the string, i.e. the SoftpaqID.
        // Drops the "sp" or any other string or spaces before or after the numbers.
        public int SoftpaqIdAsInt
        {
            // Lower-cases the text and then strips spaces, 's' and 'p' from both ends only: "SP
            // 01234" becomes "01234" and parses to 1234. Text such as "sp12a" keeps its other
            // letter, fails to parse and yields 0, as does empty link text.
            get
            {
                if (int.TryParse((string.IsNullOrEmpty(this.SolutionUriText) ? string.Empty : this.SolutionUriText.ToLower().Trim(new char[] { ' ', 's', 'p' })), out int spIdAsInt))
                {
                    return spIdAsInt;
                }

                return 0;
            }
        }

        public Visibility SolutionReleaseNotesVisibility { get; private set; }
        public string SolutionReleaseNotesUri { get; private set; }
        public string SolutionTooltip { get; private set; }
        public Visibility SolutionCVAVisibility { get; private set; }
        public string SolutionCVAUri { get; private set; }
        public Visibility SoftpaqSSMCompliantVisibility { get; private set; }
        public Visibility SoftpaqDPBCompliantVisibility { get; private set; }
        /// <summary>
        /// Built up by SetupDependencies and checked by EvaluateDependencies.
        /// </summary>
        public IComponentDependency[] Dependencies { get; private set; }
        public bool DependenciesNotMet { get; private set; }
        public CDSPlusDoc[] Advisories { get; private set; }
        /// <summary>
        /// Flattened transitive list filled by SetSuperseded; null when the solution supersedes
        /// nothing or was already visited in the current chain.
        /// </summary>
        public Recommendation[] Supersedes { get; private set; }
        public Solution.UpdateInfoContent Contents { get; private set; }
        public string SoftpaqName { get; private set; }

        public static string UwpUrl
        {
            // Resolves the install note URL through Urls.Get with a fallback default and caches it
            // for all instances.
            get
            {
                if (!string.IsNullOrEmpty(Recommendation._uwpUrl))
                {
                    return Recommendation._uwpUrl;
                }

                Recommendation._uwpUrl = Urls.Get(Urls.UwpInstallNote, Urls.UwpInstallNoteDefault);

                return Recommendation._uwpUrl;
            }
        }

        public RecommendationType RecommendationType
        {
            // The column holds an int, which is unboxed directly as the enum. Gives None when
            // there is no row, no column or a DBNull value.
            get => this.DataContext != null && this.DataContext.Table.Columns.Contains(COL_RECOMMENDATION) && this.DataContext[COL_RECOMMENDATION] != DBNull.Value
                       ? (RecommendationType)this.DataContext[COL_RECOMMENDATION]
                       : RecommendationType.None;
            // Writes the int value and does nothing when the column is absent, so a later read
            // also returns None.
            set
            {
                if (this.DataContext != null && this.DataContext.Table.Columns.Contains(COL_RECOMMENDATION))
                {
                    this.DataContext[COL_RECOMMENDATION] = (int)value;
                }
            }
        }

        // Used for auto check install recommendations
        public bool IsSelected
        {
            get => this._isSelected;
            // Set comes from the MvvmLight ObservableObject base and raises PropertyChanged only
            // when the value changes, which keeps the check box binding in step.
            set => this.Set(() => this.IsSelected, ref this._isSelected, value);
        }

        /// <summary>
        /// Adds the four recommendation columns to a table. Call it once per table before creating
        /// rows, since DataColumnCollection rejects a second column with the same name.
        /// </summary>
        public static void AddDataColumns(DataTable table)
        {
            var cols = new DataColumn[]
            {
                new DataColumn(COL_RECOMMENDATION, typeof(int)),
                new DataColumn(COL_RECOMMENDATION_COMMENTS, typeof(string)),
                new DataColumn(COL_RECOMMENDATION_TOOLTIP, typeof(string)),
                new DataColumn(COL_RECOMMENDATION_LINK, typeof(string))
            };
            table.Columns.AddRange(cols);
        }

        /// <summary>
        /// True only when sol and the solution already stored in this row share the same Id under
        /// case-sensitive string equality; a null sol or a row without a solution gives false.
        /// </summary>
        public bool Contains(SolutionSoftpaq sol)
        {
            if (sol != null)
            {
                var spItem = Solutions.GetSolution(DataContext);
                if (spItem != null && sol.Info.Id == spItem.Info.Id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the Category text changes; call SetCategorySortOrder afterwards if CategoryInt must
        /// follow.
        /// </summary>
        public void SetToIfFirmwareCategory(SolutionSoftpaq sol)
        {
            if (sol != null && sol.IsFirmware)
            {
                Category = RecommendationCategory.Firmware.ToLocalizedString();
            }
        }

        /// <summary>
        /// Like the firmware variant, this leaves CategoryInt unchanged.
        /// </summary>
        public void SetToIfAccessoriesCategory(SolutionSoftpaq sol)
        {
            if (sol != null && sol.IsAccessories)
            {
                Category = RecommendationCategory.Accessories.ToLocalizedString();
            }
        }

        /// <summary>
        /// Parses both inputs with en-US rules and appends each date in the current culture's short
        /// form, so "1.2" becomes "1.2 (&lt;short date&gt;)". Both dates are parsed before either
        /// version is touched, so a bad value in either leaves both versions unchanged. Calling
        /// twice appends twice.
        /// </summary>
        public void AddDatesToVersions(string targetDate, string componentDate)
        {
            // Ignore failures to change strings!
            if (!string.IsNullOrEmpty(targetDate) && !string.IsNullOrEmpty(componentDate))
            {
                try
                {
                    var cultInfo = new CultureInfo("en-US", true);
                    DateTime targetDt = Convert.ToDateTime(targetDate, cultInfo);
                    DateTime componentDt = Convert.ToDateTime(componentDate, cultInfo);
                    this.ReferenceVersion = this.ReferenceVersion + " (" + componentDt.ToShortDateString() + ")";
                    this.TargetVersion = this.TargetVersion + " (" + targetDt.ToShortDateString() + ")";
                }
                catch
                {
                    // NOP
                }
            }
        }

        public void SetIfCommentsCheckHPDotCom(RecommendationType recommendationType, string providerReference = null)
        {
            // Only do this for rows where there is no softpaq guideline found
            if (recommendationType.IsAddOrUpdate() && string.IsNullOrEmpty(this.SolutionUriText) && string.IsNullOrEmpty(this.SolutionText))
            {
                if (providerReference == null || !TRService.Default.IsProviderMicrosoft(providerReference))
                {
                    this.Comments = Strings.CHECK_HPDOTCOM_FOR_UPDATE;
                }
            }
        }

        /// <summary>
        /// Uses the same guard as the method above, but marks the row as up to date instead. The
        /// reference version takes the target's value, ImageId becomes BothSame, the comment is
        /// cleared and the row's Recommendation column is set to None. The caller's
        /// recommendationType is then read back from the row, so later checks in the caller see
        /// None.
        /// </summary>
        public void SetReferenceVersionToTargetIfNoSoftpaq(ref RecommendationType recommendationType, string providerReference = null)
        {
            // Only do this for rows where there is no softpaq guideline found
            if (recommendationType.IsAddOrUpdate() && string.IsNullOrEmpty(this.SolutionUriText) && string.IsNullOrEmpty(this.SolutionText))
            {
                if (providerReference == null || !TRService.Default.IsProviderMicrosoft(providerReference))
                {
                    this.ReferenceVersion = this.TargetVersion;
                    this.ImageId = CompareResultType.BothSame;
                    this.Comments = string.Empty;
                    this.RecommendationType = RecommendationType.None;
                    recommendationType = this.RecommendationType;
                }
            }
        }

        /// <summary>
        /// Fills the solution display fields from sol. These setters only ever switch visibilities
        /// on, so a second call on the same object keeps flags from the first call.
        /// </summary>
        public void SetSoftpaqInfo(SolutionSoftpaq sol, List<string> processedSpList = null)
        {
            if (sol != null)
            {
                if (sol.IsSSMCompliant)
                {
                    this.SoftpaqSSMCompliantVisibility = Visibility.Visible;
                }

                // The DPB badge needs a DPB-compliant solution in the Drivers or DPBDrivers
                // category, while the DriverPack category shows it regardless of compliance.
                // Categories are compared by their localized text.
                if ((sol.IsDPBCompliant && this.Category.IsAny(RecommendationCategory.Drivers, RecommendationCategory.DPBDrivers)) || Category.IsEqualTo(RecommendationCategory.DriverPack))
                {
                    this.SoftpaqDPBCompliantVisibility = Visibility.Visible;
                }

                // MSKB solutions get no tooltip. Others get a name line, followed by version and
                // release-date lines when those are present.
                if (sol.Type != Solution.SolutionType.MSKB)
                {
                    this.SolutionTooltip = string.Format(Strings.NAME_FMT, sol.Info.Name);
                    if (!string.IsNullOrEmpty(sol.Info.Version))
                    {
                        this.SolutionTooltip += "\n" + string.Format(Strings.VERSION_FMT, sol.Info.Version);
                    }

                    if (!string.IsNullOrEmpty(sol.Info.DateReleased))
                    {
                        this.SolutionTooltip += "\n" + string.Format(Strings.RELEASED_DATE_FMT, sol.Info.DateReleased);
                    }
                }
                else
                {
                    this.SolutionTooltip = null;
                }

                this.SolutionVisibility = Visibility.Visible;
                this.SolutionText = sol.Info.Id.Trim();
                // Softpaq and MSKB ids are lower-cased so that later comparisons and
                // SoftpaqIdAsInt see one form; other types keep their case.
                if (sol.Type == Solution.SolutionType.Softpaq || sol.Type == Solution.SolutionType.MSKB)
                {
                    this.SolutionText = this.SolutionText.ToLower();
                }

                this.SoftpaqName = sol.Info.Name; // keep original case

                // With a URL, the id moves from SolutionText to SolutionUriText and SolutionText
                // is cleared, so exactly one of the two holds the id. The no-solution guards above
                // and RecommendationComparer depend on this split.
                if (!string.IsNullOrEmpty(sol.Info.Url))
                {
                    this.SolutionUriText = this.SolutionText;
                    this.SolutionReleaseDate = sol.Info.DateReleased;
                    this.SolutionUri = sol.Info.Url;
                    this.SolutionText = string.Empty;
                    this.SolutionVersion = sol.Info.Version;
                    if (!string.IsNullOrEmpty(sol.Info.ReleaseNotesUrl))
                    {
                        this.SolutionReleaseNotesUri = sol.Info.ReleaseNotesUrl;
                        this.SolutionReleaseNotesVisibility = Visibility.Visible;
                    }

                    if (!string.IsNullOrEmpty(sol.Info.CvaUrl))
                    {
                        this.SolutionCVAVisibility = Visibility.Visible;
                        this.SolutionCVAUri = sol.Info.CvaUrl;
                    }
                }

                // Contents, Advisories and Supersedes are replaced even when sol has none, so
                // values from an earlier call do not remain.
                this.Contents = sol.Info.Contents;
                this.Advisories = sol.Info.Advisories;
                this.SetSuperseded(sol, processedSpList);
            }
        }

        /// <summary>
        /// Builds a flat, depth-first list of every softpaq that sol transitively supersedes: if A
        /// supersedes B and B supersedes C, then A.Supersedes is [B, C] and B.Supersedes is [C].
        /// processedSpList is shared through the recursion, so an id already visited gets no list
        /// of its own, which stops cycles.
        /// </summary>
        private void SetSuperseded(SolutionSoftpaq sol, List<string> processedSpList)
        {
            this.Supersedes = null;

            if (sol.Info.Supersedes != null && sol.Info.Supersedes.Length > 0)
            {
                // Ensure softpaqs are only processed once
                if (processedSpList == null)
                {
                    // This is a fresh list for the top-level call; recursive calls receive this
                    // same instance.
                    processedSpList = new List<string>();
                }

                if (!processedSpList.Contains(sol.Info.Id))
                {
                    processedSpList.Add(sol.Info.Id); // add myself

                    // Create recommendation info for each superseded softpaq, with recursion
                    var supersedes = new List<Recommendation>();
                    foreach (var spId in sol.Info.Supersedes)
                    {
                        // Ids with no known solution are skipped without error.
                        SolutionSoftpaq spItem = Solutions.GetSolution(spId, true);
                        if (spItem != null)
                        {
                            // NewRow gives a detached row with this table's schema, so the child
                            // uses the same columns without being added to the table.
                            DataRow row = this.DataContext.Table.NewRow();
                            Solutions.SetSolution(row, spItem);
                            // Children take this object's category, component and reference
                            // version, and are never marked as UWP.
                            var spRec = new Recommendation(row, RecommendationCategoryList.ToEnum(this.Category), this.Component, this.ReferenceVersion);
                            spRec.SetSoftpaqInfo(spItem, processedSpList);
                            supersedes.Add(spRec);
                            if (spRec.Supersedes != null)
                            {
                                foreach (var spRec2 in spRec.Supersedes)
                                {
                                    supersedes.Add(spRec2);
                                }
                            }
                        }
                    }

                    this.Supersedes = supersedes.ToArray();

                    // Superseded softpaqs are also flagged as ignored in KB sometimes, so fixup now
                    KBSoftpaq[] spList = Items.Softpaqs;
                    foreach (var sp in this.Supersedes)
                    {
                        // CategoryInt must be set before SetIgnoreFromKB, because ignore entries
                        // are matched by it.
                        sp.SetCategorySortOrder();
                        sp.SetIgnoreFromKB(spList, TRBase.WorkFlow);
                    }
                }
            }
        }

        /// <summary>
        /// Acts on kb.Recommendation rather than on this instance. It copies the current
        /// dependencies, appends the new one and stores a new array, so duplicates are kept and any
        /// earlier array reference is left unchanged.
        /// </summary>
        public void SetupDependencies(KBItem kb, IComponentDependency dependency)
        {
            // Add to existing list or setup new one
            var dependencies = new List<IComponentDependency>();
            if (kb.Recommendation.Dependencies != null)
            {
                dependencies.AddRange(kb.Recommendation.Dependencies);
            }

            dependencies.Add(dependency);
            kb.Recommendation.Dependencies = dependencies.ToArray();
        }

        /// <summary>
        /// Resets the flag, then sets it when any dependency evaluates to false. A null result
        /// counts as unknown and never blocks, and every dependency is evaluated even after a
        /// failure.
        /// </summary>
        public void EvaluateDependencies(Recommendations recommendations)
        {
            // Evaluate whether dependencies are met, only if evaluator returned a bool value
            this.DependenciesNotMet = false;
            if (this.Dependencies != null)
            {
                foreach (var dependency in this.Dependencies)
                {
                    bool? result = dependency.Evaluate(recommendations);
                    if (result != null && result == false)
                    {
                        this.DependenciesNotMet = true;
                    }
                }
            }
        }

        /// <summary>
        /// Scans each KB softpaq that has ignore entries and matches this row's solution. An entry
        /// applies when its category is None or equals CategoryInt, and its workflow is None or
        /// equals workflow. A match marks the object ignored and writes RemoteInvalid and no
        /// recommendation into the row. When nothing matches, nothing is reset, so an earlier
        /// ignore stays in effect.
        /// </summary>
        public void SetIgnoreFromKB(KBSoftpaq[] kbSoftpaqs, WorkFlowType workflow)
        {
            Solution spItem = Solutions.GetSolution(this);
            if (spItem != null)
            {
                // Search KB for remaining items
                bool ignoreInKb = false;
                foreach (KBSoftpaq kbsp in kbSoftpaqs)
                {
                    if (kbsp.IgnoreRecommendations != null && kbsp.IsMatched(spItem))
                    {
                        // in case recommendation is for all categories
                        foreach (IgnoreRecommendation recKb in kbsp.IgnoreRecommendations)
                        {
                            if (recKb.Category == RecommendationCategory.None || recKb.Category == this.CategoryInt)
                            {
                                // in case recommendation is for all workflows
                                if (recKb.Workflow == WorkFlowType.None || recKb.Workflow == workflow)
                                {
                                    ignoreInKb = true;
                                    // This leaves only the inner loop; the outer scan continues
                                    // but can only reach the same result.
                                    break;
                                }
                            }
                        }
                    }
                }

                // Change to non Icon
                if (ignoreInKb)
                {
                    this.IsIgnoreFromKB = true;
                    // Change compare result to OK!
                    this.DataContext["CompareResultType"] = (int)CompareResultType.RemoteInvalid;
                    this.DataContext[COL_RECOMMENDATION] = (int)RecommendationType.None;
                }
            }
        }

        /// If there is no supersoftpaq URL, such as no support for checking for updates
        /// We will set the CompareResultType to RemoteInvalid, which will cause the update icon to be hidden.
        public void SetIgnoreNonActionable()
        {
            // Clears the row's recommendation when the comment is one of the two no-direct-update
            // texts, or when there is no solution or its URL is null or empty.
            Solution spItem = Solutions.GetSolution(this);
            if (this.Comments.Equals(Strings.MICROSOFT_UPDATE_RECOMMENDED) ||
                this.Comments.Equals(Strings.CHECK_HPDOTCOM_FOR_UPDATE) ||
                spItem == null ||
                spItem.Info?.Url == null ||
                string.IsNullOrEmpty(spItem.Info.Url))
            {
                // Change compare result to OK!
                this.DataContext["CompareResultType"] = (int)CompareResultType.RemoteInvalid;
                this.DataContext[COL_RECOMMENDATION] = (int)RecommendationType.None;
            }
        }

        public void SetCheckBox(RecommendationType recommendationType)
        {
            // Only critical recommendations are pre-selected; any other type clears the selection.
            this.IsSelected = recommendationType.IsCritical();
        }

        public void SetCategorySortOrder()
        {
            // Maps the localized Category text back to the enum; text that matches no category
            // gives None.
            this.CategoryInt = RecommendationCategoryList.ToEnum(this.Category);
        }

        public void SetCategory(RecommendationCategory category)
        {
            this.Category = category.ToLocalizedString();
            this.SetCategorySortOrder();
        }

        /// <summary>
        /// Turns the current comment text back into the name of the resource string it came from,
        /// using ordinal string equality. Empty or unrecognised comments give an empty string, and
        /// if two resources share the same text the earlier check wins.
        /// </summary>
        public string GetNameofKnownComments()
        {
            if (string.IsNullOrEmpty(this.Comments))
            {
                return string.Empty;
            }

            if (this.Comments.Equals(Strings.HP_INSTALL_CRITICAL))
            {
                return "HP_INSTALL_CRITICAL";
            }

            if (this.Comments.Equals(Strings.HP_UPDATE_CRITICAL))
            {
                return "HP_UPDATE_CRITICAL";
            }

            if (this.Comments.Equals(Strings.HP_INSTALL_RECOMMENDED))
            {
                return "HP_INSTALL_RECOMMENDED";
            }

            if (this.Comments.Equals(Strings.HP_UPDATE_RECOMMENDED))
            {
                return "HP_UPDATE_RECOMMENDED";
            }

            if (this.Comments.Equals(Strings.MICROSOFT_UPDATE_RECOMMENDED))
            {
                return "MICROSOFT_UPDATE_RECOMMENDED";
            }

            if (this.Comments.Equals(Strings.MANUAL_CHECK_REQUIRED))
            {
                return "MANUAL_CHECK_REQUIRED";
            }

            if (this.Comments.Equals(Strings.INSTALLED))
            {
                return "INSTALLED";
            }

            if (this.Comments.Equals(Strings.AVAILABLE))
            {
                return "AVAILABLE";
            }

            if (this.Comments.Equals(Strings.BIOS_SETUP_PASSWORD_NOT_SET_COMMENTS))
            {
                return "BIOS_SETUP_PASSWORD_NOT_SET_COMMENTS";
            }

            if (this.Comments.Equals(Strings.REMOVAL_CRITICAL))
            {
                return "REMOVAL_CRITICAL";
            }

            if (this.Comments.Equals(Strings.REMOVAL_RECOMMENDED))
            {
                return "REMOVAL_RECOMMENDED";
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Extension methods that write recommendation outcomes straight into a row by literal column
    /// names. The row's table needs the AddDataColumns columns, plus a CompareResultType column for
    /// RecommendationOutOfDate.
    /// </summary>
    public static class RecommendationRowMethods
    {
        /// <summary>
        /// Marks the row as older than the reference, with a critical or normal download
        /// recommendation and the matching update comment. An empty toolTip leaves the existing
        /// tooltip in place.
        /// </summary>
        public static void RecommendationOutOfDate(this DataRow row, bool isCritical, string toolTip = null)
        {
            row["CompareResultType"] = (int)CompareResultType.Lower;
            row["Recommendation"] = isCritical ? (int)RecommendationType.CriticalDownload : (int)RecommendationType.Download;
            row["RecommendationComments"] = isCritical ? Strings.HP_UPDATE_CRITICAL : Strings.HP_UPDATE_RECOMMENDED;
            if (!string.IsNullOrEmpty(toolTip))
            {
                row["RecommendationsTooltip"] = toolTip;
            }
        }

        /// <summary>
        /// Starts from a normal add, upgrades it to critical when asked, and finally lets non-empty
        /// comments replace the default text. CompareResultType is not touched.
        /// </summary>
        public static void RecommedationAdd(this DataRow row, bool isCritical, string comments = null)
        {
            row["Recommendation"] = (int)RecommendationType.Add;
            row["RecommendationComments"] = Strings.HP_INSTALL_RECOMMENDED;
            if (isCritical)
            {
                row["Recommendation"] = (int)RecommendationType.CriticalAdd;
                row["RecommendationComments"] = Strings.HP_INSTALL_CRITICAL;
            }

            if (!string.IsNullOrEmpty(comments))
            {
                row["RecommendationComments"] = comments;
            }
        }

        /// <summary>
        /// Resets all four recommendation columns and leaves CompareResultType as it is.
        /// </summary>
        public static void RecommendationClear(this DataRow row)
        {
            row["Recommendation"] = RecommendationType.None;
            row["RecommendationComments"] = string.Empty;
            row["RecommendationsTooltip"] = string.Empty;
            row["RecommendationLink"] = string.Empty;
        }

        /// <summary>
        /// Only the type and the comment change; tooltip, link and CompareResultType stay as they
        /// are.
        /// </summary>
        public static void RecommendationCriticalUpdate(this DataRow row)
        {
            row["Recommendation"] = (int)RecommendationType.CriticalDownload;
            row["RecommendationComments"] = Strings.HP_UPDATE_CRITICAL;
        }
    }

    /// <summary>
    /// Equality and ordering for Recommendation collections; the constructor flags decide whether
    /// TargetVersion and Category take part in equality.
    /// </summary>
    public class RecommendationComparer : IEqualityComparer<Recommendation>, IComparer<Recommendation>
    {
        public RecommendationComparer(bool cmpTargetVersion, bool cmpCategory)
        {
            this.CmpTargetVersion = cmpTargetVersion;
            this.CmpCategory = cmpCategory;
        }

        public bool CmpCategory { get; }
        public bool CmpTargetVersion { get; }

        /// <summary>
        /// Equals here resolves to this comparer's own Equals, so items equal under its rules give
        /// 0. Otherwise, a null x or one with null SolutionUriText sorts first, a null y sorts
        /// last, and the rest are ordered by ordinal comparison of SolutionUriText.
        /// </summary>
        public int Compare(Recommendation x, Recommendation y)
        {
            // Are both the same
            if (Equals(x, y))
            {
                return 0;
            }

            // If left is null, then right is greater
            if (x?.SolutionUriText == null)
            {
                return -1;
            }

            // right is considered greater.
            return y != null
                       ? string.Compare(x.SolutionUriText, y.SolutionUriText, StringComparison.Ordinal)
                       : 1;
        }

        /// <summary>
        /// Compares trimmed Component, then TargetVersion when CmpTargetVersion is set, then
        /// ReferenceVersion and SolutionUriText, and finally Category when CmpCategory is set.
        /// Every compared string must be non-null, so TargetVersion must be assigned before
        /// comparing with CmpTargetVersion on.
        /// </summary>
        public bool Equals(Recommendation x, Recommendation y)
        {
            if (x == null && y == null)
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            if (x.Component.Trim() == y.Component.Trim())
            {
                if (this.CmpTargetVersion == false || x.TargetVersion.Trim() == y.TargetVersion.Trim())
                {
                    if (x.ReferenceVersion.Trim() == y.ReferenceVersion.Trim())
                    {
                        if (x.SolutionUriText.Trim() == y.SolutionUriText.Trim())
                        {
                            return this.CmpCategory == false || x.Category.Trim() == y.Category.Trim();
                        }
                    }
                }
            }

            return false;
        }

        public int GetHashCode(Recommendation r)
        {
            // XOR of the trimmed field hashes, with -1 used for TargetVersion when it is not
            // compared. Category is never hashed, which stays consistent because items that are
            // equal under Equals still hash the same.
            int hCode = r.Component.Trim().GetHashCode();
            int hCode2 = this.CmpTargetVersion == true ? r.TargetVersion.Trim().GetHashCode() : -1;
            int hCode3 = r.ReferenceVersion.Trim().GetHashCode();
            int hCode4 = r.SolutionUriText.Trim().GetHashCode();

            return hCode ^ hCode2 ^ hCode3 ^ hCode4;
        }
    }

    public static class RecommendationCategoryMethods
    {
        public static string ToLocalizedString(this RecommendationCategory cat)
        {
            // Maps each category to its text from the Strings resources, with TPM as a fixed
            // literal; None and any unlisted value give an empty string. Stored Category text
            // matches only while those resources return the same text.
            switch (cat)
            {
                case RecommendationCategory.WinPEDriverPack: return Strings.WINPE_DRIVER_PACK;
                case RecommendationCategory.BIOSPassword:    return Strings.BIOS_PASSWORD;
                case RecommendationCategory.TPMPrep:         return Strings.STEP_TITLE_PREPARE_TPM;
                case RecommendationCategory.BIOS:            return Strings.BIOS;
                case RecommendationCategory.BIOSSettings:    return Strings.TAB_BIOS_SETTINGS;
                case RecommendationCategory.TPM:             return "TPM";
                case RecommendationCategory.DriverPack:      return Strings.DRIVER_PACK;
                case RecommendationCategory.Drivers:         return Strings.DRIVERS;
                case RecommendationCategory.DPBDrivers:      return Strings.CATEGORY_DPBDRIVERS;
                case RecommendationCategory.NonDPBDrivers:   return Strings.CATEGORY_NONDPBDRIVERS;
                case RecommendationCategory.QFEs:            return Strings.QFES;
                case RecommendationCategory.Software:        return Strings.SOFTWARE;
                case RecommendationCategory.Firmware:        return Strings.FIRMWARE;
                case RecommendationCategory.Accessories:     return Strings.ACCESSORIES;
                default:                                     return string.Empty;
            }
        }

        public static bool IsEqualTo(this string localizedString, RecommendationCategory cat)
        {
            // Tests a stored localized Category against one category by its current resource text.
            return cat.ToLocalizedString() == localizedString;
        }

        /// <summary>
        /// True if any listed category's text matches; an empty list gives false.
        /// </summary>
        public static bool IsAny(this string localizedString, params RecommendationCategory[] cats)
        {
            foreach (var cat in cats)
            {
                if (cat.ToLocalizedString() == localizedString)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Ordered table searched by CvaCategoryToRecommendationCategory, where the first matching
        /// entry wins; several catalog names can map to one category.
        /// </summary>
        private static readonly CVACategoryMap[] CvaCategoryMapList =
        {
            new CVACategoryMap("Driver", RecommendationCategory.Drivers),
            new CVACategoryMap("WorkstationISVCertifiedDrivers", RecommendationCategory.Drivers),

            new CVACategoryMap("Software", RecommendationCategory.Software),
            new CVACategoryMap("Diagnostic", RecommendationCategory.Software),
            new CVACategoryMap("Manageability-Tools", RecommendationCategory.Software),
            new CVACategoryMap("OperatingSystem-EnhancementsAndQfes", RecommendationCategory.Software),
            new CVACategoryMap("OSEnhancement", RecommendationCategory.Software),
            new CVACategoryMap("Utility", RecommendationCategory.Software),

            new CVACategoryMap("Firmware", RecommendationCategory.Firmware),
            new CVACategoryMap("ROMPAQ", RecommendationCategory.Firmware),

            new CVACategoryMap("BIOS", RecommendationCategory.BIOS),

            new CVACategoryMap("Manageability-DriverPack", RecommendationCategory.DriverPack),

            new CVACategoryMap("Dock", RecommendationCategory.Accessories),
        };

        /// <summary>
        /// Removes every space, then takes the first entry whose name equals the input ignoring
        /// case, or whose name followed by a hyphen starts the input. For example, "Driver -
        /// Network" becomes "Driver-Network" and maps to Drivers, and "Manageability-DriverPack"
        /// matches its exact entry to give DriverPack. No match gives
        /// default(RecommendationCategory), and the input must not be null.
        /// </summary>
        public static RecommendationCategory CvaCategoryToRecommendationCategory(this string cvaCategory)
        {
            // remove any white spaces.
            // we found older client PCs returning "Driver: WLAN " instead of "Driver: WLAN"
            cvaCategory = cvaCategory.Replace(" ", string.Empty);

            return CvaCategoryMapList.Where(cvaCatMap =>
            {
                return string.Compare(cvaCategory, cvaCatMap.CVACategory, StringComparison.CurrentCultureIgnoreCase) == 0 ||
                       cvaCategory.IndexOf(cvaCatMap.CVACategory + "-", 0, StringComparison.CurrentCultureIgnoreCase) == 0;
            }).Select(cvaCatMap => cvaCatMap.RecommendationCategory).FirstOrDefault();
        }

        /// <summary>
        /// Pairs a catalog category name with the category it maps to.
        /// </summary>
        private struct CVACategoryMap
        {
            public readonly string CVACategory;
            public readonly RecommendationCategory RecommendationCategory;

            public CVACategoryMap(string cvaCat, RecommendationCategory recCat)
            {
                this.CVACategory = cvaCat;
                this.RecommendationCategory = recCat;
            }
        }
    }

    public static class RecommendationCategoryList
    {
        /// <summary>
        /// Cache of localized names, built once and reused for the life of the process.
        /// </summary>
        private static List<string> Categories;

        public static string[] ToArray()
        {
            // Recommendation categories are a fixed list
            if (Categories == null)
            {
                // Built from every enum value except None, in the order Enum.GetValues yields
                // them, which follows the underlying values. Later calls reuse the cache even if
                // resource text changes, and each call returns a new array copy.
                IEnumerable<RecommendationCategory> catList = Enum.GetValues(typeof(RecommendationCategory)).Cast<RecommendationCategory>();
                Categories = new List<string>();
                foreach (RecommendationCategory cat in catList)
                {
                    if (cat != RecommendationCategory.None)
                    {
                        Categories.Add(cat.ToLocalizedString());
                    }
                }
            }

            return Categories.ToArray();
        }

        public static RecommendationCategory ToEnum(string localizedString)
        {
            // Linear search over the enum values, skipping None; unmatched text gives None, and if
            // two categories share the same text the one with the lower value is returned.
            var catList = Enum.GetValues(typeof(RecommendationCategory)).Cast<RecommendationCategory>();
            foreach (var cat in catList)
            {
                if (cat != RecommendationCategory.None && cat.ToLocalizedString() == localizedString)
                {
                    return cat;
                }
            }

            return RecommendationCategory.None;
        }
    }
}
