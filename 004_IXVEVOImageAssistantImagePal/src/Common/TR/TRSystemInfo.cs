/*
 * Compares system, BIOS and operating-system properties from a target capture XML with those from
 * a reference capture XML. Each property gets one row in a results table, with Property,
 * CustomerSystem and BaseSystem columns and a compare result. Compare must run first, because it
 * builds the table that GetRecommendations and GetSummary later read and rewrite.
 * GetRecommendations reworks the BIOS Version row using the softpaq solutions attached to it and
 * the knowledge-base BIOS entries, and raises OverallResult when an update applies. GetSummary
 * turns selected rows into a SummaryDisplay and HTML rows. The static ProductName and
 * CaptureDefaultFilename query the local machine through WMI and the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Configuration;
using System.ComponentModel;
using System.Text;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Microsoft.Win32;
using IXVEVO.ImageAssistant.ImagePal.Models;
using System.Windows.Media;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using Z.ExtensionMethods;

namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    public class TRSystemInfo : TRBase
    {
        /// <summary>
        /// Column names of the table built by CreateResultsTable. COL_TARGET_SYSTEM holds the
        /// target capture's value and COL_BASE_SYSTEM holds the reference capture's value.
        /// </summary>
        public const string COL_PROPERTY = "Property";
        public const string COL_TARGET_SYSTEM = "CustomerSystem";
        public const string COL_BASE_SYSTEM = "BaseSystem";

        /// <summary>
        /// Display names stored in the Property column. ResultRow and the loops over the rows find
        /// rows by exact string equality with these, so renaming one changes which row is found.
        /// </summary>
        public const string PROP_NAME_COMPUTER_NAME = "Computer Name";
        public const string PROP_NAME_PRODUCT_NAME = "Product Name";
        public const string PROP_NAME_SYSTEM_ID = "System ID";
        public const string PROP_NAME_SERIAL_NUMBER = "SerialNumber";
        public const string PROP_NAME_SYSTEM_FAMILY = "System Family";
        public const string PROP_NAME_SKU_NUMBER = "SKU Number";
        public const string PROP_NAME_BIOS_VERSION = "BIOS Version";
        public const string PROP_NAME_BIOS_VERSION2 = "BIOS Version 2";
        public const string PROP_NAME_BIOS_DATE = "BIOS Date";
        public const string PROP_NAME_TOTAL_MEMORY = "Total Memory (RAM)";
        public const string PROP_NAME_OS_DESCRIPTION = "OS Description";
        public const string PROP_NAME_OS_VERSION = "OS Version";
        public const string PROP_NAME_OS_BUILD_NUMBER = "OS Build Number";
        public const string PROP_NAME_OS_ARCHITECTURE = "OS Architecture";
        public const string PROP_NAME_SERVICE_PACK = "Service Pack";
        public const string PROP_NAME_EDITION_ID = "Edition ID";
        public const string PROP_NAME_RELEASE_ID = "Release ID";
        public const string PROP_NAME_DISPLAY_VERSION = "Display Version";
        public const string PROP_NAME_OS_UI_LANGUAGE = "OS UI Language";
        public const string PROP_NAME_UEFI = "UEFI";
        public const string PROP_NAME_CONNECTED_STANDBY = "Connected Standby";
        public const string PROP_NAME_FEATURES = "Features";



        /// <summary>
        /// Filled from the target capture by LoadMiscTargetInfo only at the end of a Compare that
        /// returns true. An early false return leaves them as they were.
        /// </summary>
        public InfoSystemSecureBoot SecureBoot { get; private set; }
        public InfoTPM TPM { get; private set; }
        public InfoDotNet DotNetFramework { get; private set; }
        /// <summary>
        /// The target BIOS Version 2 value after AdjustedBiosVersion2, before the text after "Ver."
        /// is cut out of it.
        /// </summary>
        public string BIOSVersion2Raw { get; private set; }

        /// <summary>
        /// Passes null to the base constructor. Compare assigns DT from CreateResultsTable when it
        /// is null.
        /// </summary>
        public TRSystemInfo() : base(null)
        {
        }

        /// <summary>
        /// Loads the System records of both captures, sorts them, and appends one row per entry of
        /// sysInfoProps. On missing data or an exception it returns false with error set, and
        /// errorInTarget tells the caller which capture failed. It returns true after the rows are
        /// added and the target's secure-boot, TPM and .NET details are loaded.
        /// </summary>
        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget,
                                     object param = null, CompareCallbacks callbacks = null)
        {

            error = string.Empty;
            Logger.Default.WriteLine("Analyzing System information");
            // Starts by blaming the target, so errorInTarget stays true if the target load fails
            // or throws.
            errorInTarget = true;

            DataSet tarDS;
            DataSet refDS;
            try
            {
                tarDS = XmlHelper.LoadConfig(xmlTarget, "/ImagePal/SystemInfo/System");
                if (tarDS == null || tarDS.Tables.Count <= 0)
                {
                    error = Resources.Strings.ERROR_NOT_ENOUGH_DATA;
                    return false;
                }
                // The target has loaded. From here on a failure is attributed to the reference,
                // including an exception thrown while loading it.
                errorInTarget = false;
                refDS = XmlHelper.LoadConfig(xmlReference, "/ImagePal/SystemInfo/System");
                if (refDS == null || refDS.Tables.Count <= 0)
                {
                    error = Resources.Strings.ERROR_NOT_ENOUGH_DATA;
                    return false;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }


            // Both views sort by SystemID, then BiosVersion, ascending. AddToSystemInfoTable reads
            // only record 0 of each view, so with several System records the lowest SystemID (then
            // BIOS version) supplies every value.
            DataView dvTargetSys = InfoSystem.GetDataView(tarDS, "SystemID ASC, BiosVersion ASC");
            DataView dvBaseSys = InfoSystem.GetDataView(refDS, "SystemID ASC, BiosVersion ASC");

            // Callbacks are notified before the null checks below, so they can receive a null
            // view.
            NotifyGetDataView(callbacks, dvTargetSys, dvBaseSys);

            if (dvTargetSys == null)
            {
                errorInTarget = true;
                error = Resources.Strings.ERROR_NOT_ENOUGH_DATA;
                return false;
            }
            if (dvBaseSys == null)
            {
                errorInTarget = false;
                error = Resources.Strings.ERROR_NOT_ENOUGH_DATA;
                return false;
            }

            // A new table and a Good result are set up unless MergeDT is set and DT already
            // exists. In that case this comparison's rows are appended and OverallResult is kept.
            if (DT == null || !MergeDT)
            {
                OverallResult = CompareResultOverallType.Good;
                DT = CreateResultsTable();
            }
            // Each pair maps a display name to the XML column it is read from. BIOS Version 2 must
            // come before BIOS Version. Building the BIOS Version row calls CompareBIOSVersion,
            // which looks up the BIOS Version 2 row already added. HandleMultiBIOSes likewise
            // needs to pass the hint row before the BIOS Version row.
            string[][] sysInfoProps = {
                                          new []{PROP_NAME_COMPUTER_NAME, "ComputerName"},
                                          new []{PROP_NAME_PRODUCT_NAME, "ProductName"},
                                          new []{PROP_NAME_SYSTEM_ID, "SystemID"},
                                          new []{PROP_NAME_SERIAL_NUMBER, "SerialNumber"},
                                          new []{PROP_NAME_SYSTEM_FAMILY, "SystemFamily"},
                                          new []{PROP_NAME_SKU_NUMBER, "SKUNumber"},
                                          new []{PROP_NAME_BIOS_VERSION2, "BiosVersion2"},
                                          new []{PROP_NAME_BIOS_VERSION, "BiosVersion"},
                                          new []{PROP_NAME_BIOS_DATE, "BiosDate"},
                                          new []{PROP_NAME_TOTAL_MEMORY, "TotalMemory"},
                                          new []{PROP_NAME_OS_DESCRIPTION, "OSDescription"},
                                          new []{PROP_NAME_OS_VERSION, "OSVersion"},
                                          new []{PROP_NAME_OS_BUILD_NUMBER, "OSBuildNumber"},
                                          new []{PROP_NAME_OS_ARCHITECTURE, "OSArchitecture"},
                                          new []{PROP_NAME_SERVICE_PACK, "ServicePack"},
                                          new []{PROP_NAME_EDITION_ID, "EditionId"},
                                          new []{PROP_NAME_RELEASE_ID, "ReleaseId"},
                                          new []{PROP_NAME_DISPLAY_VERSION, "DisplayVersion"},
                                          new []{PROP_NAME_OS_UI_LANGUAGE, "UserUILanguage"},
                                          new []{PROP_NAME_UEFI, "UEFI"},
                                          new []{PROP_NAME_CONNECTED_STANDBY, "ConnectedStandby"},
                                          new []{PROP_NAME_FEATURES, "Features"},
                                      } ;
            // Reset before the loop. The BIOS Version 2 entry sets it again, to null when the
            // target has no such column.
            BIOSVersion2Raw = null;
            foreach (string[] propCol in sysInfoProps)
            {
                AddToSystemInfoTable(propCol[0], propCol[1], dvTargetSys, dvBaseSys);
            }

            // Reads the extra details from the same target reader that was already passed to
            // XmlHelper.LoadConfig.
            LoadMiscTargetInfo(xmlTarget);

            return true;
        }


        /// <summary>
        /// Only the target capture's details are kept; the reference capture is not read here.
        /// </summary>
        void LoadMiscTargetInfo(StreamReader xmlTarget)
        {
            SecureBoot = InfoSystemSecureBoot.Serialize(xmlTarget);
            TPM = InfoTPM.Serialize(xmlTarget);
            DotNetFramework = InfoDotNet.Serialize(xmlTarget);
        }

        /// <summary>
        /// Applies an update-type knowledge-base entry to the BIOS Version row. When a KB version
        /// is given, the row changes only if the target is older than that version and the
        /// reference value is empty or equal to it. For target 1.20, KB 1.30 and reference 1.30 the
        /// row is processed; with reference 1.25 it is skipped. An empty KB version skips both
        /// checks.
        /// </summary>
        void SetUpdateRecommendation(string kbBIOSVersion, KnowledgeBase.KBInfo kbInfo)
        {
            foreach (DataRow row in DT.Rows)
            {

                string property = row[COL_PROPERTY].ToString();
                if (!string.IsNullOrEmpty(property) && property == PROP_NAME_BIOS_VERSION)
                {
                    /* 
                     * Set "Out of date" recommendation only if the BIOS version is lower than the KB version.
                     * But not apply "Out of date" if there is already an applicable version in current computer. KB HPIA-3579.
                     */
                    if (!string.IsNullOrEmpty(kbBIOSVersion))
                    {
                        string targetVersion = row[COL_TARGET_SYSTEM].ToString();
                        string baseVersion = row[COL_BASE_SYSTEM].ToString();
                        // A target at or above the KB version needs no update.
                        if (!string.IsNullOrEmpty(targetVersion) && TRSrv.CompareVersion(targetVersion, kbBIOSVersion, false) >= 0) // avoid: Magenta or Red
                        {
                            continue;
                        }
                        // A reference value different from the KB version leaves the row as
                        // Compare judged it.
                        if (!string.IsNullOrEmpty(baseVersion) && TRSrv.CompareVersion(baseVersion, kbBIOSVersion, false) != 0)  // avoid: Amber or Red
                        {
                            continue;
                        }
                    }

                    // Any type other than Recommended marks the row out of date, passing critical
                    // only for Critical entries. Recommended entries just copy their comments
                    // below.
                    if (kbInfo.Type != KnowledgeBase.KnowledgeType.Recommended)
                    {
                        bool critical = kbInfo.Type == KnowledgeBase.KnowledgeType.Critical;
                        row.RecommendationOutOfDate(critical);
                        // OverallResult is assigned directly from this entry's type, not escalated
                        // from its current value.
                        OverallResult = critical ? CompareResultOverallType.Error : CompareResultOverallType.Warning;
                    }

                    if (!string.IsNullOrEmpty(kbInfo.Comments))
                    {
                        row["RecommendationComments"] = kbInfo.Comments;
                    }
                }
            }
        }

        /// <summary>
        /// Applies a remove-type entry. Only Recommended or Critical entries count, and only when
        /// the BIOS Version row's target equals the KB version and the row is already marked out of
        /// date or critical update. A Critical entry upgrades the row to a critical update. Either
        /// type sets OverallResult to Error or Warning and copies any comments.
        /// </summary>
        void SetRemoveRecommendation(string kbBIOSVersion, KnowledgeBase.KBInfo kbInfo)
        {
            if (kbInfo.Type != KnowledgeBase.KnowledgeType.Recommended &&
                kbInfo.Type != KnowledgeBase.KnowledgeType.Critical)
            {
                return;
            }

            foreach (DataRow row in DT.Rows)
            {
                string prop = row[COL_PROPERTY].ToString();
                if (!string.IsNullOrEmpty(prop) && prop == PROP_NAME_BIOS_VERSION)
                {
                    string biosBase = row[COL_BASE_SYSTEM].ToString();
                    string biosTarget = row[COL_TARGET_SYSTEM].ToString();
                    // Compares against the target column, which HandleMultiBIOSes may already have
                    // replaced with the free-form BIOS Version 2 text, since GetRecommendations
                    // runs it first.
                    if (TRSrv.CompareVersion(kbBIOSVersion, biosTarget, false) == 0)
                    {
                        int recommendation = (int)row["Recommendation"];
                        if (recommendation == (int)RecommendationType.OutOfDate ||
                            recommendation == (int)RecommendationType.CriticalUpdate)
                        {
                            var critical = kbInfo.Type == KnowledgeBase.KnowledgeType.Critical;
                            OverallResult = critical ? CompareResultOverallType.Error : CompareResultOverallType.Warning;
                            if (critical)
                            {
                                row.RecommendationCriticalUpdate();
                            }
                            if (!string.IsNullOrEmpty(kbInfo.Comments))
                            {
                                row["RecommendationComments"] = kbInfo.Comments;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Routes by the entry's action. Actions other than Remove and Update leave the table
        /// unchanged.
        /// </summary>
        void SetRecommendation(string kbBIOSVersion, KnowledgeBase.KBInfo kbInfo)
        {
            switch (kbInfo.Action)
            {
                case KnowledgeBase.Action.Remove:
                    SetRemoveRecommendation(kbBIOSVersion, kbInfo);
                    break;

                case KnowledgeBase.Action.Update:
                    SetUpdateRecommendation(kbBIOSVersion, kbInfo);
                    break;
            }
        }
        /// <summary>
        /// For BIOSes with same major.minor, but different Sub (A, B, ...)
        /// </summary>
        void HandleMultiBIOSes()
        {
            // The BIOS Version 2 target value, captured when its row is passed. It is seen only
            // because that row precedes the BIOS Version row in the table.
            string hintFreeFormBIOSVersion = null;
            foreach (DataRow row in DT.Rows)
            {
                string prop = row[COL_PROPERTY].ToString();
                if (string.IsNullOrEmpty(prop))
                {
                    continue;
                }
                if (prop == PROP_NAME_BIOS_VERSION2)
                {
                    hintFreeFormBIOSVersion = row[COL_TARGET_SYSTEM].ToString();
                    continue;
                }
                if (prop != PROP_NAME_BIOS_VERSION)
                {
                    continue;
                }


                // The Solutions column is DBNull when AddToSystemInfoTable did not call
                // Solutions.SetSolutions for this row, which happens when either side's value was
                // missing.
                List<SolutionSoftpaq> sListSp = row["Solutions"] is DBNull ? null : (List<SolutionSoftpaq>) row["Solutions"];
                if (sListSp != null)
                {
                    foreach (var sp in sListSp)
                    {
                        // A softpaq with no IsApplicable rule counts as applicable. Otherwise the
                        // rule is evaluated by the knowledge base through a temporary KBNode.
                        bool isApplicable = true;
                        if (sp.Info.IsApplicable != null)
                        {
                            KnowledgeBase.KBNode node = new KnowledgeBase.KBNode();
                            node.IsApplicable = sp.Info.IsApplicable;
                            isApplicable = KnowledgeBase.Instance.IsApplicable(node);
                        }
                        if (isApplicable)
                        {

                            //  Recompute compare result type with regular BIOS versions
                            string biosVerTarget = row[COL_TARGET_SYSTEM].ToString();
                            // The softpaq's version text is cut to what follows "Ver.", then split
                            // into a major.minor string and a sub-version number.
                            string biosVerRefBase = VersionFromFreeFormBIOSString(sp.Info.Version);
                            // Stays -1 when there is no BIOS Version 2 hint. In that case the
                            // versions are compared only when MajorMinorFromCVA also reported -1
                            // for the softpaq.
                            int subVerTarget = -1;
                            string biosVer = TRBIOSSettings.MajorMinorFromCVA(biosVerRefBase, out int subVerRefBase);
                            if (!string.IsNullOrEmpty(hintFreeFormBIOSVersion))
                            {
                                biosVerTarget = TRBIOSSettings.MajorMinorFromCVA(hintFreeFormBIOSVersion, out subVerTarget);  
                            }
                            // From here the reference column shows the first applicable softpaq's
                            // version instead of the reference capture's value.
                            row[COL_BASE_SYSTEM] = biosVerRefBase;
                            // Moves the chosen softpaq to the front of the list. Both branches
                            // below break at once, so the enumerator is not advanced over the
                            // changed list.
                            sListSp.Remove(sp);
                            sListSp.Insert(0, sp);
                            // Equal sub-versions get a normal version comparison with the
                            // softpaq's critical flag. Different ones, for example target sub 1
                            // against softpaq sub 2, are marked Updated without comparing
                            // major.minor.
                            if (subVerTarget == subVerRefBase)
                            {
                                CompareBIOSVersion(row, biosVerTarget, biosVer, sp.IsReleaseTypeCritical);
                                break;
                            }
                            else
                            {
                                row["CompareResultType"] = CompareResultType.Updated;
                                break;
                            }
                        }
                    }
                }

                // The target column shows the full free-form BIOS Version 2 text whenever one
                // exists, even if no softpaq was applicable.
                if (!string.IsNullOrEmpty(hintFreeFormBIOSVersion))
                {
                    row[COL_TARGET_SYSTEM] = hintFreeFormBIOSVersion;
                }
            }
        }

        /// <summary>
        /// HandleMultiBIOSes rewrites the BIOS Version row's columns and result first, then
        /// base.GetRecommendations runs. The knowledge-base BIOS entries are applied last, on the
        /// rewritten row.
        /// </summary>
        public override void GetRecommendations()
        {
            HandleMultiBIOSes();
            var kbBIOS = KnowledgeBase.Items.BIOS;
            Logger.Default.WriteLine("Setting up recommendations for System Information/BIOS");
            base.GetRecommendations();
            foreach (var kbDetail in kbBIOS)
            {
                // Entries without a version are skipped. ProcessKBInfos with Action.Undefined may
                // return null, which also skips the entry.
                if (!string.IsNullOrEmpty(kbDetail.Version))
                {
                    KnowledgeBase.KBInfo kbInfo =
                        KnowledgeBase.Instance.ProcessKBInfos(kbDetail.Info, KnowledgeBase.Action.Undefined);
                    if (kbInfo == null)
                        continue;
                    SetRecommendation(kbDetail.Version, kbInfo);
                }
            }
        }

        /// <summary>
        /// Returns the first row whose Property equals propName and passes out its target-column
        /// text. With no match, both the row and targetValue are null.
        /// </summary>
        DataRow ResultRow(string propName, out string targetValue)
        {
            targetValue = null;
            // The name goes in single quotes inside a DataTable filter expression, so it must not
            // contain a single quote itself. All PROP_NAME constants meet this.
            DataRow[] rows = DT.Select(string.Format("{0} = '{1}'", COL_PROPERTY, propName));
            if (rows.Length > 0)
            {
                targetValue = rows[0][COL_TARGET_SYSTEM].ToString();
                return rows[0];
            }
            return null;
        }

        /// <summary>
        /// Writes one property row to ResultsHtml with an empty middle cell.
        /// </summary>
        void AppendHtmlResult(string propName, string propValue, ref int resultRow)
        {
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, propName, string.Empty, propValue);
        }

        /// <summary>
        /// Writes two label/value pairs side by side. Null values go straight to the format string.
        /// </summary>
        void AppendDoubleHtmlResult(string propName1, string propValue1, string propName2, string propValue2)
        {
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_DOUBLE_ROW_FMT.ToString(), propName1, propValue1, propName2, propValue2);
        }

        /// <summary>
        /// Reports the BIOS Version row's target, reference and compare result. Without that row
        /// the outputs are null, null and NotCompared.
        /// </summary>
        public void BIOSVersions(out string targetBIOS, out string referenceBIOS, out CompareResultType cmpResult)
        {
            referenceBIOS = null;
            cmpResult = CompareResultType.NotCompared;
            DataRow row = ResultRow(PROP_NAME_BIOS_VERSION, out targetBIOS);
            if (row != null)
            {
                referenceBIOS = row[COL_BASE_SYSTEM].ToString();
                cmpResult = (CompareResultType) row["CompareResultType"];
            }
        }
        /// <summary>
        /// Values for the summary view. The BIOS and service-pack fields carry display state, a
        /// brush and visibility, alongside the text.
        /// </summary>
        public struct SummaryDisplay
        {
            public string SummaryTitle { get; set; }
            public string ComputerName { get; set; }
            public string ProductName { get; set; }
            public string SystemId { get; set; }
            public string SerialNumber { get; set; }
            public string BiosVersion { get; set; }
            public Brush BiosVersionColor { get; set; }
            public int CompareResultType { get; set; }
            public Visibility OutOfDateBiosIconVisibility { get; set; }
            public string BiosDate { get; set; }
            public string Ram { get; set; }
            public string OsDescription { get; set; }
            public string OsVersion { get; set; }
            public string OsBits { get; set; }
            public string OsServicePack { get; set; }
            public Visibility OsServicePackVisibility { get; set; }
        }

        /// <summary>
        /// Reads rows by property name into a SummaryDisplay and rebuilds ResultsHtml from scratch.
        /// Fields whose property has no row keep their default values.
        /// </summary>
        public SummaryDisplay GetSummary(WorkFlowType workFlow, TRBIOSSettings biosSettings)
        {
            SummaryDisplay result = default(SummaryDisplay);

            ResultsHtml = new StringBuilder();
            string value;
            DataRow row = ResultRow(PROP_NAME_COMPUTER_NAME, out value);
            if (row != null)
            {
                result.ComputerName = value;
                result.SummaryTitle = string.Format(Resources.Strings.SUMMARY_ANALYSIS_FOR_FMT, result.ComputerName);
            }


            row = ResultRow(PROP_NAME_PRODUCT_NAME, out value);
            if (row != null)
            {
                result.ProductName = value;
            }

            row = ResultRow(PROP_NAME_SYSTEM_ID, out value);
            if (row != null)
            {
                result.SystemId = value;
            }

            row = ResultRow(PROP_NAME_SERIAL_NUMBER, out value);
            if (row != null)
            {
                result.SerialNumber = value;
            }
            // When the table has no serial number, the value from biosSettings is used, so
            // biosSettings must not be null in that case.
            if (string.IsNullOrEmpty(result.SerialNumber))
            {
                result.SerialNumber = biosSettings.TargetSerialNumber;
            }

            row = ResultRow(PROP_NAME_BIOS_VERSION, out value);
            if (row != null)
            {
                var softPaqsAvailable = (CompareResultType)row["CompareResultType"] ==
                                        CompareResultType.OutOfDate;
                var recommendationType = (RecommendationType) row["Recommendation"];
                result.BiosVersion = value;
                // The BIOS display defaults to OK. It rises to the fair status only when the row
                // is OutOfDate and has at least one softpaq solution, and to error when its
                // recommendation is also critical.
                result.BiosVersionColor = OkColor;
                result.CompareResultType = (int) CompareResultType.Success;
                result.OutOfDateBiosIconVisibility = Visibility.Collapsed;
                if (softPaqsAvailable && SomeSoftpaqsExist(row))
                {
                    OverallResult = OverallResult.Warning();
                    result.BiosVersionColor = TRBase.FairStatusColor;
                    result.CompareResultType = (int)CompareResultType.OutOfDate;
                    result.OutOfDateBiosIconVisibility = Visibility.Visible;
                    if (recommendationType.IsCritical())
                    {
                        OverallResult = OverallResult.Error();
                        result.BiosVersionColor = TRBase.ErrorColor;
                        result.CompareResultType = (int)CompareResultType.Error;
                    }
                }
            }

            row = ResultRow(PROP_NAME_BIOS_DATE, out value);
            if (row != null)
            {
                result.BiosDate = value;
            }

            row = ResultRow(PROP_NAME_TOTAL_MEMORY, out value);
            if (row != null)
            {
                result.Ram = value;
            }

            // The OS description gets a release label. DisplayVersion is used when present;
            // otherwise SupportedPlatforms derives one from ReleaseId.
            string osReleaseDisplay = string.Empty;
            row = ResultRow(PROP_NAME_DISPLAY_VERSION, out value);
            if (row != null)
            {
                osReleaseDisplay = value;
            }

            string releaseId = string.Empty;
            row = ResultRow(PROP_NAME_RELEASE_ID, out value);
            if (row != null)
            {
                releaseId = value;
            }

            if (osReleaseDisplay.IsNullOrEmpty())
            {
                osReleaseDisplay = SupportedPlatforms.Win10GetReleaseDisplayFromReleaseId(SupportedPlatforms.Items, releaseId);
            }

            row = ResultRow(PROP_NAME_OS_DESCRIPTION, out value);
            if (row != null)
            {
                result.OsDescription = value;
                result.OsDescription = ImagePalOsWin10.AddVersionReleaseToDescription(result.OsDescription, osReleaseDisplay);
            }

            row = ResultRow(PROP_NAME_OS_VERSION, out value);
            if (row != null)
            {
                result.OsVersion = value;
            }

            row = ResultRow(PROP_NAME_OS_ARCHITECTURE, out value);
            if (row != null)
            {
                result.OsBits = value;
            }

            // Five paired rows in fixed order: identity fields on the left, and BIOS date, memory
            // and OS fields on the right.
            AppendDoubleHtmlResult(Resources.Strings.COMPUTER_NAME, result.ComputerName, Resources.Strings.BIOS_DATE,
                result.BiosDate);
            AppendDoubleHtmlResult(Resources.Strings.PRODUCT_NAME, result.ProductName, Resources.Strings.MEMORY_RAM,
                result.Ram);
            AppendDoubleHtmlResult(Resources.Strings.SYSTEM_ID, result.SystemId, Resources.Strings.OS_DESCRIPTION,
                result.OsDescription);
            AppendDoubleHtmlResult(Resources.Strings.SERIAL_NUMBER, result.SerialNumber, Resources.Strings.OS_VERSION,
                result.OsVersion);
            AppendDoubleHtmlResult(Resources.Strings.BIOS_VERSION, result.BiosVersion, Resources.Strings.OS_ARCHITECTURE,
                result.OsBits);

            // The service-pack line is made visible and written to the HTML only for a non-empty
            // value.
            row = ResultRow(PROP_NAME_SERVICE_PACK, out value);
            if (row != null)
            {
                result.OsServicePack = value;
                result.OsServicePackVisibility = Visibility.Visible;
                if (string.IsNullOrEmpty(result.OsServicePack))
                {
                    result.OsServicePackVisibility = Visibility.Collapsed;
                }
                else
                {
                    AppendDoubleHtmlResult(Resources.Strings.SERVICE_PACK, result.OsServicePack, null, null);
                }
            }

            return result;
        }

        /// <summary>
        /// True only when the Solutions column holds a list with at least one entry. DBNull counts
        /// as none.
        /// </summary>
        private static bool SomeSoftpaqsExist(DataRow result)
        {
            var solutions = result["Solutions"].GetType() == typeof(DBNull) ? null : (List<SolutionSoftpaq>)result["Solutions"];
            if (solutions == null)
            {
                return false;
            }
            return solutions.Count > 0;
        }

        /// <summary>
        /// Decides whether a decimal major.minor BIOS version should be shown in hex, using the
        /// BIOS Version 2 free-form text as evidence. With no hint passed, it is taken from the
        /// BIOS Version 2 row, from the target or reference column per isTarget. With a hint, the
        /// version must have exactly two parts and at least one above 9, since single digits read
        /// the same in both bases. Its hex spellings are then searched for in the hint. For "1.18"
        /// the candidates are "01.12", "1.12" and "1.12", so a hint containing "01.12" returns
        /// true. Without any hint, only versions starting with "15." return true.
        /// </summary>
        bool DisplayBIOSVersionInHex(string biosVerInDec, bool isTarget, string hintFreeFormBIOSVersion = null)
        {
            bool hex = false;
            if (hintFreeFormBIOSVersion == null)
            {
                foreach (DataRow row in DT.Rows)
                {
                    if (row[COL_PROPERTY].ToString() == PROP_NAME_BIOS_VERSION2)
                    {
                        hintFreeFormBIOSVersion = isTarget ? row[COL_TARGET_SYSTEM].ToString() : row[COL_BASE_SYSTEM].ToString();
                        break;
                    }
                }
            }
            if (!string.IsNullOrEmpty(hintFreeFormBIOSVersion))
            {
                // Inputs such as "1.2.3" or "118" have a part count other than two and are never
                // treated as hex.
                var versionParts = biosVerInDec.Split('.');
                if (versionParts.Length != 2)
                {
                    return false;
                }

                // A parse failure leaves both values at -1, which the test below rejects.
                int decMajorVer = -1;
                int decMinorVer = -1;
                try
                {
                    decMajorVer = Convert.ToInt32(versionParts[0]);
                    decMinorVer = Convert.ToInt32(versionParts[1]);
                }
                catch
                {
                    decMajorVer = decMinorVer = -1;
                }
                if (decMajorVer >= 0 && decMinorVer >= 0 && (decMajorVer > 9 || decMinorVer > 9))
                {
                    string[] combinations = {
                                                decMajorVer.ToString("X2") + "." + decMinorVer.ToString("X2"),
                                                decMajorVer.ToString("X") + "." + decMinorVer.ToString("X2"),
                                                decMajorVer.ToString("X") + "." + decMinorVer.ToString("X"),
                                            };
                    foreach (var hexVer in combinations)
                    {
                        if (hintFreeFormBIOSVersion.Contains(hexVer))
                        {
                            hex = true;
                            break;
                        }
                    }
                }
            }
            else if (!string.IsNullOrEmpty(biosVerInDec) && biosVerInDec.StartsWith("15."))
            {
                hex = true;
            }
            return hex;
        }

        /// <summary>
        /// Orders the two versions with TRSrv.CompareVersion. A negative result marks the row out
        /// of date (critical when isCritical), zero marks it Success with the installed comment,
        /// and a positive result marks it Updated. The comparison uses the decimal forms.
        /// Afterwards, if DisplayBIOSVersionInHex judges the target to be hex, both columns are
        /// rewritten in hex, so later readers of those columns see hex text.
        /// </summary>
        void CompareBIOSVersion(DataRow row, string valueTarget, string valueBase, bool isCritical)
        {

            int cmp = TRSrv.CompareVersion(valueTarget, valueBase, false);
            if (cmp < 0)
            {
                row.RecommendationOutOfDate(isCritical);
            }
            else if (cmp == 0)
            {
                row["CompareResultType"] = CompareResultType.Success;
                row["RecommendationComments"] = Resources.Strings.INSTALLED;
            }
            else
            {
                row["CompareResultType"] = CompareResultType.Updated;
            }

            if (DisplayBIOSVersionInHex(valueTarget, true, null))
            {
                valueBase = TRBIOSSettings.MajorMinorVersionToHex(valueBase);
                row[COL_BASE_SYSTEM] = valueBase;
                valueTarget = TRBIOSSettings.MajorMinorVersionToHex(valueTarget);
                row[COL_TARGET_SYSTEM] = valueTarget;
            }

        }
        /// <summary>
        /// Marker that precedes the version number inside free-form BIOS strings.
        /// </summary>
        const string VER = "Ver.";

        /// <summary>
        /// Returns the trimmed text after the first "Ver." found ignoring case, so "ABC Ver. 1.2.3"
        /// gives "1.2.3". The input comes back unchanged when it is null or empty, when the marker
        /// is absent or at position 0, or when nothing follows the marker.
        /// </summary>
        string VersionFromFreeFormBIOSString(string ver)
        {
            if (!string.IsNullOrEmpty(ver))
            {
                var index = ver.IndexOf(VER, 0, StringComparison.CurrentCultureIgnoreCase);
                if (index > 0 && ver.Length > index + VER.Length)
                {
                    ver = ver.Substring(index + VER.Length).Trim();
                }
            }
            return ver;
        }

        /// <summary>
        /// Builds and appends one row for a property from record 0 of each view. A missing column
        /// leaves that side null, which is stored as an empty cell but still decides the result.
        /// Only base gives NoTarget and only target gives NoBase. Both give Success on an exact
        /// string match and Updated otherwise, and neither leaves NotCompared. The compare flag
        /// gates only that last comparison.
        /// </summary>
        void AddToSystemInfoTable(string propName, string colName, DataView dvTarget, DataView dvBase, bool compare = true)
        {
            DataRow dr = NewRow(DT);
            dr["CompareResultType"] = CompareResultType.NotCompared;
            string strBase = null;
            string strTarget = null;
            if (dvTarget != null && dvTarget.Table.Columns.Contains(colName))
            {
                strTarget = dvTarget[0][colName].ToString();
            }
            if (dvBase != null && dvBase.Table.Columns.Contains(colName))
            {
                strBase = dvBase[0][colName].ToString();
            }
            // BIOS versions are normalised to decimal major.minor before comparison.
            // CompareBIOSVersion may later convert them back to hex for display.
            if (propName == PROP_NAME_BIOS_VERSION)
            {
                strBase = TRBIOSSettings.MajorMinorVersionToDecimal(strBase);
                strTarget = TRBIOSSettings.MajorMinorVersionToDecimal(strTarget);
            }
            if (propName == PROP_NAME_RELEASE_ID)
            {
                if (string.IsNullOrEmpty(strTarget) && dvTarget != null && dvTarget.Table.Columns.Contains("ReleaseId"))
                {
                    strTarget = dvTarget[0]["ReleaseId"].ToString();
                }
                if (string.IsNullOrEmpty(strBase) && dvBase != null && dvBase.Table.Columns.Contains("ReleaseId"))
                {
                    strBase = dvBase[0]["ReleaseId"].ToString();
                }

            }
            // The target BIOS Version 2 is normalised so its marker reads "Ver." and kept raw in
            // BIOSVersion2Raw. Then both sides are cut to the text after the marker; the base side
            // is not normalised first.
            if (propName == PROP_NAME_BIOS_VERSION2)
            {
                BIOSVersion2Raw = AdjustedBiosVersion2(strTarget);
                strTarget = VersionFromFreeFormBIOSString(BIOSVersion2Raw);
                strBase = VersionFromFreeFormBIOSString(strBase);

            }
            dr[COL_PROPERTY] = propName;
            dr[COL_BASE_SYSTEM] = strBase == null ? string.Empty : strBase;
            dr[COL_TARGET_SYSTEM] = strTarget == null ? string.Empty : strTarget;
            if (strBase != null && strTarget == null)
            {
                dr["CompareResultType"] = CompareResultType.NoTarget;
            }
            else if (strBase == null && strTarget != null)
            {
                dr["CompareResultType"] = CompareResultType.NoBase;
            }
            else if (compare && strBase != null && strTarget != null)
            {
                // For the BIOS Version row the plain string result is overwritten. Solutions are
                // attached from the reference record, then CompareBIOSVersion sets the result by
                // version order, using the critical flag reported by Solutions.SetSolutions.
                dr["CompareResultType"] = strBase == strTarget ? CompareResultType.Success : CompareResultType.Updated;
                if (propName == PROP_NAME_BIOS_VERSION)
                {
                    bool isCritical;
                    Solutions.SetSolutions(dr, dvBase[0], out isCritical);
                    CompareBIOSVersion(dr, strTarget, strBase, isCritical);
                }
            }

            // The row joins the table only after all its columns are set.
            DT.Rows.Add(dr);
        }


        /// <summary>
        /// Some BIOS2 adjustments on DCS issues
        /// </summary>
        public static string AdjustedBiosVersion2(string value)
        {
            // Makes the marker read "Ver.". Null, or a string already containing "Ver."
            // (case-sensitive), is returned unchanged. The steps are tried in order. First, "ver."
            // becomes "Ver.". Next, the first "ver" in any case is replaced, so "ABC VER 1.2"
            // becomes "ABC Ver. 1.2". Last, the first "v" in any case is replaced, so "ABC V1.2"
            // becomes "ABC Ver.1.2". In the last two steps every occurrence of that exact
            // substring is replaced, not only the first.
            if (value != null && !value.Contains(VER))
            {
                if (value.Contains("ver."))
                {
                    return value.Replace("ver.", VER);
                }
                int index = value.IndexOf("ver", StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    return value.Replace(value.Substring(index, 3), VER);
                }
                index = value.IndexOf("v", StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    return value.Replace(value.Substring(index, 1), VER);
                }
            }
            return value;
        }



        /// <summary>
        /// Declares three string columns for the property name and the target and reference values,
        /// and passes them with both flags true to the three-argument CreateResultsTable.
        /// </summary>
        DataTable CreateResultsTable()
        {
            DataColumn[] columns = new[]
                {
                    new DataColumn(COL_PROPERTY, typeof (string)),
                    new DataColumn(COL_TARGET_SYSTEM, typeof (string)),
                    new DataColumn(COL_BASE_SYSTEM, typeof (string))
                };
            return CreateResultsTable(columns, true, true);
        }

        /// <summary>
        /// Queries WMI on every read. Returns SystemProductName from the first root\wmi
        /// MS_SystemInformation instance, or an empty string when none is returned.
        /// </summary>
        public static string ProductName
        {
            get
            {
                string productName = string.Empty;
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    new System.Management.ManagementScope("root\\wmi"),
                    new System.Management.SelectQuery("MS_SystemInformation")))
                {
                    foreach (System.Management.ManagementObject WmiObject in searcher.Get())
                    {
                        productName = WmiObject.GetPropertyValue("SystemProductName").ToString();
                        break;
                    }
                }
                return productName;
            }
        }

        /// <summary>
        /// Builds a default capture file name from the local machine. It starts with the
        /// upper-cased BaseBoardProduct, then adds "_" and the OS architecture text before its
        /// first dash, then "_" and the OS version without its last segment. An optional
        /// ".extension" from release data and ".branch" from the OS caption follow. For board
        /// "abc", architecture "64-bit" and version "10.0.1", the name starts "ABC_64_10.0".
        /// </summary>
        public static string CaptureDefaultFilename
        {
            get
            {
                StringBuilder filename = new StringBuilder();

                using (var searcher = new System.Management.ManagementObjectSearcher(
                    new System.Management.ManagementScope("root\\wmi"),
                    new System.Management.SelectQuery("MS_SystemInformation")))
                {
                    foreach (System.Management.ManagementObject WmiObject in searcher.Get())
                    {
                        filename.Append(WmiObject.GetPropertyValue("BaseBoardProduct").ToString().ToUpper());
                        break;
                    }
                }
                string osCaption = null;
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    new System.Management.ManagementScope("root\\cimv2"),
                    new System.Management.SelectQuery("CIM_OperatingSystem")))
                {
                    foreach (System.Management.ManagementObject WmiObject in searcher.Get())
                    {
                        osCaption = WmiObject.GetPropertyValue("Caption").ToString();
                        var osVersion = WmiObject.GetPropertyValue("Version").ToString();
                        string osArch = WmiObject.GetPropertyValue("OSArchitecture").ToString();
                        // Architecture text without a dash, or starting with one, adds nothing.
                        int idxDash = osArch.IndexOf('-');
                        if (idxDash > 0)
                        {
                            osArch = osArch.Substring(0, idxDash);
                            filename.Append('_');
                            filename.Append(osArch);
                        }
                        // A version with no dot, or starting with one, ends the loop before the
                        // version part is appended.
                        idxDash = osVersion.LastIndexOf('.');
                        if (idxDash <= 0)
                        {
                            break;
                        }
                        osVersion = osVersion.Substring(0, idxDash);
                        filename.Append('_');
                        filename.Append(osVersion);
                        break;
                    }
                }
                // Any exception here is swallowed, including the one when Registry.GetValue
                // returns null for an absent key. Only the release extension is lost.
                try
                {
                    string releaseId = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", string.Empty).ToString();
                    releaseId = releaseId.Trim();
                    string osDisplayVer = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "DisplayVersion", string.Empty).ToString();
                    osDisplayVer = osDisplayVer.Trim();
                    // ReleaseId and DisplayVersion default to empty strings, so
                    // Win10GetVersionFilename may receive empty strings.
                    string extension = SupportedPlatforms.Win10GetVersionFilename(SupportedPlatforms.Items, releaseId, osDisplayVer);
                    if (extension.IsNotNullOrEmpty())
                    {
                        filename.AppendFormat(".{0}", extension);
                    }
                }
                catch
                {
                }
                // osCaption stays null when the CIM_OperatingSystem query returns no instance.
                var branch = OSWindows.BranchFromDescription(osCaption);
                if (!string.IsNullOrEmpty(branch))
                {
                    filename.AppendFormat(".{0}", branch);
                }
                return filename.ToString();
            }
        }
    }
}
