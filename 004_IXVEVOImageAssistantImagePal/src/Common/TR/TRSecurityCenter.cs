/*
 * Reads the security sections of a target system-info XML (firewall, antivirus, antispyware and
 * BIOS settings) into per-category DataTables and one combined DT, then turns them into a colored
 * summary and HTML report rows. Compare must run first. It resets every flag, fills the tables in
 * a fixed order, stops at the first load error, and finally hands certificate checks to an inner
 * TRCertificates. Each AddTo* helper writes one row to its category table and a matching row to
 * DT, translating raw XML tokens such as On or Up-to-date into Strings resource text. GetSummary
 * later queries those tables by the translated values and raises OverallResult from Good towards
 * Warning or Error, never lowering it.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using System.Text;
using System.Configuration;
using System.Windows;
using System.Windows.Media;
using Strings = IXVEVO.ImageAssistant.ImagePal.Resources.Strings;

namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    public class TRSecurityCenter : TRBase
    {
        /// <summary>
        /// XPaths of the four target XML nodes read by Compare; each Get*Info method loads one of
        /// them through XmlHelper.LoadConfig.
        /// </summary>
        private const string XPATH_BIOSSETTINGS = "/ImagePal/BIOSSettings";
        private const string XPATH_FIREWALL = "/ImagePal/SystemInfo/Firewall";
        private const string XPATH_ANTIVIRUS = "/ImagePal/SystemInfo/AntiVirus";
        private const string XPATH_ANTISPYWARE = "/ImagePal/SystemInfo/AntiSpyware";

        /// <summary>
        /// Raw tokens as they appear in the XML. The AddTo* helpers compare against them
        /// case-sensitively and replace matches with Strings resource text, leaving any other value
        /// unchanged.
        /// </summary>
        private const string STR_ON = "On";
        private const string STR_OFF = "Off";
        private const string STR_SNOOZED = "Snoozed";
        private const string STR_EXPIRED = "Expired";
        private const string STR_UPTODATE = "Up-to-date";
        private const string STR_OUTOFDATE = "Out-of-date";

        /// <summary>
        /// Column names shared by the category tables and the combined DT; Name, State, Status and
        /// Timestamp also name the columns read from the loaded XML rows.
        /// </summary>
        public const string COL_NAME = "Name";
        public const string COL_STATE = "State";
        public const string COL_TIMESTAMP = "Timestamp";
        public const string COL_STATUS = "Status";
        /// <summary>
        /// Holds the expected state of a BIOS password row, which HandleBiosPasswords fills with
        /// Strings.SET.
        /// </summary>
        public const string COL_STATE_BASE = "StateBase";
        public const string COL_CATEGORY = "Category";
        public const string BOOL_STR_TRUE = "1";

        /// <summary>
        /// Sort applied to each loaded security table, so the loaded table needs Name and State
        /// columns.
        /// </summary>
        private const string DEFAULT_DATA_SORT = "Name ASC, State ASC";

        /// <summary>
        /// Supplies certificate rows and the AllGood flag; its Compare runs as the last step of
        /// this class's Compare.
        /// </summary>
        private TRCertificates _Certificates = new TRCertificates();

        /// <summary>
        /// Per-category results, reassigned on each Compare. A table is null when its load threw,
        /// and it keeps its previous value when an earlier load in the same Compare failed and it
        /// was skipped.
        /// </summary>
        public DataTable DTBIOSSecurity { get; private set; }
        public DataTable DTFirewall { get; private set; }
        public DataTable DTAntiVirus { get; private set; }
        public DataTable DTAntiSpyware { get; private set; }

        /// <summary>
        /// IsBIOSSetupPasswordAvailable becomes true once a setup-password row with a value is
        /// seen, and IsBIOSSetupPasswordSet follows whether that row's value is "1".
        /// SetBiosSetupPasswordState can clear both.
        /// </summary>
        public bool IsBIOSSetupPasswordAvailable { get; private set; }
        public bool IsBIOSSetupPasswordSet { get; private set; }

        /// <summary>
        /// Null means the BIOS data held no recognized value. GetBiosSecurityInfo turns a true
        /// IsBeamEnabled into false unless IsSecurePlatformManagementProvisioned is true.
        /// </summary>
        public bool? IsBeamEnabled { get; private set; }
        public bool? IsSecurePlatformManagementProvisioned { get; private set; }

        /// <summary>
        /// Set only when the matching XML load produced at least one table; when false, GetSummary
        /// shows Not available instead of querying the table.
        /// </summary>
        bool _FirewallInfoAvailable = false;
        bool _AntiVirusInfoAvailable = false;
        bool _AntiSpywareInfoAvailable = false;

        /// <summary>
        /// Passes null to TRBase; all state is built later by Compare.
        /// </summary>
        public TRSecurityCenter() : base(null)
        {
        }

        /// <summary>
        /// Display text, brush and warning-mark visibility for each summary item. Because this is a
        /// struct, GetSummary hands it to its setter helpers by ref; passed by value, the helpers
        /// would fill a copy.
        /// </summary>
        public struct SummaryDisplay
        {
            public string AntiVirusStateAndStatus { get; set; }
            public Brush AntiVirusColor { get; set; }
            public string AntiSpywareStateAndStatus { get; set; }
            public Brush AntiSpywareColor { get; set; }
            public string FirewallState { get; set; }
            public Brush FirewallColor { get; set; }
            public string BIOSSetupPasswordState { get; set; }
            public Brush BIOSSetupPasswordColor { get; set; }
            public Visibility BIOSSetupPasswordStateBangVisibility { get; set; }
            public string BiosSetupSecurityState { get; set; }
            public Brush BiosSetupSecurityColor { get; set; }

            //certificates
            public string CertificatesState { get; set; }
            public Brush CertificatesStateColor { get; set; }
            public Visibility CertificatesStateBangVisibility { get; set; }
        }

        /// <summary>
        /// Builds the summary from state left by Compare, so it must run after a successful
        /// Compare. It restarts OverallResult at Good and recreates both HTML builders, and each
        /// item can then only raise OverallResult. Example: antivirus On but Out-of-date gives
        /// Warning; a firewall with no On row then gives Error; a later Warning check leaves Error
        /// in place.
        /// </summary>
        public SummaryDisplay GetSummary(WorkFlowType workFlow)
        {
            SummaryDisplay sd;
            sd = new SummaryDisplay();
            // Scratch array reused by each Select below; the password helper also writes into it
            // through its ref parameter.
            var result = new System.Data.DataRow[0];
            this.OverallResult = CompareResultOverallType.Good;
            this.ResultsHtml = new StringBuilder();
            this.ResultsHtml2 = new StringBuilder();       

            // With no certificate rows the item shows Not applicable and leaves OverallResult
            // alone. Otherwise a false AllGood marks it At risk, shows the warning mark and sets
            // Error.
            sd.CertificatesState = Strings.NOT_APPLICABLE;
            sd.CertificatesStateColor = OkColor;
            sd.CertificatesStateBangVisibility = Visibility.Collapsed;
            if (_Certificates.DT.Rows.Count > 0)
            {
                sd.CertificatesState = Strings.OK;
                sd.CertificatesStateColor = OkColor;
                if (!_Certificates.AllGood)
                {
                    sd.CertificatesState = Strings.AT_RISK;
                    sd.CertificatesStateColor = ErrorColor;
                    sd.CertificatesStateBangVisibility = Visibility.Visible;
                    if (this.OverallResult < CompareResultOverallType.Error)
                    {
                        this.OverallResult = CompareResultOverallType.Error;
                    }
                }
            }

            // Order matters: SetBiosSetupPasswordState may clear the password flags, and
            // SetBiosSetupSecurityState then reads the cleared values.
            SetBiosSetupPasswordState(ref sd, ref result);
            SetBiosSetupSecurityState(ref sd);

            if (_FirewallInfoAvailable)
            {
                // The filter uses Strings.ON, not STR_ON, because AddToFirewallTable stored
                // translated states. One On row among several is enough for On. A table with zero
                // rows, or with only Off, Snoozed or Expired rows, shows Off and sets Error.
                result = DTFirewall.Select(@"State = '" + Strings.ON + @"'");
                sd.FirewallColor = OkColor;
                sd.FirewallState = Strings.ON;
                if (result.Length == 0)
                {
                    sd.FirewallState = Strings.OFF;
                    sd.FirewallColor = ErrorColor;
                    if (this.OverallResult < CompareResultOverallType.Error)
                    {
                        this.OverallResult = CompareResultOverallType.Error;
                    }
                }
            }
            else
            {
                sd.FirewallState = Strings.NOT_AVAILABLE;
                sd.FirewallColor = OkColor;
            }
            if (_AntiVirusInfoAvailable)
            {
                // Shows the first On row's state and status. With no On row, the first Off row's
                // status is appended to Off, and with neither, plain Off is shown; both of those
                // cases set Error.
                result = DTAntiVirus.Select(@"State = '" + Strings.ON + @"'");
                sd.AntiVirusStateAndStatus = Strings.ON;
                sd.AntiVirusColor = OkColor;
                if (result.Length == 0)
                {
                    result = DTAntiVirus.Select(@"State = '" + Strings.OFF + @"'");
                    sd.AntiVirusColor = ErrorColor;
                    if (result.Length == 0)
                    {
                        sd.AntiVirusStateAndStatus = Strings.OFF;
                    }
                    else
                    {
                        sd.AntiVirusStateAndStatus = Strings.OFF + ", " + result[0][@"Status"]?.ToString();
                    }

                    if (this.OverallResult < CompareResultOverallType.Error)
                    {
                        this.OverallResult = CompareResultOverallType.Error;
                    }
                }
                else
                {
                    sd.AntiVirusStateAndStatus = result[0][@"State"]?.ToString() + ", " + result[0][@"Status"]?.ToString();
                    sd.AntiVirusColor = OkColor;
                }
                // This final color rule overrides the colors chosen above. Any text containing Off
                // or Out-of-date, compared in lower case, gets FairStatusColor and at least
                // Warning. Example: "Off, Up-to-date" ends with FairStatusColor while
                // OverallResult stays Error from above; "On, Up-to-date" ends with OkColor.
                if (sd.AntiVirusStateAndStatus.ToLower().Contains(Strings.OFF.ToLower()) || sd.AntiVirusStateAndStatus.ToLower().Contains(Strings.OUT_OF_DATE.ToLower()))
                {
                    sd.AntiVirusColor = FairStatusColor;
                    if (this.OverallResult < CompareResultOverallType.Warning)
                    {
                        this.OverallResult = CompareResultOverallType.Warning;
                    }
                }
                else
                {
                    sd.AntiVirusColor = OkColor;
                }
            }
            else
            {
                sd.AntiVirusStateAndStatus = Strings.NOT_AVAILABLE;
                sd.AntiVirusColor = OkColor;
            }
            if (_AntiSpywareInfoAvailable)
            {
                // Same rules as the antivirus block, applied to DTAntiSpyware.
                result = DTAntiSpyware.Select(@"State = '" + Strings.ON + @"'");
                sd.AntiSpywareStateAndStatus = Strings.ON;
                sd.AntiSpywareColor = OkColor;
                if (result.Length == 0)
                {
                    result = DTAntiSpyware.Select(@"State = '" + Strings.OFF + @"'");
                    sd.AntiSpywareColor = ErrorColor;
                    if (result.Length == 0)
                    {
                        sd.AntiSpywareStateAndStatus = Strings.OFF;
                    }
                    else
                    {
                        sd.AntiSpywareStateAndStatus = Strings.OFF + ", " + result[0][@"Status"]?.ToString();
                    }

                    if (this.OverallResult < CompareResultOverallType.Error)
                    {
                        this.OverallResult = CompareResultOverallType.Error;
                    }
                }
                else
                {
                    sd.AntiSpywareStateAndStatus = result[0][@"State"]?.ToString() + ", " + result[0][@"Status"]?.ToString();
                    sd.AntiSpywareColor = OkColor;
                }
                if (sd.AntiSpywareStateAndStatus.ToLower().Contains(Strings.OFF.ToLower()) || sd.AntiSpywareStateAndStatus.ToLower().Contains(Strings.OUT_OF_DATE.ToLower()))
                {
                    sd.AntiSpywareColor = FairStatusColor;
                    if (this.OverallResult < CompareResultOverallType.Warning)
                    {
                        this.OverallResult = CompareResultOverallType.Warning;
                    }
                }
                else
                {
                    sd.AntiSpywareColor = OkColor;
                }
            }
            else
            {
                sd.AntiSpywareStateAndStatus = Strings.NOT_AVAILABLE;
                sd.AntiSpywareColor = OkColor;
            }
            // Four rows go to ResultsHtml and the setup-password row goes to ResultsHtml2;
            // BiosSetupSecurityState is written to neither builder.
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, Strings.ANTI_VIRUS, ReportHTML.ItemColor(sd.AntiVirusColor), sd.AntiVirusStateAndStatus);
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, Strings.ANTI_SPYWARE, ReportHTML.ItemColor(sd.AntiSpywareColor), sd.AntiSpywareStateAndStatus);
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, Strings.FIREWALL, ReportHTML.ItemColor(sd.FirewallColor), sd.FirewallState);
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, Strings.CERTIFICATES, ReportHTML.ItemColor(sd.CertificatesStateColor), sd.CertificatesState);
            ResultsHtml2.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, Strings.SETUP_PASSWORD, ReportHTML.ItemColor(sd.BIOSSetupPasswordColor), sd.BIOSSetupPasswordState);

            return sd;
        }

        /// <summary>
        /// Ranks protection: a true IsBeamEnabled wins over a set setup password, and anything else
        /// counts as not protected with FairStatusColor. A null IsBeamEnabled counts as not
        /// enabled. returnNameof returns the resource key name, such as "PROTECTED_BY_BEAM",
        /// instead of its display text.
        /// </summary>
        public string GetBiosSetupSecurityState(out Brush securityColor, bool returnNameof)
        {
            if (IsBeamEnabled == true)
            {
                securityColor = OkColor;
                return returnNameof ? nameof(Strings.PROTECTED_BY_BEAM) : Strings.PROTECTED_BY_BEAM;
            }
            if (IsBIOSSetupPasswordAvailable && IsBIOSSetupPasswordSet)
            {
                securityColor = OkColor;
                return returnNameof ? nameof(Strings.PROTECTED_BY_PASSWORD) : Strings.PROTECTED_BY_PASSWORD;
            }

            securityColor = FairStatusColor;
            return returnNameof ? nameof(Strings.BIOS_NOT_PROTECTED) : Strings.BIOS_NOT_PROTECTED;
        }

        /// <summary>
        /// Fills the summary's protection item with display text rather than the key name.
        /// </summary>
        private void SetBiosSetupSecurityState(ref SummaryDisplay summary)
        {
            Brush securityColor;
            summary.BiosSetupSecurityState = GetBiosSetupSecurityState(out securityColor, false);
            summary.BiosSetupSecurityColor = securityColor;
        }

        /// <summary>
        /// Evaluated only when a setup password was found and IsBeamEnabled is not true. Set
        /// requires a row in DTBIOSSecurity whose State equals Strings.SET. Otherwise the item
        /// shows Not set with FairStatusColor and at least Warning, and the warning mark appears
        /// only when the reference general-info flag tested below is true.
        /// </summary>
        private void SetBiosSetupPasswordState(ref SummaryDisplay summary, ref DataRow[] result)
        {
            if (IsBIOSSetupPasswordAvailable && IsBeamEnabled != true)
            {
                result = DTBIOSSecurity.Select(@"State = '" + Strings.SET + @"'");
                summary.BIOSSetupPasswordColor = OkColor;
                summary.BIOSSetupPasswordState = Strings.SET;
                summary.BIOSSetupPasswordStateBangVisibility = Visibility.Collapsed;
                if (result.Length == 0)
                {
                    summary.BIOSSetupPasswordState = Strings.NOT_SET;
                    summary.BIOSSetupPasswordColor = FairStatusColor;
                    if (TRSrv.ReferenceGeneralInfo.FromHP)
                    {
                        summary.BIOSSetupPasswordStateBangVisibility = Visibility.Visible;
                    }
                    if (this.OverallResult < CompareResultOverallType.Warning)
                    {
                        this.OverallResult = CompareResultOverallType.Warning;
                    }
                }
            }
            else
            {
                // Shows Not available with OkColor and leaves OverallResult unchanged. Clearing
                // both flags makes the public properties agree with that text.
                summary.BIOSSetupPasswordState = Strings.NOT_AVAILABLE;
                summary.BIOSSetupPasswordColor = OkColor;
                summary.BIOSSetupPasswordStateBangVisibility = Visibility.Collapsed;
                IsBIOSSetupPasswordAvailable = false; // IsBeamEnabled can also result in IsBIOSSetupPasswordAvailable = false.
                IsBIOSSetupPasswordSet = false;
            }
        }

        /// <summary>
        /// Resets every flag and the combined DT, then loads each section from xmlTarget in turn,
        /// skipping the rest once one sets error. xmlReference is used only by the certificate
        /// comparison. errorInTarget starts true and only that comparison can change it. Returns
        /// true when no error was set.
        /// </summary>
        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget, object param = null, CompareCallbacks callbacks = null)
        {
            Logger.Default.WriteLine(@"Analyzing Security information");
            errorInTarget = true;
            IsBIOSSetupPasswordAvailable = false;
            IsBIOSSetupPasswordSet = false;
            IsBeamEnabled = null;
            IsSecurePlatformManagementProvisioned = null;
            _FirewallInfoAvailable = false;
            _AntiVirusInfoAvailable = false;
            _AntiSpywareInfoAvailable = false;
            // DT must exist before the Get*Info calls because each AddTo* helper appends to it.
            DT = CreateSecurityInfoTable();
            DTFirewall = GetFirewallInfo(xmlTarget, out error);
            if (string.IsNullOrEmpty(error))
            {
                DTAntiVirus = GetAntiVirusInfo(xmlTarget, out error);
            }
            if (string.IsNullOrEmpty(error))
            {
                DTAntiSpyware = GetAntiSpywareInfo(xmlTarget, out error);
            }
            if (string.IsNullOrEmpty(error))
            {
                DTBIOSSecurity = GetBiosSecurityInfo(xmlTarget, out error);
            }
            if (string.IsNullOrEmpty(error))
            {
                _Certificates.Compare(xmlTarget, xmlReference, out error, out errorInTarget);
            }

            return string.IsNullOrEmpty(error);
        }

        /// <summary>
        /// Exposes the inner TRCertificates table, which the last step of Compare fills.
        /// </summary>
        public DataTable DTCertificates
        {
            get { return _Certificates.DT; }
        }

        /// <summary>
        /// Delegates the classification of a certificate row to TRCertificates.
        /// </summary>
        public bool IsBadCertificate(DataRowView row)
        {
            return _Certificates.IsBadCertificate(row);
        }

        /// <summary>
        /// Logs, then leaves building the recommendations to TRBase.
        /// </summary>
        public override void GetRecommendations()
        {
            Logger.Default.WriteLine(@"Setting up recommendations for Security");
            base.GetRecommendations();
        }

        /// <summary>
        /// Returns null and sets error when loading throws. Otherwise it visits rows sorted by
        /// Path, Name and Value and routes each through AddToBiosSecurityTable, which sets the
        /// password, IsBeamEnabled and provisioning flags.
        /// </summary>
        private DataTable GetBiosSecurityInfo(StreamReader xml, out string error)
        {
            error = string.Empty;
            DataSet ds;
            DataView dv;
            TRBIOSSettings.AdditionalColumns additionalColumns;
            DataTable dt;
            try
            {
                ds = XmlHelper.LoadConfig(xml, XPATH_BIOSSETTINGS);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }

            // additionalColumns reports whether the loaded rows carry a Class column.
            dv = TRBIOSSettings.GetDataView(ds, out additionalColumns, @"Path ASC, Name ASC, Value ASC");
            dt = CreateResultsBiosSecurityTable();
            if (dv != null)
            {
                for (var i = 0; i < dv.Count; i++)
                {
                    AddToBiosSecurityTable(dt, dv[i].Row, additionalColumns);
                }

                // Running this after the loop makes row order irrelevant: an enabled value counts
                // only when a provisioned state was also seen. Example: Enable with Not
                // provisioned, or Enable with no state row at all, both end with IsBeamEnabled
                // false.
                if (IsSecurePlatformManagementProvisioned != true && IsBeamEnabled == true)
                {
                    IsBeamEnabled = false;
                }
            }

            return dt;
        }

        /// <summary>
        /// Password handling comes first; a row reaches the secure platform management check only
        /// when HandleBiosPasswords returns false. Without a Class column className is empty, so no
        /// row counts as a password.
        /// </summary>
        private void AddToBiosSecurityTable(DataTable dt, DataRow drFromXml, TRBIOSSettings.AdditionalColumns additionalColumns)
        {
            var name = drFromXml[COL_NAME].ToString();
            var value = drFromXml[@"Value"].ToString();
            var path = drFromXml[@"Path"].ToString();
            var className = additionalColumns.HasClass ? drFromXml[@"Class"].ToString() : string.Empty;
            if (!HandleBiosPasswords(dt, className, name, value))
            {
                HandleBiosSecurePlatformManagement(dt, path, name, value);
            }
        }

        /// <summary>
        /// Returns false only for rows outside the password class compared here or with an empty
        /// value. Every other password-class row returns true and so never reaches the secure
        /// platform management check, but only the setup password, as judged by
        /// TRBIOSSettings.IsSetupPassword, is recorded.
        /// </summary>
        private bool HandleBiosPasswords(DataTable dt, string className, string name, string value)
        {
            if (string.Compare(className, @"HPBIOS_BIOSPassword", StringComparison.Ordinal) != 0 || string.IsNullOrEmpty(value))
            {
                return false;
            }
            else
            {
                // this is a password. We need to find out just exactly which one.
                if (TRBIOSSettings.IsSetupPassword(name))
                {
                    // This is the setup password. Currently, this is the only password
                    // result we record.
                    var dr = NewRow(dt);
                    // "1" means set and any other value means not set; with several setup-password
                    // rows, the last one processed decides the flags.
                    IsBIOSSetupPasswordSet = value == @"1";
                    dr[COL_NAME] = name;
                    dr[COL_STATE] = IsBIOSSetupPasswordSet ? Strings.SET : Strings.NOT_SET;
                    dr[COL_STATE_BASE] = Strings.SET;
                    // An unset password gets a knowledge-base recommendation with comments; a set
                    // one is marked the same on both sides with no recommendation.
                    if (!IsBIOSSetupPasswordSet)
                    {
                        dr[@"CompareResultType"] = CompareResultType.FromKnowledgeBase;
                        dr[@"Recommendation"] = (int) CompareResultRecommendation.Recommended;
                        dr[@"RecommendationComments"] = Strings.BIOS_SETUP_PASSWORD_NOT_SET_COMMENTS;
                    }
                    else
                    {
                        dr[@"CompareResultType"] = CompareResultType.BothSame;
                        dr[@"Recommendation"] = (int) CompareResultRecommendation.None;
                        dr[@"RecommendationComments"] = string.Empty;
                    }

                    IsBIOSSetupPasswordAvailable = true;
                    dt.Rows.Add(dr);

                    // Adds a matching row under the BIOS category to the combined DT, with an
                    // empty Status.
                    dr = DT.NewRow();
                    dr[COL_CATEGORY] = Strings.BIOS;
                    dr[COL_NAME] = name;
                    dr[COL_STATE] = IsBIOSSetupPasswordSet ? Strings.SET : Strings.NOT_SET;
                    dr[COL_STATUS] = string.Empty;
                    DT.Rows.Add(dr);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true for any row with a value whose path contains
        /// TRBIOSSettings.SecurePlatformManagement, ignoring case, even when the name is not
        /// recognized; nothing is added to dt. Values matching neither enable/disable nor
        /// provisioned/not provisioned leave the flag unchanged, so the last recognized value wins.
        /// </summary>
        private bool HandleBiosSecurePlatformManagement(DataTable dt, string path, string name, string value)
        {
            if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(value))
            {
                if (path.IndexOf(TRBIOSSettings.SecurePlatformManagement, StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    if (!string.IsNullOrEmpty(name))
                    {
                        if (string.Compare(name, TRBIOSSettings.EnhancedBiosAuthenticationMode, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (string.Compare(value, TRBIOSSettings.ValueEnable, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                IsBeamEnabled = true;
                            }
                            else if (string.Compare(value, TRBIOSSettings.ValueDisable, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                IsBeamEnabled = false;
                            }
                        }
                        else if (string.Compare(name, TRBIOSSettings.SecurePlatformManagementCurrentState, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (string.Compare(value, TRBIOSSettings.ValueProvisioned, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                IsSecurePlatformManagementProvisioned = true;
                            }
                            else if (string.Compare(value, TRBIOSSettings.ValueNotProvisioned, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                IsSecurePlatformManagementProvisioned = false;
                            }
                        }
                    }

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Combined table for all categories, with Category, Name, State and Status; Compare
        /// recreates it on each run.
        /// </summary>
        private DataTable CreateSecurityInfoTable()
        {
            var dt = new DataTable();

            var columns = new[] {
                new DataColumn(COL_CATEGORY, typeof(string)),
                new DataColumn(COL_NAME, typeof(string)),
                new DataColumn(COL_STATE, typeof(string)),
                new DataColumn(COL_STATUS, typeof(string))
            };

            dt.Columns.AddRange(columns);

            return dt;
        }

        /// <summary>
        /// Built through TRBase.CreateResultsTable. HandleBiosPasswords also writes
        /// CompareResultType, Recommendation and RecommendationComments to rows of this table.
        /// </summary>
        private DataTable CreateResultsBiosSecurityTable()
        {
            var columns = new[]
            {
                new DataColumn(COL_NAME, typeof(string)),
                new DataColumn(COL_STATE, typeof(string)),
                new DataColumn(COL_STATE_BASE, typeof(string)),
            };

            return CreateResultsTable(columns, true, true);
        }

        /// <summary>
        /// Returns null and sets error when loading throws. A DataSet with at least one table makes
        /// the firewall info available even when that table has no rows, and only the first table
        /// is read.
        /// </summary>
        private DataTable GetFirewallInfo(StreamReader xml, out string error)
        {
            error = string.Empty;
            DataSet ds;
            DataView dv;
            DataTable dt;
            try
            {
                ds = XmlHelper.LoadConfig(xml, XPATH_FIREWALL);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }

            dv = null;
            if ((ds != null) && (ds.Tables != null) && (ds.Tables.Count > 0))
            {
                dv = new DataView(ds.Tables[0], string.Empty, DEFAULT_DATA_SORT, DataViewRowState.CurrentRows);
            }

            dt = CreateResultsFirewallTable();
            if (dv != null)
            {
                _FirewallInfoAvailable = true;
                for (int i = 0; i < dv.Count; i++)
                {
                    AddToFirewallTable(dt, dv[i].Row);
                }
            }

            return dt;
        }

        /// <summary>
        /// Copies the name and translated state into dt, and into DT under the Firewall category
        /// with an empty Status. Unknown states stay raw, so GetSummary's On and Off queries do not
        /// match them.
        /// </summary>
        private void AddToFirewallTable(DataTable dt, DataRow drFromXML)
        {
            var dr = dt.NewRow();
            dr[COL_NAME] = drFromXML[COL_NAME];
            var state = drFromXML[COL_STATE].ToString();
            if (state == STR_ON)
            {
                state = Strings.ON;
            }
            else if (state == STR_OFF)
            {
                state = Strings.OFF;
            }
            else if (state == STR_SNOOZED)
            {
                state = Strings.SNOOZED;
            }
            else if (state == STR_EXPIRED)
            {
                state = Strings.EXPIRED;
            }
            dr[COL_STATE] = state;
            dt.Rows.Add(dr);

            dr = DT.NewRow();
            dr[COL_CATEGORY] = Strings.FIREWALL;
            dr[COL_NAME] = drFromXML[COL_NAME];
            dr[COL_STATE] = state;
            dr[COL_STATUS] = string.Empty;
            DT.Rows.Add(dr);
        }

        /// <summary>
        /// Firewall results hold only Name and State.
        /// </summary>
        private DataTable CreateResultsFirewallTable()
        {
            var dt = new DataTable();

            var columns = new[]
            {
                new DataColumn(COL_NAME, typeof(string)),
                new DataColumn(COL_STATE, typeof(string))
            };

            dt.Columns.AddRange(columns);

            return dt;
        }

        /// <summary>
        /// Follows the same load, sort and availability pattern as GetFirewallInfo, for the
        /// antivirus node.
        /// </summary>
        private DataTable GetAntiVirusInfo(StreamReader xml, out string error)
        {
            error = string.Empty;
            DataSet ds;
            DataView dv;
            DataTable dt;

            try
            {
                ds = XmlHelper.LoadConfig(xml, XPATH_ANTIVIRUS);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }

            dv = null;
            if ((ds != null) && (ds.Tables != null) && (ds.Tables.Count > 0))
            {
                dv = new DataView(ds.Tables[0], string.Empty, DEFAULT_DATA_SORT, DataViewRowState.CurrentRows);
            }

            dt = CreateResultsAntivirusTable();
            if (dv != null)
            {
                _AntiVirusInfoAvailable = true;
                for (var i = 0; i < dv.Count; i++)
                {
                    AddToAntiVirusTable(dt, dv[i].Row);
                }
            }
            return dt;
        }

        /// <summary>
        /// Keeps Status and Timestamp separate in dt, but DT gets a single Status cell that
        /// combines them through STATUS_AND_TIMESTAMP_FMT when the timestamp is non-empty. Example:
        /// Up-to-date with a timestamp becomes the formatted pair; without one it stays the
        /// translated status alone. The XML row needs Timestamp and Status columns.
        /// </summary>
        private void AddToAntiVirusTable(DataTable dt, DataRow drFromXML)
        {
            var dr = dt.NewRow();
            dr[COL_NAME] = drFromXML[COL_NAME];
            var state = drFromXML[COL_STATE].ToString();
            if (state == STR_ON)
            {
                state = Strings.ON;
            }
            else if (state == STR_OFF)
            {
                state = Strings.OFF;
            }
            else if (state == STR_SNOOZED)
            {
                state = Strings.SNOOZED;
            }
            else if (state == STR_EXPIRED)
            {
                state = Strings.EXPIRED;
            }
            dr[COL_STATE] = state;
            var timestamp = drFromXML[COL_TIMESTAMP].ToString();
            dr[COL_TIMESTAMP] = timestamp;
            var status = drFromXML[COL_STATUS].ToString();
            if (status == STR_UPTODATE)
            {
                status = Strings.STATUS_UPTODATE;
            }
            else if (status == STR_OUTOFDATE)
            {
                status = Strings.STATUS_OUTOFDATE;
            }
            dr[COL_STATUS] = status;
            dt.Rows.Add(dr);

            dr = DT.NewRow();
            dr[COL_CATEGORY] = Strings.ANTI_VIRUS;
            dr[COL_NAME] = drFromXML[COL_NAME];
            dr[COL_STATE] = state;
            if (!string.IsNullOrEmpty(timestamp))
            {
                status = string.Format(Strings.STATUS_AND_TIMESTAMP_FMT, status, timestamp);
            }
            dr[COL_STATUS] = status;
            DT.Rows.Add(dr);
        }

        /// <summary>
        /// Adds Timestamp and Status to Name and State; GetSummary reads the Status of the first
        /// matching row.
        /// </summary>
        private DataTable CreateResultsAntivirusTable()
        {
            var dt = new DataTable();

            var columns = new[]
            {
                new DataColumn(COL_NAME, typeof(string)),
                new DataColumn(COL_STATE, typeof(string)),
                new DataColumn(COL_TIMESTAMP, typeof(string)),
                new DataColumn(COL_STATUS, typeof(string))
            };

            dt.Columns.AddRange(columns);

            return dt;
        }

        /// <summary>
        /// Follows the same load, sort and availability pattern as GetFirewallInfo, for the
        /// antispyware node.
        /// </summary>
        private DataTable GetAntiSpywareInfo(StreamReader xml, out string error)
        {
            error = string.Empty;
            DataSet ds;
            DataView dv;
            DataTable dt;

            try
            {
                ds = XmlHelper.LoadConfig(xml, XPATH_ANTISPYWARE);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }

            dv = null;
            if ((ds != null) && (ds.Tables != null) && (ds.Tables.Count > 0))
            {
                dv = new DataView(ds.Tables[0], string.Empty, DEFAULT_DATA_SORT, DataViewRowState.CurrentRows);
            }
            dt = CreateResultsAntiSpywareTable();
            if (dv != null)
            {
                _AntiSpywareInfoAvailable = true;
                for (var i = 0; i < dv.Count; i++)
                {
                    AddToAntiSpywareTable(dt, dv[i].Row);
                }
            }

            return dt;
        }

        /// <summary>
        /// Works like AddToAntiVirusTable but without a timestamp, so dt and DT receive the same
        /// translated status.
        /// </summary>
        private void AddToAntiSpywareTable(DataTable dt, DataRow drFromXML)
        {
            var dr = dt.NewRow();
            dr[COL_NAME] = drFromXML[COL_NAME];

            var state = drFromXML[COL_STATE].ToString();
            if (state == STR_ON)
            {
                state = Strings.ON;
            }
            else if (state == STR_OFF)
            {
                state = Strings.OFF;
            }
            else if (state == STR_SNOOZED)
            {
                state = Strings.SNOOZED;
            }
            else if (state == STR_EXPIRED)
            {
                state = Strings.EXPIRED;
            }
            dr[COL_STATE] = state;
            var status = drFromXML[COL_STATUS].ToString();
            if (status == STR_UPTODATE)
            {
                status = Strings.STATUS_UPTODATE;
            }
            else if (status == STR_OUTOFDATE)
            {
                status = Strings.STATUS_OUTOFDATE;
            }
            dr[COL_STATUS] = status;
            dt.Rows.Add(dr);

            dr = DT.NewRow();
            dr[COL_CATEGORY] = Strings.ANTI_SPYWARE;
            dr[COL_NAME] = drFromXML[COL_NAME];
            dr[COL_STATE] = state;
            dr[COL_STATUS] = status;
            DT.Rows.Add(dr);
        }

        /// <summary>
        /// Antispyware results hold Name, State and Status; GetSummary reads State and Status from
        /// them.
        /// </summary>
        private DataTable CreateResultsAntiSpywareTable()
        {
            var dt = new DataTable();

            var columns = new[]
            {
                new DataColumn(COL_NAME, typeof(string)),
                new DataColumn(COL_STATE, typeof(string)),
                new DataColumn(COL_STATUS, typeof(string)),
            };

            dt.Columns.AddRange(columns);

            return dt;
        }
    }
}
