/*
 * Backs the Server tab. It holds editable copies of the download URL, user, password, server
 * option and logon type, which Revert loads from Settings.Default in the constructor, and it is
 * registered for the main window's NotifyAction. Save trims the text fields, encrypts a changed
 * password through ProtectedString and stores both enums as uint; Revert reloads everything. Three
 * radio properties share one ServerOption field. Together with LogonType they drive three
 * Visibility properties that show or hide the custom group, the logon type controls and the
 * credential fields. The view passes its PasswordBox to the PasswordChanged and RestoreDefaults
 * commands because the password is not bound.
 */
using System.Collections.Generic;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using static IXVEVO.ImageAssistant.ImagePal.Common.CfgSettings;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// For Server Tab in Configuration Settings
    /// </summary>
    public class CfgSettingsServerViewModel : ViewModelBase
    {
        // To display LogonType enum in readable English expression
        private static readonly Dictionary<LogonType, string> _LogonTypeMapping = new Dictionary<LogonType, string>()
        {
            { LogonType.Anonymous, Strings.ANONYMOUS},
            { LogonType.Normal, Strings.LOGON_TYPE_NORMAL}
        };

        // Customize server setting
        private string                          _DownloadURL;
        private string                          _DownloadUser;
        /// <summary>
        /// Replaced, not edited, on each PasswordChanged call. Revert sets it to a new
        /// SecureString, so Save can read its Length.
        /// </summary>
        private SecureString                    _DownloadPass;

        /// <summary>
        /// Single source for the three server option radio properties and the visibility getters.
        /// </summary>
        private ServerOption                    _ServerOption;
        private LogonType                       _LogonType;
        /// <summary>
        /// Set by the DownloadPass setter. Save rewrites the stored password only when it is true.
        /// </summary>
        private bool                            _PasswordChanged;

        public ICommand RestoreDefaults { get; private set; }  

        public ICommand PasswordChanged { get; private set; }

        /// <summary>
        /// Exposes the static caption map for the logon type drop-down. It is keyed by LogonType
        /// with the resource text as value, and only Anonymous and Normal have captions.
        /// </summary>
        public Dictionary<LogonType, string>    LogonTypeCaptions
        {
            get { return _LogonTypeMapping; }
        }

        private void Save()
        {
            // Custom server
            Settings.Default.DownloadURL                = _DownloadURL.Trim();
            Settings.Default.DownloadUser               = _DownloadUser.Trim();

            if( _PasswordChanged == true)
            {
                // Cleared first so an emptied password box stores an empty string. Non-empty input
                // is stored encrypted.
                Settings.Default.DownloadPass = string.Empty;
                if (_DownloadPass.Length > 0)
                    Settings.Default.DownloadPass = ProtectedString.Encrypt(_DownloadPass);
            }

            // Both enums are stored by numeric value, and Revert casts them back the same way.
            Settings.Default.ServerOption               = (uint)_ServerOption;
            Settings.Default.LogonType                  = (uint)_LogonType;
        }

        private void Revert()
        {
            // Download settings
            _DownloadURL                = Settings.Default.DownloadURL;
            _DownloadUser               = Settings.Default.DownloadUser;
           
            _DownloadPass               = new SecureString();
            if(_PasswordChanged == true)
            {
                if(!string.IsNullOrEmpty(Settings.Default.DownloadPass) )
                    _DownloadPass    = ProtectedString.Decrypt(Settings.Default.DownloadPass);         
            }

            _ServerOption               = (ServerOption)Settings.Default.ServerOption;
            _LogonType                  = (LogonType)Settings.Default.LogonType;
        }

        private void OnRestoreDefaults(PasswordBox pb)
        {
            Settings cfg = Settings.Default;
            // Defaults go through the public setters so the bound fields refresh.
            DownloadURL                = cfg.Properties["DownloadURL"].DefaultValue.ToString();
            DownloadUser               = cfg.Properties["DownloadUser"].DefaultValue.ToString();

            // Marks the password as changed, so the next Save stores an empty password. The box is
            // cleared by hand since its text is not bound.
            DownloadPass              = new SecureString();
            pb.Password               = string.Empty;

            // The HP option collapses the custom group and the logon type controls. Anonymous then
            // collapses the credential fields.
            ServerOptionHP              = true;
            LogonType                   = LogonType.Anonymous;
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

        private void OnPasswordChanged(PasswordBox pb)
        {
            // A null parameter is ignored. Otherwise the box's SecurePassword becomes the new
            // password and marks it as changed.
            if(pb != null)
                DownloadPass = pb.SecurePassword;
        }

        #region Download setting

        /// <summary>
        /// Bind to download URL text field
        /// </summary>
        public string DownloadURL
        {
            get { return _DownloadURL; }
            set { Set( () => DownloadURL, ref _DownloadURL, value ); }
        }

        /// <summary>
        /// Bind to download server user name text field
        /// </summary>
        public string DownloadUser
        {
            get { return _DownloadUser; }
            set { Set( () => DownloadUser, ref _DownloadUser, value ); }
        }

        /// <summary>
        /// Bind to download server password text field
        /// </summary>
        public SecureString DownloadPass
        {
            get { return _DownloadPass; }
            set
            {
                _PasswordChanged = true;
                Set( () => DownloadPass, ref _DownloadPass, value );
            }           
        }

        #endregion       

        #region Visible settings

        /// <summary>
        /// Bind to server option radio button
        /// </summary>
        public bool ServerOptionHP
        {
            get { return (_ServerOption == ServerOption.HPFTPSite); }
            set
            {
                // A false value is ignored, so only the radio button being checked changes the
                // option. The other two getters then read false.
                if(value == true)
                {
                    _ServerOption = ServerOption.HPFTPSite;
                    RaisePropertyChanged(()=>this.ServerOptionHP);                
                    // Refreshes all three visibility properties after the option change.
                    // ShowCustomSettings and ShowLogonType read the new option.
                    RaisePropertyChanged(()=>this.ShowCustomSettings);
                    RaisePropertyChanged(()=>this.ShowLogonType);
                    RaisePropertyChanged(()=>this.ShowUserCredential);
                }
            }
        }

        /// <summary>
        /// Bind to server option radio button
        /// </summary>
        public bool ServerOptionCustom
        {
            get { return (_ServerOption == ServerOption.CustomServer); }
            set
            {
                if(value == true)
                {
                    _ServerOption    = ServerOption.CustomServer;
                    RaisePropertyChanged(()=>this.ServerOptionCustom);
                    RaisePropertyChanged(()=>this.ShowCustomSettings);
                    RaisePropertyChanged(()=>this.ShowLogonType);
                    RaisePropertyChanged(()=>this.ShowUserCredential); 
                }
            }
        }

        /// <summary>
        /// Bind to server option radio button
        /// </summary>
        public bool ServerOptionFileShare
        {
            get { return (_ServerOption == ServerOption.FileShareServer); }
            set
            {
                if(value == true)
                {
                    _ServerOption    = ServerOption.FileShareServer;
                    RaisePropertyChanged(()=>this.ServerOptionFileShare);
                    RaisePropertyChanged(()=>this.ShowCustomSettings);
                    RaisePropertyChanged(()=>this.ShowLogonType);
                    RaisePropertyChanged(()=>this.ShowUserCredential);               
                }
            }
        }

        /// <summary>
        /// Bind to logon type drop down box.  Update the visibility of user name and password accordingly
        /// </summary>
        public LogonType LogonType
        {
            get { return _LogonType; }
            set
            {
                Set( () => LogonType, ref _LogonType, value );
                // Credential visibility depends only on the logon type, so it is refreshed on
                // every assignment.
                RaisePropertyChanged(()=>this.ShowUserCredential);                
            }
        }

        /// <summary>
        /// Bind to user name and password text fields visibility
        /// </summary>
        public Visibility ShowUserCredential
        {
            get
            {
                // Visible only for Normal logon. Anonymous or any other value collapses the user
                // and password fields.
                if(_LogonType != LogonType.Normal)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Bind to Logon Type widgets visibility
        /// </summary>
        public Visibility ShowLogonType
        {
            get
            {
                // The logon type controls show only for CustomServer. HPFTPSite and
                // FileShareServer collapse them.
                if(_ServerOption != ServerOption.CustomServer)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        
        /// <summary>
        /// Bind to download custom group visibility
        /// </summary>
        public Visibility ShowCustomSettings
        {
            get
            {
                // The custom group is hidden only for HPFTPSite, so CustomServer and
                // FileShareServer both show it.
                if(_ServerOption == ServerOption.HPFTPSite)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }        
        #endregion

        public CfgSettingsServerViewModel()
        {
            RestoreDefaults = new RelayCommand<PasswordBox>( OnRestoreDefaults );  
            
            PasswordChanged = new RelayCommand<PasswordBox>( OnPasswordChanged );      

            // Loads settings before registering, so NotifyAction always acts on filled fields.
            Revert();
            Messenger.Default.Register<CfgSettingsMainViewModel.NotifyAction>(this, OnNotify);            
        }



    }
}
