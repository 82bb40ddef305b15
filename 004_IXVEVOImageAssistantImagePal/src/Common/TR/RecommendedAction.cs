namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    /// <summary>
    /// Action the software analysis stores in the "Recommendation" column; read back as a RecommendationType.
    /// </summary>
    public enum RecommendedAction
    {
        Add = RecommendationType.AddRecommended,
        Remove = RecommendationType.RemoveRecommended,
        CriticalInstall = RecommendationType.AddCritical,
        CriticalRemove = RecommendationType.RemoveCritical,
        CriticalUpdate = RecommendationType.UpdateCritical
    }
}
