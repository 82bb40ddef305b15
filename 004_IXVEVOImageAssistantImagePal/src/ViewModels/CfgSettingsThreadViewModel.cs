/*
 * Backs the thread setting of the configuration window. It holds an editable maximum number of
 * parallel downloads, clamped to 1 through MAX_THREAD_COUNT whenever it is loaded from or saved to
 * Settings.Default. The constructor loads the value with Revert and registers for the main
 * window's NotifyAction, which triggers Save or Revert.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Properties;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// For thread settings in Configuration Settings
    /// </summary>
    public class CfgSettingsThreadViewModel : ViewModelBase
    {
        /// <summary>
        /// Upper bound for the clamps in Save, Revert and OnRestoreDefaults. ThreadSelections lists
        /// each value from 1 up to it.
        /// </summary>
        public static readonly UInt32   MAX_THREAD_COUNT    = 5;

        // thread configuration variable
        private static readonly UInt32[]    _ThreadSelections = new UInt32[] { 1, 2, 3, 4, 5 };

        private UInt32                      _MaxDownloadNum;

        public ICommand RestoreDefaults { get; private set; }

        /// <summary>
        /// For thread combo box
        /// </summary>
        public UInt32[] ThreadSelections
        {            
            get { return _ThreadSelections; }
        }
        
        /// <summary>
        /// Bind to thread numer slider control
        /// </summary>
        public UInt32 MaxDownloadNum
        {
            // The setter does not clamp, so a value outside 1 to 5 is held until Save.
            get { return _MaxDownloadNum; }
            set { Set( () => MaxDownloadNum, ref _MaxDownloadNum, value ); }
        }
        
        private void Save()
        {
            // Clamps the edited count into 1 to 5 before storing, so 0 stores 1 and 9 stores 5.
            Settings.Default.MaxDownloadNum                         = (UInt32)Math.Max((UInt32)1, Math.Min(_MaxDownloadNum, MAX_THREAD_COUNT));
        }

        private void Revert()
        {                    
            // Applies the same clamp to the stored value, so a stored 0 shows as 1.
            _MaxDownloadNum                                         = (UInt32)Math.Max((UInt32)1, Math.Min(Settings.Default.MaxDownloadNum, MAX_THREAD_COUNT));
        }

        private void OnRestoreDefaults()
        {
            // Starts at 1, so an unparsable default, or a default of 0 or 1, leaves the count at
            // 1.
            MaxDownloadNum                                          = 1;
            UInt32  val;
            if(UInt32.TryParse(Settings.Default.Properties["MaxDownloadNum"].DefaultValue.ToString(), out val) && (val > 1))
            {
                // A larger default is capped at MAX_THREAD_COUNT, so a default of 3 gives 3 and 8
                // gives 5.
                MaxDownloadNum                                          = Math.Min(val, MAX_THREAD_COUNT);
            }
        }

        private void OnNotify(CfgSettingsMainViewModel.NotifyAction action)
        {
            switch (action)
            {
                case CfgSettingsMainViewModel.NotifyAction.Save:
                    Save();
                    break;
                case CfgSettingsMainViewModel.NotifyAction.Revert:
                    Revert();
                    break;
            }
        }

        public CfgSettingsThreadViewModel()
        {
            RestoreDefaults = new RelayCommand( OnRestoreDefaults );            

            Revert();
            Messenger.Default.Register<CfgSettingsMainViewModel.NotifyAction>(this, OnNotify);            
        }
    }
}
