/*
 * Kinds of workflow; the summaries treat OSMigration differently from the others.
 */
namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    public enum WorkFlowType
    {
        Unknown,
        NotSet,
        None,
        AnalyzeImage,
        OSMigration,
        DownloadSoftpaqs,
        DriverPack
    }
}
