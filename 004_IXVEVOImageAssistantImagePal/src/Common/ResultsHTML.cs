using System.IO;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
	/// <summary>
	/// Class used to create HTML results report
	/// </summary>
	public class ResultsHTML : ReportHTML
	{
		public ResultsHTML(FileStream fs)
			: base(fs)
		{
		}

		/// <summary>
		/// Add the standard configuration sources list
		/// </summary>
		/// <param name="targetLabel">Label to use for target configuration</param>
		/// <param name="targetConfig">Target information file selected</param>
		/// <param name="baseLabel">Label to use for baseline</param>
		/// <param name="baseConfig">Reference information file selected, probabaly SoftPaq repository</param>
		public void ConfigurationSources(string targetLabel, string targetConfig, string baseLabel, string baseConfig)
		{
			// Only the two paths pass through SecurityElement.Escape; the labels and the
			// last-modified dates go into the table as they are.
			targetConfig = System.Security.SecurityElement.Escape(targetConfig);
			baseConfig   = System.Security.SecurityElement.Escape(baseConfig);

			string targetModDate = string.Empty;
			string baseModDate   = string.Empty;

			// Formatting runs in two passes. This one wraps the localized format in the span, and
			// the later string.Format calls fill its {0} with the date. Strings.LAST_MODIFIED_FMT
			// needs a {0} for the date to appear, and literal braces in it can make the second
			// pass throw FormatException.
			string modDateTitle  = string.Format(" <span class=\"lastModified\">({0})</span>", Strings.LAST_MODIFIED_FMT);

			// A null or empty date leaves the suffix empty, so the row shows only the path.
			if (!string.IsNullOrEmpty(TR.TRService.Default.TargetGeneralInfo.DateLastModified))
			{
				targetModDate = string.Format(modDateTitle, TR.TRService.Default.TargetGeneralInfo.DateLastModified);
			}
			if (!string.IsNullOrEmpty(TR.TRService.Default.ReferenceGeneralInfo.DateLastModified))
			{
				baseModDate = string.Format(modDateTitle, TR.TRService.Default.ReferenceGeneralInfo.DateLastModified);
			}

			StartResourcesTable(); // Configuration
			AddResourcesTableRow(targetLabel, targetConfig + targetModDate, "");
			AddResourcesTableRow(baseLabel, baseConfig + baseModDate, "");
			EndResourcesTable();
		}

		/// <summary>
		/// Add the overall evaluation results table
		/// </summary>
		/// <param name="health">The system health evaluation score of target</param>
		/// <param name="security">The system security evaluation score of target</param>
		public void OverallResults(CompareResultOverallType health, CompareResultOverallType security)
		{
			// Any value other than Warning or Error is reported as good. The security score below
			// follows the same rule.
			string healthEvalString = ReportHTML.ITEM_GOOD;
			if (health == CompareResultOverallType.Warning)
			{
				healthEvalString = ReportHTML.ITEM_WARNING;
			}
			else if (health == CompareResultOverallType.Error)
			{
				healthEvalString = ReportHTML.ITEM_ERROR;
			}

			string securityEvalString = ReportHTML.ITEM_GOOD;
			if (security == CompareResultOverallType.Warning)
			{
				securityEvalString = ReportHTML.ITEM_WARNING;
			}
			else if (security == CompareResultOverallType.Error)
			{
				securityEvalString = ReportHTML.ITEM_ERROR;
			}

			StartResourcesTable(); // Overall Results
			// Both rows carry the same glyph. Only the third argument, the evaluation string,
			// differs between good, warning and error.
			AddResourcesTableRow(Strings.LABEL_OVERALL_HEALTH,   "&#x2B24;", healthEvalString);
			AddResourcesTableRow(Strings.LABEL_OVERALL_SECURITY, "&#x2B24;", securityEvalString);
			EndResourcesTable();
		}
	}
}
