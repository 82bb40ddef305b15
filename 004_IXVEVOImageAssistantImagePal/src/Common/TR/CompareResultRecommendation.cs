namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    /// <summary>
    /// Recommendation the security analysis stores in the "Recommendation" column; read back as a RecommendationType.
    /// </summary>
    public enum CompareResultRecommendation
    {
        None = RecommendationType.None,
        Recommended = RecommendationType.UpdateRecommended
    }
}
