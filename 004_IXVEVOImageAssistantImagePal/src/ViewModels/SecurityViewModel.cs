/*
 * Presents two grids: security settings and certificates. Each is bound to the DefaultView of a
 * table in SecurityCenter. SetDisplayData(string) reattaches both views but filters only the
 * certificates view, using the compare filter plus a LIKE search over the certificate columns. The
 * parameterless SetDisplayData runs that first and then shows each grid by its own row count,
 * hiding both in the OS-migration workflow. Unlike the base class, filter changes here are handled
 * locally. The yellow-bang mode swaps the generated filter for a fixed compare-result match.
 */
using System.Data;
using System.Windows;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class SecurityViewModel : TRBaseViewModel
    {
        private TRSecurityCenter _securityCenter = new TRSecurityCenter();
        private DataView _dvSecuritySettings;
        private DataView _dvCertificates;

        public TRSecurityCenter SecurityCenter
        {
            get => _securityCenter;
            set => Set(() => SecurityCenter, ref _securityCenter, value);
        }

        public DataView SecuritySettingsDataView
        {
            get => _dvSecuritySettings;
            private set => Set(() => SecuritySettingsDataView, ref _dvSecuritySettings, value);
        }

        public DataView CertificatesDataView
        {
            get => _dvCertificates;
            private set => Set(() => CertificatesDataView, ref _dvCertificates, value);
        }

        private Visibility _securitySettingsVisibility = Visibility.Collapsed;

        public Visibility SecuritySettingsVisibility
        {
            get => _securitySettingsVisibility;
            private set => Set(() => SecuritySettingsVisibility, ref _securitySettingsVisibility, value);
        }

        private Visibility _certificatesVisibility = Visibility.Collapsed;

        public Visibility CertificatesVisibility
        {
            get => _certificatesVisibility;
            private set => Set(() => CertificatesVisibility, ref _certificatesVisibility, value);
        }

        public SecurityViewModel() : base(true)
        {
            // The base constructor does not assign Filter, so this supplies a default when none
            // exists: entries that are the same on both sides, with yellow-bang mode off.
            Filter = Filter ?? new CompareFilter { BothSame = true, YellowBang = false };
        }

        /// <summary>
        /// This override does not call the base version, so it sends no broadcast on the shared
        /// token and only refilters this view.
        /// </summary>
        protected override void OnFilterChanged()
        {
            if (Filter.YellowBang)
            {
                // Yellow-bang mode replaces the generated filter with a fixed CompareResultType
                // match. It always adds the search clause, so an empty search produces like '%%'
                // on each column. SetDisplayData then adds the escaped search clause once more
                // when search text is present.
                var sqlFilter = "CompareResultType = " + 9.ToString();

                string filters =
                    $"({sqlFilter}) AND (Location like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%' OR Store like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%' OR Name like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%' " +
                    $"OR Issuer like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%' OR Thumbprint like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%' OR HasPrivateKey like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%' OR Comments like '%{TRService.Default.EscSqlLikeValue(LastSearchText)}%')";

                SetDisplayData(filters);
            }
            else
            {
                // Leaving yellow-bang mode turns BothSame back on before the filter is generated
                // again.
                Filter.BothSame = true;
                SetDisplayData(null);
            }
        }

        public void SetDisplayData()
        {
            var isOsMigration = TRBase.WorkFlow == WorkFlowType.OSMigration;
            // This call runs first so that both DataView properties are assigned before visibility
            // is read from the tables.
            SetDisplayData(null);

            Logger.Default.WriteLine("Setting up Security Tab information");

            // In the OS-migration workflow both grids are hidden whatever their row counts.
            // Otherwise a grid is visible only when its own table has rows, and HasData is true if
            // either grid is visible.
            CertificatesVisibility = (SecurityCenter.DTCertificates.Rows.Count > 0 && !isOsMigration) ? Visibility.Visible : Visibility.Collapsed;
            SecuritySettingsVisibility = (SecurityCenter.DT.Rows.Count > 0 && !isOsMigration) ? Visibility.Visible : Visibility.Collapsed;

            if (CertificatesVisibility == Visibility.Visible || SecuritySettingsVisibility == Visibility.Visible)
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
            Logger.Default.WriteLine("Setting up Certificates grid filter");

            // Both views are reattached on every call, but the filter and the search columns apply
            // only to the certificates grid. The security settings grid stays unfiltered.
            SecuritySettingsDataView = SecurityCenter.DT.DefaultView;
            CertificatesDataView = SecurityCenter.DTCertificates.DefaultView;

            filters = string.IsNullOrEmpty(filters) ? Filter.Generate() : filters;
            var searchText = string.IsNullOrEmpty(LastSearchText) ? null : TRService.Default.EscSqlLikeValue(LastSearchText);
            if (!string.IsNullOrEmpty(searchText))
            {
                filters =
                    $"({filters}) AND (Location like '%{searchText}%' OR Store like '%{searchText}%' OR Name like '%{searchText}%' " +
                    $"OR Issuer like '%{searchText}%' OR Thumbprint like '%{searchText}%' OR HasPrivateKey like '%{searchText}%' OR Comments like '%{searchText}%')";
            }

            CertificatesDataView.RowFilter = filters;

            Logger.Default.WriteLine("Grid filters update completed");
        }

        public override void OnExportToCsv()
        {
            // Column names and display headers are parallel arrays, so they must match in length
            // and order.
            string[][] headers =
            {
                new[] { "Location", "Store", "Name", "Issuer", "Thumbprint", "HasPrivateKey",
                    "Comments"},
                new[] { Strings.LIST_HDR_LOCATION, Strings.LIST_HDR_STORE, Strings.LIST_HDR_NAME, Strings.LIST_HDR_ISSUER,
                    Strings.LIST_HDR_THUMBPRINT, Strings.LIST_HDR_HASPRIVATEKEY, Strings.LIST_HDR_COMMENTS}
            };

            // Only certificates are exported, limited to the rows the filtered view shows at the
            // time of the call.
            SecurityCenter.SaveToCSV(CertificatesDataView.ToTable(false, headers[0]), headers[1], Strings.CERTIFICATES);
        }
    }
}
