/*
 * Builds the analysis-workflow recommendation list from the comparison tables for system info,
 * security, firmware, installed software and devices. Each qualifying DataRow becomes a
 * Recommendation and is passed to OnNewRecommendation. SetInfo resets Items and runs the category
 * builders in a fixed order, but only when the reference info flag it checks is set; otherwise the
 * list stays empty. Each builder reads the row's Recommendation value, fills in comments and
 * versions, attaches softpaq data through SetupSoftpaqInfo, and maps the recommendation type to a
 * CompareResultType stored in ImageId. The check and unselect methods act only on items that pass
 * IncludeInRecommendations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Data;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class RecommendationsAnalysis : Recommendations
    {
        /// <summary>
        /// Uses the base parameterless constructor. The flag later makes SystemInformation mark the
        /// BIOS solution softpaq with password and check requirements.
        /// </summary>
        public RecommendationsAnalysis(bool setBIOSAdminPasswordRequiredInSolution = false)
        {
            Workflow = WorkFlowType.AnalyzeImage;
            //setting the flag
            this.SetBIOSAdminPasswordRequiredInSolution = setBIOSAdminPasswordRequiredInSolution;
        }

        /// <summary>
        /// Same as the other constructor, but also forwards the FTP and AWS choices to the base
        /// class.
        /// </summary>
        public RecommendationsAnalysis(bool useFTP, bool useAWS, bool requireBIOSAdminPasswordInSolution = false) : base(useFTP, useAWS)
        {
            Workflow = WorkFlowType.AnalyzeImage;
            //setting the flag
            this.SetBIOSAdminPasswordRequiredInSolution = requireBIOSAdminPasswordInSolution;
        }

        /// <summary>
        /// Sorts by category, then component, then image id, then softpaq id as an integer, all in
        /// the same direction.
        /// </summary>
        public override void SetSorting(ListSortDirection sortDirection = ListSortDirection.Ascending)
        {
            // DeferRefresh batches the clear and the four adds, so the view does not re-sort after
            // each individual change.
            using (base.ItemsView.DeferRefresh())
            {
                base.ItemsView.SortDescriptions.Clear();
                base.ItemsView.SortDescriptions.Add(new SortDescription(PROP_NAME_CATEGORY, sortDirection));
                base.ItemsView.SortDescriptions.Add(new SortDescription(PROP_NAME_COMPONENT, sortDirection));
                base.ItemsView.SortDescriptions.Add(new SortDescription(PROP_NAME_IMAGE_ID, sortDirection));
                base.ItemsView.SortDescriptions.Add(new SortDescription(PROP_NAME_SOFTPAQ_ID_AS_INT, sortDirection));
            }

            base.ItemsView.Refresh();
        }

        /// <summary>
        /// SelectComponents is pinned at -1 so that All starts at 0 and the rest count up from it:
        /// Critical 1, Recommended 2, Routine 3, SSM 4, None 5.
        /// </summary>
        public enum SelectComponentsOption
        {
            SelectComponents = -1,
            All = 0,
            Critical,
            Recommended,
            Routine,
            SSM,
            None
        }

        /// <summary>
        /// Replaces Items on every call, discarding any earlier recommendations. The comparer is
        /// built with (true, false); the softpaq subclass passes the reverse.
        /// </summary>
        public override RecommendationComparer SetInfo()
        {
            Items = new ObservableCollection<Recommendation>();

            // When this flag is false no builder runs, so Items stays empty but a comparer is
            // still returned.
            if (TRService.Default.ReferenceGeneralInfo.FromHP)
            {
                SystemInformation();

                Security();

                Firmware();

                Software();

                BIOS();

                Devices();
            }

            return new RecommendationComparer(true, false);
        }

        /// <summary>
        /// Accepts only items whose DataContext row has CompareResultType OnlyInTarget, OnlyInBase
        /// or YellowBang. A null item, an item with no row, and every other result type are all
        /// excluded. The cast throws if item is not a Recommendation.
        /// </summary>
        public override bool IncludeInRecommendations(object item)
        {
            Recommendation recommendation = (Recommendation)item;
            if (recommendation == null || recommendation.DataContext == null)
            {
                return false;
            }

            int type = (int)recommendation.DataContext["CompareResultType"];
            if (type == (int)CompareResultType.OnlyInTarget ||
                type == (int)CompareResultType.OnlyInBase ||
                type == (int)CompareResultType.YellowBang)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Carries state from one row to the next. A "Product Name" row only stores its
        /// CustomerSystem value as the component, and only a "BIOS Version" row can produce a
        /// recommendation; all other rows are skipped. If the BIOS row comes before the
        /// product-name row, its component is empty.
        /// </summary>
        protected void SystemInformation()
        {
            string component = string.Empty;
            string comments = string.Empty;
            string newVersion = string.Empty;

            foreach (DataRow dr in InfoSystem.DT.Rows)
            {
                if (dr["Property"].ToString() == "Product Name")
                {
                    component = dr["CustomerSystem"].ToString();
                    continue;
                }

                if (dr["Property"].ToString() != "BIOS Version")
                {
                    continue;
                }

                // Solutions may be DBNull. Example: a first solution whose Info.Version is "01.02"
                // gives comments "01.02"; an empty list, a null Info or an empty version falls
                // back to the BaseSystem value.
                var solutions = dr["Solutions"].IsDBNull() ? null : (List<SolutionSoftpaq>)dr["Solutions"];
                newVersion = solutions != null && solutions.Count > 0 ? solutions[0].Info?.Version : string.Empty;
                comments = string.IsNullOrEmpty(newVersion) ? dr["BaseSystem"].ToString() : newVersion;

                var r = new Recommendation(dr, RecommendationCategory.BIOS, component, comments, false);

                RecommendationType recommendation = (RecommendationType)dr["Recommendation"];
                r.Comments = dr["RecommendationComments"].ToString();
                r.TargetVersion = dr["CustomerSystem"].ToString();
                SetupSoftpaqInfo(dr, r, true);

                // Runs only when the password flag was given and security info exists, and only if
                // a solution is found for this recommendation.
                if (SetBIOSAdminPasswordRequiredInSolution && InfoSecurity != null)
                {
                    var solutionSoftpaq = Solutions.GetSolution(r);

                    if (solutionSoftpaq != null)
                    {
                        // flag if BIOS Setup password is set
                        if (InfoSecurity.IsBIOSSetupPasswordSet)
                        {
                            solutionSoftpaq.BIOSAdminPasswordRequired = true;
                            solutionSoftpaq.InstallScriptParams += Solution.SetInstallScriptBIOSParams;
                        }

                        // flag if Beam is enabled on the current platform
                        if (InfoSecurity.IsBeamEnabled == true)
                        {
                            solutionSoftpaq.BeamCheckRequired = true;
                        }
                    }
                }

                // Must run before SetCheckBox and the update test, because it takes recommendation
                // by ref and may change it; everything below uses the possibly changed value.
                r.SetReferenceVersionToTargetIfNoSoftpaq(ref recommendation);
                r.SetCheckBox(recommendation);

                // Updates get OnlyInBase when critical and OnlyInTarget otherwise. Other types are
                // added only if a solution text or link exists, marked BothSame.
                if (RecommendationTypeMethods.IsUpdate(recommendation))
                {
                    r.ImageId = recommendation == RecommendationType.UpdateCritical ? CompareResultType.OnlyInBase : CompareResultType.OnlyInTarget;
                    OnNewRecommendation(r, recommendation);
                }
                else if (!string.IsNullOrEmpty(r.SolutionText) || !string.IsNullOrEmpty(r.SolutionUriText))
                {
                    r.ImageId = CompareResultType.BothSame;
                    OnNewRecommendation(r, recommendation);
                }

                // Clears the product name so it applies only to the BIOS row that follows it.
                component = string.Empty;
            }
        }

        /// <summary>
        /// At most one recommendation per firmware row. Updates are always added; other types are
        /// added only when the row has solution text or a solution link, and then keep the row's
        /// own CompareResultType as their ImageId.
        /// </summary>
        protected void Firmware()
        {
            RecommendationType recommendation;

            foreach (DataRow dr in InfoFirmware.DT.Rows)
            {
                recommendation = (RecommendationType)dr["Recommendation"];

                var component = dr["Name"].ToString();
                var comments = dr["VersionBase"].ToString();
                var r = new Recommendation(dr, RecommendationCategory.Firmware, component, comments, false);
                r.Comments = dr["RecommendationComments"].ToString();
                r.TargetVersion = dr["VersionTarget"].ToString();

                SolutionSoftpaq solution;
                SetupSoftpaqInfo(dr, r, out solution, true);

                r.SetToIfAccessoriesCategory(solution);
                r.SetIfCommentsCheckHPDotCom(recommendation);
                // Called before the type test for the same by-ref reason as in SystemInformation.
                r.SetReferenceVersionToTargetIfNoSoftpaq(ref recommendation);
                r.SetCheckBox(recommendation);

                if (RecommendationTypeMethods.IsUpdate(recommendation))
                {
                    r.SetCheckBox(recommendation);
                    r.ImageId = recommendation == RecommendationType.UpdateCritical ? CompareResultType.OnlyInBase : CompareResultType.OnlyInTarget;
                    OnNewRecommendation(r, recommendation);
                }
                else if (!string.IsNullOrEmpty(r.SolutionText) || !string.IsNullOrEmpty(r.SolutionUriText))
                {
                    r.ImageId = (CompareResultType)dr["CompareResultType"];
                    OnNewRecommendation(r, recommendation);
                }
            }
        }

        /// <summary>
        /// Adds every BIOS security row whose type is not None, with no solution-text requirement.
        /// UpdateCritical maps to OnlyInBase, and every other type, including add and remove types,
        /// maps to OnlyInTarget.
        /// </summary>
        protected void Security()
        {
            RecommendationType recommendation;

            foreach (DataRow dr in InfoSecurity.DTBIOSSecurity.Rows)
            {
                string component = dr["Name"].ToString();
                string comments = dr["StateBase"].ToString();
                var r = new Recommendation(dr, RecommendationCategory.BIOSSettings, component, comments, false);

                SetupSoftpaqInfo(dr, r, true);

                recommendation = (RecommendationType)dr["Recommendation"];
                r.Comments = dr["RecommendationComments"].ToString();
                r.TargetVersion = dr["State"].ToString();

                if (recommendation != RecommendationType.None)
                {
                    r.ImageId = recommendation == RecommendationType.UpdateCritical ? CompareResultType.OnlyInBase : CompareResultType.OnlyInTarget;
                    OnNewRecommendation(r, recommendation);
                }
            }
        }

        /// <summary>
        /// Everything is added except a firmware-category item for which Contains(solution) is
        /// true. Adds show NOT_INSTALLED as target; AddCritical maps to OnlyInBase and
        /// AddRecommended to OnlyinSubset. Removes show NOT_APPLICABLE as reference; RemoveCritical
        /// maps to OnlyInBase and RemoveRecommended to BothSame. A row of any other type keeps its
        /// own result type if it has solution text; without solution text ImageId is left
        /// untouched, but the item is still added.
        /// </summary>
        protected void Software()
        {
            foreach (DataRow dr in InfoInstalledSoftware.DT.Rows)
            {
                var component = dr["Name"].ToString();
                var comments = dr["VersionBase"].ToString();
                // IsUwp may be DBNull; only an explicit true marks the item as an app.
                var isApp = dr["IsUwp"] != System.DBNull.Value && (bool)dr["IsUwp"] == true;
                var r = new Recommendation(dr, RecommendationCategory.Software, component, comments, isApp);

                RecommendationType recommendation = (RecommendationType)dr["Recommendation"];
                r.Comments = dr["RecommendationComments"].ToString();
                r.TargetVersion = dr["VersionTarget"].ToString();

                SolutionSoftpaq solution;
                SetupSoftpaqInfo(dr, r, out solution, true);

                r.SetToIfFirmwareCategory(solution);
                r.SetToIfAccessoriesCategory(solution);
                r.SetIfCommentsCheckHPDotCom(recommendation, dr["VendorBase"].ToString());

                bool addRecommendation = true;
                // Tests the category after SetToIfFirmwareCategory and SetToIfAccessoriesCategory
                // have run, so the category may differ from Software here.
                if (RecommendationCategoryMethods.IsEqualTo(r.Category, RecommendationCategory.Firmware) && Contains(solution))
                {
                    addRecommendation = false;
                }
                else if (RecommendationTypeMethods.IsAdd(recommendation))
                {
                    r.TargetVersion = Strings.NOT_INSTALLED;
                    r.SetCheckBox(recommendation);
                    r.ImageId = recommendation == RecommendationType.AddCritical ? CompareResultType.OnlyInBase : CompareResultType.OnlyinSubset;
                }
                else if (RecommendationTypeMethods.IsUpdate(recommendation))
                {
                    r.SetCheckBox(recommendation);
                    r.ImageId = recommendation == RecommendationType.UpdateCritical ? CompareResultType.OnlyInBase : CompareResultType.OnlyInTarget;
                }
                else if (RecommendationTypeMethods.IsRemove(recommendation))
                {
                    r.ReferenceVersion = Strings.NOT_APPLICABLE;
                    r.ImageId = recommendation == RecommendationType.RemoveCritical ? CompareResultType.OnlyInBase : CompareResultType.BothSame;
                }
                else if (!string.IsNullOrEmpty(r.SolutionText) || !string.IsNullOrEmpty(r.SolutionUriText))
                {
                    r.ImageId = (CompareResultType)dr["CompareResultType"];
                }

                if (addRecommendation == true)
                    OnNewRecommendation(r, recommendation);
            }
        }

        /// <summary>
        /// Only add and remove types produce QFE recommendations; every other type is dropped. The
        /// component is the ID, suffixed with FixComments when present (ID "A" and fix "B" give "A:
        /// B"). With a link, the ID becomes the link text and comments stay empty; without a link,
        /// the ID goes into comments and the link text is empty.
        /// </summary>
        protected void QFEs()
        {
            RecommendationType recommendationType;

            foreach (DataRow dr in InfoInstalledQFEs.DT.Rows)
            {
                var fixComments = dr["FixComments"].ToString();
                var link = dr["RecommendationLink"].ToString();
                var id = dr["ID"].ToString();

                var component = id;
                if (!string.IsNullOrEmpty(fixComments))
                {
                    component = string.Format("{0}: {1}", component, fixComments);
                }

                var comments = string.Empty;
                var uriText = id;
                if (string.IsNullOrEmpty(link))
                {
                    comments = uriText;
                    uriText = string.Empty;
                }

                var r = new Recommendation(dr, RecommendationCategory.QFEs, component, comments, false);

                recommendationType = (RecommendationType)dr["Recommendation"];
                r.Comments = dr["RecommendationComments"].ToString();

                SetupSoftpaqInfo(dr, r, true);
                if (RecommendationTypeMethods.IsAdd(recommendationType))
                {
                    r.TargetVersion = Strings.NOT_INSTALLED;
                    // new Uri throws UriFormatException if the link is not a valid absolute URI.
                    r.ReferenceVersionUri = string.IsNullOrEmpty(link) ? null : new Uri(link);
                    r.ReferenceVersionUriText = uriText;

                    r.SetCheckBox(recommendationType);
                    // AddCritical maps to OnlyInBase and AddRecommended to BothSame.
                    r.ImageId = recommendationType == RecommendationType.AddCritical ? CompareResultType.OnlyInBase : CompareResultType.BothSame;
                    OnNewRecommendation(r, recommendationType);
                }
                else if (RecommendationTypeMethods.IsRemove(recommendationType))
                {
                    // For removals the link is attached to the target side instead of the
                    // reference side.
                    r.TargetVersionUri = string.IsNullOrEmpty(link) ? null : new Uri(link);
                    r.TargetVersionUriText = uriText;
                    r.ReferenceVersion = Strings.NOT_APPLICABLE;

                    r.ImageId = recommendationType == RecommendationType.RemoveCritical ? CompareResultType.OnlyInBase : CompareResultType.BothSame;
                    OnNewRecommendation(r, recommendationType);
                }
            }

        }

        protected void BIOS()
        {
        }

        /// <summary>
        /// Follows the Firmware pattern, except that add types are handled as well and no category
        /// change to firmware is applied.
        /// </summary>
        protected void Devices()
        {
            RecommendationType recommendation;

            foreach (DataRow dr in InfoDevices.DT.Rows)
            {
                var component = dr["FriendlyName"].ToString();
                var comments = dr["DriverVersionBase"].ToString();
                var r = new Recommendation(dr, RecommendationCategory.Drivers, component, comments, false);

                recommendation = (RecommendationType)dr["Recommendation"];
                r.Comments = dr["RecommendationComments"].ToString();
                r.TargetVersion = dr["DriverVersionTarget"].ToString();

                // Driver dates are added to the versions only when CompareVersion reports the two
                // versions equal (returns 0).
                if (TRService.Default.CompareVersion(r.ReferenceVersion, r.TargetVersion, false) == 0)
                {
                    r.AddDatesToVersions(dr["DriverDateTarget"].ToString(), dr["DriverDateBase"].ToString());
                }

                SolutionSoftpaq solution;
                SetupSoftpaqInfo(dr, r, out solution, true);

                r.SetToIfAccessoriesCategory(solution);
                r.SetIfCommentsCheckHPDotCom(recommendation, dr["DriverProviderBase"].ToString());

                // AddCritical maps to OnlyInBase and AddRecommended to BothDifferent; target shows
                // NOT_INSTALLED.
                if (RecommendationTypeMethods.IsAdd(recommendation))
                {
                    r.TargetVersion = Strings.NOT_INSTALLED;
                    r.SetCheckBox(recommendation);
                    r.ImageId = recommendation == RecommendationType.AddCritical ? CompareResultType.OnlyInBase : CompareResultType.BothDifferent;
                    OnNewRecommendation(r, recommendation);
                }
                else if (RecommendationTypeMethods.IsUpdate(recommendation))
                {
                    r.SetCheckBox(recommendation);
                    r.ImageId = recommendation == RecommendationType.UpdateCritical ? CompareResultType.OnlyInBase : CompareResultType.OnlyInTarget;
                    OnNewRecommendation(r, recommendation);
                }
                else if (!string.IsNullOrEmpty(r.SolutionText) || !string.IsNullOrEmpty(r.SolutionUriText))
                {
                    r.ImageId = (CompareResultType)dr["CompareResultType"];
                    OnNewRecommendation(r, recommendation);
                }
            }
        }
        
        /// <summary>
        /// Sets IsSelected on critical items that pass IncludeInRecommendations and, when
        /// categories is given, whose CategoryInt is in that array. A true or false argument is
        /// applied directly. With null, all matching items are selected if at least one already is,
        /// and otherwise all are unselected. Example: three matching items, one selected, check
        /// null, so all three become selected.
        /// </summary>
        public void CheckCritical(bool? check, RecommendationCategory[] categories = null)
        {
            // if no check param, we need to evaluate if already selected to see if checkbox "apply" or "unapply"
            bool isChecked = check != null && (bool)check;
            if (check == null)
            {
                Items.Where(r => IncludeInRecommendations(r) == true && RecommendationTypeMethods.IsCritical(r.RecommendationType) &&
                ((null == categories) || (categories.Contains(r.CategoryInt)))).
                    ToList().ForEach(r => { if (r.IsSelected == true) isChecked = true; });
            }
            Items.Where(r => IncludeInRecommendations(r) == true && RecommendationTypeMethods.IsCritical(r.RecommendationType) && 
            ((null == categories) || (categories.Contains(r.CategoryInt)))).
                ToList().ForEach(r => r.IsSelected = isChecked);
        }
        
        /// <summary>
        /// Same rule as CheckCritical, but it matches items whose SSM-compliant visibility is
        /// Visible instead of critical items.
        /// </summary>
        public void CheckSSM(bool? check, RecommendationCategory[] categories = null)
        {
            // if no check param, we need to evaluate if already selected to see if checkbox "apply" or "unapply"
            bool isChecked = check != null && (bool)check;
            if (check == null)
            {
                Items.Where(r => IncludeInRecommendations(r) == true && r.SoftpaqSSMCompliantVisibility == System.Windows.Visibility.Visible &&
                ((null == categories) || (categories.Contains(r.CategoryInt)))).
                    ToList().ForEach(r => { if (r.IsSelected == true) isChecked = true; });
            }
            Items.Where(r => IncludeInRecommendations(r) == true && r.SoftpaqSSMCompliantVisibility == System.Windows.Visibility.Visible &&
            ((null == categories) || (categories.Contains(r.CategoryInt)))).
                ToList().ForEach(r => r.IsSelected = isChecked);
        }
        
        /// <summary>
        /// Only deselects; items already shown as SSM compliant keep their state. ItemsView is then
        /// reassigned to the default view of Items.
        /// </summary>
        public void UnselectNonSSM()
        {
            Items.Where(r => IncludeInRecommendations(r) == true && r.SoftpaqSSMCompliantVisibility != System.Windows.Visibility.Visible).
                                ToList().ForEach(r => { r.IsSelected = false; });
            ItemsView = CollectionViewSource.GetDefaultView(Items);
        }
        
        /// <summary>
        /// Same as UnselectNonSSM, but based on the DPB-compliant visibility.
        /// </summary>
        public void UnselectNonInf()
        {
            Items.Where(r => IncludeInRecommendations(r) == true && r.SoftpaqDPBCompliantVisibility != System.Windows.Visibility.Visible).
                                ToList().ForEach(r => { r.IsSelected = false; });
            ItemsView = CollectionViewSource.GetDefaultView(Items);
        }

        /// <summary>
        /// Writes one eight-cell table row in which the softpaq links cell spans two columns. The
        /// solution's release type goes after the links, or is empty when no solution is found.
        /// </summary>
        protected override void BuildHtmlResultsNewRow(Recommendation r, string component, string comments, string targetVersion, string referenceVersion, string softpaqLinks, bool ssmCompliant, bool dpbCompliant, string installationType, string installationNotes)
        {
            var solution = Solutions.GetSolution(r);
            var releaseType = solution != null ? solution.Info.ReleaseType : string.Empty;

            ResultsHtml.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td colspan=\"2\">{4}</td><td>{5}</td><td>{6}</td><td>{7}</td></tr>\n", component, comments, targetVersion, referenceVersion, softpaqLinks, releaseType, installationType, installationNotes);
        }
    }
}
