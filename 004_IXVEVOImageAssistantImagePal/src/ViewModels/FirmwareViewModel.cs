/*
 * Shows firmware name and version rows from a TRFirmware table in a searchable grid. Assigning
 * Firmware points DataView at the table's default view. SetDisplayData(string) builds a RowFilter
 * from the base filter plus the escaped last search text, and the parameterless overload applies
 * it and then shows the tab only when rows exist. Export writes the filtered rows to CSV, and
 * SelectItem broadcasts a chosen row.
 */
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using System.Data;
using System.Windows;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class FirmwareViewModel : TRBaseViewModel
    {
        TRFirmware _firmware;
        DataView _dv;

        public TRFirmware Firmware
        {
            get { return _firmware; }
            set
            {
                Set(() => Firmware, ref _firmware, value);
                // A value without a table leaves DataView unchanged.
                if (_firmware?.DT != null)
                {
                    DataView = _firmware.DT.DefaultView;
                }
            }
        }
        public DataView DataView
        {
            get { return _dv; }
            set { Set(() => DataView, ref _dv, value); }
        }

        public override void OnExportToCsv()
        {
            // Column names in row 0 pair by index with the headers in row 1.
            string[][] map = {
                new [] {"Name", "Version"},
                new [] {Strings.LIST_HDR_NAME, Strings.LIST_HDR_VERSION}
            };
            // Only rows passing the current RowFilter are exported, limited to the Name and
            // Version columns.
            _firmware.SaveToCSV(DataView.ToTable(false, map[0]), map[1], Strings.FIRMWARE);
        }

        public FirmwareViewModel() : base(true)
        {
            // Set through the property so a table present at construction is bound to DataView.
            Firmware = new TRFirmware();
        }

        public void SetDisplayData()
        {
            SetDisplayData(null);

            Logger.Default.WriteLine("Setting up Firmware Tab information");

            // Both a missing table and an empty one collapse the tab.
            if (Firmware?.DT?.Rows != null && Firmware.DT.Rows.Count > 0)
            {
                // Tab has data, allow it to be displayed, along with the search control
                HasData = true;
                ContentVisibility = Visibility.Visible;
            }
            else
            {
                // Tab not needed if the system doesn't have any of that type of data to display.
                HasData = false;
                ContentVisibility = Visibility.Collapsed;
            }
        }

        public override void SetDisplayData(string filters)
        {
            Logger.Default.WriteLine("Setting up Firmware grid filter");
            UiVisibility = Visibility.Visible;

            // A null or empty filter becomes Filter.Generate(null).
            filters = string.IsNullOrEmpty(filters) ? Filter.Generate(null) : filters;
            var lastSearchText = string.IsNullOrEmpty(LastSearchText) ? null : TRService.Default.EscSqlLikeValue(LastSearchText);
            if (!string.IsNullOrEmpty(lastSearchText))
            {
                // Base filter F and search "v1" give "(F) AND (Name like '%v1%' OR Version like
                // '%v1%')".
                filters = string.Format(@"({0}) AND ({1} like '%{3}%' OR {2} like '%{3}%')", filters, "Name", "Version", lastSearchText);
            }

            if (Firmware?.DT != null)
            {
                DataView = Firmware.DT.DefaultView;
                DataView.RowFilter = filters;
            }
            else
            {
                // Clearing DataView empties the grid when no table is loaded.
                DataView = null;
            }

            Logger.Default.WriteLine("Grid filters update completed");
        }

        public void SelectItem(DataRow dataRow)
        {
            SelectItemTarget = dataRow;
            Messenger.Default.Send(this, MessageType.SelectItem);
        }
    }
}
