/*
 * Shows the installed-QFE table as a grid that can be filtered. Assigning Qfes points DataView at
 * that table's DefaultView. SetDisplayData(string) builds a row filter from the shared compare
 * Filter and the escaped search text, then applies it. The parameterless SetDisplayData runs that
 * step first and then decides visibility. Export writes the rows that are currently visible, and
 * SelectItem passes a chosen row to other listeners through the messenger.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class QfeViewModel : TRBaseViewModel
    {
        public TRQFEs Qfes
        {
            get => _qfeInstalled;
            set
            {
                Set(() => Qfes, ref _qfeInstalled, value);
                // DataView is refreshed only when the new value has a table. A null value or null
                // table leaves DataView on the previous view.
                if (_qfeInstalled?.DT != null)
                {
                    DataView = _qfeInstalled.DT.DefaultView;
                }
            }
        }

        private TRQFEs _qfeInstalled = new TRQFEs();
        private DataView _dv;
        public DataView DataView { get => _dv; private set => Set(() => DataView, ref _dv, value); }

        public QfeViewModel() : base(true)
        {
        }

        public override void OnExportToCsv()
        {
            // Row 0 holds the table's column names and row 1 the headers written to the file, so
            // both rows must keep the same length and order. The ID header is recased: a resource
            // value such as "ID" becomes "I" plus "d", which gives "Id".
            string[][] headers =
            {
                new[] {"ID", "Description", "FixComments", "InstallDate"},
                new[]
                {
                    Resources.Strings.LIST_HDR_ID.First().ToString().ToUpper() +
                    string.Join("", Resources.Strings.LIST_HDR_ID.ToLower().Skip(1)),
                    Resources.Strings.LIST_HDR_DESCRIPTION, Resources.Strings.LIST_HDR_FIX_COMMENTS,
                    Resources.Strings.LIST_HDR_INSTALLED_DATE
                }
            };

            // ToTable(false, ...) copies only the listed columns, and only for the rows the view
            // shows now, so the active filter and search decide what is exported.
            Qfes.SaveToCSV(DataView.ToTable(false, headers[0]), headers[1], Resources.Strings.QFES);
        }

        public void SetDisplayData()
        {
            SetDisplayData(null);

            Logger.Default.WriteLine("Setting up QFE Tab information");

            // The tab counts as having data only when the source is not flagged FromHP and the
            // table has at least one row. The else branch leaves UiVisibility as it was.
            if (!TRService.Default.ReferenceGeneralInfo.FromHP && Qfes?.DT?.Rows != null && Qfes.DT.Rows.Count > 0)
            {
                HasData = true;
                UiVisibility = Visibility.Visible;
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
            Logger.Default.WriteLine("Setting up QFE grid filter");
            filters = string.IsNullOrEmpty(filters) ? Filter.Generate() : filters;
            var searchText = string.IsNullOrEmpty(LastSearchText) ? null : TRService.Default.EscSqlLikeValue(LastSearchText);
            if (!string.IsNullOrEmpty(searchText))
            {
                filters =
                    $"({filters}) AND (ID like '%{searchText}%' OR Description like '%{searchText}%' OR " +
                    $"FixComments like '%{searchText}%' OR InstallDate like '%{searchText}%')";
            }

            if (Qfes?.DT != null)
            {
                DataView = Qfes.DT.DefaultView;
                // RowFilter is set on the table's single DefaultView, so every other user of that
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
            // The row is stored before the send because receivers get only this view model and
            // read SelectItemTarget from it.
            SelectItemTarget = dataRow;
            Messenger.Default.Send(this, MessageType.SelectItem);
        }
    }
}
