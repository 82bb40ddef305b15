/*
 * Shows BIOS settings rows from a TRBIOSSettings table through its DefaultView, filtered by the
 * compare filter and an optional search over Name, Path and Value. SetDisplayData() applies the
 * filter, then sets HasData and content visibility from the table's row count. OnExportToCsv
 * writes out the rows the current filter leaves visible. SelectItem records a target row and
 * selection flags and broadcasts them through the MVVM Light messenger.
 */
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using System.Data;
using System.Windows;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// BIOS tab view model.
    /// </summary>
    public class BiosSettingsViewModel : TRBaseViewModel
    {
        /// <summary>
        /// Read by receivers of the select-item message; set only by the four-argument SelectItem.
        /// </summary>
        public bool SelectItemBothDiff { get; private set; }
        public bool SelectItemInTarget { get; private set; }
        public bool SelectItemInBase { get; private set; }

        private TRBIOSSettings _biosSettings;
        public TRBIOSSettings BiosSettings
        {
            get { return _biosSettings; }
            set
            {
                Set(() => BiosSettings, ref _biosSettings, value);
                // Swaps in the new table's view; when the new value or its DT is null, DataView
                // keeps the previous view.
                if (_biosSettings?.DT != null)
                    DataView = _biosSettings.DT.DefaultView;
            }
        }

        public BiosSettingsViewModel() : base (true)
        {
            BiosSettings = new TRBIOSSettings();
            UiVisibility = Visibility.Collapsed;
        }

        private DataView _dv;
        public DataView DataView
        {
            get { return _dv; }
            private set { Set(() => DataView, ref _dv, value); }
        }

        public override void OnExportToCsv()
        {
            string[][] headers;
            headers = new string[][]
            {
                new string[] { "Name", "Path", "Value" },
                new string[] { Strings.LIST_HDR_NAME, Strings.LIST_HDR_PATH, Strings.LIST_HDR_VALUE }
            };
            // Exports only the rows visible under the current RowFilter, keeping just the Name,
            // Path and Value columns, with localized headings in the same order.
            BiosSettings.SaveToCSV(DataView.ToTable(false, headers[0]),
                headers[1], Strings.TAB_BIOS_SETTINGS);
        }

        public void SetDisplayData()
        {
            // Passing null makes the overload fall back to the filter generated from Filter.
            SetDisplayData(null);
            Logger.Default.WriteLine("Setting up BIOS Settings Tab information");
            if (BiosSettings?.DT?.Rows != null && BiosSettings.DT.Rows.Count > 0)
            {
                HasData = true;
                ContentVisibility = Visibility.Visible;
            }
            else
            {
                HasData = false;
                ContentVisibility = Visibility.Collapsed;
            }
        }

        public override void SetDisplayData(string filters)
        {
            Logger.Default.WriteLine("Setting up BIOS Settings grid filter");
            UiVisibility = Visibility.Visible;
            // An empty or null argument is replaced by the filter generated from Filter.
            filters = string.IsNullOrEmpty(filters) ? Filter.Generate(null) : filters;
            string sqlSearch = string.IsNullOrEmpty(LastSearchText) ? null :
                TRService.Default.EscSqlLikeValue(LastSearchText);
            // Example: with base filter F and search text "boot", the result is "(F) AND (Name
            // like '%boot%' OR Path like '%boot%' OR Value like '%boot%')".
            if (!string.IsNullOrEmpty(sqlSearch))
                filters = string.Format("({0}) AND ({1} like '%{4}%' OR {2} like '%{4}%' OR {3} like '%{4}%')",
                    filters, "Name", "Path", "Value", sqlSearch);
            if (BiosSettings?.DT != null)
            {
                DataView = BiosSettings.DT.DefaultView;
                DataView.RowFilter = filters;
            }
            else
                DataView = null;
            Logger.Default.WriteLine("Grid filters update completed");
        }

        public void SelectItem(DataRow dataRow)
        {
            SelectItemTarget = dataRow;
            Messenger.Default.Send(this, MessageType.SelectItem);
        }

        public void SelectItem(DataRow dataRow, bool selectBothDiff, bool selectInTarget = false, bool selectInBase = false)
        {
            // The flags are stored before any message goes out, so handlers of both messages read
            // the new values.
            SelectItemBothDiff = selectBothDiff;
            SelectItemInTarget = selectInTarget;
            SelectItemInBase = selectInBase;
            SelectItem(dataRow);
            // A second notification, sent on the filter-change token, follows the select-item
            // message.
            Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage(this,
                string.Empty), TRBaseViewModel.FilterChangeNotificationToken);
        }
    }
}
