/*
 * Shows the supported-platforms table in a filterable grid: Show downloads through the service and
 * builds a DataTable from SupportedPlatforms, and OnFilterChanged turns the compare filter and the
 * last search text into a row filter applied to the table's default view.
 */
using System;
using System.Windows;
using System.Data;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Interfaces;
using IXVEVO.ImageAssistant.ImagePal.Models;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class SupportedPlatformsViewModel : TRBaseViewModel
    {
        public ISupportedPlatformsService Service { get; }
        private DataTable _dt;
        private DataView _dv;
        public SupportedPlatformsViewModel(ISupportedPlatformsService service) : base(false)
        {
            Service = service;
            // Starts with all four compare flags set.
            Filter = new CompareFilter { InTarget = true, InBase = true, BothDiff = true, BothSame = true };
            UseFilterChangedOnSearch = true;
        }

        public void Show()
        {
            Service.Download(false);
            // If no items are present after the download, nothing is shown and HasData keeps its
            // previous value.
            if (SupportedPlatforms.Items != null)
            {
                _dt = SupportedPlatforms.CreateTable(null);
                OnFilterChanged();     
                HasData = _dt.Rows.Count > 0;        
                IsSelected = true;
                UiVisibility = Visibility.Visible;
            }

        }
        protected override void OnFilterChanged()
        {
            Logger.Default.WriteLine("Updating supported platforms grid filters");
            Logger.Default.Indent(true);
            // The search text is escaped for LIKE before being inserted, and the generated compare
            // expression is pointed at the family column; for "xps" the filter becomes "(compare)
            // AND ((product like '%xps%') OR (os like '%xps%'))".
            string modSearchString = TRService.Default.EscSqlLikeValue(LastSearchText);
            SetDisplayData(string.Format("({0}) AND (({1} like '%{2}%') OR ({3} like '%{4}%'))", Filter.Generate(null).Replace("CompareResultType", SupportedPlatforms.ColFamily),
                SupportedPlatforms.ColProductName, modSearchString, SupportedPlatforms.ColOs, modSearchString));
            Logger.Default.Indent(false);
            Logger.Default.WriteLine("Grid filters update completed");
        }

        public DataView DataView
        {
            get { return _dv; }
            private set { Set(() => DataView, ref _dv, value); }
        }

        public override void OnExportToCsv()
        {
        }
        public override void SetDisplayData(string filters)
        {
            // Builds the table here when a filter arrives before Show, or when the table is empty;
            // the default view is reused, so each call replaces the previous row filter.
            if (_dt == null || _dt.Rows.Count == 0)
            {
                _dt = SupportedPlatforms.CreateTable(null);
            }
            DataView = _dt.DefaultView;
            DataView.RowFilter = filters;
        }
    }
}
