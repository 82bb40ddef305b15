/*
 * Wraps a Microsoft KB article as a solution. The id is normalised, the title is folded into the
 * name, the link becomes the URL, and attaching it sets the recommendation's comments.
 */
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Reports;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using System;
using System.IO.Compression;
using static IXVEVO.ImageAssistant.ImagePal.Common.KnowledgeBase;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class SolutionMSKB : SolutionCustom
    {
        public SolutionMSKB(string kbId, string title, string kbLink, Solution.DownloadDelegate downloader=null, Solution.CreateReportDelegate report=null)
            : base(SolutionType.MSKB, downloader, report)
        {
            // Upper-cased, then trimmed: " kb123 " becomes "KB123". A null kbId throws.
            this.Info.Id = kbId.ToUpper().Trim();
            this.Info.Name = this.Info.Id;

            if (!string.IsNullOrEmpty(title))
            {
                // With id "KB123" and title "Fix", the name becomes "KB123: Fix". Without a title
                // it stays "KB123".
                this.Info.Name = string.Format("{0}: {1}", Info.Name, title);
            }

            this.Info.Url = kbLink;
            this.Info.Version = Strings.NOT_APPLICABLE;
        }

        public override void AttachTo(Recommendation recommendation) 
        {
            base.AttachTo(recommendation);
            // Runs after the base attach. A null recommendation throws on this assignment.
            recommendation.Comments = Strings.MICROSOFT_UPDATE_RECOMMENDED;
        }
    }
}
