/*
 * Shows device driver rows from a TRDevices table in a searchable grid. Assigning DevicesInfo
 * points DataView at the table's default view. SetDisplayData(string) combines the base filter
 * with the escaped last search text into a RowFilter, and the parameterless overload applies it
 * and then shows or collapses the tab depending on whether any rows exist. Export writes the
 * currently filtered rows to CSV, and SelectItem publishes a chosen row through the messenger.
 */
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using System.Data;
using System.Windows;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class DriversViewModel : TRBaseViewModel
    {
        TRDevices _devicesInfo;
        DataView _dv;

        public TRDevices DevicesInfo
        {
            get { return _devicesInfo; }
            set
            {
                // If the new value has no table, DataView keeps whatever view it held before.
                Set(() => DevicesInfo, ref _devicesInfo, value);
                if (_devicesInfo?.DT != null)
                {
                    DataView = _devicesInfo.DT.DefaultView;
                }
            }
        }

        public DataView DataView
        {
            get { return _dv; }
            private set { Set(() => DataView, ref _dv, value); }
        }

        public DriversViewModel() : base(true)
        {
            // Assigned through the property so that DataView is picked up whenever the new object
            // already holds a table.
            DevicesInfo = new TRDevices();
        }

        public override void OnExportToCsv()
        {
            // Row 0 holds table column names and row 1 holds their CSV headers; both must stay
            // aligned index by index and in the same order.
            string[][] map = {
                new [] {"ClassDesc", "FriendlyName", "DeviceId", "Manufacturer", "DriverProvider", "DriverDate", "DriverVersion"},
                new [] {Strings.LIST_HDR_CLASS_DESCRIPTION, Strings.LIST_HDR_DRIVER_NAME_DESC, Strings.LIST_HDR_DEVICE_ID, Strings.LIST_HDR_DEVICE_MANUFACTURER, Strings.LIST_HDR_DRIVER_PROVIDER, Strings.LIST_HDR_DRIVER_DATE, Strings.LIST_HDR_DRIVER_VERSION}
            };
            // ToTable copies only rows that pass the current RowFilter, restricted to the seven
            // listed columns, with duplicate rows kept because distinct is false.
            DevicesInfo.SaveToCSV(DataView.ToTable(false, map[0]), map[1], Strings.TAB_DRIVERS);
        }

        public void SetDisplayData()
        {
            // Passing null makes the filter fall back to Filter.Generate(null) before the row
            // count decides the tab's visibility.
            SetDisplayData(null);

            Logger.Default.WriteLine("Setting up Drivers Tab information");

            if (DevicesInfo?.DT?.Rows != null && DevicesInfo.DT.Rows.Count > 0)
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
            Logger.Default.WriteLine("Setting up Drivers grid filter");
            UiVisibility = Visibility.Visible;

            // A null or empty filter is replaced by the generated default.
            filters = string.IsNullOrEmpty(filters) ? Filter.Generate(null) : filters;
            var lastSearchText = string.IsNullOrEmpty(LastSearchText) ? null : TRService.Default.EscSqlLikeValue(LastSearchText);
            if (!string.IsNullOrEmpty(lastSearchText))
            {
                // With base filter F and search "abc", the result is "(F) AND (ClassDesc like
                // '%abc%' OR ... DriverVersion like '%abc%')", so a row matches if any of the
                // seven columns contains the text.
                filters = string.Format(@"({0}) AND ({1} like '%{8}%' OR {2} like '%{8}%' OR {3} like '%{8}%'OR {4} like '%{8}%' OR {5} like '%{8}%' OR {6} like '%{8}%' OR {7} like '%{8}%')", filters, "ClassDesc", "FriendlyName", "DeviceId", "Manufacturer", "DriverProvider", "DriverDate", "DriverVersion", lastSearchText);
            }

            if (DevicesInfo?.DT != null)
            {
                DataView = DevicesInfo.DT.DefaultView;
                // RowFilter is set on the table's shared DefaultView, so every binding to that
                // view sees the same filter.
                DataView.RowFilter = filters;
            }
            else
            {
                DataView = null;
            }

            Logger.Default.WriteLine("Grid filters update completed");
        }

        public void SelectItem(DataRow dataRow)
        {
            SelectItemTarget = dataRow;
            // This view model is the message content with MessageType.SelectItem as token;
            // receivers read SelectItemTarget from it.
            Messenger.Default.Send(this, MessageType.SelectItem);
        }
    }
}
