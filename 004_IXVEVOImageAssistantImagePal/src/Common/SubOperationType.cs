/*
 * Names the steps of an analysis operation: initialization, capture, comparison, downloads,
 * softpaq extraction and install, and its end.
 */
namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    public enum SubOperationType
    {
        Unknown,
        Initialize,
        BeginAnalyze,
        Capture,
        Compare,
        DownloadKnowledgeBase,
        DownloadReferenceFile,
        DownloadSoftpaq,
        ExtractSoftpaq,
        InstallSoftpaq,
        EndAnalyze
    }
}
