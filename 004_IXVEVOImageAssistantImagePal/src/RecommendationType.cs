namespace IXVEVO.ImageAssistant.ImagePal
{
    /// <summary>
    /// Recommendation stored as int in the "Recommendation" column of the TR tables and read back by the Recommendations classes.
    /// The analysers write the older names (Add, Download, Critical...), the Recommendations classes read the Add/Update/Remove
    /// names, so each older name has the value of the recommendation it stands for. Unknown is the default value 0, which a
    /// type left unset in Recommendations.json reads back as, and None, which ToRecommendationType gives an unmapped state.
    /// </summary>
    public enum RecommendationType
    {
        None = 0,
        Unknown = 0,
        Informational = 2,
        AddRecommended = 3,
        AddCritical = 4,
        UpdateRecommended = 5,
        UpdateCritical = 6,
        RemoveRecommended = 7,
        RemoveCritical = 8,

        Recommended = AddRecommended,
        Add = AddRecommended,
        Critical = AddCritical,
        CriticalAdd = AddCritical,
        Download = UpdateRecommended,
        OutOfDate = UpdateRecommended,
        CriticalDownload = UpdateCritical,
        CriticalOutOfDate = UpdateCritical,
        CriticalUpdate = UpdateCritical
    }
}
