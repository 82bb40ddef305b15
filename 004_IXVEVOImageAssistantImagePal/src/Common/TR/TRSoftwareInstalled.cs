/*
 * Compares the installed-software lists of two XML streams, a target and a reference, and gathers
 * them into one results table in DT, which then gets knowledge-base recommendations and summary
 * counts. Compare loads the legacy and UWP app lists from both streams, rewrites names with
 * knowledge-base find/replace rules, and fills DT through CompareLegacy and CompareUwp. Those two
 * methods pair each target row with one reference row, trying looser and looser filters, and then
 * add the reference rows left unpaired. GetRecommendations reads DT and Files, so it needs Compare
 * to have run first. It and GetStatistics raise OverallResult as they go, while GetSummary and the
 * Find overloads only query the finished table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.IO;
using System.Windows.Media;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    /// <summary>
    /// Comparison rule for installed software. Its state lives in DT, OverallResult, Files and
    /// RecommendedFromKB and carries over from Compare to GetRecommendations and GetSummary, so
    /// these calls only give sensible results in that order.
    /// </summary>
    public class TRSoftwareInstalled : TRBase
    {
        #region Constants

        /// <summary>
        /// Node path for the classic installed-software list. The UWP app list below sits under a
        /// different node of the same document, so Compare calls XmlHelper.LoadConfig twice per
        /// stream.
        /// </summary>
        private const string XPATH = "/ImagePal/SystemInfo/SoftwareInstalled";
        private const string XPATH_UWP = "/ImagePal/SystemInfo/UWPApps";

        /// <summary>
        /// Sort string for the legacy DataView. Rows order by name, and rows with equal names order
        /// by version, vendor and install date. GetDataView builds a view with this sort only after
        /// checking that all four columns exist.
        /// </summary>
        private const string DEFAULT_DATA_SORT = "Name ASC, Version ASC, Vendor ASC, InstalledDate ASC";
        /// <summary>
        /// Sort for UWP views. It uses PublisherId where the legacy sort uses Vendor, because app
        /// rows have no Vendor column; GetDataViewUwp checks for the three columns first.
        /// </summary>
        private const string DEFAULT_DATA_SORT_UWP = "Name ASC, Version ASC, PublisherId ASC";

        /// <summary>
        /// Table names looked up inside each loaded DataSet. When a name is missing, GetDataView or
        /// GetDataViewUwp returns null and the comparison of that kind is skipped.
        /// </summary>
        private const string COL_SOFTWARE = "Software";
        private const string COL_UWPAPP = "UWPApp";
        /// <summary>
        /// AddRowToTable writes false here and AddRowToTableUwp writes true, so legacy rows and app
        /// rows share one table and can still be told apart.
        /// </summary>
        public const string COL_ISUWP = "IsUwp";
        /// <summary>
        /// Columns without a suffix hold the values shown for a row. Target values are written last
        /// and so win over base values, and Version becomes a joined target/reference string when
        /// the two versions differ.
        /// </summary>
        public const string COL_NAME = "Name";
        public const string COL_VENDOR = "Vendor";
        public const string COL_VERSION = "Version";
        public const string COL_INSTALLED_DATE = "InstalledDate";
        public const string COL_REG_KEY = "RegKey";
        public const string COL_UPGRADE_CODE = "UpgradeCode";
        public const string COL_IS64 = "Is64";

        /// <summary>
        /// Columns with the Target suffix copy the target row. They are set to empty strings when a
        /// row exists only in the reference.
        /// </summary>
        public const string COL_NAME_TARGET = "NameTarget";
        public const string COL_VENDOR_TARGET = "VendorTarget";
        public const string COL_VERSION_TARGET = "VersionTarget";
        public const string COL_INSTALLED_DATE_TARGET = "InstalledDateTarget";
        public const string COL_REG_KEY_TARGET = "RegKeyTarget";
        public const string COL_UPGRADE_CODE_TARGET = "UpgradeCodeTarget";
        public const string COL_IS64_TARGET = "Is64Target";

        /// <summary>
        /// Columns with the Base suffix copy the reference row. They are empty for target-only
        /// rows, and the base-only passes of CompareLegacy and CompareUwp search on them to find
        /// out which reference rows are already paired.
        /// </summary>
        public const string COL_NAME_BASE = "NameBase";
        public const string COL_VENDOR_BASE = "VendorBase";
        public const string COL_VERSION_BASE = "VersionBase";
        public const string COL_INSTALLED_DATE_BASE = "InstalledDateBase";
        public const string COL_REG_KEY_BASE = "RegKeyBase";
        public const string COL_UPGRADE_CODE_BASE = "UpgradeCodeBase";
        public const string COL_IS64_BASE = "Is64Base";

        /// <summary>
        /// Source columns of UWP rows. FullName fills the UpgradeCode columns of the result.
        /// DisplayName and PublisherDisplayName are preferred over Name and PublisherId when they
        /// have a usable value.
        /// </summary>
        public const string COL_FULLNAME = "FullName";
        public const string COL_PUBLISHERID = "PublisherId";
        public const string COL_DISPLAYNAME = "DisplayName";
        public const string COL_PUBLISHER_DISPLAYNAME = "PublisherDisplayName";

        #endregion

        #region Private Declarations

        /// <summary>
        /// When true, a base-only row gets an Add recommendation as soon as it is created.
        /// SetAddRecommendation then keeps OnlyInBase rows as they are instead of turning them into
        /// FromKnowledgeBase rows.
        /// </summary>
        private bool _AlwaysRecommendSoftwareInBaseIfNotInTarget;

        #endregion

        #region Public Declarations

        /// <summary>
        /// Names of the knowledge items whose action is Add or AddIfInReference, collected during
        /// the first pass of GetRecommendations. The list is not de-duplicated, and each call
        /// replaces the array.
        /// </summary>
        public string[] RecommendedFromKB { get; private set; }

        /// <summary>
        /// File information serialized from the target stream at the end of Compare.
        /// HandleInstalledFiles looks up folder paths and sub-paths in it, and a null value is
        /// treated as "file not found".
        /// </summary>
        public InfoFiles Files { get; private set; }

        #endregion

        /// <summary>
        /// The base is built with null and no other setup is done, so DT stays unset until the
        /// first Compare.
        /// </summary>
        public TRSoftwareInstalled() : base(null)
        {
        }

        #region Overrides of TRBase

        /// <summary>
        /// Returns false and sets error when any of the four loads throws. Otherwise it returns
        /// true, even when some views are null and their comparison is skipped. errorInTarget is
        /// left true only when one of the two target loads failed.
        /// </summary>
        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget, object param = null, CompareCallbacks callbacks = null)
        {
            Logger.Default.WriteLine("Analyzing Installed Software information");

            error = string.Empty;
            // Starts as true so that an exception from either target load blames the target. It is
            // cleared only after both target loads succeed, so a failure in a reference load
            // reports false.
            errorInTarget = true;

            DataSet dsTarget;
            DataSet dsReference;
            DataSet dsTargetUwp;
            DataSet dsReferenceUwp;

            try
            {
                dsTarget = XmlHelper.LoadConfig(xmlTarget, XPATH);
                dsTargetUwp = XmlHelper.LoadConfig(xmlTarget, XPATH_UWP);
                errorInTarget = false;
                dsReference = XmlHelper.LoadConfig(xmlReference, XPATH);
                dsReferenceUwp = XmlHelper.LoadConfig(xmlReference, XPATH_UWP);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            // Each view is null when its table or a required column is missing. CompareLegacy,
            // CompareUwp and the find/replace step all check for null before using a view.
            var dvTarget = GetDataView(dsTarget);
            var dvReference = GetDataView(dsReference);
            var dvTargetUwp = GetDataViewUwp(dsTargetUwp);
            var dvReferenceUwp = GetDataViewUwp(dsReferenceUwp);

            // Callbacks hear about the legacy pair first and the UWP pair second, each as target
            // then reference.
            NotifyGetDataView(callbacks, dvTarget, dvReference);
            NotifyGetDataView(callbacks, dvTargetUwp, dvReferenceUwp);

            // A new results table and a Good overall result are created unless DT already exists
            // and MergeDT is set. In the merge case the new rows are appended after earlier
            // results, and the earlier rows also take part in the duplicate checks that use
            // DT.Select.
            if (DT == null || !MergeDT)
            {
                OverallResult = CompareResultOverallType.Good;
                DT = CreateResultsTable();
            }

            // Rewrites the Name of every row in both legacy views before any matching happens, so
            // both sides are compared after the same substitutions. The edits go into the
            // underlying DataTable rows, so the names later copied into DT are the rewritten ones.
            // UWP rows are left unchanged, and nothing is rewritten unless both legacy views
            // exist.
            if (KnowledgeBase.Instance != null && dvTarget != null && dvReference != null)
            {
                foreach (DataRowView row in dvTarget)
                {
                    // Each non-empty set of find/replace items is applied in turn, so the output
                    // of one set feeds the next. The query runs again for every row.
                    foreach (var rep in KnowledgeBase.Instance.AllKBs.Select(q => q.KB).Select(p => p.FindReplaceItems).Where(q => q?.Count > 0))
                    {
                        row[COL_NAME] = rep.FindReplace(row[COL_NAME].ToString());
                    }
                }
                foreach (DataRowView row in dvReference)
                {
                    foreach (var rep in KnowledgeBase.Instance.AllKBs.Select(q => q.KB).Select(p => p.FindReplaceItems).Where(q => q?.Count > 0))
                    {
                        row[COL_NAME] = rep.FindReplace(row[COL_NAME].ToString());
                    }
                }
            }

            // Legacy rows go in first. The base-only pass in CompareUwp searches the whole table,
            // so a reference app whose display name, publisher and version equal a legacy row's
            // base values is not added again.
            CompareLegacy(dvTarget, dvReference, dsReference);
            CompareUwp(dvTargetUwp, dvReferenceUwp, dsReferenceUwp);

            // Files is always taken from the target stream and only after both comparisons;
            // GetRecommendations depends on it later.
            Files = InfoFiles.Serialize(xmlTarget);

            return true;
        }

        /// <summary>
        /// For each target row, finds one reference row in the first table of the reference DataSet
        /// and adds the pair to DT. Then it adds each reference row whose name, vendor and version
        /// do not yet appear in the Base columns of DT. One reference row may be paired with
        /// several target rows.
        /// </summary>
        private void CompareLegacy(DataView dvTarget, DataView dvReference, DataSet dsReference)
        {
            if (dvTarget != null)
            {
                for (var m = 0; m < dvTarget.Count; m++)
                {
                    if (dsReference != null && dsReference.Tables.Count > 0)
                    {
                        string cl;
                        DataRow[] drs = null;

                        // UpgradeCode and Is64 are used only when both tables have the column.
                        // Otherwise the filters below would name a column that does not exist.
                        var upgradeCode = dvTarget.Table.Columns.Contains(COL_UPGRADE_CODE) && dsReference.Tables[0].Columns.Contains(COL_UPGRADE_CODE);
                        var is64 = dvTarget.Table.Columns.Contains(COL_IS64) && dsReference.Tables[0].Columns.Contains(COL_IS64);

                        // First and strictest filter: the same non-empty upgrade code with the
                        // exact version, plus the same non-empty Is64 value when that column
                        // exists. For example, target UpgradeCode "U1", Version "2.0" and Is64
                        // "True" produce "UpgradeCode = 'U1' AND UpgradeCode <> '' AND Version =
                        // '2.0' AND Is64 = 'True' AND Is64 <> ''".
                        if (upgradeCode)
                        {
                            cl = string.Format("UpgradeCode = '{0}' AND UpgradeCode <> '' AND Version = '{1}'",
                                               TRSrv.EscSqlValue(dvTarget[m][COL_UPGRADE_CODE].ToString()), TRSrv.EscSqlValue(dvTarget[m][COL_VERSION].ToString()));
                            if (is64)
                            {
                                cl += string.Format(" AND Is64 = '{0}' AND Is64 <> ''", TRSrv.EscSqlValue(dvTarget[m][COL_IS64].ToString()));
                            }

                            // Only drs[0] is ever paired, so the sort order decides which of
                            // several candidates wins.
                            drs = dsReference.Tables[0].Select(cl, @"Version DESC");
                        }

                        // Reached when upgrade codes can't be used or the exact-version search
                        // found nothing. The short-circuit keeps drs, which is still null, from
                        // being read when upgradeCode is false.
                        if (!upgradeCode || drs.Length == 0)
                        {
                            // Second filter: the same upgrade code at any version. If it finds
                            // rows, the check below is false and the name-based filters are
                            // skipped, so the pair is later marked Different.
                            if (upgradeCode)
                            {
                                cl = string.Format("UpgradeCode = '{0}' AND UpgradeCode <> ''",
                                                                        TRSrv.EscSqlValue(dvTarget[m][COL_UPGRADE_CODE].ToString()));

                                if (is64)
                                {
                                    cl += string.Format(" AND Is64 = '{0}' AND Is64 <> ''", TRSrv.EscSqlValue(dvTarget[m][COL_IS64].ToString()));
                                }

                                drs = dsReference.Tables[0].Select(cl, @"Version DESC");
                            }

                            // Any text from "(patch version " onward is cut from the target name
                            // so a patched entry can still match its base entry. For example,
                            // "Tool (patch version 3)" becomes "Tool " with the trailing space
                            // kept. A name that starts with the marker has index 0 and is left
                            // whole.
                            var name = dvTarget[m][COL_NAME].ToString();
                            var index = name.IndexOf(@"(patch version ", StringComparison.Ordinal);

                            if (index > 0)
                            {
                                name = name.Substring(0, index);
                            }

                            name = TRSrv.EscSqlValue(name);

                            var vendor = TRSrv.EscSqlValue(dvTarget[m][COL_VENDOR].ToString());

                            // Name-based filters from strict to loose: name, vendor and version;
                            // then name and vendor; then name only. The target name used is the
                            // cut one from above, and vendors must match exactly.
                            if (!upgradeCode || drs.Length == 0)
                            {
                                cl = string.Format("Name = '{0}' AND Vendor = '{1}' AND Version = '{2}'",
                                                   name, vendor, TRSrv.EscSqlValue(dvTarget[m][COL_VERSION].ToString()));
                                drs = dsReference.Tables[0].Select(cl, @"Version DESC");

                                if (drs.Length == 0)
                                {
                                    cl = string.Format("Name = '{0}' AND Vendor = '{1}'", name, vendor);
                                    drs = dsReference.Tables[0].Select(cl, @"Version DESC");

                                    if (drs.Length == 0)
                                    {
                                        cl = string.Format("Name = '{0}'", name);
                                        // Every row found here has the same name, so sorting by
                                        // Name does not pick a row by version.
                                        drs = dsReference.Tables[0].Select(cl, @"Name DESC");

                                        // if neither then no match is found, add it to DT
                                        if (drs.Length == 0)
                                        {
                                            // The continue skips the pairing call below, so this
                                            // target row is recorded as target-only.
                                            AddRowToTable(dvTarget[m].Row, null);
                                            continue;
                                        }
                                    }
                                }
                            }
                        }

                        // if version diff then add them together
                        AddRowToTable(dvTarget[m].Row, drs[0]);
                    }
                    else
                    {
                        // When the reference has no tables at all, every target row becomes
                        // OnlyInTarget.
                        AddRowToTable(dvTarget[m].Row, null);
                    }
                }
            }

            // Items found only in Base, but not in Target, are added while stepping through the Base DataView
            // But software items with same name, vendor and version, but different upgrades code or 
            // platform arch will be filtered, should keep all those items compare result info
            if (dvReference != null)
            {
                // A reference row is added as base-only only when no row in DT already has its
                // name, vendor and version in the Base columns. The search ignores upgrade code
                // and Is64, so reference rows that differ only in those are dropped once one of
                // them has been paired.
                for (var n = 0; n < dvReference.Count; n++)
                {
                    var cls = string.Format("NameBase = '{0}' AND VendorBase = '{1}' AND VersionBase = '{2}'",
                                            TRSrv.EscSqlValue(dvReference[n][COL_NAME].ToString()),
                                            TRSrv.EscSqlValue(dvReference[n][COL_VENDOR].ToString()),
                                            TRSrv.EscSqlValue(dvReference[n][COL_VERSION].ToString()));

                    // DT.Select searches the whole table, including rows kept from an earlier
                    // merged run.
                    if (DT.Select(cls, @"VersionBase DESC").Length == 0)
                    {
                        AddRowToTable(null, dvReference[n].Row);
                    }
                }
            }
        }

        /// <summary>
        /// Same two-phase scheme as CompareLegacy for UWP apps. It matches on Name and PublisherId
        /// instead of Name and Vendor, has no upgrade-code filters, and reads the reference's
        /// UWPApp table by name.
        /// </summary>
        private void CompareUwp(DataView dvTarget, DataView dvReference, DataSet dsReference)
        {
            if (dvTarget != null)
            {
                for (var m = 0; m < dvTarget.Count; m++)
                {
                    // The UWPApp table is checked by name because the reference may contain only
                    // the legacy list. Without it, every target app is recorded as target-only.
                    if (dsReference != null && dsReference.Tables.Count > 0 && dsReference.Tables.Contains(COL_UWPAPP))
                    {
                        var name = dvTarget[m][COL_NAME].ToString();

                        name = TRSrv.EscSqlValue(name);

                        var publisherId = TRSrv.EscSqlValue(dvTarget[m][COL_PUBLISHERID].ToString());

                        // These filters search the source Name and PublisherId columns of the
                        // reference table, not the display values that AddRowToTableUwp stores in
                        // DT.
                        var cls = string.Format("Name = '{0}' AND PublisherId = '{1}' AND Version = '{2}'",
                                           name, publisherId, TRSrv.EscSqlValue(dvTarget[m][COL_VERSION].ToString()));

                        var drs = dsReference.Tables[COL_UWPAPP].Select(cls, @"Version DESC");

                        if (drs.Length == 0)
                        {
                            cls = string.Format("Name = '{0}' AND PublisherId = '{1}'", name, publisherId);
                            drs = dsReference.Tables[COL_UWPAPP].Select(cls, @"Version DESC");

                            if (drs.Length == 0)
                            {
                                cls = string.Format("Name = '{0}'", name);
                                drs = dsReference.Tables[COL_UWPAPP].Select(cls, @"Name DESC");

                                // if neither then no match is found, add it to DT
                                if (drs.Length == 0)
                                {
                                    AddRowToTableUwp(dvTarget[m].Row, null);
                                    continue;
                                }
                            }
                        }
                        // if version diff then add them together
                        AddRowToTableUwp(dvTarget[m].Row, drs[0]);
                    }
                    else
                    {
                        AddRowToTableUwp(dvTarget[m].Row, null);
                    }
                }
            }

            // Items found only in Base, but not in Target, are added while stepping through the Base DataView
            // But software items with same name, vendor and version, but different upgrades code or 
            // platform arch will be filtered, should keep all those items compare result info
            if (dvReference != null)
            {
                for (var n = 0; n < dvReference.Count; n++)
                {
                    // NameBase holds the display name, or Name when DisplayName is empty or
                    // contains "resource:", so the filter accepts either form. VendorBase holds
                    // PublisherDisplayName with PublisherId as fallback, so the same fallback is
                    // applied here. For example, DisplayName "Photos" and Name "Pkg.Photos" match
                    // a stored NameBase of "Photos".
                    var cls = string.Format("(NameBase = '{0}' OR NameBase = '{1}') AND VendorBase = '{2}' AND VersionBase = '{3}'",
                                            TRSrv.EscSqlValue(dvReference[n][COL_DISPLAYNAME].ToString()),
                                            TRSrv.EscSqlValue(dvReference[n][COL_NAME].ToString()),
                                            TRSrv.EscSqlValue(PublisherDisplayName(dvReference[n].Row)),
                                            TRSrv.EscSqlValue(dvReference[n][COL_VERSION].ToString()));

                    // An unpaired reference app is added with drTarget null, which makes it
                    // OnlyInBase.
                    if (DT.Select(cls, @"VersionBase DESC").Length == 0)
                    {
                        AddRowToTableUwp(null, dvReference[n].Row);
                    }
                }
            }
        }

        /// <summary>
        /// Applies a Remove or CriticalRemove recommendation to installed rows that match the
        /// knowledge item; other knowledge types are ignored. A null version or vendor matches any
        /// row. With a version given, only the first matching row is marked; without one, every
        /// matching row is marked.
        /// </summary>
        private void SetRemoveRecommendation(string kbName, string kbUpgradeCode, string kbVersion, string kbVendor, KnowledgeBase.KBInfo kbInfo)
        {
            if (kbInfo.Type != KnowledgeBase.KnowledgeType.Recommended && kbInfo.Type != KnowledgeBase.KnowledgeType.Critical)
            {
                return;
            }

            foreach (DataRow datarow in DT.Rows)
            {
                if (!string.IsNullOrEmpty(kbName))
                {
                    var curName = datarow[COL_NAME].ToString();
                    // Name holds the target's name whenever the row has a target side, and it is
                    // compared here without regard to case.
                    if (string.IsNullOrEmpty(curName) || string.Compare(curName, kbName, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        continue;
                    }
                }

                // When the knowledge item has an upgrade code, rows without that column or with an
                // empty value never match.
                if (!string.IsNullOrEmpty(kbUpgradeCode))
                {
                    var curUpgradeCode = string.Empty;
                    if (datarow.Table.Columns.Contains(COL_UPGRADE_CODE))
                    {
                        curUpgradeCode = datarow[COL_UPGRADE_CODE].ToString();
                    }

                    if (string.IsNullOrEmpty(curUpgradeCode) || string.Compare(curUpgradeCode, kbUpgradeCode, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        continue;
                    }
                }

                // Rows only in the base are skipped because nothing is installed there to remove.
                // FromKnowledgeBase rows are not skipped here, unlike in SetUpdateRecommendation.
                var curCompareResultType = (CompareResultType)datarow["CompareResultType"];
                if (curCompareResultType == CompareResultType.OnlyInBase)
                {
                    continue;
                }

                var curVersion = datarow[COL_VERSION_TARGET].ToString();
                var curVendor = datarow[COL_VENDOR_TARGET].ToString();
                // Version and vendor are compared as exact strings against the Target columns, not
                // with CompareVersion. For example, "1.0" does not match "1.0.0". An empty
                // kbVersion only matches rows whose target version is empty.
                if (kbVersion != null && kbVersion != curVersion)
                {
                    continue;
                }

                if (kbVendor != null && kbVendor != curVendor)
                {
                    continue;
                }

                // Every marked row raises the overall result to at least a warning. A critical
                // item then raises it to error and replaces the action and text, and non-empty
                // knowledge comments overwrite either text.
                OverallResult = OverallResult.Warning();
                datarow["Recommendation"] = (int)RecommendedAction.Remove;
                datarow["RecommendationComments"] = Strings.REMOVAL_RECOMMENDED;
                if (kbInfo.Type == KnowledgeBase.KnowledgeType.Critical)
                {
                    OverallResult = OverallResult.Error();
                    datarow["Recommendation"] = (int)RecommendedAction.CriticalRemove;
                    datarow["RecommendationComments"] = Strings.REMOVAL_CRITICAL;
                }

                if (!string.IsNullOrEmpty(kbInfo.Comments))
                {
                    datarow["RecommendationComments"] = kbInfo.Comments;
                }

                if (kbVersion != null)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Marks installed rows as out of date for an Update knowledge item. Rows only in the base
        /// and rows from the knowledge base are left alone. When the item has a version, a row
        /// qualifies only if its target version is below that version and its base version, when
        /// present, equals it.
        /// </summary>
        private void SetUpdateRecommendation(string kbName, string kbUpgradeCode, string kbVersion, string kbVendor, KnowledgeBase.KBInfo kbInfo)
        {
            foreach (DataRow datarow in DT.Rows)
            {
                if (!string.IsNullOrEmpty(kbName))
                {
                    var curName = datarow[COL_NAME].ToString();
                    if (string.IsNullOrEmpty(curName) || string.Compare(curName, kbName, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        continue;
                    }
                }

                if (!string.IsNullOrEmpty(kbUpgradeCode))
                {
                    var curUpgradeCode = string.Empty;
                    if (datarow.Table.Columns.Contains(COL_UPGRADE_CODE))
                    {
                        curUpgradeCode = datarow[COL_UPGRADE_CODE].ToString();
                    }

                    if (string.IsNullOrEmpty(curUpgradeCode) || string.Compare(curUpgradeCode, kbUpgradeCode, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        continue;
                    }
                }

                var curCompareResultType = (CompareResultType)datarow["CompareResultType"];
                if (curCompareResultType == CompareResultType.OnlyInBase || curCompareResultType == CompareResultType.FromKnowledgeBase)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(kbVersion))
                {
                    var curVersionTarget = datarow[COL_VERSION_TARGET].ToString();
                    // An empty target version does not exempt a row. For example, with kbVersion
                    // "5.0", target "4.2" and base "5.0" are flagged; target "4.2" with base "6.0"
                    // is skipped; target "6.0" is skipped whatever the base.
                    if (!string.IsNullOrEmpty(curVersionTarget) && TRSrv.CompareVersion(curVersionTarget, kbVersion) >= 0)
                    {
                        continue;
                    }

                    var curVersionBase = datarow[COL_VERSION_BASE].ToString();
                    if (!string.IsNullOrEmpty(curVersionBase) && TRSrv.CompareVersion(curVersionBase, kbVersion) != 0)
                    {
                        continue;
                    }
                }

                // For an Undefined knowledge type the row keeps its recommendation and the overall
                // result is unchanged, but the knowledge comments below are still copied in.
                if (kbInfo.Type != KnowledgeBase.KnowledgeType.Undefined)
                {
                    var isCritial = kbInfo.Type == KnowledgeBase.KnowledgeType.Critical;
                    datarow.RecommendationOutOfDate(isCritial);
                    OverallResult = OverallResult.Update(isCritial);
                }

                if (!string.IsNullOrEmpty(kbInfo.Comments))
                {
                    datarow["RecommendationComments"] = kbInfo.Comments;
                }
            }
        }

        /// <summary>
        /// Decides whether an Add or AddIfInReference knowledge item is already met by an installed
        /// row, can be met by reusing an existing base row, or needs a new FromKnowledgeBase row.
        /// The scan stops at the first row that settles the question. Items that are neither
        /// Recommended nor Critical are ignored.
        /// </summary>
        private void SetAddRecommendation(string kbName, string kbUpgradeCode, string kbVersion, string kbVendor, KnowledgeBase.KBInfo kbInfo)
        {
            if (kbInfo.Type != KnowledgeBase.KnowledgeType.Recommended && kbInfo.Type != KnowledgeBase.KnowledgeType.Critical)
            {
                return;
            }

            // shouldAdd is cleared when nothing new is needed. inBaseExist records that
            // AddIfInReference found a base row with the right version. recommendComplete means an
            // existing row has taken on the add recommendation.
            var shouldAdd = true;
            var inBaseExist = false;
            var recommendComplete = false;
            foreach (DataRow row in DT.Rows)
            {
                var curName = row[COL_NAME].ToString();
                var curUpgradeCode = string.Empty;
                if (row.Table.Columns.Contains(COL_UPGRADE_CODE))
                {
                    curUpgradeCode = row[COL_UPGRADE_CODE].ToString();
                }

                if (!string.IsNullOrEmpty(curName))
                {
                    // A row matches by name without regard to case, or by upgrade code when both
                    // codes are non-empty. Rows with an empty Name are never looked at, even if
                    // their upgrade code would match.
                    if (string.Compare(curName, kbName, StringComparison.OrdinalIgnoreCase) == 0 ||
                        (!string.IsNullOrEmpty(curUpgradeCode) && !string.IsNullOrEmpty(kbUpgradeCode) && string.Compare(curUpgradeCode, kbUpgradeCode, StringComparison.OrdinalIgnoreCase) == 0))
                    {
                        var compareResult = (CompareResultType)row["CompareResultType"];
                        // When the software is installed at the knowledge version, or the item has
                        // no version, nothing needs adding and the scan ends.
                        if (compareResult.InTarget())
                        {
                            var curVersionTarget = row[COL_VERSION_TARGET].ToString();
                            if (string.IsNullOrEmpty(kbVersion) || TRSrv.CompareVersion(curVersionTarget, kbVersion) == 0)
                            {
                                shouldAdd = false;
                                break;
                            }
                        }

                        // For AddIfInReference, the first matching row that has no base side ends
                        // the scan with nothing added. A base row at the knowledge version is
                        // reused instead. Unless the always-recommend flag is set, that row is
                        // turned into a FromKnowledgeBase row.
                        if (kbInfo.Action == KnowledgeBase.Action.AddIfInReference)
                        {
                            if (!compareResult.InBase())
                            {
                                shouldAdd = false;
                                break;
                            }

                            var curVersionBase = row[COL_VERSION_BASE].ToString();
                            if (string.IsNullOrEmpty(kbVersion) || TRSrv.CompareVersion(curVersionBase, kbVersion) == 0)
                            {
                                recommendComplete = true;
                                inBaseExist = true;
                                if (!_AlwaysRecommendSoftwareInBaseIfNotInTarget)
                                {
                                    row["CompareResultType"] = (int)CompareResultType.FromKnowledgeBase;
                                }
                            }
                        }

                        // With the always-recommend flag, a base-only row at the knowledge version
                        // already carries an Add recommendation from AddRowToTable, so it is
                        // reused and no new row is made.
                        if (_AlwaysRecommendSoftwareInBaseIfNotInTarget && compareResult == CompareResultType.OnlyInBase)
                        {
                            var curVersionBase = row[COL_VERSION_BASE].ToString();
                            if (string.IsNullOrEmpty(kbVersion) || TRSrv.CompareVersion(curVersionBase, kbVersion) == 0)
                            {
                                recommendComplete = true;
                                shouldAdd = false;
                            }
                        }

                        // The reused row gets the add recommendation with the knowledge comments,
                        // and the overall result becomes error for critical items and warning
                        // otherwise.
                        if (recommendComplete)
                        {
                            var isCritical = kbInfo.Type == KnowledgeBase.KnowledgeType.Critical;
                            OverallResult = isCritical ? OverallResult.Error() : OverallResult.Warning();

                            row.RecommedationAdd(isCritical, kbInfo.Comments);
                            break;
                        }

                        // incfile sw existed with wrong version
                        if (compareResult == CompareResultType.OutOfDate)
                        {
                            var curVersionBase = row[COL_VERSION_BASE].ToString();
                            if (string.IsNullOrEmpty(kbVersion) || TRSrv.CompareVersion(curVersionBase, kbVersion) == 0)
                            {
                                shouldAdd = false;
                                break;
                            }
                        }
                    }
                }
            }

            // AddIfInReference may only add a row when the scan found a base row at the knowledge
            // version.
            if (shouldAdd && kbInfo.Action == KnowledgeBase.Action.AddIfInReference && !inBaseExist)
            {
                shouldAdd = false;
            }

            // A new row is made only when the item names a version. Name-only Add items never
            // create rows. The detached row is passed as the base side, so AddRowToTable copies it
            // into a fresh row, adds that row and returns it.
            if (shouldAdd && !string.IsNullOrEmpty(kbVersion))
            {
                var dr = DT.NewRow();
                dr[COL_NAME] = kbName;
                dr[COL_VERSION] = kbVersion;
                dr[COL_UPGRADE_CODE] = kbUpgradeCode;
                dr[COL_VENDOR] = kbVendor ?? string.Empty;
                dr[COL_INSTALLED_DATE] = string.Empty;
                dr[COL_IS64] = string.Empty;
                dr = AddRowToTable(null, dr);
                // AddRowToTable marks the row OnlyInBase, so its type and recommendation are
                // overwritten here. Critical items again take priority, and non-empty knowledge
                // comments win over both texts.
                dr["CompareResultType"] = (int)CompareResultType.FromKnowledgeBase;
                OverallResult = OverallResult.Warning();
                dr["Recommendation"] = (int)RecommendedAction.Add;
                dr["RecommendationComments"] = Strings.HP_INSTALL_RECOMMENDED;
                if (kbInfo.Type == KnowledgeBase.KnowledgeType.Critical)
                {
                    OverallResult = OverallResult.Error();
                    dr["Recommendation"] = (int)RecommendedAction.CriticalInstall;
                    dr["RecommendationComments"] = Strings.HP_INSTALL_CRITICAL;
                }

                if (!string.IsNullOrEmpty(kbInfo.Comments))
                {
                    dr["RecommendationComments"] = kbInfo.Comments;
                }
            }
        }

        /// <summary>
        /// Routes a knowledge item to the add, remove or update handler by its action. Any other
        /// action does nothing.
        /// </summary>
        private void SetRecommendation(string kbName, string kbUpgradeCode, string kbVersion, string kbVendor, KnowledgeBase.KBInfo kbInfo)
        {
            switch (kbInfo.Action)
            {
                case KnowledgeBase.Action.AddIfInReference:
                case KnowledgeBase.Action.Add:
                    SetAddRecommendation(kbName, kbUpgradeCode, kbVersion, kbVendor, kbInfo);
                    break;
                case KnowledgeBase.Action.Remove:
                    SetRemoveRecommendation(kbName, kbUpgradeCode, kbVersion, kbVendor, kbInfo);
                    break;
                case KnowledgeBase.Action.Update:
                    SetUpdateRecommendation(kbName, kbUpgradeCode, kbVersion, kbVendor, kbInfo);
                    break;
                default:

                    break;
            }
        }

        /// <summary>
        /// For each knowledge installed-file entry with a name, path, sub-path and softpaq that
        /// resolves to a solution, compares the file's version in Files with the solution's
        /// version. The resulting row is added or merged only when a file version was found or Add
        /// information applies.
        /// </summary>
        private void HandleInstalledFiles()
        {
            KnowledgeBase.KBInstalledFile[] installedFiles = KnowledgeBase.Items.InstalledFiles;
            foreach (KnowledgeBase.KBInstalledFile kb in installedFiles)
            {
                var added = false;
                if (!string.IsNullOrEmpty(kb.Name) && !string.IsNullOrEmpty(kb.Path) && !string.IsNullOrEmpty(kb.SubPath) && kb.Softpaq != null)
                {
                    var sp = Solutions.FindSoftpaq(kb.Softpaq);
                    if (sp != null)
                    {
                        // The row is not yet in DT; AddOrUpdate either attaches it or copies its
                        // fields into an existing row.
                        var row = NewRow(DT);

                        row[COL_NAME] = kb.Name;
                        row[COL_VENDOR] = sp.Info.Vendor;

                        // Version and VersionBase both start with the solution's version. A found
                        // file later overwrites Version and sets VersionTarget.
                        row[COL_VERSION] = row[COL_VERSION_BASE] = sp.Info.Version;

                        row["CompareResultType"] = (int)CompareResultType.FromKnowledgeBase;
                        InfoFiles.File info = null;
                        // The folder is matched by path and the file by sub-path, both without
                        // regard to case. Files is null until Compare has run, and that case is
                        // treated as "file not found".
                        InfoFiles.Folder folder = Files?.Items?.FirstOrDefault(f => string.Compare(f.Path, kb.Path, StringComparison.OrdinalIgnoreCase) == 0);
                        if (folder?.Files != null)
                        {
                            info = folder.Files.FirstOrDefault(f => string.Compare(f.SubPath, kb.SubPath, StringComparison.OrdinalIgnoreCase) == 0);
                        }
                        if (info != null)
                        {
                            // A file that is found but has no version skips the whole entry,
                            // including the Add fallback below.
                            if (string.IsNullOrEmpty(info.Version))
                            {
                                continue;
                            }
                            added = true;

                            row[COL_VERSION] = row[COL_VERSION_TARGET] = info.Version;
                            // For example, file "1.2" against solution "1.3" gives a negative
                            // result: the row becomes Different with a joined version string, and
                            // the Update information decides between a critical and a normal
                            // out-of-date recommendation. A newer file is marked Different with no
                            // recommendation and leaves OverallResult as it was.
                            var cmpVersion = TRSrv.CompareVersion(info.Version, sp.Info.Version, true);
                            if (cmpVersion == 0)
                            {
                                row["CompareResultType"] = (int)CompareResultType.Matched;
                                row["RecommendationComments"] = Strings.INSTALLED;
                            }
                            else
                            {
                                row[COL_VERSION] = CompareResult.JoinTargetAndReference(info.Version, sp.Info.Version);
                                row["CompareResultType"] = (int)CompareResultType.Different;
                                if (cmpVersion < 0)
                                {
                                    KnowledgeBase.KBInfo info2 = KnowledgeBase.Instance.ProcessKBInfos(kb.Info, KnowledgeBase.Action.Update);
                                    var isCritial = info2 != null && info2.Type == KnowledgeBase.KnowledgeType.Critical;
                                    OverallResult = isCritial ? OverallResult.Error() : OverallResult.Warning();
                                    row.RecommendationOutOfDate(isCritial);
                                }
                            }
                        }
                        else
                        {
                            // When the file is missing, the row is kept only if the entry has Add
                            // information. Otherwise added stays false and the row is dropped.
                            KnowledgeBase.KBInfo kbInfo = KnowledgeBase.Instance.ProcessKBInfos(kb.Info, KnowledgeBase.Action.Add);
                            if (kbInfo != null)
                            {
                                var isCritial = kbInfo.Type == KnowledgeBase.KnowledgeType.Critical;
                                OverallResult = isCritial ? OverallResult.Error() : OverallResult.Warning();
                                row.RecommedationAdd(isCritial, kbInfo.Comments);
                                added = true;
                            }
                        }

                        if (added)
                        {
                            AddOrUpdate(row, kb.Name, sp);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merges a generated row into DT by exact, case-sensitive name equality, unlike the
        /// case-insensitive name matches elsewhere. With no match the row is attached along with
        /// its solution. Otherwise the first match takes over the result type, comments, versions
        /// and recommendation, gets the solution, and the new row is discarded.
        /// </summary>
        private void AddOrUpdate(DataRow dataRow, string name, SolutionSoftpaq sol)
        {
            var rows = DT.AsEnumerable().Where((row) => row.Field<string>(COL_NAME).Equals(name));
            if (rows == null || !rows.Any())
            {
                Solutions.SetSolution(dataRow, sol);
                DT.Rows.Add(dataRow);
            }
            else
            {
                var existing = rows.First();
                existing["CompareResultType"] = dataRow["CompareResultType"];
                existing["RecommendationComments"] = dataRow["RecommendationComments"];
                existing[COL_VERSION] = dataRow[COL_VERSION];
                existing[COL_VERSION_TARGET] = dataRow[COL_VERSION_TARGET];
                existing["Recommendation"] = dataRow["Recommendation"];
                Solutions.SetSolution(existing, sol);
            }
        }

        /// <summary>
        /// Finds the first row whose solution Id equals the given one, ignoring case. If that row
        /// is not base-only, the search stops with no change. A base-only row is turned into a
        /// FromKnowledgeBase row with an unavailable target version and a manual-check comment, and
        /// the overall result rises to at least a warning.
        /// </summary>
        private void HandleManualCheckSoftpaqs(SolutionSoftpaq sol)
        {
            if (sol != null && sol.Info != null && !string.IsNullOrEmpty(sol.Info.Id))
            {
                foreach (DataRow dataRow in DT.Rows)
                {
                    var rstSol = Solutions.GetSolution(dataRow);
                    if (rstSol != null && rstSol.Info != null && !string.IsNullOrEmpty(rstSol.Info.Id))
                    {
                        if (string.Compare(sol.Info.Id, rstSol.Info.Id, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if ((CompareResultType)dataRow["CompareResultType"] != CompareResultType.OnlyInBase)
                            {
                                break;
                            }

                            dataRow["CompareResultType"] = (int)CompareResultType.FromKnowledgeBase;
                            dataRow[COL_VERSION_TARGET] = Strings.NOT_AVAILABLE;
                            dataRow["RecommendationComments"] = Strings.MANUAL_CHECK_REQUIRED;
                            OverallResult = OverallResult.Warning();
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the manual-check step for every knowledge softpaq that has a name and whose
        /// information processes to an Add action. A null result from Solutions.FindSoftpaq is
        /// ignored by the overload.
        /// </summary>
        private void HandleManualCheckSoftpaqs()
        {
            foreach (KnowledgeBase.KBSoftpaq sp in KnowledgeBase.Items.Softpaqs)
            {
                if (sp.Info != null && !string.IsNullOrEmpty(sp.Name) && KnowledgeBase.Instance.ProcessKBInfos(sp.Info, KnowledgeBase.Action.Add) != null)
                {
                    HandleManualCheckSoftpaqs(Solutions.FindSoftpaq(sp));
                }
            }

        }

        /// <summary>
        /// Applies knowledge-base recommendations to DT in a fixed order: the base class first,
        /// then installed files, then two passes over the software items, then manual checks. All
        /// non-Update actions run before any Update action, so the update pass sees the rows that
        /// add handling created or turned into FromKnowledgeBase rows, and skips them.
        /// </summary>
        public override void GetRecommendations()
        {
            var kbItems = KnowledgeBase.Items.Software;
            Logger.Default.WriteLine("Setting up recommendations for Installed Software");

            var kbNamesFromAdd = new List<string>();

            base.GetRecommendations();

            HandleInstalledFiles();

            const int start = 0;
            const int last = 2;
            for (var i = start; i < last; ++i)
            {
                foreach (KnowledgeBase.KBSoftware item in kbItems)
                {
                    // Knowledge items with neither a name nor an upgrade code cannot match any row
                    // and are skipped.
                    if (!string.IsNullOrEmpty(item.Name) || !string.IsNullOrEmpty(item.UpgradeCode))
                    {
                        // A null result from ProcessKBInfos leaves the item out of both passes.
                        KnowledgeBase.KBInfo info = KnowledgeBase.Instance.ProcessKBInfos(item.Info, KnowledgeBase.Action.Undefined);
                        if (info != null)
                        {
                            if (i == 0 && info.Action != KnowledgeBase.Action.Update)
                            {
                                SetRecommendation(item.Name, item.UpgradeCode, item.Version, item.Vendor, info);
                                if (info.Action == KnowledgeBase.Action.Add || info.Action == KnowledgeBase.Action.AddIfInReference)
                                {
                                    kbNamesFromAdd.Add(item.Name);
                                }

                            }
                            else if (i == 1 && info.Action == KnowledgeBase.Action.Update)
                            {
                                SetRecommendation(item.Name, item.UpgradeCode, item.Version, item.Vendor, info);
                            }
                        }
                    }
                }
            }

            HandleManualCheckSoftpaqs();

            // Holds the names collected in the first pass, including items whose add
            // recommendation created no row.
            RecommendedFromKB = kbNamesFromAdd.ToArray();

        }

        /// <summary>
        /// Builds the summary shown for this comparison and writes two rows of HTML, missing first
        /// and then out-of-date. For example, in an AnalyzeImage run with two normal and one
        /// critical out-of-date items, the count reads "3", the font uses ErrorColor and only the
        /// critical icon is visible. In OSMigration the colors stay OK and the icons are hidden.
        /// Calling it can also raise OverallResult through GetStatistics.
        /// </summary>
        public SummaryDisplay GetSummary(IWorkflowCtrl workFlow)
        {
            // Passing false leaves out items that cannot be acted on, but only in the AnalyzeImage
            // workflow.
            var vm = GetStatistics(workFlow, false);

            // ResultsHtml is replaced on each call, so earlier summary HTML is dropped.
            ResultsHtml = new StringBuilder();

            var results = new SummaryDisplay
            {
                OutOfDateLabel = workFlow.WorkFlow == WorkFlowType.OSMigration ? Strings.OPTIONAL : Strings.OUT_OF_DATE,
                OutOfDateRecommendationsCount = vm.OutOfDateRecommendation.IsEmpty() ? "0" : vm.OutOfDateRecommendation,
                OutOfDateSoftPaqsCount = vm.OutOfDateSoftPaq.IsEmpty() ? "0" : vm.OutOfDateSoftPaq,
                OutOfDateFontColor = vm.OutOfDateRecommendation.IsEmpty() || workFlow.WorkFlow == WorkFlowType.OSMigration ? OkColor : vm.OutOfDateCriticalRecommendation.IsEmpty() ? FairStatusColor : ErrorColor ,
                OutOfDateIconVisibility = vm.OutOfDateRecommendation.IsNotEmpty() && vm.OutOfDateCriticalRecommendation.IsEmpty() && workFlow.WorkFlow != WorkFlowType.OSMigration ? Visibility.Visible : Visibility.Collapsed,
                OutOfDateCriticalIconVisibility = vm.OutOfDateCriticalRecommendation.IsNotEmpty() && workFlow.WorkFlow != WorkFlowType.OSMigration ? Visibility.Visible : Visibility.Collapsed,
                MissingLabel = TRSrv.ReferenceGeneralInfo.FromHP ? ( workFlow.WorkFlow == WorkFlowType.OSMigration ? Strings.RECOMMENDED : Strings.HP_RECOMMENDED ) : Strings.NOT_INSTALLED,
                MissingRecommendationsCount = vm.OnlyInBaseRecommendation.IsEmpty() ? "0" : vm.OnlyInBaseRecommendation,
                MissingSoftPaqsCount = vm.OnlyInBaseSoftPaq.IsEmpty() ? "0" : vm.OnlyInBaseSoftPaq,
                MissingFontColor = vm.OnlyInBaseRecommendation.IsEmpty() || workFlow.WorkFlow == WorkFlowType.OSMigration ? OkColor : FairStatusColor,
                MissingIconVisibility = vm.OnlyInBaseRecommendation.IsNotEmpty() && workFlow.WorkFlow != WorkFlowType.OSMigration ? Visibility.Visible : Visibility.Collapsed
            };

            // The missing row gets an empty color argument, while the out-of-date row is colored
            // with the font color chosen above.
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, results.MissingLabel, string.Empty, results.MissingRecommendationsCount);
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, results.OutOfDateLabel, ReportHTML.ItemColor(results.OutOfDateFontColor), results.OutOfDateRecommendationsCount);

            return results;
        }

        /// <summary>
        /// Builds one result row from a target row, a base row or both. Base values are copied
        /// first, so target values win in the columns without a suffix. If DT already has a row
        /// with the same target name, version and vendor, that row is returned and no new row is
        /// added. Otherwise the result type is set, the row is added and returned. Passing compare
        /// as false skips the version comparison.
        /// </summary>
        private DataRow AddRowToTable(DataRow drTarget, DataRow drBase, bool compare = true)
        {
            var dr = NewRow(DT);
            var isCritial = false;

            dr[COL_ISUWP] = false;

            if (drBase != null)
            {
                dr[COL_NAME] = drBase[COL_NAME];
                dr[COL_VERSION] = drBase[COL_VERSION];
                dr[COL_VENDOR] = drBase[COL_VENDOR];
                dr[COL_INSTALLED_DATE] = drBase[COL_INSTALLED_DATE];
                dr[COL_REG_KEY] = drBase.Table.Columns.Contains(COL_REG_KEY) ? drBase[COL_REG_KEY] : string.Empty;
                dr[COL_UPGRADE_CODE] = drBase.Table.Columns.Contains(COL_UPGRADE_CODE) ? drBase[COL_UPGRADE_CODE] : string.Empty;
                dr[COL_IS64] = drBase.Table.Columns.Contains(COL_IS64) ? drBase[COL_IS64] : string.Empty;

                dr[COL_NAME_BASE] = drBase[COL_NAME];
                dr[COL_VERSION_BASE] = drBase[COL_VERSION];
                dr[COL_VENDOR_BASE] = drBase[COL_VENDOR];
                dr[COL_INSTALLED_DATE_BASE] = drBase[COL_INSTALLED_DATE];
                dr[COL_REG_KEY_BASE] = drBase.Table.Columns.Contains(COL_REG_KEY) ? drBase[COL_REG_KEY] : string.Empty;
                dr[COL_UPGRADE_CODE_BASE] = drBase.Table.Columns.Contains(COL_UPGRADE_CODE) ? drBase[COL_UPGRADE_CODE] : string.Empty;
                dr[COL_IS64_BASE] = drBase.Table.Columns.Contains(COL_IS64) ? drBase[COL_IS64] : string.Empty;

                // The DataRowView at the row's position in the base table's DefaultView goes to
                // Solutions.SetSolutions, which also reports whether the solution is critical.
                // That flag later sets the severity of an out-of-date result.
                var nRowIndex = drBase.Table.Rows.IndexOf(drBase);
                if (nRowIndex >= 0)
                {
                    Solutions.SetSolutions(dr, drBase.Table.DefaultView[nRowIndex], out isCritial);
                }

                // If matching entry was not found in target then this is an OnlyInBase item
                if (drTarget == null)
                {
                    dr[COL_NAME_TARGET] = string.Empty;
                    dr[COL_VERSION_TARGET] = string.Empty;
                    dr[COL_VENDOR_TARGET] = string.Empty;
                    dr[COL_INSTALLED_DATE_TARGET] = string.Empty;
                    dr[COL_REG_KEY_TARGET] = string.Empty;
                    dr[COL_UPGRADE_CODE_TARGET] = string.Empty;
                    dr[COL_IS64_TARGET] = string.Empty;
                }
            }

            if (drTarget != null)
            {
                dr[COL_NAME] = drTarget[COL_NAME];
                dr[COL_VERSION] = drTarget[COL_VERSION];
                dr[COL_VENDOR] = drTarget[COL_VENDOR];
                dr[COL_INSTALLED_DATE] = drTarget[COL_INSTALLED_DATE];
                dr[COL_REG_KEY] = drTarget.Table.Columns.Contains(COL_REG_KEY) ? drTarget[COL_REG_KEY] : string.Empty;
                dr[COL_UPGRADE_CODE] = drTarget.Table.Columns.Contains(COL_UPGRADE_CODE) ? drTarget[COL_UPGRADE_CODE] : string.Empty;
                dr[COL_IS64] = drTarget.Table.Columns.Contains(COL_IS64) ? drTarget[COL_IS64] : string.Empty;

                dr[COL_NAME_TARGET] = drTarget[COL_NAME];
                dr[COL_VERSION_TARGET] = drTarget[COL_VERSION];
                dr[COL_VENDOR_TARGET] = drTarget[COL_VENDOR];
                dr[COL_INSTALLED_DATE_TARGET] = drTarget[COL_INSTALLED_DATE];
                dr[COL_REG_KEY_TARGET] = drTarget.Table.Columns.Contains(COL_REG_KEY) ? drTarget[COL_REG_KEY] : string.Empty;
                dr[COL_UPGRADE_CODE_TARGET] = drTarget.Table.Columns.Contains(COL_UPGRADE_CODE) ? drTarget[COL_UPGRADE_CODE] : string.Empty;
                dr[COL_IS64_TARGET] = drTarget.Table.Columns.Contains(COL_IS64) ? drTarget[COL_IS64] : string.Empty;

                // If matching entry was not found in base then this is OnlyInTarget (new info) item
                if (drBase == null)
                {
                    dr[COL_NAME_BASE] = string.Empty;
                    dr[COL_VERSION_BASE] = string.Empty;
                    dr[COL_VENDOR_BASE] = string.Empty;
                    dr[COL_INSTALLED_DATE_BASE] = string.Empty;
                    dr[COL_REG_KEY_BASE] = string.Empty;
                    dr[COL_UPGRADE_CODE_BASE] = string.Empty;
                    dr[COL_IS64_BASE] = string.Empty;
                }

                // Keeps a single row for each target name, version and vendor, which covers
                // duplicate target entries and rows from an earlier merged run. The existing row
                // gets this install date only if its own is empty. Any base pairing carried by the
                // new call is dropped.
                var cls = string.Format("{0} = '{1}' AND {2} = '{3}' AND {4} = '{5}'",
                                        COL_NAME_TARGET, TRSrv.EscSqlValue(drTarget[COL_NAME].ToString()),
                                        COL_VERSION_TARGET, TRSrv.EscSqlValue(drTarget[COL_VERSION].ToString()),
                                        COL_VENDOR_TARGET, TRSrv.EscSqlValue(drTarget[COL_VENDOR].ToString()));

                DataRow[] drSelected = DT.Select(cls, @"InstalledDateTarget DESC");
                if (drSelected.Length > 0)
                {
                    if (string.IsNullOrEmpty(drSelected[0][COL_INSTALLED_DATE_TARGET].ToString()))
                    {
                        drSelected[0][COL_INSTALLED_DATE_TARGET] = drTarget[COL_INSTALLED_DATE];
                    }

                    return drSelected[0];
                }
            }

            // When both sides are present, equal versions make the row Matched. Otherwise Version
            // becomes the joined target/reference string and the row is Different. For example,
            // target "2.0" against base "2.1" compares as older and also gets an out-of-date
            // recommendation whose severity comes from the solution.
            if (drTarget != null && drBase != null && compare)
            {
                // if versions are the same then update Comparison Results Field to Matched
                if (TRSrv.CompareVersion(dr[COL_VERSION_TARGET].ToString(), dr[COL_VERSION_BASE].ToString()) == 0)
                {
                    dr["CompareResultType"] = (int)CompareResultType.Matched;
                    dr["RecommendationComments"] = Strings.INSTALLED;
                }
                else // if versions are different, then create a Version string enclosing them
                {
                    dr[COL_VERSION] = CompareResult.JoinTargetAndReference(dr[COL_VERSION_TARGET].ToString(), dr[COL_VERSION_BASE].ToString());
                    dr["CompareResultType"] = (int)CompareResultType.Different;
                    var targetOlder = TRSrv.CompareVersion(dr[COL_VERSION_TARGET].ToString(), dr[COL_VERSION_BASE].ToString());
                    if (targetOlder < 0)
                    {
                        dr.RecommendationOutOfDate(isCritial);

                        // An empty target version that compared as older is shown as not
                        // available, with a manual-check comment replacing the out-of-date text.
                        if (string.IsNullOrEmpty(dr[COL_VERSION_TARGET].ToString()))
                        {
                            dr[COL_VERSION_TARGET] = Strings.NOT_AVAILABLE;
                            dr["RecommendationComments"] = Strings.MANUAL_CHECK_REQUIRED;
                        }

                        var targetVendor = dr[COL_VENDOR_TARGET].ToString();
                        var baseVendor = dr[COL_VENDOR_BASE].ToString();
                        if (!string.IsNullOrEmpty(targetVendor) && !string.IsNullOrEmpty(baseVendor))
                        {
                            var targetIsMS = TRSrv.IsProviderMicrosoft(targetVendor);
                            var baseIsMS = TRSrv.IsProviderMicrosoft(baseVendor);

                            // When TRSrv.IsProviderMicrosoft holds for both vendors,
                            // ReplaceBaseVersionWithTarget is called with the base, target and
                            // display version columns.
                            if (baseIsMS && targetIsMS)
                            {
                                ReplaceBaseVersionWithTarget(dr, COL_VERSION_BASE, COL_VERSION_TARGET, COL_VERSION);
                            }
                        }
                    }
                }
            }

            // A base-only row is available but not installed. It gets an Add recommendation only
            // when the always-recommend flag is set.
            if (drTarget == null)
            {
                dr["CompareResultType"] = (int)CompareResultType.OnlyInBase;
                if (_AlwaysRecommendSoftwareInBaseIfNotInTarget)
                {
                    dr["Recommendation"] = (int)RecommendedAction.Add;
                    dr["RecommendationComments"] = Strings.HP_INSTALL_RECOMMENDED;
                }
                else
                {
                    dr["RecommendationComments"] = Strings.AVAILABLE;
                }
            }

            // A target-only row has no reference to compare with, so it gets no recommendation
            // here.
            if (drBase == null)
            {
                dr["CompareResultType"] = (int)CompareResultType.OnlyInTarget;
            }

            DT.Rows.Add(dr);
            return dr;
        }

        /// <summary>
        /// Falls back to PublisherId when PublisherDisplayName is empty.
        /// </summary>
        private string PublisherDisplayName(DataRow row)
        {
            var value = row[COL_PUBLISHER_DISPLAYNAME].ToString();
            return string.IsNullOrEmpty(value) ? row[COL_PUBLISHERID].ToString() : value;
        }

        /// <summary>
        /// Falls back to Name when DisplayName is empty or contains "resource:" anywhere, ignoring
        /// case. For example, "x-resource:Title" gives way to the package Name.
        /// </summary>
        private string DisplayName(DataRow row)
        {
            var value = row[COL_DISPLAYNAME].ToString();
            return !string.IsNullOrEmpty(value) && value.IndexOf(@"resource:", StringComparison.OrdinalIgnoreCase) < 0 ? value : row[COL_NAME].ToString();
        }

        /// <summary>
        /// UWP version of AddRowToTable. Names come from DisplayName, vendors from
        /// PublisherDisplayName, and the package FullName fills the UpgradeCode columns. Install
        /// date, registry key and Is64 are always empty. Duplicate handling and result typing
        /// follow the legacy method.
        /// </summary>
        private DataRow AddRowToTableUwp(DataRow drTarget, DataRow drBase, bool compare = true)
        {
            var dr = NewRow(DT);
            var isCritial = false;

            dr[COL_ISUWP] = true;

            if (drBase != null)
            {
                dr[COL_NAME] = DisplayName(drBase);
                dr[COL_VERSION] = drBase[COL_VERSION];
                dr[COL_VENDOR] = PublisherDisplayName(drBase);
                dr[COL_INSTALLED_DATE] = string.Empty;
                dr[COL_REG_KEY] = string.Empty;
                dr[COL_UPGRADE_CODE] = drBase[COL_FULLNAME];
                dr[COL_IS64] = string.Empty;

                dr[COL_NAME_BASE] = DisplayName(drBase);
                dr[COL_VERSION_BASE] = drBase[COL_VERSION];
                dr[COL_VENDOR_BASE] = PublisherDisplayName(drBase);
                dr[COL_INSTALLED_DATE_BASE] = string.Empty;
                dr[COL_REG_KEY_BASE] = string.Empty;
                dr[COL_UPGRADE_CODE_BASE] = drBase[COL_FULLNAME];
                dr[COL_IS64_BASE] = string.Empty;

                var nRowIndex = drBase.Table.Rows.IndexOf(drBase);
                if (nRowIndex >= 0)
                {
                    Solutions.SetSolutions(dr, drBase.Table.DefaultView[nRowIndex], out isCritial);
                }

                // If matching entry was not found in target then this is an OnlyInBase item
                if (drTarget == null)
                {
                    dr[COL_NAME_TARGET] = string.Empty;
                    dr[COL_VERSION_TARGET] = string.Empty;
                    dr[COL_VENDOR_TARGET] = string.Empty;
                    dr[COL_INSTALLED_DATE_TARGET] = string.Empty;
                    dr[COL_REG_KEY_TARGET] = string.Empty;
                    dr[COL_UPGRADE_CODE_TARGET] = string.Empty;
                    dr[COL_IS64_TARGET] = string.Empty;
                }
            }

            if (drTarget != null)
            {
                dr[COL_NAME] = DisplayName(drTarget);
                dr[COL_VERSION] = drTarget[COL_VERSION];
                dr[COL_VENDOR] = PublisherDisplayName(drTarget);
                dr[COL_INSTALLED_DATE] = string.Empty;
                dr[COL_REG_KEY] = string.Empty;
                dr[COL_UPGRADE_CODE] = drTarget[COL_FULLNAME];
                dr[COL_IS64] = string.Empty;

                dr[COL_NAME_TARGET] = DisplayName(drTarget);
                dr[COL_VERSION_TARGET] = drTarget[COL_VERSION];
                dr[COL_VENDOR_TARGET] = PublisherDisplayName(drTarget);
                dr[COL_INSTALLED_DATE_TARGET] = string.Empty;
                dr[COL_REG_KEY_TARGET] = string.Empty;
                dr[COL_UPGRADE_CODE_TARGET] = drTarget[COL_FULLNAME];
                dr[COL_IS64_TARGET] = string.Empty;

                // If matching entry was not found in base then this is OnlyInTarget (new info) item
                if (drBase == null)
                {
                    dr[COL_NAME_BASE] = string.Empty;
                    dr[COL_VERSION_BASE] = string.Empty;
                    dr[COL_VENDOR_BASE] = string.Empty;
                    dr[COL_INSTALLED_DATE_BASE] = string.Empty;
                    dr[COL_REG_KEY_BASE] = string.Empty;
                    dr[COL_UPGRADE_CODE_BASE] = string.Empty;
                    dr[COL_IS64_BASE] = string.Empty;
                }

                // The vendor value in this duplicate check goes through PublisherDisplayName, the
                // same fallback that filled VendorTarget above.
                var cls = string.Format("{0} = '{1}' AND {2} = '{3}' AND {4} = '{5}'",
                                        COL_NAME_TARGET, TRSrv.EscSqlValue(drTarget[COL_NAME].ToString()),
                                        COL_VERSION_TARGET, TRSrv.EscSqlValue(drTarget[COL_VERSION].ToString()),
                                        COL_VENDOR_TARGET, TRSrv.EscSqlValue(PublisherDisplayName(drTarget)));

                DataRow[] drSelected = DT.Select(cls, @"InstalledDateTarget DESC");
                if (drSelected.Length > 0)
                {
                    if (string.IsNullOrEmpty(drSelected[0][COL_INSTALLED_DATE_TARGET].ToString()))
                    {
                        drSelected[0][COL_INSTALLED_DATE_TARGET] = string.Empty;
                    }

                    return drSelected[0];
                }
            }

            if (drTarget != null && drBase != null && compare)
            {
                // if versions are the same then update Comparison Results Field to Matched
                if (TRSrv.CompareVersion(dr[COL_VERSION_TARGET].ToString(), dr[COL_VERSION_BASE].ToString()) == 0)
                {
                    dr["CompareResultType"] = (int)CompareResultType.Matched;
                    dr["RecommendationComments"] = Strings.INSTALLED;
                }
                else // if versions are different, then create a Version string enclosing them
                {
                    dr[COL_VERSION] = CompareResult.JoinTargetAndReference(dr[COL_VERSION_TARGET].ToString(), dr[COL_VERSION_BASE].ToString());
                    dr["CompareResultType"] = (int)CompareResultType.Different;
                    var targetOlder = TRSrv.CompareVersion(dr[COL_VERSION_TARGET].ToString(), dr[COL_VERSION_BASE].ToString());
                    if (targetOlder < 0)
                    {
                        dr.RecommendationOutOfDate(isCritial);

                        if (string.IsNullOrEmpty(dr[COL_VERSION_TARGET].ToString()))
                        {
                            dr[COL_VERSION_TARGET] = Strings.NOT_AVAILABLE;
                            dr["RecommendationComments"] = Strings.MANUAL_CHECK_REQUIRED;
                        }

                        var targetVendor = dr[COL_VENDOR_TARGET].ToString();
                        var baseVendor = dr[COL_VENDOR_BASE].ToString();
                        if (!string.IsNullOrEmpty(targetVendor) && !string.IsNullOrEmpty(baseVendor))
                        {
                            var targetIsMS = TRSrv.IsProviderMicrosoft(targetVendor);
                            var baseIsMS = TRSrv.IsProviderMicrosoft(baseVendor);

                            if (baseIsMS && targetIsMS)
                            {
                                ReplaceBaseVersionWithTarget(dr, COL_VERSION_BASE, COL_VERSION_TARGET, COL_VERSION);
                            }
                        }
                    }
                }
            }

            if (drTarget == null)
            {
                dr["CompareResultType"] = (int)CompareResultType.OnlyInBase;
                if (_AlwaysRecommendSoftwareInBaseIfNotInTarget)
                {
                    dr["Recommendation"] = (int)RecommendedAction.Add;
                    dr["RecommendationComments"] = Strings.HP_INSTALL_RECOMMENDED;
                }
                else
                {
                    dr["RecommendationComments"] = Strings.AVAILABLE;
                }
            }

            if (drBase == null)
            {
                dr["CompareResultType"] = (int)CompareResultType.OnlyInTarget;
            }

            DT.Rows.Add(dr);
            return dr;
        }

        /// <summary>
        /// Defines the shared result schema: the IsUwp flag followed by three groups of seven
        /// columns, giving 22 in all. The groups are shown, target and base values, each holding
        /// name, version, vendor, install date, registry key, upgrade code and Is64.
        /// </summary>
        private DataTable CreateResultsTable()
        {
            DataColumn[] parentColumns =
            {
                new DataColumn(COL_ISUWP, typeof(bool)),
                new DataColumn(COL_NAME, typeof(string)),
                new DataColumn(COL_VERSION, typeof(string)),
                new DataColumn(COL_VENDOR, typeof(string)),
                new DataColumn(COL_INSTALLED_DATE, typeof(string)),
                new DataColumn(COL_REG_KEY, typeof(string)),
                new DataColumn(COL_UPGRADE_CODE, typeof(string)),
                new DataColumn(COL_IS64, typeof(string)),

                new DataColumn(COL_NAME_TARGET, typeof(string)),
                new DataColumn(COL_VERSION_TARGET, typeof(string)),
                new DataColumn(COL_VENDOR_TARGET, typeof(string)),
                new DataColumn(COL_INSTALLED_DATE_TARGET, typeof(string)),
                new DataColumn(COL_REG_KEY_TARGET, typeof(string)),
                new DataColumn(COL_UPGRADE_CODE_TARGET, typeof(string)),
                new DataColumn(COL_IS64_TARGET, typeof(string)),

                new DataColumn(COL_NAME_BASE, typeof(string)),
                new DataColumn(COL_VERSION_BASE, typeof(string)),
                new DataColumn(COL_VENDOR_BASE, typeof(string)),
                new DataColumn(COL_INSTALLED_DATE_BASE, typeof(string)),
                new DataColumn(COL_REG_KEY_BASE, typeof(string)),
                new DataColumn(COL_UPGRADE_CODE_BASE, typeof(string)),
                new DataColumn(COL_IS64_BASE, typeof(string))
            };
            return CreateResultsTable(parentColumns, true, true);
        }

        #region private methods

        /// <summary>
        /// Counts kept as strings, with zero stored as an empty string, so callers test them with
        /// IsEmpty and print "0" themselves.
        /// </summary>
        public struct Statistic
        {
            public string OnlyInBaseRecommendation;

            public string OnlyInTargetRecommendation;

            public string OutOfDateRecommendation;

            public string OutOfDateCriticalRecommendation;

            public string OnlyInBaseSoftPaq;

            public string OnlyInTargetSoftPaq;

            public string OutOfDateSoftPaq;

            public string OutOfDateCriticalSoftPaq;
        }

        /// <summary>
        /// Labels, counts, brushes and icon visibility for the two summary lines, missing software
        /// and out-of-date software.
        /// </summary>
        public struct SummaryDisplay
        {
            public string MissingLabel { get; set; }

            public string MissingRecommendationsCount { get; set; }

            public string MissingSoftPaqsCount { get; set; }

            public Brush MissingFontColor { get; set; }

            public Visibility MissingIconVisibility { get; set; }

            public string OutOfDateLabel { get; set; }

            public string OutOfDateRecommendationsCount { get; set; }

            public string OutOfDateSoftPaqsCount { get; set; }

            public Brush OutOfDateFontColor { get; set; }

            public Visibility OutOfDateIconVisibility { get; set; }

            public Visibility OutOfDateCriticalIconVisibility { get; set; }
        }

        /// <summary>
        /// Gets the statistics count.
        /// </summary>
        /// <param name="workFlow">work flow.</param>
        /// <param name="showUnactionableItems">false: do not show items that cannot be updated (e.g. no recommendations) true: otherwise</param>
        /// <returns>returns statistics</returns>
        private Statistic GetStatistics(IWorkflowCtrl workFlow, bool showUnactionableItems)
        {
            // Counts base-only, target-only, out-of-date and critical rows, and raises
            // OverallResult to warning or error when out-of-date items exist.
            var outOfDateSoftPaqsCount = 0;
            var outOfDateCriticalSoftPaqsCount = 0;

            var onlyInBaseSoftPaqsCount = 0;
            var onlyInBaseRecommendationsCount = 0;

            var onlyinTargetSoftPaqsCount = 0;
            var onlyinTargetRecommendationsCount = 0;

            int outOfDateRecommendationsCount;
            int outOfDateCriticalRecommendationsCount;

            // The AnalyzeImage mode groups rows by Name and looks only at the first row of each
            // group. For example, rows "A" Matched and then "A" OutOfDate give a group whose first
            // row is Matched, so "A" is not counted as out of date. All other cases count raw rows
            // through DT.Select.
            if (workFlow.WorkFlow == WorkFlowType.AnalyzeImage && !showUnactionableItems)
            {
                var onlyInBaseItems = from r in DT.AsEnumerable().GroupBy(r => r.Field<string>(COL_NAME)).Select(g => g.First())
                                      where r.Field<int>("CompareResultType") == (int)CompareResultType.OnlyInBase
                                      select r;

                // GetCount's last argument picks between counting recommendations and counting
                // softpaqs over the same rows.
                onlyInBaseRecommendationsCount = GetCount(onlyInBaseItems, workFlow, Parameter.MissingSoftware, TRSrv.ReferenceGeneralInfo.FromHP, true);
                onlyInBaseSoftPaqsCount = GetCount(onlyInBaseItems, workFlow, Parameter.MissingSoftware, TRSrv.ReferenceGeneralInfo.FromHP, false);

                var onlyinTargetItems = from r in DT.AsEnumerable().GroupBy(r => r.Field<string>(COL_NAME)).Select(g => g.First())
                                        where r.Field<int>("CompareResultType") == (int)CompareResultType.OnlyInTarget
                                        select r;
                onlyinTargetRecommendationsCount = onlyinTargetItems.Count();
                onlyinTargetSoftPaqsCount = GetSoftPaqCount(onlyinTargetItems);

                var outOfDateItems = from r in DT.AsEnumerable().GroupBy(r => r.Field<string>(COL_NAME)).Select(g => g.First())
                                     where r.Field<int>("CompareResultType") == (int)CompareResultType.OutOfDate
                                     select r;

                outOfDateRecommendationsCount = GetCount(outOfDateItems, workFlow, Parameter.OutOfDateSoftware, TRSrv.ReferenceGeneralInfo.FromHP, true);
                outOfDateSoftPaqsCount = GetCount(outOfDateItems, workFlow, Parameter.OutOfDateSoftware, TRSrv.ReferenceGeneralInfo.FromHP, false);

                var outOfDateCriticalItems = from r in DT.AsEnumerable().GroupBy(r => r.Field<string>(COL_NAME)).Select(g => g.First())
                                             where r.Field<int>("Recommendation") == (int)RecommendedAction.CriticalUpdate
                                             select r;
                outOfDateCriticalRecommendationsCount = GetCount(outOfDateCriticalItems, workFlow, Parameter.CriticalOutOfDateSoftware, TRSrv.ReferenceGeneralInfo.FromHP, true);
                outOfDateCriticalSoftPaqsCount = GetCount(outOfDateCriticalItems, workFlow, Parameter.CriticalOutOfDateSoftware, TRSrv.ReferenceGeneralInfo.FromHP, false);

                // In this mode critical items are added to the out-of-date totals. For example, 2
                // out-of-date plus 1 critical gives 3, while the plain-select branch reports 2.
                outOfDateRecommendationsCount += outOfDateCriticalRecommendationsCount;
                outOfDateSoftPaqsCount += outOfDateCriticalSoftPaqsCount;
            }
            else
            {
                onlyInBaseRecommendationsCount = DT.Select("CompareResultType = " + (int)CompareResultType.OnlyInBase).Length;
                onlyInBaseSoftPaqsCount = GetSoftPaqCount(DT.Select("CompareResultType = " + (int)CompareResultType.OnlyInBase));
            
                onlyinTargetRecommendationsCount = DT.Select("CompareResultType = " + (int)CompareResultType.OnlyInTarget).Length;
                onlyinTargetSoftPaqsCount = GetSoftPaqCount(DT.Select("CompareResultType = " + (int)CompareResultType.OnlyInTarget));

                outOfDateRecommendationsCount = DT.Select("CompareResultType = " + (int)CompareResultType.OutOfDate).Length;
                outOfDateSoftPaqsCount = GetSoftPaqCount(DT.Select("CompareResultType = " + (int)CompareResultType.OutOfDate));

                outOfDateCriticalRecommendationsCount = DT.Select("Recommendation = " + (int)RecommendedAction.CriticalUpdate).Length;
                outOfDateCriticalSoftPaqsCount = GetSoftPaqCount(DT.Select("Recommendation = " + (int)RecommendedAction.CriticalUpdate));

                GetSoftPaqCount(DT.Select("CompareResultType = " + (int)CompareResultType.FromKnowledgeBase));
            }

            var vm = new Statistic
            {
                OnlyInBaseRecommendation = onlyInBaseRecommendationsCount == 0 ? string.Empty : onlyInBaseRecommendationsCount.ToString(),
                OnlyInTargetRecommendation = onlyinTargetRecommendationsCount == 0 ? string.Empty : onlyinTargetRecommendationsCount.ToString(),
                OutOfDateRecommendation = outOfDateRecommendationsCount == 0 ? string.Empty : outOfDateRecommendationsCount.ToString(),
                OutOfDateCriticalRecommendation = outOfDateCriticalRecommendationsCount == 0 ? string.Empty : outOfDateCriticalRecommendationsCount.ToString(),
                OnlyInBaseSoftPaq = onlyInBaseSoftPaqsCount == 0 ? string.Empty : onlyInBaseSoftPaqsCount.ToString(),
                OnlyInTargetSoftPaq = onlyinTargetSoftPaqsCount == 0 ? string.Empty : onlyinTargetSoftPaqsCount.ToString(),
                OutOfDateCriticalSoftPaq = outOfDateCriticalSoftPaqsCount == 0 ? string.Empty : outOfDateCriticalSoftPaqsCount.ToString(),
                OutOfDateSoftPaq = outOfDateSoftPaqsCount == 0 ? string.Empty : outOfDateSoftPaqsCount.ToString()
            };

            // OverallResult is only ever raised here, never lowered, so repeated summaries keep
            // earlier warnings and errors.
            if (outOfDateRecommendationsCount > 0)
            {
                OverallResult = OverallResult.Warning();
                if (outOfDateCriticalRecommendationsCount > 0)
                {
                    OverallResult = OverallResult.Error();
                }
            }

            return vm;
        }

        /// <summary>
        /// Returns null unless the DataSet has a Software table with Name, Version, Vendor and
        /// InstalledDate columns. Otherwise it returns an unfiltered view of the current rows in
        /// the given sort order.
        /// </summary>
        private DataView GetDataView(DataSet ds, string sort = DEFAULT_DATA_SORT)
        {
            DataView dataView = null;
            if (ds?.Tables != null && ds.Tables.Count > 0 && ds.Tables.Contains(COL_SOFTWARE))
            {
                var dataTable = ds.Tables[COL_SOFTWARE];
                if (dataTable.Columns.Contains(COL_NAME) && dataTable.Columns.Contains(COL_VERSION) && dataTable.Columns.Contains(COL_VENDOR) && dataTable.Columns.Contains(COL_INSTALLED_DATE))
                {
                    dataView = new DataView(dataTable, string.Empty, sort, DataViewRowState.CurrentRows);
                }
            }

            return dataView;
        }

        /// <summary>
        /// Returns null unless the DataSet has a UWPApp table with Name, Version and PublisherId
        /// columns. Otherwise it returns an unfiltered, sorted view of the current rows.
        /// </summary>
        private DataView GetDataViewUwp(DataSet ds, string sort = DEFAULT_DATA_SORT_UWP)
        {
            DataView dataView = null;
            if (ds != null && ds.Tables.Count > 0 && ds.Tables.Contains(COL_UWPAPP))
            {
                var dataTable = ds.Tables[COL_UWPAPP];
                if (dataTable.Columns.Contains(COL_NAME) && dataTable.Columns.Contains(COL_VERSION) && dataTable.Columns.Contains(COL_PUBLISHERID))
                {
                    dataView = new DataView(dataTable, string.Empty, sort, DataViewRowState.CurrentRows);
                }
            }

            return dataView;
        }
        #endregion

        #endregion

        /// <summary>
        /// Returns the first solution attached to any row that matches the given name, registry key
        /// and upgrade code, or null when no matching row has one.
        /// </summary>
        public SolutionSoftpaq FindSolution(string name, string regKey, string upgradeCode)
        {
            var rows = Find(name, regKey, upgradeCode);
            if (rows != null)
            {
                foreach (var row in rows)
                {
                    var sol = Solutions.GetSolution(row);
                    if (sol != null)
                    {
                        return sol;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Undefined means no criteria were given, and NotExist means no row qualified. Otherwise
        /// the first qualifying row decides the result alone: Exist when no version is asked for,
        /// else EqualTo, LessThan or GreaterThan from comparing its VersionTarget. For example,
        /// "1.0" against "2.0" gives LessThan. With targetOnly false, base-only rows also qualify,
        /// and their VersionTarget is empty.
        /// </summary>
        public KnowledgeBase.ComparisonOp Find(string name, string regKey, string upgradeCode, string version, bool targetOnly)
        {
            var ret = KnowledgeBase.ComparisonOp.Undefined;
            var rows = Find(name, regKey, upgradeCode);
            if (rows != null)
            {
                ret = KnowledgeBase.ComparisonOp.NotExist;
                foreach (var row in rows)
                {
                    if (!targetOnly || ((CompareResultType)row["CompareResultType"]).InTarget())
                    {
                        ret = KnowledgeBase.ComparisonOp.Exist;
                        if (string.IsNullOrEmpty(version))
                        {
                            break;
                        }
                        var cmp = TRSrv.CompareVersion(row[COL_VERSION_TARGET].ToString(), version);
                        if (cmp == 0)
                        {
                            ret = KnowledgeBase.ComparisonOp.EqualTo;
                            break;
                        }

                        if (cmp < 0)
                        {
                            ret = KnowledgeBase.ComparisonOp.LessThan;
                            break;
                        }

                        if (cmp > 0)
                        {
                            ret = KnowledgeBase.ComparisonOp.GreaterThan;
                            break;
                        }
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Joins the non-empty criteria with AND against the Name, RegKey and UpgradeCode columns,
        /// which hold target values whenever a target side exists. For example, name "Tool" and
        /// upgrade code "U1" give "Name= 'Tool' AND UpgradeCode= 'U1'". Returns null when all three
        /// criteria are empty.
        /// </summary>
        private DataRow[] Find(string name, string regKey, string upgradeCode)
        {
            DataRow[] found = null;
            // we may find an exact match if the row has both values
            if (!string.IsNullOrEmpty(name) || !string.IsNullOrEmpty(regKey) || !string.IsNullOrEmpty(upgradeCode))
            {
                // Build SELECT statement
                var sb = new StringBuilder();
                if (!string.IsNullOrEmpty(name))
                {
                    sb.Append("Name= '" + TRSrv.EscSqlValue(name) + "'");
                }

                if (!string.IsNullOrEmpty(regKey))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(" AND ");
                    }

                    sb.Append("RegKey= '" + TRSrv.EscSqlValue(regKey) + "'");
                }

                if (!string.IsNullOrEmpty(upgradeCode))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(" AND ");
                    }

                    sb.Append("UpgradeCode= '" + TRSrv.EscSqlValue(upgradeCode) + "'");
                }

                found = DT.Select(sb.ToString());
            }

            return found;
        }
    }
}
