using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;

using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
	/// <summary>
	/// Class used to create XML results report
	/// </summary>
	public class ResultsXML : ReportXML
	{
		public ResultsXML() 
		{ 

		}

		/// <summary>
		/// Save the basic information of the comparison operation
		/// </summary>
		/// <param name="targetImage">Target information file selected</param>
		/// <param name="referenceImage">Reference information file selected, probabaly SoftPaq repository</param>
		public void AddCaptureInfo(string targetImage, string referenceImage)
		{
			// Only the image paths are escaped; the last-modified dates are passed to AddNode as
			// read from TRService.Default.
			string targetImageClean  = System.Security.SecurityElement.Escape(targetImage);
			string referenceImageClean = System.Security.SecurityElement.Escape(referenceImage);
			AddNode(RootNode, "TargetImage", targetImageClean);
			AddNode(RootNode, "TargetImageLastModified", TR.TRService.Default.TargetGeneralInfo.DateLastModified);

			AddNode(RootNode, "ReferenceImage", referenceImageClean);
			AddNode(RootNode, "ReferenceImageLastModified", TR.TRService.Default.ReferenceGeneralInfo.DateLastModified);
		}

		/// <summary>
		/// Save the overall health and security analysis results
		/// </summary>
		/// <param name="overallQuality">Health or quality of target as evaluated</param>
		/// <param name="overallSecurity">Security of target as evaluated</param>
		public void AddOverallResults(CompareResultOverallType overallQuality, CompareResultOverallType overallSecurity)
		{
			// Enum member names are written as text, so renaming a CompareResultOverallType member
			// changes the report content.
			AddNode(RootNode, "OverallHealth", overallQuality.ToString());
			AddNode(RootNode, "OverallSeurity", overallSecurity.ToString());
		}

		/// <summary>
		/// Save the basic target information
		/// </summary>
		/// <param name="summaryDisplay">Summarized system information results</param>
		public void AddSystemInfo(TRSystemInfo.SummaryDisplay summaryDisplay)
		{
			XmlNode mainNode = AddNode(RootNode, "SystemInfo");

			XmlNode sysNode     = AddNode(mainNode, "System");
			AddNode(sysNode     , "ComputerName"     , summaryDisplay.ComputerName);
			AddNode(sysNode     , "ProductName"      , summaryDisplay.ProductName);
			AddNode(sysNode     , "SystemID"         , summaryDisplay.SystemId);
			AddNode(sysNode     , "SerialNumber"     , summaryDisplay.SerialNumber);
			AddNode(sysNode     , "BIOSVersion"      , summaryDisplay.BiosVersion);
			AddNode(sysNode     , "BIOSDate"         , summaryDisplay.BiosDate);
			AddNode(sysNode     , "TotalMemory"      , summaryDisplay.Ram);
			AddNode(sysNode     , "OSDescription"    , summaryDisplay.OsDescription);
			AddNode(sysNode     , "OSVersion"        , summaryDisplay.OsVersion);
			AddNode(sysNode     , "OSArchitecture"   , summaryDisplay.OsBits);
			AddNode(sysNode     , "ServicePack"      , summaryDisplay.OsServicePack);
		}

		/// <summary>
		/// Gets the summary XmlNode
		/// </summary>
		/// <remarks>
		/// If it does not already exist, it will be added
		/// </remarks>
		public XmlNode SummaryNode
		{
			get
			{
				// The relative XPath looks only at direct children of RootNode. All summary
				// sections therefore share one Summary element, created on first access.
				XmlNode rv = RootNode.SelectSingleNode("Summary");
				if (rv == null)
				{
					rv = AddNode(RootNode, "Summary");
				}
				return rv;
			}
		}

		/// <summary>
		/// Save the compare summary of security settings
		/// </summary>
		/// <param name="summaryDisplay">Summarized results of security settings comparison</param>
		public void AddSecuritySummary(TRSecurityCenter.SummaryDisplay summaryDisplay)
		{			
			// Each call appends a new Security element, so calling it twice yields two sibling
			// sections rather than replacing the first. The other summary adders behave the same
			// way.
			XmlNode securityNode = AddNode(SummaryNode, "Security");

			XmlNode winSecNode = AddNode(securityNode, "Windows");
			AddNode(winSecNode  , "AntiVirus"        , summaryDisplay.AntiVirusStateAndStatus);
			AddNode(winSecNode  , "AntiSpyware"      , summaryDisplay.AntiSpywareStateAndStatus);
			AddNode(winSecNode  , "Firewall"         , summaryDisplay.FirewallState);
			AddNode(winSecNode  , "Certificates"     , summaryDisplay.CertificatesState);

			XmlNode biosSecNode = AddNode(securityNode, "BIOS");
			AddNode(biosSecNode , "SetupPassword"    , summaryDisplay.BIOSSetupPasswordState);
		}

		/// <summary>
		/// Save the compare summary of BIOS settings
		/// </summary>
		/// <param name="summaryDisplay">Summarized results of BIOS settings comparison</param>
		public void AddBIOSSettingsSummary(TRBIOSSettings.SummaryDisplay summaryDisplay)
		{
			XmlNode biosNode = AddNode(SummaryNode, "BIOSSettings");
			AddNode(biosNode, "Mismatched", summaryDisplay.MismatchedCount);
			AddNode(biosNode, "Added"     , summaryDisplay.AddedSettingCount);
			AddNode(biosNode, "Missing"   , summaryDisplay.MissingSettingCount);
		}

		/// <summary>
		/// Save the compare summary of device drivers
		/// </summary>
		/// <param name="summaryDisplay">Summarized results of driver comparison</param>
		public void AddDriverSummary(TRDevices.SummaryDisplay summaryDisplay)
		{
			XmlNode driverNode = AddNode(SummaryNode, "Drivers");
			AddNode(driverNode, "Recommended"  , summaryDisplay.MissingRecommendationsCount);
			AddNode(driverNode, "OutOfDate"    , summaryDisplay.OutOfDateRecommendationsCount);
		}

		/// <summary>
		/// Save the compare summary of installed software
		/// </summary>
		/// <param name="summaryDisplay">Summarized results of installed software comparison</param>
		public void AddSoftwareSummary(TRSoftwareInstalled.SummaryDisplay summaryDisplay)
		{
			XmlNode driverNode = AddNode(SummaryNode, "Software");
			AddNode(driverNode, "Recommended"  , summaryDisplay.MissingRecommendationsCount);
			AddNode(driverNode, "OutOfDate"    , summaryDisplay.OutOfDateRecommendationsCount);
		}

		/// <summary>
		/// Save the compare summary of system firmwares
		/// </summary>
		/// <param name="summaryDisplay">Summarized results of system firmware comparison</param>
		public void AddFirmwareSummary(TRFirmware.SummaryDisplay summaryDisplay)
		{
			XmlNode driverNode = AddNode(SummaryNode, "Firmware");
			AddNode(driverNode, "OutOfDate", summaryDisplay.OutOfDateRecommendationsCount);
		}

		/// <summary>
		/// Writes a Dependencies element under parentNode and recurses into each dependency's own
		/// list, so the XML nesting mirrors the dependency tree. deps must be non-null, and an
		/// empty array still produces an empty Dependencies element. The recursion has no depth
		/// limit, so the dependencies must not form a cycle.
		/// </summary>
		public void AddDependencies(XmlNode parentNode, IComponentDependency[] deps)
		{
			XmlNode depsNode = AddNode(parentNode, "Dependencies");

			foreach (IComponentDependency dep in deps)
			{
				XmlNode node = AddNode(depsNode, "Dependency");
				AddNode(node, "Name", dep.DisplayName);
				AddNode(node, "Link", dep.DisplayNameLink);
				AddNode(node, "DependencyMet", dep.IsMet.ToString());
				// A null list means no sub-dependencies and ends the recursion on this branch.
				if (dep.Dependencies != null)
				{
					AddDependencies(node, dep.Dependencies.ToArray());
				}
			}
		}

		/// <summary>
		/// Save the recommendation list results
		/// </summary>
		/// <param name="recs">List of recommendations</param>
		public void AddRecommendations(Recommendations recs)
		{
			// With no recommendations, no Recommendations element is written at all.
			if (recs == null || recs.ItemsView == null)
			{
				return;
			}

			XmlNode mainNode = AddNode(RootNode, "Recommendations");
			foreach (Recommendation rec in recs.ItemsView)
			{
				// Items rejected by IncludeInRecommendations leave nothing in the XML.
				if (!recs.IncludeInRecommendations(rec))
				{	// Skip this one
					continue;
				}

				// Get the category node
				XmlNode catNode = mainNode.SelectSingleNode(rec.CategoryInt.ToString());
				if (catNode == null)
				{
					catNode = AddNode(mainNode, rec.CategoryInt.ToString());
				}

				// Create target system component node
				XmlNode recNode = AddNode(catNode   , "Recommendation");
				AddNode(recNode     , "TargetComponent" , rec.Component); 
				AddNode(recNode     , "TargetVersion"   , rec.TargetVersion);
				AddNode(recNode     , "ReferenceVersion", rec.ReferenceVersion);
				AddNode(recNode     , "Comments"        , rec.Comments);

				// Create Solution node
				XmlNode solutionNode = AddNode(recNode      , "Solution");
				// Only an exactly empty SolutionUriText omits the Softpaq element. The Solution
				// element above is always written, even when it stays empty.
				if (rec.SolutionUriText != string.Empty)
				{
					XmlNode sp = AddNode(solutionNode     , "Softpaq");
					AddNode(sp, "Id"               , rec.SolutionUriText);
					AddNode(sp, "Name"             , rec.SoftpaqName);
					// The Softpaq version is the recommendation's reference version, not a
					// separate field.
					AddNode(sp, "Version"          , rec.ReferenceVersion);
					// Hidden and Collapsed both map to "False"; only Visible counts as compliant.
					AddNode(sp, "SSMCompliant"     , rec.SoftpaqSSMCompliantVisibility == System.Windows.Visibility.Visible ? "True" : "False");
					AddNode(sp, "DPBCompliant"     , rec.SoftpaqDPBCompliantVisibility == System.Windows.Visibility.Visible ? "True" : "False");
					AddNode(sp, "Url"              , rec.SolutionUri);
					AddNode(sp, "ReleaseNotesUrl"  , rec.SolutionReleaseNotesUri);
					AddNode(sp, "CvaUrl"           , rec.SolutionCVAUri);
				}

				// Create Dependency node
				if (rec.Dependencies != null)
				{
					AddDependencies(recNode, rec.Dependencies.ToArray());
				}
			}
		}
	}
}
