/*
 * Custom solutions built on the softpaq type. One constructor forwards an id, name, reference
 * version and delegates, tagged Custom. The other forwards only a type and delegates, for
 * subclasses.
 */
namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class SolutionCustom : SolutionSoftpaq
    {
        public SolutionCustom(string solId, string name, string referenceVersion, Solution.DownloadDelegate downloader = null, Solution.CreateReportDelegate report = null)
            : base(solId, name, referenceVersion, downloader, report, Solution.SolutionType.Custom)
        {
        }

        public SolutionCustom(Solution.SolutionType solutionType, Solution.DownloadDelegate downloader = null, Solution.CreateReportDelegate report = null)
            : base(solutionType, null, downloader, report)
        {
        }
    }

}
