/*
 * Builds a table of firmware revisions for the USB and UEFI devices of a TRDevices passed as the
 * Compare parameter, each matched with the reference softpaq that carries the highest firmware
 * revision for the same vendor and product id. Compare adds one row per hardware id.
 * GetRecommendations then marks the OutOfDate rows as recommended or critical updates. GetSummary
 * counts those rows for the summary view and its HTML line. The three share DT, OverallResult and
 * the solution attached to each row, so they are meant to run in that order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    /// <summary>
    /// Firmware of the target's USB and UEFI devices (collected by TRDevices.Compare) against the firmware softpaqs of the
    /// reference (UpdateInfo Content/Firmware); a device whose revision is lower than its softpaq's is out of date.
    /// </summary>
    public class TRFirmware : TRBase
    {
        /// <summary>
        /// Column names of the results table; Compare checks HardwareId before adding a device, and
        /// Version holds either the target revision or both revisions joined.
        /// </summary>
        public const string COL_NAME = @"Name";
        public const string COL_HARDWAREID = @"HardwareId";
        public const string COL_VERSION = @"Version";
        public const string COL_VERSION_TARGET = @"VersionTarget";
        public const string COL_VERSION_BASE = @"VersionBase";

        /// <summary>
        /// Values for the firmware summary view: the counts as strings, the colour of the count,
        /// and which of the two warning icons shows.
        /// </summary>
        public struct SummaryDisplay
        {
            public string OutOfDateLabel { get; set; }
            public string OutOfDateRecommendationsCount { get; set; }
            public string OutOfDateSoftPaqsCount { get; set; }
            public Brush OutOfDateFontColor { get; set; }
            public Visibility OutOfDateIconVisibility { get; set; }
            public Visibility OutOfDateCriticalIconVisibility { get; set; }
        }

        public TRFirmware() : base(null)
        {
        }

        #region TRBase Overriding Virtual Methods

        /// <summary>
        /// param: the TRDevices that compared the devices of the same target
        /// </summary>
        public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget, object param = null, CompareCallbacks callbacks = null)
        {
            Logger.Default.WriteLine("Analyzing Firmware information");
            error = string.Empty;
            errorInTarget = false;

            // Every Compare starts a fresh table and a Good result, unless MergeDT is set and a
            // table already exists; in that case new devices are appended to the earlier rows.
            if (DT == null || !MergeDT)
            {
                OverallResult = CompareResultOverallType.Good;
                DT = CreateResultsTable();
            }

            // Devices come only from param; without a TRDevices the table stays as it is and the
            // call still reports success.
            var devices = param as TRDevices;
            if (devices == null)
            {
                return true;
            }

            // USB devices are added before UEFI devices, so when both lists hold the same hardware
            // id, the USB entry is the one kept.
            var firmwareDevices = new List<TRDevices.FirmwareDevice>();
            if (devices.UsbDevices != null) firmwareDevices.AddRange(devices.UsbDevices);
            if (devices.UefiDevices != null) firmwareDevices.AddRange(devices.UefiDevices);

            foreach (var device in firmwareDevices)
            {
                // Skips a hardware id already in DT, which covers ids repeated in one list and
                // rows kept by MergeDT; the id is escaped before it goes into the filter.
                if (DT.Select(string.Format("{0} = '{1}'", COL_HARDWAREID, TRSrv.EscSqlValue(device.HardwareId))).Length > 0)
                {
                    continue;
                }
                AddRowToTable(device, FindSolution(device));
            }
            return true;
        }

        /// <summary>
        /// Recommends the softpaq of out of date firmware (critical when the softpaq is)
        /// </summary>
        public override void GetRecommendations()
        {
            Logger.Default.WriteLine("Setting up recommendations for Firmware");
            base.GetRecommendations();
            if (DT == null)
            {
                return;
            }

            foreach (DataRow row in DT.Rows)
            {
                // Only OutOfDate rows, where the target revision is below the softpaq's, get a
                // recommendation here; a row without a stored solution gets the plain update
                // recommendation.
                if ((int)row["CompareResultType"] != (int)CompareResultType.OutOfDate)
                {
                    continue;
                }
                var sol = Solutions.GetSolution(row);
                bool critical = sol != null && sol.IsReleaseTypeCritical;
                row["Recommendation"] = critical ? (int)RecommendationType.UpdateCritical : (int)RecommendationType.UpdateRecommended;
                row["RecommendationComments"] = critical ? Strings.HP_UPDATE_CRITICAL : Strings.HP_UPDATE_RECOMMENDED;
                // For each OutOfDate row, OverallResult goes through Error() if the row is
                // critical and through Warning() if it is not.
                OverallResult = critical ? OverallResult.Error() : OverallResult.Warning();
            }
        }

        #endregion

        #region Public methods

        public SummaryDisplay GetSummary(IWorkflowCtrl workFlow)
        {
            ResultsHtml = new StringBuilder();
            // The critical count reads the Recommendation values that GetRecommendations wrote, so
            // that call comes first; a missing table gives zero rows.
            var outOfDateItems = DT == null ? new DataRow[0] : DT.Select(string.Format("CompareResultType = {0}", (int)CompareResultType.OutOfDate));
            var criticalItems = outOfDateItems.Where(r => (int)r["Recommendation"] == (int)RecommendationType.UpdateCritical).ToArray();
            bool fromHp = TRSrv.ReferenceGeneralInfo != null && TRSrv.ReferenceGeneralInfo.FromHP;

            // The numbers GetCount returns, not the raw row counts, drive the colours and icons
            // below.
            int outOfDate = GetCount(outOfDateItems, workFlow, Parameter.OutOfDateFirmware, fromHp, true);
            int outOfDateSoftPaqs = GetSoftPaqCount(outOfDateItems);
            int critical = GetCount(criticalItems, workFlow, Parameter.CriticalOutOfDateFirmware, fromHp, true);
            bool isMigration = workFlow.WorkFlow == WorkFlowType.OSMigration;

            // Example: 3 out of date with 1 critical outside migration gives the error colour and
            // only the critical icon; 3 with none critical gives the fair colour and the plain
            // icon; in OSMigration both icons collapse.
            var summary = new SummaryDisplay
            {
                OutOfDateLabel = isMigration ? Strings.OPTIONAL : Strings.OUT_OF_DATE,
                OutOfDateRecommendationsCount = outOfDate.ToString(),
                OutOfDateSoftPaqsCount = outOfDateSoftPaqs.ToString(),
                OutOfDateFontColor = outOfDate > 0 && !isMigration ? (critical > 0 ? TRBase.ErrorColor : TRBase.FairStatusColor) : TRBase.OkColor,
                OutOfDateIconVisibility = outOfDate > 0 && critical < 1 && !isMigration ? Visibility.Visible : Visibility.Collapsed,
                OutOfDateCriticalIconVisibility = critical > 0 && !isMigration ? Visibility.Visible : Visibility.Collapsed
            };

            // ResultsHtml is replaced on each call and holds one property row: the label, its
            // colour and the count.
            ResultsHtml.AppendFormat(ReportHTML.PROPERTY_ROW_FMT, summary.OutOfDateLabel, ReportHTML.ItemColor(summary.OutOfDateFontColor), summary.OutOfDateRecommendationsCount);
            return summary;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The reference softpaq carrying the highest revision of firmware for the device (USB: vendor and product ids, UEFI: resource GUID)
        /// </summary>
        private SolutionSoftpaq FindSolution(TRDevices.FirmwareDevice device)
        {
            SolutionSoftpaq best = null;
            if (Solutions.Items == null)
            {
                return null;
            }

            foreach (var sol in Solutions.Items)
            {
                var fw = sol.Info?.Contents?.KBFirmware;
                // A softpaq qualifies only if it has firmware content and a non-empty ProductId
                // equal to the device's, ignoring case; a missing VendorId on either side compares
                // as empty, so two missing ids match.
                if (fw == null || string.IsNullOrEmpty(fw.ProductId) ||
                    string.Compare(fw.ProductId, device.ProductId, StringComparison.OrdinalIgnoreCase) != 0 ||
                    string.Compare(fw.VendorId ?? string.Empty, device.VendorId ?? string.Empty, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }
                // Among the matches, the higher RevisionId wins; on equal revisions the earlier
                // softpaq stays, so revisions 1.2, 1.5 and 1.5 pick the first 1.5.
                if (best == null || TRSrv.CompareVersion(fw.RevisionId ?? string.Empty, best.Info.Contents.KBFirmware.RevisionId ?? string.Empty) > 0)
                {
                    best = sol;
                }
            }
            return best;
        }

        private void AddRowToTable(TRDevices.FirmwareDevice device, SolutionSoftpaq sol)
        {
            DataRow dr = NewRow(DT);
            string target = device.RevisionId ?? string.Empty;
            string reference = sol?.Info.Contents.KBFirmware.RevisionId ?? string.Empty;

            dr[COL_NAME] = device.FriendlyName;
            dr[COL_HARDWAREID] = device.HardwareId;
            dr[COL_VERSION_TARGET] = target;
            dr[COL_VERSION_BASE] = reference;
            dr[COL_VERSION] = target;

            // A matched softpaq without a revision counts as no match: the row is OnlyInTarget and
            // has no solution attached.
            if (sol == null || string.IsNullOrEmpty(reference))
            {
                dr["CompareResultType"] = (int)CompareResultType.OnlyInTarget;
            }
            else
            {
                Solutions.SetSolution(dr, sol);
                // Example: target 1.2 against reference 1.5 compares below zero, so the row shows
                // both revisions and is OutOfDate; target 2.0 against 1.5 is BothDiff, which gets
                // no recommendation.
                int cmp = TRSrv.CompareVersion(target, reference);
                if (cmp == 0)
                {
                    dr["CompareResultType"] = (int)CompareResultType.BothSame;
                }
                else
                {
                    dr[COL_VERSION] = CompareResult.JoinTargetAndReference(target, reference);
                    dr["CompareResultType"] = cmp < 0 ? (int)CompareResultType.OutOfDate : (int)CompareResultType.BothDiff;
                }
            }
            DT.Rows.Add(dr);
        }

        private DataTable CreateResultsTable()
        {
            DataColumn[] cols = { new DataColumn(COL_NAME, typeof(string)), new DataColumn(COL_HARDWAREID, typeof(string)),
                                  new DataColumn(COL_VERSION, typeof(string)), new DataColumn(COL_VERSION_TARGET, typeof(string)),
                                  new DataColumn(COL_VERSION_BASE, typeof(string)) };
            return CreateResultsTable(cols);
        }

        #endregion
    }
}
