/*
 * Shared base for the comparison tabs. It provides the search, export and filter-changed commands,
 * visibility flags, the compare Filter and the search text. Every instance registers on one static
 * messenger token, so a filter change from any tab makes all tabs re-raise Filter to their
 * bindings. Derived classes supply SetDisplayData(string) and OnExportToCsv. They must set HasData
 * once they know whether they hold rows, because that flag gates the search and export commands.
 */
using System.Data;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using Microsoft.Win32;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public abstract class TRBaseViewModel : ViewModelBase
    {
        /// <summary>
        /// One static token is shared by every instance, so a filter change sent by any tab reaches
        /// all registered tabs, including the sender.
        /// </summary>
        public static readonly object FilterChangeNotificationToken = new object();

        public enum MessageType
        {
            SelectItem
        }

        public abstract void SetDisplayData(string filters);

        public ICommand FilterChangedCommand { get; }

        public RelayCommand<string> SearchTextCommand { get; }

        public RelayCommand ExportToCsvCommand { get; }

        public bool ExportToCsvSupported { get; }

        private Visibility _uiVisibility = Visibility.Collapsed;

        private Visibility _contentVisibility = Visibility.Collapsed;

        public string LastSearchText { get => _lastSearchText;
            set
            {
                Set(() => LastSearchText, ref _lastSearchText, value);
            }
        }

        protected bool UseFilterChangedOnSearch = false;

        public DataRow SelectItemTarget { get; protected set; }

        private string _lastSearchText = string.Empty;
        protected TRBaseViewModel(bool exportToCsvSupported = true)
        {
            ExportToCsvSupported = exportToCsvSupported;
            LastSearchText = string.Empty;
            FilterChangedCommand = new RelayCommand(OnFilterChanged);
            // Search and export are enabled only while HasData is true. Export also needs
            // ExportToCsvSupported, which is fixed at construction. The HasData setter re-queries
            // both commands, so they must exist before HasData is first set.
            SearchTextCommand = new RelayCommand<string>(OnSearchText, (searchText) => HasData);
            ExportToCsvCommand = new RelayCommand(OnExportToCsv, () => ExportToCsvSupported && HasData);
            UiVisibility = Visibility.Collapsed;

            Messenger.Default.Register<NotificationMessage>(this, FilterChangeNotificationToken, HandleCompareFilterChange);
        }

        private void HandleCompareFilterChange(NotificationMessage obj)
        {
            // This only tells bindings that Filter changed; it does not refilter the grid.
            RaisePropertyChanged(() => Filter);
        }

        protected virtual void OnFilterChanged()
        {
            // When the filter is changed, we broadcast the event so that any child tabs can update
            // to reflect the current filter options.
            Messenger.Default.Send(new NotificationMessage(this, string.Empty), FilterChangeNotificationToken);
        }

        protected virtual void OnSearchText(string searchText)
        {
            LastSearchText = searchText;
            // When UseFilterChangedOnSearch is set, a search goes through OnFilterChanged, which
            // in the base broadcasts to all tabs. Otherwise only this tab refilters, using its
            // generated filter.
            if (UseFilterChangedOnSearch)
            {
                OnFilterChanged();
            }
            else
            {
                SetDisplayData(null);
            }
        }

        public void SetRecommendationTabVisibility(bool show)
        {
            UiVisibility = show ? Visibility.Visible : Visibility.Collapsed;
            ContentVisibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        public Visibility UiVisibility { get => _uiVisibility; set => Set(() => UiVisibility, ref _uiVisibility, value); }
        public Visibility ContentVisibility { get => _contentVisibility; set => Set(() => ContentVisibility, ref _contentVisibility, value); }

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set { Set(() => IsSelected, ref _isSelected, value); } }
        public abstract void OnExportToCsv();

        private CompareFilter _filter;

        /// <summary>
        /// Filter stays null unless a derived class or caller assigns it. The derived
        /// SetDisplayData overloads call Filter.Generate() whenever they get no filter string.
        /// </summary>
        public CompareFilter Filter
        {
            get => _filter;
            set
            {
                Set(() => Filter, ref _filter, value);
            }
        }

        private bool _hasData;

        public bool HasData
        {
            get => _hasData;
            protected set
            {
                Set(() => HasData, ref _hasData, value);
                SearchTextCommand.RaiseCanExecuteChanged();
                ExportToCsvCommand.RaiseCanExecuteChanged();
            }
        }
    }
}
