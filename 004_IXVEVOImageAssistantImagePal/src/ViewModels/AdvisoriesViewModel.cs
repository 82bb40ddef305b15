/*
 * Presents advisory rows from a TRAdvisory table in two forms: a filtered, sorted DataView used
 * for export, and a ListCollectionView grouped by type for display. SetDisplayData() builds both
 * from the compare filter and the last search text, then sets HasData and the visibility flags
 * from the table's row count. OnExportToCsv writes out whatever DataView is left at that point, so
 * it relies on SetDisplayData having run first, since DataView starts null. Double-clicking an
 * item opens its web link in a separate process.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// Advisories tab view model.
    /// </summary>
    public class AdvisoriesViewModel : TRBaseViewModel
    {
        /// <summary>
        /// Created in the constructor, but its DT may still be null, which the display methods
        /// check before use.
        /// </summary>
        public TRAdvisory Advisories { get; set; }
        private DataView _dv;
        private ListCollectionView _collection;

        public DataView DataView
        {
            get { return _dv; }
            private set { Set(() => DataView, ref _dv, value); }
        }

        public ListCollectionView Collection
        {
            get { return _collection; }
            private set { Set(() => Collection, ref _collection, value); }
        }

        public override void OnExportToCsv()
        {
            // Row 0 holds the table column names to keep and row 1 the localized headings written
            // for them, matched index for index.
            string[][] headers;
            headers = new string[][]
            {
                new string[] { "Type", "LastUpdatedFormatted", "Title", "TitleUrl" },
                new string[] { Strings.LIST_HDR_TYPE, Strings.LAST_UPDATED, Strings.LIST_HDR_TITLE, Strings.URL }
            };
            // ToTable(false, ...) copies only the rows the view currently shows, in its sort
            // order, keeping just the four named columns and any duplicate rows.
            Advisories.SaveToCSV(DataView.ToTable(false, headers[0]),
                headers[1], Strings.ADVISORIES);
        }

        /// <summary>
        /// Grouping converter that casts the bound type value to string and returns it unchanged,
        /// so a non-string value throws InvalidCastException; it works one way only, which is why
        /// ConvertBack throws.
        /// </summary>
        private class AdvisoryTypeConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                string type = (string)value;
                return type;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        #region Items' Command
        private RelayCommand<CDSPlusDoc> _onMouseDoubleClick;

        public RelayCommand<CDSPlusDoc> MouseDoubleClickCommand
        {
            get
            {
                // Created on first read and cached, so bindings always get the same command
                // instance.
                return _onMouseDoubleClick ?? (_onMouseDoubleClick =
                    new RelayCommand<CDSPlusDoc>((doc) => {
                        // Ignores a null document and clicks made while the tab has no data.
                        if (doc != null && HasData)
                        {
                            try
                            {
                                string webLink = doc.WebLink();
                                // An empty link does nothing; any exception from building the link
                                // or starting the process is logged and not propagated.
                                if (!string.IsNullOrEmpty(webLink))
                                {
                                    Logger.Default.WriteLine("Launching CDS doc link '{0}'", webLink);
                                    Process.Start(webLink);
                                }
                            }
                            catch (Exception ex){ Logger.Default.HandledException(ex, true); }
                        }
                    }));
            }
        }
        #endregion

        #region Contructor
        public AdvisoriesViewModel() : base (true)
        {
            Advisories = new TRAdvisory();
            // Supplies a default only when the base constructor left Filter unset; the default
            // shows items that are in target, in base, or different in both.
            if (Filter == null)
                Filter = new CompareFilter()
                {
                    InTarget = true,
                    BothDiff = true,
                    InBase = true
                };
        }

        public void SetDisplayData()
        {
            // The generated filter is applied first, but the visibility decision below looks at
            // the whole table, not the filtered view, so a 3-row table whose rows are all filtered
            // out still reports HasData true.
            SetDisplayData(Filter.Generate(null));
            if (Advisories?.DT?.Rows != null && Advisories.DT.Rows.Count > 0)
            {
                HasData = true;
                UiVisibility = Visibility.Visible;
                ContentVisibility = Visibility.Visible;
            }
            else
            {
                HasData = false;
                UiVisibility = Visibility.Collapsed;
                ContentVisibility = Visibility.Collapsed;
            }
        }

        public override void SetDisplayData(string filters)
        {
            Logger.Default.WriteLine("Setting up advisories grid filter");
            DataView dataView = null;
            ListCollectionView collection = null;
            if (Advisories?.DT != null)
            {
                // DefaultView is the table's single shared view, so setting its RowFilter and Sort
                // here affects every other user of that view.
                dataView = Advisories.DT.DefaultView;
                dataView.RowFilter = filters;
                // With search text present, the row filter becomes a Title match only and takes
                // the place of the compare filter set just above; the text is escaped for LIKE
                // before being embedded.
                if (!string.IsNullOrEmpty(LastSearchText))
                    dataView.RowFilter = "Title like '%" + TRService.Default.EscSqlLikeValue(LastSearchText) + "%'";

                dataView.Sort = TRAdvisory.DEFAULT_DATA_SORT;
                // Need to generate an advisoryData list that matches the data view so that custom grouping 
                // through status/type can be done. Set the filter similary as well for consistency.
                var advisoryDataList = new System.Collections.Generic.List<TRAdvisory.AdvisoryData>();
                // Fills the list from the table; the grid groups this list through the collection
                // view, while the DataView serves export.
                Advisories.GetDataFromCurrentDT(advisoryDataList);
                collection = new ListCollectionView(advisoryDataList);
                // Groups by the "type" property of each AdvisoryData through the converter above.
                collection.GroupDescriptions.Add(new PropertyGroupDescription("type", new AdvisoryTypeConverter()));
                // Mirrors the title search on the list as a case-insensitive, culture-aware
                // substring test, so "bios" matches "BIOS Update"; items that are not AdvisoryData
                // are excluded.
                if (!string.IsNullOrEmpty(LastSearchText))
                    collection.Filter = (a) =>
                    {
                        var ad = a as TRAdvisory.AdvisoryData;
                        return (ad != null ? ad.title.IndexOf(LastSearchText, StringComparison.CurrentCultureIgnoreCase) >= 0 : false);
                    };
            }
            // Both properties are assigned even when DT is null, which clears the previous view
            // and collection so bindings show nothing.
            DataView = dataView;
            Collection = collection;
            Logger.Default.WriteLine("Grid filters update completed");
        }
        #endregion 
    }
}
