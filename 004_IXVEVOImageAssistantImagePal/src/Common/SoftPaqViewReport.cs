/*
 * Gathers the results of a device analysis into one in-memory report and writes that report as
 * indented JSON or as XML. SetOverallData, or SetMinimalData on its own, fills the header from the
 * operation name, the process exit code and the WMI helper's last-operation values.
 * AddRecommendations then rebuilds the recommendation set from the visible, filtered
 * recommendations. Each entry is keyed by a SHA-256 hex digest of its SoftPaq identifier.
 * SetMinimalData must run before AddRecommendations, because AddRecommendations calls Equals on
 * HPIAOperation. Both writers read the same _data.
 */
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Security.Cryptography;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    class SoftPaqViewReport
    {
        /// <summary>
        /// return the data which will create the json format results of device analysis report.
        /// </summary>
        private HppaData _data;

        /// <summary>
        /// Created once per report, so every WriteAsXml call on this instance adds its nodes under
        /// the same root.
        /// </summary>
        private ReportXML _xml = new ReportXML();

        public SoftPaqViewReport()
        {
            // Creating HPIA here lets the setters assign its fields without a null check.
            _data = new HppaData();
            _data.HPIA = new HPIA();
        }

        /// <summary>
        /// Builds on SetMinimalData, then adds the health code, the BIOS setup security text and a
        /// timestamp whose K specifier appends the local offset, because DateTime.Now has Local
        /// kind.
        /// </summary>
        public void SetOverallData(CompareResultOverallType overallQuality, TRSecurityCenter securityCenter,string hpiaOperation, WmiProviderHelper helper)
        {
            SetMinimalData(hpiaOperation, helper);
            // Convert.ToInt32 on the enum gives its underlying integer, so the report holds a
            // number string rather than the member name.
            _data.HPIA.DeviceHealthCode = Convert.ToInt32(overallQuality).ToString();
            Brush biosStatus;
            // The Brush returned through out is not used by this report.
            _data.HPIA.BIOSSetupSecurity = securityCenter.GetBiosSetupSecurityState(out biosStatus, true);
            _data.HPIA.LastAnalyzedDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffffK");
        }            

        public void SetMinimalData(string hpiaOperation, WmiProviderHelper helper)
        {
            _data.HPIA.HPIAOperation = hpiaOperation;
            // Environment.ExitCode is read as it stands at this call, which is 0 unless something
            // in the process set it earlier.
            _data.HPIA.ExitCode = Environment.ExitCode.ToString();
            _data.HPIA.LastOperation = helper.LastOperation.ToString();
            _data.HPIA.LastOperationStatus = helper.LastOperationStatus.ToString();
            _data.HPIA.LastOperationStatusDesc = helper.LastOperationStatusDescription;
        }

        /// <summary>
        /// Null selections mean all, and null categories mean every category. An item is kept only
        /// if it is included, visible, selected (except for EndAnalyze), in a wanted category and
        /// chosen by the selections.
        /// </summary>
        public void AddRecommendations(SubOperationType operationType, Recommendations recommendations, RecommendationsAnalysis.SelectComponentsOption[] selections = null, RecommendationCategory[] categories = null)
        {
            // Returning early leaves any earlier Recommendations set unchanged, or null if none
            // was ever built.
            if (recommendations == null || recommendations.ItemsView == null)
            {
                return;
            }

            // Each call replaces the previous set instead of merging into it.
            _data.HPIA.Recommendations = new HashSet<RecommendedSoftPaqData>();

            foreach (Recommendation r in recommendations.ItemsView)
            {
                if (!recommendations.IncludeInRecommendations(r) || r.SolutionVisibility != Visibility.Visible)
                {
                    continue;
                }
                // For EndAnalyze every visible recommendation is reported; any other sub-operation
                // reports only the ones the user selected.
                if (operationType != SubOperationType.EndAnalyze && !r.IsSelected)
                {
                    continue;
                }

                string recommendationID = string.Empty;
                // Hashes the UTF-16LE bytes of SolutionUriText into 32 bytes, which become 64
                // lowercase hex characters. Equal texts always give equal IDs, and equality in the
                // set relies on this. SolutionUriText must not be null, because Encoding.GetBytes
                // throws on null.
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] inByteArray = Encoding.Unicode.GetBytes(r.SolutionUriText);
                    byte[] outByteArray = sha256.ComputeHash(inByteArray);
                    foreach (byte singleByte in outByteArray)
                    {
                        recommendationID += string.Format("{0:x2}", singleByte);
                    }
                }

                // The HashSet drops duplicates when several advisories share an ObjectName.
                HashSet<string> sources = new HashSet<string>();
                if (r.Advisories != null)
                {
                    foreach (CDSPlusDoc advisory in r.Advisories)
                    {
                        sources.Add(advisory.ObjectName);
                    }
                }

                RecommendedSoftPaqData newRecommendedSoftPaq = new RecommendedSoftPaqData()
                {
                    RecommendationId = recommendationID,
                    Name = r.SoftpaqName,
                    SoftPaqID = r.SolutionUriText,
                    SSMCompliant = r.SoftpaqSSMCompliantVisibility == Visibility.Visible ? "True" : "False",
                    DPBCompliant = r.SoftpaqDPBCompliantVisibility == Visibility.Visible ? "True" : "False",
                    Url = r.SolutionUri,
                    ReleaseNotesUrl = r.SolutionReleaseNotesUri,
                    MetadataUrl = r.SolutionCVAUri,
                    Source = sources,
                    Comments = r.GetNameofKnownComments()
                };

                var sol = Solutions.GetSolution(r);
                newRecommendedSoftPaq.Severity = GetEnglishReleaseType(sol);
                newRecommendedSoftPaq.RecommendationValue = sol.Info.Version;

                // An exact, case-sensitive match; for any other operation the entry gets an empty
                // Remediation.
                if (_data.HPIA.HPIAOperation.Equals("Analyze Action Install"))
                {
                    newRecommendedSoftPaq.Remediation = new Remediation()
                    {
                        RemediationId = recommendationID,
                        Date = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffffK"),
                        Status = sol.InstallationStatus.ToString(),
                        ReturnCode = sol.InstallExitCode.ToString(),
                        ReturnDescription = GetErrorDescription(sol)
                    };
                }
                else
                {
                    // An empty Remediation has a null RemediationId, so WriteAsXml skips it and
                    // the JSON writer emits an empty object.
                    newRecommendedSoftPaq.Remediation = new Remediation();
                }

                // The category filter runs only after the entry is fully built, so excluded
                // categories still pass through the hashing and solution lookup.
                if (!IsApplicableCategory(categories, r))
                {
                    continue;
                }

                if (IsGetAllRecommendations(selections) || IsGetCriticalRecommendation(selections, r))
                {
                    // Replaces an entry with the same RecommendationId only when its status is
                    // INSTALL_UNKNOWN. HashSet.Add never overwrites, so if the earlier entry has
                    // any other status or a null status, the earlier one stays and the new one is
                    // dropped.
                    _data.HPIA.Recommendations.RemoveWhere(item => item.Equals(newRecommendedSoftPaq) && (item.Remediation.Status?.Equals(Solution.InstallStatus.INSTALL_UNKNOWN.ToString()) ?? false));
                    _data.HPIA.Recommendations.Add(newRecommendedSoftPaq);
                }
            }
        }

        /// <summary>
        /// Reached only when selections is non-null, because IsGetAllRecommendations returns true
        /// for null and the || stops evaluation there.
        /// </summary>
        private bool IsGetCriticalRecommendation(RecommendationsAnalysis.SelectComponentsOption[] selections, Recommendation r)
        {
            if (!selections.Contains(RecommendationsAnalysis.SelectComponentsOption.Critical))
            {
                return false;
            }

            // Critical selection covers the three critical types: add, update and remove.
            return r.RecommendationType == RecommendationType.AddCritical || r.RecommendationType == RecommendationType.UpdateCritical|| r.RecommendationType == RecommendationType.RemoveCritical;
        }

        private bool IsGetAllRecommendations(RecommendationsAnalysis.SelectComponentsOption[] selections)
        {
            // A null selections array is treated the same as an explicit All.
            return selections == null || selections.Contains(RecommendationsAnalysis.SelectComponentsOption.All);
        }

        private bool IsApplicableCategory(RecommendationCategory[] categories, Recommendation r)
        {
            return categories == null || categories.Contains(r.CategoryInt); // if category param is not set, then allow process all categories
        }

        /// <summary>
        /// Maps the localized release type to a fixed English token, comparing in the current
        /// culture and ignoring case. A null solution, a null release type or an unmatched value
        /// yields an empty string.
        /// </summary>
        private string GetEnglishReleaseType(SolutionSoftpaq sol)
        {
            if (sol != null && sol.Info?.ReleaseType != null)
            {
                if (sol.Info.ReleaseType.Equals(Strings.CRITICAL, StringComparison.CurrentCultureIgnoreCase))
                {
                    return "CRITICAL";
                }
                if (sol.Info.ReleaseType.Equals(Strings.RECOMMENDED, StringComparison.CurrentCultureIgnoreCase))
                {
                    return "RECOMMENDED";
                }
                if (sol.Info.ReleaseType.Equals(Strings.RELEASE_TYPE_ROUTINE, StringComparison.CurrentCultureIgnoreCase))
                {
                    return "RELEASE_TYPE_ROUTINE";
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Return-code entries are read as "code:description". With InstallExitCode 5, the entry
        /// "5:Some text" matches and "Some text" is returned. "15:Other" does not match, because
        /// the search is a StartsWith on "5:".
        /// </summary>
        private string GetErrorDescription(SolutionSoftpaq sol)
        {
            if (sol.CVAReturnCodes == null)
            {
                return string.Empty;
            }

            string cvaReturnCode = sol.CVAReturnCodes.FirstOrDefault(s => s.StartsWith($"{sol.InstallExitCode}:"));
            if (string.IsNullOrEmpty(cvaReturnCode))
            {
                return string.Empty;
            }

            // return description starts after colon(:)
            int pos = cvaReturnCode.IndexOf(':') + 1;
            // IndexOf returns -1 when there is no colon, which makes pos 0 and triggers this
            // guard.
            if (pos < 1)
            {
                return string.Empty;
            }

            return cvaReturnCode.Substring(pos);
        }

        /// <summary>
        /// Null values are left out of the output and reference loops are ignored; WriteAllText
        /// overwrites any existing file.
        /// </summary>
        public void WriteAsJson(string filename)
        {
            string jsonData = JsonConvert.SerializeObject(_data, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
            File.WriteAllText(filename, jsonData);
        }
        /// <summary>
        /// Writes the header fields in a fixed order, then one node per recommendation.
        /// HPIAOperation and ExitCode appear only in the JSON output.
        /// </summary>
        public void WriteAsXml(string filename)
        {
            
                _xml.AddNode(_xml.RootNode, "DeviceHealthCode", _data.HPIA.DeviceHealthCode);
                _xml.AddNode(_xml.RootNode, "LastAnalyzedDate", _data.HPIA.LastAnalyzedDate);
                _xml.AddNode(_xml.RootNode, "BIOSSetupSecurity", _data.HPIA.BIOSSetupSecurity);
                _xml.AddNode(_xml.RootNode, "LastOperation", _data.HPIA.LastOperation);
                _xml.AddNode(_xml.RootNode, "LastOperationStatus", _data.HPIA.LastOperationStatus);
                _xml.AddNode(_xml.RootNode, "LastOperationStatusDesc", _data.HPIA.LastOperationStatusDesc);

                XmlNode recomms = _xml.AddNode(_xml.RootNode, "Recommendations");
                // Falls back to an empty sequence when AddRecommendations never built a set, which
                // still leaves an empty Recommendations node.
                foreach (RecommendedSoftPaqData newRecommendedSoftPaq in _data.HPIA.Recommendations ?? Enumerable.Empty<RecommendedSoftPaqData>())
                {
                    XmlNode recom = _xml.AddNode(recomms, "Recommendation");
                    _xml.AddNode(recom, "RecommendationId", newRecommendedSoftPaq.RecommendationId);
                    _xml.AddNode(recom, "Name", newRecommendedSoftPaq.Name);
                    _xml.AddNode(recom, "RecommendationValue", newRecommendedSoftPaq.RecommendationValue);
                    _xml.AddNode(recom, "SoftPaqID", newRecommendedSoftPaq.SoftPaqID);
                    _xml.AddNode(recom, "SSMCompliant", newRecommendedSoftPaq.SSMCompliant);
                    _xml.AddNode(recom, "DPBCompliant", newRecommendedSoftPaq.DPBCompliant);
                    _xml.AddNode(recom, "Url", newRecommendedSoftPaq.Url);
                    _xml.AddNode(recom, "MetadataUrl", newRecommendedSoftPaq.MetadataUrl);
                    _xml.AddNode(recom, "ReleaseNotesUrl", newRecommendedSoftPaq.ReleaseNotesUrl);
                    _xml.AddNode(recom, "Severity", newRecommendedSoftPaq.Severity);
                    
                    XmlNode sources = _xml.AddNode(recom, "Source");
                    // Every entry built by AddRecommendations has a non-null Source set, possibly
                    // empty.
                    foreach (string source in newRecommendedSoftPaq.Source)
                    {
                        _xml.AddNode(sources, "sourceId", source);
                    }
                    
                    _xml.AddNode(recom, "Comments", newRecommendedSoftPaq.Comments);

                    // Only entries from the install operation carry a RemediationId, so only they
                    // get a Remediation node.
                    if (!string.IsNullOrEmpty(newRecommendedSoftPaq.Remediation.RemediationId))
                    {
                        XmlNode remediation = _xml.AddNode(recom, "Remediation");
                        _xml.AddNode(remediation, "RemediationId", newRecommendedSoftPaq.Remediation.RemediationId);
                        _xml.AddNode(remediation, "Date", newRecommendedSoftPaq.Remediation.Date);
                        _xml.AddNode(remediation, "Status", newRecommendedSoftPaq.Remediation.Status);
                        _xml.AddNode(remediation, "ReturnCode", newRecommendedSoftPaq.Remediation.ReturnCode);
                        _xml.AddNode(remediation, "ReturnDescription", newRecommendedSoftPaq.Remediation.ReturnDescription);
                    }
                }

                _xml.WriteAsXml(filename);
        }
        /// <summary>
        /// Equality and hashing use RecommendationId alone, so the Recommendations set holds at
        /// most one entry per hashed SoftPaq identifier.
        /// </summary>
        private class RecommendedSoftPaqData
        {
            public string RecommendationId { get; set; }
            public string Name { get; set; }
            public string RecommendationValue { get; set; }
            public string SoftPaqID { get; set; }
            public string SSMCompliant { get; set; }
            public string DPBCompliant { get; set; }
            public string Url { get; set; }
            public string ReleaseNotesUrl { get; set; }
            public string MetadataUrl { get; set; }
            public string Severity { get; set; }
            public HashSet<string> Source { get; set; }
            public string Comments { get; set; }
            public Remediation Remediation { get; set; }

            public override bool Equals(object obj)
            {
                RecommendedSoftPaqData d = obj as RecommendedSoftPaqData;
                return d != null && RecommendationId.Equals(d.RecommendationId);
            }

            public override int GetHashCode()
            {
                // Combines a fixed seed with the ID's hash, matching Equals, which also compares
                // only the ID.
                return -1220099157 + EqualityComparer<string>.Default.GetHashCode(RecommendationId);
            }
        }

        /// <summary>
        /// Two empty remediations compare equal, because both RemediationIds are null and == on
        /// strings treats two nulls as equal.
        /// </summary>
        private class Remediation
        {
            public string RemediationId { get; set; }
            public string Date { get; set; }
            public string Status { get; set; }
            public string ReturnCode { get; set; }
            public string ReturnDescription { get; set; }

            public override bool Equals(object obj)
            {
                return obj is Remediation remediation &&
                       RemediationId == remediation.RemediationId;
            }

            public override int GetHashCode()
            {
                return -557858541 + EqualityComparer<string>.Default.GetHashCode(RemediationId);
            }
        }

        /// <summary>
        /// Uses public fields, which Newtonsoft serializes, so the field names become the JSON
        /// keys.
        /// </summary>
        private class HPIA
        {
            public string DeviceHealthCode;
            public string LastAnalyzedDate;
            public string BIOSSetupSecurity;
            public string HPIAOperation;
            public string ExitCode;
            public string LastOperation;
            public string LastOperationStatus;
            public string LastOperationStatusDesc;
            public HashSet<RecommendedSoftPaqData> Recommendations;
        }

        /// <summary>
        /// The wrapper makes the JSON top level a single object with one "HPIA" member.
        /// </summary>
        private class HppaData
        {
            public HPIA HPIA { get; set; }
        }
    }
}
