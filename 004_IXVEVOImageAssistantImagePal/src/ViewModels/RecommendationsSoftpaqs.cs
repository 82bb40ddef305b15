/*
 * Softpaq-download variant of the analysis recommendations. SetInfo only resets Items and runs no
 * category builder. AdditionalRecommendations, after the base additions, adds each current and
 * each superseded solution with category None and result OnlyInBase. Every item that has a
 * DataContext row passes IncludeInRecommendations, whatever its result type.
 */
namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class RecommendationsSoftpaqs : RecommendationsAnalysis
    {
        public RecommendationsSoftpaqs(bool useFTP, bool useAWS) : base(useFTP, useAWS)
        {
            Workflow = Common.TR.WorkFlowType.DownloadSoftpaqs;
        }

        public override RecommendationComparer SetInfo()
        {
            Items = new System.Collections.ObjectModel.ObservableCollection<Recommendation>();

            // The comparer flags are the reverse of the analysis class's (true, false).
            return new RecommendationComparer(false, true);
        }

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

        public override bool IncludeInRecommendations(object item)
        {
            Recommendation recommendation = (Recommendation)item;
            return (recommendation != null && recommendation.DataContext != null);
        }

    }

}
