using IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// Driver-pack flow. Only device rows become items from system data, and FromHP is not checked.
    /// </summary>
    public class RecommendationsGetDrivers : RecommendationsAnalysis
    {
        public RecommendationsGetDrivers(bool useFTP, bool useAWS) : base(useFTP, useAWS)
        {
            Workflow = Common.TR.WorkFlowType.DriverPack;
        }
        /// <summary>
        /// Items is rebuilt from Drivers alone. The comparer flags are the opposite of those the
        /// analysis view uses.
        /// </summary>
        public override RecommendationComparer SetInfo()
        {
            Items = new System.Collections.ObjectModel.ObservableCollection<Recommendation>();

            Drivers();

            return new RecommendationComparer(false, true);
        }

        /// <summary>
        /// After the base step, every solution and every superseded solution is added with category
        /// None and OnlyInBase.
        /// </summary>
        protected override void AdditionalRecommendations()
        {
            base.AdditionalRecommendations();

            foreach (var si in Solutions.Items)
            {
                Add(si, ImagePal.RecommendationCategory.None, Common.TR.CompareResultType.OnlyInBase);
            }

            foreach (var si in Solutions.ItemsSuperseded)
            {
                Add(si, ImagePal.RecommendationCategory.None, Common.TR.CompareResultType.OnlyInBase);
            }
        }

        /// <summary>
        /// Mirrors Devices, except there is no move to the Accessories category and the solution is
        /// not read back.
        /// </summary>
        protected void Drivers()
        {
            RecommendationType recommendation;

            foreach (System.Data.DataRow dr in InfoDevices.DT.Rows)
            {
                var component = dr["FriendlyName"].ToString();
                var comments = dr["DriverVersionBase"].ToString();
                var r = new Recommendation(dr, RecommendationCategory.Drivers, component, comments, false);

                recommendation = (RecommendationType)dr["Recommendation"];
                r.Comments = dr["RecommendationComments"].ToString();
                r.TargetVersion = dr["DriverVersionTarget"].ToString();

                // Equal versions get the driver dates appended so the entries can be told apart.
                if (TRService.Default.CompareVersion(r.ReferenceVersion, r.TargetVersion, false) == 0)
                {
                    r.AddDatesToVersions(dr["DriverDateTarget"].ToString(), dr["DriverDateBase"].ToString());
                }

                SetupSoftpaqInfo(dr, r, true);
                
                r.SetIfCommentsCheckHPDotCom(recommendation, dr["DriverProviderBase"].ToString());

                if (RecommendationTypeMethods.IsAdd(recommendation))
                {
                    r.TargetVersion = Resources.Strings.NOT_INSTALLED;
                    r.SetCheckBox(recommendation);
                    r.ImageId = recommendation == RecommendationType.AddCritical ? Common.TR.CompareResultType.OnlyInBase : Common.TR.CompareResultType.BothDifferent;
                    OnNewRecommendation(r, recommendation);
                }
                else if (RecommendationTypeMethods.IsUpdate(recommendation))
                {
                    r.SetCheckBox(recommendation);
                    r.ImageId = recommendation == RecommendationType.UpdateCritical ? Common.TR.CompareResultType.OnlyInBase : Common.TR.CompareResultType.OnlyInTarget;
                    OnNewRecommendation(r, recommendation);
                }
                else if (!string.IsNullOrEmpty(r.SolutionText) || !string.IsNullOrEmpty(r.SolutionUriText))
                {
                    r.ImageId = (IXVEVO.ImageAssistant.ImagePal.Common.TR.CompareResultType)dr["CompareResultType"];
                    OnNewRecommendation(r, recommendation);
                }
            }
        }
    }
}
