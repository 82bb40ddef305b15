/*
 * Shows the installed-software table as a grid that can be filtered. Assigning SoftwareInstalled
 * points DataView at that table's DefaultView. SetDisplayData(string) makes the tab visible, joins
 * the compare filter with an escaped LIKE search over name, version, vendor and install date, and
 * applies the result to the view. The parameterless overload runs that step and then toggles only
 * the content by row count. Export writes the visible rows, and SelectItem passes a row to
 * messenger listeners.
 */
using System;
using System.Data;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class SoftwareViewModel : TRBaseViewModel
    {
        private TRSoftwareInstalled _softwareInstalled;

        public TRSoftwareInstalled SoftwareInstalled
        {
            get => _softwareInstalled;
            set
            {
                Set(() => SoftwareInstalled, ref _softwareInstalled, value);
                if (_softwareInstalled?.DT != null)
                {
                    DataView = _softwareInstalled.DT.DefaultView;
                }
            }
        }

        public SoftwareViewModel() : base(true)
        {
            // Assigning through the property also points DataView at the new table's DefaultView
            // when one exists. The tab stays hidden until the filtered SetDisplayData runs.
            SoftwareInstalled = new TRSoftwareInstalled();
            UiVisibility = Visibility.Collapsed;
        }

        private DataView _dv;
        public DataView DataView { get => _dv; private set => Set(() => DataView, ref _dv, value); }

        public override void OnExportToCsv()
        {
            // Column names and headers are parallel arrays. The Vendor column is written under the
            // company header.
            string[][] headers =
            {
                new[] {"Name", "Version", "Vendor", "InstalledDateTarget"},
                new[] {Resources.Strings.LIST_HDR_NAME, Resources.Strings.LIST_HDR_VERSION, Resources.Strings.LIST_HDR_COMPANY, Resources.Strings.LIST_HDR_INSTALLED}
            };

            SoftwareInstalled.SaveToCSV(DataView.ToTable(false, headers[0]), headers[1], Resources.Strings.TAB_SOFTWARE);
        }

        public void SetDisplayData()
        {
            SetDisplayData(null);

            Logger.Default.WriteLine("Setting up Software Tab information");

            if (SoftwareInstalled?.DT?.Rows != null && SoftwareInstalled.DT.Rows.Count > 0)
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
            Logger.Default.WriteLine("Setting up Software Tab grid filter");

            // The tab becomes visible on every refilter, even when no table exists. The
            // parameterless overload changes only ContentVisibility and HasData.
            UiVisibility = Visibility.Visible;

            filters = string.IsNullOrEmpty(filters) ? Filter.Generate() : filters;
            var searchText = string.IsNullOrEmpty(LastSearchText) ? null : TRService.Default.EscSqlLikeValue(LastSearchText);
            if (!string.IsNullOrEmpty(searchText))
            {
                filters =
                    $"({filters}) AND (Name like '%{searchText}%' OR Version like '%{searchText}%' OR Vendor like '%{searchText}%' OR InstalledDateTarget like '%{searchText}%')";
            }

            if (SoftwareInstalled?.DT != null)
            {
                DataView = SoftwareInstalled.DT.DefaultView;
                // This count still reflects the view's previous RowFilter, because the new filter
                // is applied on the next line.
                Logger.Default.WriteLine(_dv.Count.ToString());
                DataView.RowFilter = filters;
                Logger.Default.WriteLine(_dv.RowFilter);
            }
            else
            {
                DataView = null;
            }
            Logger.Default.WriteLine("Grid filters update completed");
        }

        public void SelectItem(DataRow dataRow)
        {
            // The row is set before the send because receivers read it from this view model.
            SelectItemTarget = dataRow;
            Messenger.Default.Send(this, MessageType.SelectItem);
        }
    }
}
