using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// Summary description for WfBaseViewModel.
    /// </summary>
    public class WfBaseViewModel : ViewModelBase
    {
        /// <summary>
        /// Read once, when the type is first used. The "Locator" application resource must already
        /// exist then, or this stays null for the rest of the run.
        /// </summary>
        protected static ViewModelLocator Locator = ViewModelLocator.Locator;
        private const TRConfiguration.Source DefaultTargetSource = TRConfiguration.Source.ThisComputer;
        /// <summary>
        /// Messenger token. Only recipients registered with this same object receive the analyze
        /// message.
        /// </summary>
        public static readonly object AnalyzeToken = new object();

        private bool _canAnalyze;
        private bool _isAnalysisCompleted;
        private string _targetText;
        /// <summary>
        /// The enum value is used as a list position, with the same ordering assumption as the
        /// constructor's lookup into TRConfiguration.Sources.
        /// </summary>
        private int _targetSelectedIndex = (int)DefaultTargetSource;
        private int _selectedIndexTcWrkflowTabs;
        private Visibility _collapsedSummaryVisibility = Visibility.Collapsed;
        private bool _isExpanderExpanded = true;
        private Visibility _expandedSelectionVisibility;
        /// <summary>
        /// While true, SelectedIndexTcWrkFlowTabs ignores writes.
        /// </summary>
        public bool IgnoreSelectedIndexChange;

        public int LastSelectedTabIndex { get; set; } = 0;

        // This static boolean is primarily used to indicate that the supported platforms grid data should be 
        // refreshed the next time the user selects that tab.  That is, not every time the tab is selected (
        // and therefore would change the sort order of the supported platforms grid), but only when necessary -- 
        // when the configuration is new or the user has updated their "my products" list since the last time.
        public static bool IsSupportedPlatformsTabSelected { get; set; }

        // This static boolean stores the state of whether the "Supported Platforms" tab is showing or not, prior
        // to a switch to the Recommendations tab pane.  When switching to the Recommendations tab pane the
        // Supported Platforms tab is suspended.  It may then become active (depending on the my products list)
        // but if it was not the active tab prior to the display switch to Recommendations, then it needs to
        // be restored when returning so that the Analyze Image tab pane is the display's active tab.
        public static bool IsSupportedPlatformsShowing { get; set; }

        public WorkFlowCtrl WorkflowControl { get; set; }

        public List<TRConfiguration.Info> TargetSources { get; protected set; }

        // Called from the main input form to export current analyze data to *.csv file
        public RelayCommand ExportToCsvCommand { get; set; }

        public int SelectedIndexTcWrkFlowTabs
        {
            get => _selectedIndexTcWrkflowTabs;
            set
            {
                // Writes made while IgnoreSelectedIndexChange is set are discarded, not deferred,
                // and raise no PropertyChanged.
                if (!IgnoreSelectedIndexChange)
                {
                    Set(() => SelectedIndexTcWrkFlowTabs, ref _selectedIndexTcWrkflowTabs, value);
                }
            }
        }
        public bool IsExpanderExpanded
        {
            get => _isExpanderExpanded;
            set => Set(() => IsExpanderExpanded, ref _isExpanderExpanded, value);
        }
        public Visibility CollapsedSummaryVisibility
        {
            get => _collapsedSummaryVisibility;
            set => Set(() => CollapsedSummaryVisibility, ref _collapsedSummaryVisibility, value);
        }
        public Visibility ExpandedSelectionVisibility
        {
            get => _expandedSelectionVisibility;
            set => Set(() => ExpandedSelectionVisibility, ref _expandedSelectionVisibility, value);
        }

        public ICommand AnalyzeCommand { get; }

        public ICommand TargetConfigurationChangedCommand { get; }
        public ICommand TargetConfigurationLostFocusCommand { get; }
        public ICommand TargetConfigurationTextChangedCommand { get; }

        protected WfBaseViewModel()
        {
            AnalyzeCommand = new RelayCommand(OnAnalyze, () => CanAnalyze);

            TargetConfigurationChangedCommand = new RelayCommand(OnTargetConfigurationChanged);
            TargetConfigurationLostFocusCommand = new RelayCommand(OnTargetConfigurationLostFocus);
            TargetConfigurationTextChangedCommand = new RelayCommand(OnTargetConfigurationTextChanged);

            // This is a separate copy of the shared source list. Removing the internet entry or
            // adding a file entry here leaves TRConfiguration.Sources and other view models
            // unchanged.
            TargetSources = new List<TRConfiguration.Info>();
            TargetSources.AddRange(TRConfiguration.Sources);

            // Reads the name from the shared list, before any removal, at the index derived from
            // DefaultTargetSource.
            TargetText = TRConfiguration.Sources[TargetSelectedIndex].Name;

            // This code supports removal of the internet source option from the target configuration drop-down.
            if (!Settings.Default.AllowHPDotComAsTarget)
            {
                // Assumes the internet source is the last entry. This must run before the saved
                // file is appended below, or RemoveAt would drop that file entry instead.
                TargetSources.RemoveAt(TargetSources.Count - 1);
            }

            // A saved target file becomes the single file entry and is selected, overriding the
            // default.
            if (Settings.Default.TargetFile != string.Empty)
            {
                TargetSources.Add(new TRConfiguration.Info(TRConfiguration.Source.FilePath, Settings.Default.TargetFile));
                TargetText = Settings.Default.TargetFile;
                TargetSelectedIndex = TargetSources.Count - 1;
            }
        }

        private void OnAnalyze()
        {
            // Send runs the handlers synchronously with this view model as the payload, so the
            // expander collapses only after they return.
            Messenger.Default.Send(this, AnalyzeToken);
            IsExpanderExpanded = false;
        }

        private void OnTargetConfigurationChanged()
        {
            if (TargetSelectedIndex >= 0)
            {
                var i = TargetSources[TargetSelectedIndex];

                if (i.Id == TRConfiguration.Source.FilePath)
                {
                    string selectedFile = FileDialog.GetConfigurationFile(null);

                    if (!string.IsNullOrWhiteSpace(selectedFile))
                    {
                        // Keeps at most one file entry. The chosen file is appended and selected
                        // at the end.
                        TargetSources.RemoveAll(i2 => (i2.Id == TRConfiguration.Source.FilePath));
                        TargetSources.Add(new TRConfiguration.Info(TRConfiguration.Source.FilePath, selectedFile));
                        TargetSelectedIndex = TargetSources.Count - 1;
                    }
                    else
                    {
                        // Dialog cancelled: reselect the entry named like the current text. The
                        // last match wins, and the index becomes -1 if none matches.
                        int index = -1;

                        for (int i2 = 0; i2 < TargetSources.Count; i2++)
                        {
                            if (TargetSources[i2].Name == TargetText)
                            {
                                index = i2;
                            }
                        }

                        TargetSelectedIndex = index;
                    }
                }
                else
                {
                    TargetText = i.Name;
                }
            }
            else
            {
                TargetText = null;
            }

            // Notified after every path through this handler, including a cancelled dialog and a
            // cleared selection. Skipped while no control is attached.
            WorkflowControl?.OnTargetConfigurationChanged();
        }

        private void OnTargetConfigurationLostFocus()
        {
            // Blank text resets the selection to This Computer. If that entry is absent, nothing
            // changes.
            if (string.IsNullOrWhiteSpace(TargetText))
            {
                // Nothing was specified, force the selection back to 'This Computer'

                for (int i = 0; i < TargetSources.Count; i++)
                {
                    if (TargetSources[i].Id == TRConfiguration.Source.ThisComputer)
                    {
                        TargetSelectedIndex = i;
                        return;
                    }
                }
            }
        }

        private void OnTargetConfigurationTextChanged()
        {
            // Respond to text change by navigating to the file indicated, if found.
            string tgtFile = TargetText;
            // File.Exists returns false instead of throwing for empty or malformed paths, so
            // partial text while typing leaves the list alone. Once the text names an existing
            // file, it replaces the file entry and is selected.
            if (!string.IsNullOrWhiteSpace(tgtFile) && File.Exists(tgtFile))
            {
                TargetSources.RemoveAll(i2 => (i2.Id == TRConfiguration.Source.FilePath));
                TargetSources.Add(new TRConfiguration.Info(TRConfiguration.Source.FilePath, tgtFile));
                TargetSelectedIndex = TargetSources.Count - 1;
            }
        }

        public bool CanAnalyze
        {
            get => _canAnalyze;
            set => Set(() => CanAnalyze, ref _canAnalyze, value);
        }

        public bool IsAnalysisCompleted
        {
            get => _isAnalysisCompleted;
            set => Set(() => IsAnalysisCompleted, ref _isAnalysisCompleted, value);
        }

        public string TargetText
        {
            get => _targetText;
            set
            {
                // The browse placeholder text is never stored, so the previous text stays.
                if (value != Strings.BROWSE_ELLIPSIS)
                {
                    Set(() => TargetText, ref _targetText, value);
                }
            }
        }

        public int TargetSelectedIndex
        {
            get => _targetSelectedIndex;
            set => Set(() => TargetSelectedIndex, ref _targetSelectedIndex, value);
        }

        /// <summary>
        /// Default for all workflows; the analyze view model overrides it.
        /// </summary>
        public virtual bool SkipInternetCheck() => false;
    }
}
