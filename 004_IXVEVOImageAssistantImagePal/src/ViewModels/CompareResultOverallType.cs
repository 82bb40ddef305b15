namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// Overall result of an analysis part; ordered, since a result is only ever raised (Good &lt; Warning &lt; Error).
    /// </summary>
    public enum CompareResultOverallType
    {
        NotCompared,
        Good,
        Warning,
        Error
    }
}
