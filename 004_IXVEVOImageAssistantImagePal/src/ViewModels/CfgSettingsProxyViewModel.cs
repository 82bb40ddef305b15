/*
 * Backs the Proxy tab. It holds editable copies of the proxy URL, port, user, domain and password,
 * which Revert loads from Settings.Default in the constructor. It answers the main window's
 * NotifyAction: Save trims and parses the fields into settings and encrypts the password through
 * ProtectedString, while Revert reloads them. The password is not bound, so the view passes the
 * PasswordBox itself to the PasswordChanged and RestoreDefaults commands. After each URL or port
 * change and each Revert it sends SetSaveableMessage, so the main window can enable or disable
 * saving.
 */
using System;
using System.Security;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Properties;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// For Proxy Tab in Configuration Settings
    /// </summary>
    public class CfgSettingsProxyViewModel : ViewModelBase
    {
        private string                          _ProxyURL;
        /// <summary>
        /// Kept as text for the bound field. PortToUInt turns it into a number only on Save.
        /// </summary>
        private string                          _ProxyPort;
        private string                          _ProxyUser;
        private string                          _ProxyDomain;
        private SecureString                    _ProxyPassword;
        /// <summary>
        /// Set by the ProxyPassword setter. Save rewrites the stored password only when it is true.
        /// </summary>
        private bool                            _PasswordChanged;

        public ICommand RestoreDefaults { get; private set; }  

        public ICommand PasswordChanged { get; private set; }


        private void Save()
        {
            // Surrounding spaces are removed before storing, as with user and domain.
            Settings.Default.ProxyURL = _ProxyURL.Trim();
            Settings.Default.ProxyPort = PortToUInt(_ProxyPort);
            Settings.Default.ProxyUser = _ProxyUser.Trim();               

            if( _PasswordChanged == true)
            {
                // Cleared first so an emptied password is stored as an empty string. Non-empty
                // input is stored encrypted.
                Settings.Default.ProxyPassword  = string.Empty;
                if (_ProxyPassword.Length > 0 )
                    Settings.Default.ProxyPassword  = ProtectedString.Encrypt(_ProxyPassword);
            }

            Settings.Default.ProxyDomain = _ProxyDomain.Trim();
        }

        private void Revert()
        {
            _ProxyURL                = Settings.Default.ProxyURL;
            _ProxyPort               = Settings.Default.ProxyPort.ToString();
            _ProxyUser               = Settings.Default.ProxyUser;
                       
            // Starts from an empty SecureString so Save can always read Length.
            _ProxyPassword          = new SecureString();
            if(_PasswordChanged == true)
            {
                if(!string.IsNullOrEmpty(Settings.Default.ProxyPassword) )
                    _ProxyPassword = ProtectedString.Decrypt(Settings.Default.ProxyPassword);
            }

            _ProxyDomain             = Settings.Default.ProxyDomain;

            // Re-evaluates the reloaded URL and port, so the main window's saveable state matches
            // them.
            Messenger.Default.Send<CfgSettingsMainViewModel.SetSaveableMessage>(  new CfgSettingsMainViewModel.SetSaveableMessage(){ Saveable=this.IsSaveable} );
        }

        private UInt32 PortToUInt(string str)
        {
            // Int32.TryParse sets port to 0 when the text is not a number. So "abc", empty or null
            // text all store 0, while "8080" stores 8080.
            Int32 port = 0;
            if( !string.IsNullOrEmpty(str) )
            {
                Int32.TryParse(str, out port);
            }
            return (UInt32)port;
        }

        private void OnRestoreDefaults(PasswordBox pb)
        {
            Settings cfg = Settings.Default;

            ProxyURL                = cfg.Properties["ProxyURL"].DefaultValue.ToString();
            ProxyPort               = cfg.Properties["ProxyPort"].DefaultValue.ToString();
            ProxyUser               = cfg.Properties["ProxyUser"].DefaultValue.ToString();

            // Assigning through the property marks the password as changed, so the next Save
            // stores an empty password. The box is cleared separately because its text is not
            // bound.
            ProxyPassword           = new SecureString();
            pb.Password             = string.Empty;

            ProxyDomain             = cfg.Properties["ProxyDomain"].DefaultValue.ToString();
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
                ProxyPassword = pb.SecurePassword;            
        }

        /// <summary>
        /// Bind to proxy server URL text field
        /// </summary>
        public string ProxyURL
        {
            get { return _ProxyURL; }
            set
            {
                Set( () => ProxyURL, ref _ProxyURL, value );                
                Messenger.Default.Send<CfgSettingsMainViewModel.SetSaveableMessage>(  new CfgSettingsMainViewModel.SetSaveableMessage(){ Saveable=this.IsSaveable} );
            }
        }

        /// <summary>
        /// Bind to proxy server port text field
        /// </summary>
        public string ProxyPort
        {
            get { return _ProxyPort; }            
            set
            {
                Set( () => ProxyPort, ref _ProxyPort, value );
                Messenger.Default.Send<CfgSettingsMainViewModel.SetSaveableMessage>(  new CfgSettingsMainViewModel.SetSaveableMessage(){ Saveable=this.IsSaveable} );
            }
        }

        /// <summary>
        /// Bind to proxy server user name text field
        /// </summary>
        public string ProxyUser
        {
            get { return _ProxyUser; }
            set { Set( () => ProxyUser, ref _ProxyUser, value ); }
        }

        /// <summary>
        /// Check if all data is valid to save
        /// </summary>
        private bool IsSaveable
        {
            get 
            {             	
                // Saveable when no proxy URL is given, or when the port text is neither "0" nor
                // empty. For example, URL "proxy" with port "0" blocks saving, while an empty URL
                // with any port allows it.
                return ((ProxyURL.Length == 0) || ((ProxyPort != "0") && (ProxyPort != "")) );
            }
        }

        /// <summary>
        /// Bind to proxy server password text field
        /// </summary>
        public SecureString ProxyPassword
        {
            get
            {        
                return _ProxyPassword;                        
            }
            set
            {
                // Flagged before Set, so even assigning an equal value counts as a change.
                _PasswordChanged = true;          
                Set( () => ProxyPassword, ref _ProxyPassword, value );                
            }
        }

        /// <summary>
        /// Bind to server domain text field
        /// </summary>
        public string ProxyDomain
        {
            get { return _ProxyDomain; }
            set { Set( () => ProxyDomain, ref _ProxyDomain, value ); }
        }

        public CfgSettingsProxyViewModel()
        {
            RestoreDefaults = new RelayCommand<PasswordBox>( OnRestoreDefaults );  
            
            PasswordChanged = new RelayCommand<PasswordBox>( OnPasswordChanged );      

            // Reloads from settings before registering, so the fields and saveable state are set
            // before any NotifyAction arrives.
            Revert();
            Messenger.Default.Register<CfgSettingsMainViewModel.NotifyAction>(this, OnNotify);            
        }
    }
}
