/*
 * Builds a JSON report in memory as a tree of private data classes rooted at HPIAReport, and Save
 * writes it to a file. Each Add method fills one section from data the caller passes in or from
 * TRService.Default. Calling the same method again replaces that section. The Add methods can run
 * in any order before Save. Any section that was never added stays null and is left out of the
 * JSON, because Save ignores null values.
 */
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
	class ResultsJSON
	{
		/// <summary>
		/// The constructor creates the HPIA node up front, so every Add method can assign its
		/// section without a null check.
		/// </summary>
		private HPIAReport report;
		/// <summary>
		/// Format version of the report, written into Metadata separately from the tool's own
		/// assembly version.
		/// </summary>
		private const int VERSION = 1;

		public ResultsJSON()
		{
			report = new HPIAReport
			{
				HPIA = new HPIA()
			};
		}

		public void AddMetadata()
		{
			var version = Assembly.GetExecutingAssembly().GetName().Version;

			report.HPIA.Metadata = new ReportMetadata
			{
				Version = VERSION.ToString(),
				ToolVersion = $"{version.Major}." + $"{version.Minor}." + $"{version.Build}",
				DateCreated = DateTime.Now.ToString("yyyy-MM-dd"),
			};
		}

		public void AddCaptureInfo(string targetImage, string referenceImage)
		{
			// XML special characters in the paths are replaced with entities before storing, so
			// "a&b" is stored as "a&amp;b" inside the JSON string.
			var targetImageEscaped = SecurityElement.Escape(targetImage);
			var referenceImageEscaped = SecurityElement.Escape(referenceImage);

			// The last-modified dates come from the shared TRService.Default, not from the
			// parameters, so its general info for both images must already be loaded.
			report.HPIA.CaptureInfo = new CaptureInfo
			{
				TargetImage = targetImageEscaped,
				TargetImageLastModified = TRService.Default.TargetGeneralInfo.DateLastModified,
				ReferenceImage = referenceImageEscaped,
				ReferenceImageLastModified = TRService.Default.ReferenceGeneralInfo.DateLastModified,
			};
		}

		/// <summary>
		/// Each enum is stored as its member name, not its number.
		/// </summary>
		public void AddOverallResults(CompareResultOverallType overallQuality, CompareResultOverallType overallSecurity)
		{
			report.HPIA.OverallResults = new OverallResults
			{
				OverallHealth = overallQuality.ToString(),
				OverallSecurity = overallSecurity.ToString(),
			};
		}

		/// <summary>
		/// A field-by-field copy that renames some fields for the report: Ram becomes TotalMemory
		/// and OsBits becomes OSArchitecture.
		/// </summary>
		public void AddSystemInfo(TRSystemInfo.SummaryDisplay summaryDisplay)
		{
			report.HPIA.SystemInfo = new SystemInfo
			{
				ComputerName = summaryDisplay.ComputerName,
				ProductName = summaryDisplay.ProductName,
				SystemID = summaryDisplay.SystemId,
				SerialNumber = summaryDisplay.SerialNumber,
				BIOSVersion = summaryDisplay.BiosVersion,
				BIOSDate = summaryDisplay.BiosDate,
				TotalMemory = summaryDisplay.Ram,
				OSDescription = summaryDisplay.OsDescription,
				OSVersion = summaryDisplay.OsVersion,
				OSArchitecture = summaryDisplay.OsBits,
				ServicePack = summaryDisplay.OsServicePack,
			};
		}

		public void AddSecuritySummary(TRSecurityCenter.SummaryDisplay summaryDisplay)
		{
			report.HPIA.SecuritySummary = new SecuritySummary
			{
				WindowsSecuritySummary = new WindowsSecuritySummary 
				{
					AntiVirus = summaryDisplay.AntiVirusStateAndStatus,
					AntiSpyware = summaryDisplay.AntiSpywareStateAndStatus,
					Firewall = summaryDisplay.FirewallState,
					Certificates = summaryDisplay.CertificatesState,
				},
				BIOSSecuritySummary = new BIOSSecuritySummary 
				{
					SetupPassword = summaryDisplay.BIOSSetupPasswordState,
				}
			};
		}

		public void AddBIOSSettingsSummary(TRBIOSSettings.SummaryDisplay summaryDisplay)
		{
			report.HPIA.BIOSSettingsSummary = new BIOSSettingsSummary
			{
				Mismatched = summaryDisplay.MismatchedCount,
				Added = summaryDisplay.AddedSettingCount,
				Missing = summaryDisplay.MissingSettingCount,
			};
		}

		/// <summary>
		/// Recommended holds the count of missing recommendations; OutOfDate holds the count of
		/// recommendations that are out of date.
		/// </summary>
		public void AddDriverSummary(TRDevices.SummaryDisplay summaryDisplay)
		{
			report.HPIA.DriverSummary = new DriverSummary
			{
				Recommended = summaryDisplay.MissingRecommendationsCount,
				OutOfDate = summaryDisplay.OutOfDateRecommendationsCount,
			};
		}

		public void AddSoftwareSummary(TRSoftwareInstalled.SummaryDisplay summaryDisplay)
		{
			report.HPIA.SoftwareSummary = new SoftwareSummary
			{
				Recommended = summaryDisplay.MissingRecommendationsCount,
				OutOfDate = summaryDisplay.OutOfDateRecommendationsCount,
			};
		}

		public void AddFirmwareSummary(TRFirmware.SummaryDisplay summaryDisplay)
		{
			report.HPIA.FirmwareSummary = new FirmwareSummary
			{
				OutOfDate = summaryDisplay.OutOfDateRecommendationsCount,
			};
		}

		/// <summary>
		/// With no Recommendations or no ItemsView this returns early, so the section stays as it
		/// was. Otherwise a new dictionary replaces any earlier one. Recommendations are grouped by
		/// Category and keep the order of ItemsView within each group. Items rejected by
		/// IncludeInRecommendations are skipped.
		/// </summary>
		public void AddRecommendations(Recommendations recs)
		{
			if (recs == null || recs.ItemsView == null)
				return;
			report.HPIA.ReportRecommendations = new Dictionary<string, List<ReportRecommendation>>();
			foreach (Recommendation rec in recs.ItemsView)
			{
				if (!recs.IncludeInRecommendations(rec)) continue;
				var reportRecommendation = new ReportRecommendation
				{
					TargetComponent = rec.Component,
					TargetVersion = rec.TargetVersion,
					ReferenceVersion = rec.ReferenceVersion,
					Comments = rec.Comments,
				};
				// The solution block is added only when SolutionUriText is non-empty. Its Version
				// reuses the recommendation's ReferenceVersion, and the two compliance flags
				// become "True" or "False" depending on whether their UI element is Visible.
				if (rec.SolutionUriText != string.Empty)
				{
					reportRecommendation.ReportSolution = new ReportSolution
					{
						Id = rec.SolutionUriText,
						Name = rec.SoftpaqName,
						Version = rec.ReferenceVersion,
						SSMCompliant = rec.SoftpaqSSMCompliantVisibility == System.Windows.Visibility.Visible ? "True" : "False",
						DPBCompliant = rec.SoftpaqDPBCompliantVisibility == System.Windows.Visibility.Visible ? "True" : "False",
						Url = rec.SolutionUri,
						ReleaseNotesUrl = rec.SolutionReleaseNotesUri,
						CvaUrl = rec.SolutionCVAUri,
					};
				}
				if (rec.Dependencies != null)
				{
					reportRecommendation.Dependencies = ExpandDependencies(rec.Dependencies);
				}
				// A category's list is created the first time that category appears, so later
				// items are appended to the same list.
				if (!report.HPIA.ReportRecommendations.ContainsKey(rec.Category))
				{
					report.HPIA.ReportRecommendations[rec.Category] = new List<ReportRecommendation>();
				}
				report.HPIA.ReportRecommendations[rec.Category].Add(reportRecommendation);
			}
		}

		/// <summary>
		/// Copies the dependency tree depth-first and keeps the input order. A child list is built
		/// only when a node's Dependencies is non-null; an empty child collection produces an empty
		/// list, which is written as [] rather than left out.
		/// </summary>
		private List<Dependency> ExpandDependencies(IComponentDependency[] deps)
		{
			var dependencies = new List<Dependency>();

			foreach (var dep in deps)
			{
				var dependency = new Dependency
				{
					Name = dep.DisplayName,
					Link = dep.DisplayNameLink,
					DependencyMet = dep.IsMet.ToString(),
				};

				if (dep.Dependencies != null)
				{
					dependency.Dependencies = ExpandDependencies(dep.Dependencies.ToArray());
				}

				dependencies.Add(dependency);
			}

			return dependencies;
		}

		public void Save(string filename)
		{
			// NullValueHandling.Ignore drops unset sections and fields, such as a missing
			// ReportSolution. ReferenceLoopHandling.Serialize makes Json.NET write repeated
			// references out again instead of raising a loop error.
			var json = JsonConvert.SerializeObject(report, Formatting.Indented, new JsonSerializerSettings() 
			{ 
				NullValueHandling = NullValueHandling.Ignore, 
				ReferenceLoopHandling = ReferenceLoopHandling.Serialize 
			});
			// Any existing file at this path is overwritten.
			File.WriteAllText(filename, json);
		}

		/// <summary>
		/// The property names of these private classes become the JSON key names, so renaming a
		/// property changes the report format. The root object has a single "HPIA" key.
		/// </summary>
		private class HPIAReport
		{
			public HPIA HPIA { get; set; }
		}

		private class HPIA
		{
			public ReportMetadata Metadata { get; set; }
			public CaptureInfo CaptureInfo { get; set; }
			public OverallResults OverallResults { get; set; }
			public SystemInfo SystemInfo { get; set; }
			public SecuritySummary SecuritySummary { get; set; }
			public BIOSSettingsSummary BIOSSettingsSummary { get; set; }
			public DriverSummary DriverSummary { get; set; }
			public SoftwareSummary SoftwareSummary { get; set; }
			public FirmwareSummary FirmwareSummary { get; set; }
			/// <summary>
			/// The category names become keys of a JSON object, and each key maps to an array of
			/// recommendations.
			/// </summary>
			public Dictionary<string, List<ReportRecommendation>> ReportRecommendations { get; set; }
		}

		private class ReportMetadata
		{
			public string Version { get; set; }
			public string ToolVersion { get; set; }
			public string DateCreated { get; set; }
		}

		private class CaptureInfo
		{
			public string TargetImage { get; set; }
			public string TargetImageLastModified { get; set; }
			public string ReferenceImage { get; set; }
			public string ReferenceImageLastModified { get; set; }
		}

		private class OverallResults
		{
			public string OverallHealth { get; set; }
			public string OverallSecurity { get; set; }
		}

		private class SystemInfo
		{
			public string ComputerName { get; set; }
			public string ProductName { get; set; }
			public string SystemID { get; set; }
			public string SerialNumber { get; set; }
			public string BIOSVersion { get; set; }
			public string BIOSDate { get; set; }
			public string TotalMemory { get; set; }
			public string OSDescription { get; set; }
			public string OSVersion { get; set; }
			public string OSArchitecture { get; set; }
			public string ServicePack { get; set; }
		}

		private class SecuritySummary
		{
			public WindowsSecuritySummary WindowsSecuritySummary { get; set; }
			public BIOSSecuritySummary BIOSSecuritySummary { get; set; }
		}

		private class WindowsSecuritySummary
		{
			public string AntiVirus { get; set; }
			public string AntiSpyware { get; set; }
			public string Firewall { get; set; }
			public string Certificates { get; set; }
		}

		private class BIOSSecuritySummary
		{
			public string SetupPassword { get; set; }
		}

		private class BIOSSettingsSummary
		{
			public string Mismatched { get; set; }
			public string Added { get; set; }
			public string Missing { get; set; }
		}

		private class DriverSummary
		{
			public string Recommended { get; set; }
			public string OutOfDate { get; set; }
		}

		private class SoftwareSummary
		{
			public string Recommended { get; set; }
			public string OutOfDate { get; set; }
		}

		private class FirmwareSummary
		{
			public string OutOfDate { get; set; }
		}

		private class ReportRecommendation
		{
			public string TargetComponent { get; set; }
			public string TargetVersion { get; set; }
			public string ReferenceVersion { get; set; }
			public string Comments { get; set; }
			public ReportSolution ReportSolution { get; set; }
			public List<Dependency> Dependencies { get; set; }
		}

		private class ReportSolution
		{
			public string Id { get; set; }
			public string Name { get; set; }
			public string Version { get; set; }
			/// <summary>
			/// Each compliance flag holds the text "True" or "False" set by AddRecommendations.
			/// </summary>
			public string SSMCompliant { get; set; }
			public string DPBCompliant { get; set; }
			public string Url { get; set; }
			public string ReleaseNotesUrl { get; set; }
			public string CvaUrl { get; set; }
		}

		private class Dependency
		{
			public string Name { get; set; }
			public string Link { get; set; }
			public string DependencyMet { get; set; }
			/// <summary>
			/// Nested dependencies use the same shape at every level, filled in recursively by
			/// ExpandDependencies.
			/// </summary>
			public List<Dependency> Dependencies { get; set; }
		}
	}
}
