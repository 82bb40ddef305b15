/*
 * Drives the configuration window's OK, Cancel and closing actions by broadcasting NotifyAction
 * over the default Messenger. Each registered tab answers by saving or reverting its own fields.
 * It also tracks IsSaveable, which is updated from the SetSaveableMessage that tabs send after
 * validating their input.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// For main config settings window
    /// </summary>
    public class CfgSettingsMainViewModel : ViewModelBase
    {
        /// <summary>
        /// Broadcast to every tab view model registered for it. Save copies edits into settings and
        /// Revert reloads them.
        /// </summary>
        public enum NotifyAction
        {
            Save,
            Revert
        }

        public ICommand OK { get; private set; }

        public ICommand Cancel { get; private set; }

        public ICommand Closing { get; private set; }

        public bool IsSaveable { get; private set; } = true;

        public class SetSaveableMessage
        {
            public bool Saveable { get; set; }
        }

        public string Title
        {
            get { return "Configuration Options"; }
        }

        private void OnOK(object obj)
        {
            // Sent first, so each tab writes its fields before CfgSettings.Default.Save runs.
            Messenger.Default.Send<NotifyAction>(NotifyAction.Save);
            Common.CfgSettings.Default.Save();
            // The command parameter is closed only when it is a Window. Any other value just
            // saves.
            if(obj is System.Windows.Window)
                (obj as System.Windows.Window).Close();            
        }

        private void OnCancel(object obj)
        {
            Messenger.Default.Send<NotifyAction>(NotifyAction.Revert);
            if(obj is System.Windows.Window)
                (obj as System.Windows.Window).Close();
        }

        private void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Passing this, which is not a Window, sends Revert without calling Close again.
            // Setting Cancel to false lets the pending close go ahead.
            OnCancel(this);
            e.Cancel = false;
        }

        private void OnSetSaveable(SetSaveableMessage m)
        {
            this.IsSaveable = m.Saveable;
            // Raised by name because the auto-implemented setter raises nothing itself.
            RaisePropertyChanged("IsSaveable");
        }

        public CfgSettingsMainViewModel()
        {
            OK = new RelayCommand<object>( OnOK );

            Cancel = new RelayCommand<object>( OnCancel );

            Closing = new RelayCommand<System.ComponentModel.CancelEventArgs>( OnClosing );

            Messenger.Default.Register<SetSaveableMessage>(this, OnSetSaveable);                        
        }
    }
}
