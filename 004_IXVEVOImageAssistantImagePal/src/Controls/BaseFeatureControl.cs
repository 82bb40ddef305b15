/*
 * Base UserControl for workflow feature controls. It keeps the main window's Export to CSV command
 * and its enabled flag in step with whichever workflow tab is selected. Derived controls must set
 * WorkflowViewModel and BaseTcWrkflowTabs, and override both expander handlers. Tab changes are
 * tracked in two places: the workflow view model's LastSelectedTabIndex and the static
 * WfBaseViewModel.IsSupportedPlatformsTabSelected flag, which every workflow control shares. The
 * same export state is recomputed when the messenger reports a workflow change or the end of an
 * analysis.
 */
using System.Windows;
using System.ComponentModel;
using IXVEVO.ImageAssistant.ImagePal.Contracts;
using System.Windows.Controls;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;
using GalaSoft.MvvmLight.Messaging;

namespace IXVEVO.ImageAssistant.ImagePal.Controls
{
    public class BaseFeatureControl : UserControl
    {
        /// <summary>
        /// The single shared locator, through which the main view model and the supported platforms
        /// view model are reached.
        /// </summary>
        protected readonly ViewModelLocator Locator = ViewModelLocator.Locator;

        /// <summary>
        /// Left null in design mode, because it is only assigned outside the designer.
        /// </summary>
        protected IMainViewModel MainViewModel;
        /// <summary>
        /// Assigned by the derived control. While it is null, tab indices are not recorded or
        /// restored.
        /// </summary>
        protected WfBaseViewModel WorkflowViewModel;

        /// <summary>
        /// Set by the derived control after InitializeComponent. SetTabToLastSelected and
        /// UpdateMainWindowMenuExportCsv index into it without a null check.
        /// </summary>
        protected TabControl BaseTcWrkflowTabs;

        public BaseFeatureControl()
        {
            // Skipped in the designer, where the locator and messenger wiring are not wanted.
            if(!DesignerProperties.GetIsInDesignMode(this))
            {
                MainViewModel = Locator.MainViewModel;

                // Both tokens route to the same handler, so a workflow switch and the end of an
                // analysis each recompute the export menu state for this control.
                Messenger.Default.Register<MainViewModel>(this, MainViewModel.ChangeWorkFlowToken, UpdateMainWindowMenuExportCsv);
                Messenger.Default.Register<MainViewModel>(this, MainViewModel.AnalysisEndToken, UpdateMainWindowMenuExportCsv);
            }
        }

        #region handle SupportedPlatforms tab closed

        public void OnCloseSupportedPlatformTab(object sender, RoutedEventArgs e)
        {
            SetTabToLastSelected();
        }
      
        /// <summary>
        /// If the supported platforms tab is still visible and was the active one, it is reselected
        /// and export is disabled. Otherwise the workflow's last recorded tab index is restored,
        /// provided it is 0 or more; the initial -1 means nothing is restored.
        /// </summary>
        private void SetTabToLastSelected()
        {
            //Handle case when: the Supported Platform/Soft Paqs is removed 
            //we should put LastSelectedIndex to the item SupportedPlatformTab
            if (Locator.SupportedPlatforms.UiVisibility == System.Windows.Visibility.Visible &&
                WfBaseViewModel.IsSupportedPlatformsTabSelected)
            {
                Locator.SupportedPlatforms.IsSelected = true;
                MainViewModel.ExportToCsvCommand = null;
                MainViewModel.IsExportToCsvEnabled = false;
            }
            else
            {
                if (WorkflowViewModel != null && WorkflowViewModel.LastSelectedTabIndex > -1)
                {
                    // Relies on BaseTcWrkflowTabs having been set by the derived control.
                    BaseTcWrkflowTabs.SelectedIndex = WorkflowViewModel.LastSelectedTabIndex;
                    Locator.SupportedPlatforms.IsSelected = false;
                }
            }
        }
        #endregion

        #region expander method overrides

        /// <summary>
        /// Both base versions throw NotImplementedException, so every derived control must override
        /// both handlers.
        /// </summary>
        public virtual void ExpanderCollapsed(object sender, RoutedEventArgs e)
        {
            throw new System.NotImplementedException("This function must be overridden!");
        }

        public virtual void ExpanderExpanded(object sender, RoutedEventArgs e)
        {
            throw new System.NotImplementedException("This function must be overridden!");
        }
        #endregion
        #region handle TAB of workflow

        protected virtual void TcWrkflowTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors such as combo boxes and list
            // boxes. Checking OriginalSource limits this handler to tab switches of a TabControl.
            if (e.OriginalSource is TabControl sourceTabControl)
            {
                if (e.AddedItems != null && e.AddedItems.Count == 1)
                {
                    if (e.AddedItems[0] is TabBase addedTabBase)
                    {
                        if (addedTabBase.DataContext is SupportedPlatformsViewModel)
                        {
                            WfBaseViewModel.IsSupportedPlatformsTabSelected = true;
                            MainViewModel.ExportToCsvCommand = null;
                            MainViewModel.IsExportToCsvEnabled = false;
                        }
                        else if (addedTabBase.DataContext is TRBaseViewModel tabViewModel)
                        {
                            // Example: a tab whose ExportToCsvCommand is null gives false here,
                            // and the null command is then passed on to the menu.
                            MainViewModel.IsExportToCsvEnabled = tabViewModel.ExportToCsvCommand != null &&
                                                                 tabViewModel.ExportToCsvCommand.CanExecute(null);
                            MainViewModel.ExportToCsvCommand = tabViewModel.ExportToCsvCommand;

                            // IsLoaded keeps selections made during loading from overwriting the
                            // recorded index.
                            if (BaseTcWrkflowTabs != null && WorkflowViewModel != null &&
                                sourceTabControl.IsLoaded)
                            {
                                // IndexOf returns -1 if the tab is not in BaseTcWrkflowTabs, and
                                // -1 disables the later restore.
                                WorkflowViewModel.LastSelectedTabIndex =
                                    BaseTcWrkflowTabs.Items.IndexOf(addedTabBase);
                                WfBaseViewModel.IsSupportedPlatformsTabSelected = false;
                            }
                        }
                    }
                }
                else if (e.RemovedItems != null && e.RemovedItems.Count == 1)
                {
                    if (e.RemovedItems[0] is TabBase removedTabBase)
                    {
                        if (removedTabBase.DataContext is SupportedPlatformsViewModel)
                        {
                            WfBaseViewModel.IsSupportedPlatformsTabSelected = false;
                            SetTabToLastSelected();
                        }
                        else if (removedTabBase.DataContext is TRBaseViewModel)
                        {
                            MainViewModel.ExportToCsvCommand = null;
                            MainViewModel.IsExportToCsvEnabled = false;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Acts only when the message's current view model is this control's workflow and the
        /// recorded index is in range. Example: with 3 tabs, index 2 is used, while index 3 or -1
        /// leaves the menu unchanged.
        /// </summary>
        private void UpdateMainWindowMenuExportCsv(IMainViewModel mainViewModel)
        {
            if (mainViewModel.CurrentViewModel == WorkflowViewModel &&
                WorkflowViewModel.LastSelectedTabIndex > -1 &&
                WorkflowViewModel.LastSelectedTabIndex < BaseTcWrkflowTabs.Items.Count)
            {
                var curSelectedTabItem = BaseTcWrkflowTabs.Items[WorkflowViewModel.LastSelectedTabIndex];
                // The shared flag wins over the recorded tab, so export stays disabled while
                // supported platforms is shown.
                if (WfBaseViewModel.IsSupportedPlatformsTabSelected)
                {
                    MainViewModel.ExportToCsvCommand = null;
                    MainViewModel.IsExportToCsvEnabled = false;
                }
                else if (curSelectedTabItem is TabBase curSelectedTabItemBase &&
                         curSelectedTabItemBase.DataContext is TRBaseViewModel tabViewModel)
                {
                    MainViewModel.IsExportToCsvEnabled = tabViewModel.ExportToCsvCommand != null &&
                                                         tabViewModel.ExportToCsvCommand.CanExecute(null);
                    MainViewModel.ExportToCsvCommand = tabViewModel.ExportToCsvCommand;
                }
            }
        }


        #endregion

      

    }
}
