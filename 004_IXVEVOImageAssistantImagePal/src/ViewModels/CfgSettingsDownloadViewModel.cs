/*
 * Backs the Download tab of the configuration window. It holds an editable copy of the download
 * folder, the folder layout option and the append-product-name flag. The constructor loads that
 * copy from Settings.Default through Revert and then listens for the main window's NotifyAction:
 * Save copies the fields back and Revert reloads them. Edits made through the bound properties
 * raise change notifications for the check state and PreviewText, and broadcast the new folder or
 * preview path over the default Messenger. Revert and Save touch only the backing fields, so they
 * raise no notifications or messages.
 */
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.IO;
using IXVEVO.ImageAssistant.ImagePal.Common;
using static IXVEVO.ImageAssistant.ImagePal.Common.CfgSettings;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// For Download Tab in Configuration Settings
    /// </summary>
    public class CfgSettingsDownloadViewModel : ViewModelBase
    {
        /// <summary>
        /// Editable copy of the download folder path. It is the base of DownloadFolderPreview.
        /// </summary>
        private string                  _DownloadFolder;
        /// <summary>
        /// Folder layout choice. Revert keeps it no higher than SeparateFoldersByNames.
        /// </summary>
        private DownloadOption          _DownloadOption;
        private bool                    _DownloadFolderAppendProductName;

        public ICommand RestoreDefaults { get; private set; }

        public ICommand Browse          { get; private set; }

        /// <summary>
        /// Copies the edited values into Settings.Default and stores the enum as its uint value.
        /// </summary>
        private void Save()
        {
            Settings.Default.DownloadFolder                    = _DownloadFolder;
            Settings.Default.DownloadOption                    = (uint)_DownloadOption;
            Settings.Default.DownloadFolderAppendProductName   = _DownloadFolderAppendProductName;
        }

        private void Revert()
        {
            _DownloadFolder                = Settings.Default.DownloadFolder;

            _DownloadOption                = (DownloadOption)Settings.Default.DownloadOption;
            // A stored number beyond SeparateFoldersByNames falls back to SingleFolder.
            if (_DownloadOption > DownloadOption.SeparateFoldersByNames)
                _DownloadOption = DownloadOption.SingleFolder;

            _DownloadFolderAppendProductName = Settings.Default.DownloadFolderAppendProductName;
        }

        private void OnRestoreDefaults()
        {
            // Goes through the public setter so the view, the folder-change message and
            // PreviewText all refresh. The value comes from the settings property's declared
            // DefaultValue.
            DownloadFolder                  = Settings.Default.Properties["DownloadFolder"].DefaultValue.ToString();

            DownloadOptionSingleFolder      = true;
            DownloadFolderAppendProductName = false;
        }

        private void OnBrowse()
        {
            string path = FileDialog.GetSaveFolder("Download Folder");
            // An empty or null result from the dialog leaves the current folder in place.
            if (!string.IsNullOrEmpty(path))
                DownloadFolder = path;
        }

        /// <summary>
        /// Called by the Messenger when the main window sends NotifyAction. Any other action value
        /// is ignored.
        /// </summary>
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

        /// <summary>
        /// Builds the folder a download would land in: the base folder, then "Product Name" if that
        /// option is on, then the SOFTPAQ_NAME resource if separate folders are chosen. For
        /// example, base C:\Dl with both options on gives C:\Dl\Product Name\ followed by the
        /// SOFTPAQ_NAME text.
        /// </summary>
        public string DownloadFolderPreview
        {
            get
            {
                string path = _DownloadFolder;
                if (_DownloadFolderAppendProductName)
                    path = Path.Combine(path, "Product Name");
                if (_DownloadOption == DownloadOption.SeparateFoldersByNames)
                    path = Path.Combine(path, Strings.SOFTPAQ_NAME);
                return path;
            }
        }

        /// <summary>
        /// Bind to Download folder text (Download tab in Configuration settings)
        /// </summary>
        public string DownloadFolder
        {
            get { return _DownloadFolder; }
            set
            {
                // Set updates the field and raises the change only when the value differs, but the
                // lines below run on every assignment.
                Set( () => DownloadFolder, ref _DownloadFolder, value );
                // Broadcasts the folder after Set, so receivers see the new value.
                Common.DownloadFolderChangeMessage m = new Common.DownloadFolderChangeMessage(_DownloadFolder);
                Messenger.Default.Send<Common.DownloadFolderChangeMessage>(m);
                RaisePropertyChanged(() => this.PreviewText);
            }
        }

        /// <summary>
        /// Download Option radio button
        /// </summary>
        public bool DownloadOptionSingleFolder
        {
            get { return (_DownloadOption == DownloadOption.SingleFolder); }
            set
            {
                // A false value is ignored, so unchecking this button never changes the option.
                // Only the button set to true takes effect.
                if (value)
                {
                    _DownloadOption = DownloadOption.SingleFolder;
                    RaisePropertyChanged(() => this.DownloadOptionSingleFolder);
                    // Sends the recomputed preview path to NotificationMessage listeners once the
                    // option has changed.
                    Messenger.Default.Send<NotificationMessage>( new NotificationMessage(this.DownloadFolderPreview) );
                    RaisePropertyChanged(() => this.PreviewText);
                }
            }
        }

        /// <summary>
        /// Download Option radio button
        /// </summary>
        public bool DownloadOptionSeparateFoldersByNames
        {
            get { return (_DownloadOption == DownloadOption.SeparateFoldersByNames); }
            set
            {
                if (value)
                {
                    _DownloadOption = DownloadOption.SeparateFoldersByNames;
                    RaisePropertyChanged(() => this.DownloadOptionSeparateFoldersByNames);
                    Messenger.Default.Send<NotificationMessage>( new NotificationMessage(this.DownloadFolderPreview) );
                    RaisePropertyChanged(() => this.PreviewText);
                }
            }
        }
        
        /// <summary>
        /// Bind to Append Product Name checkbox. True to append product name to download folder (Download tab in Configuration settings)
        /// </summary>
        public bool DownloadFolderAppendProductName
        {
            get { return _DownloadFolderAppendProductName; }
            set
            {
                // Set runs first, so the preview sent below already includes or drops the product
                // name folder.
                Set( () => DownloadFolderAppendProductName, ref _DownloadFolderAppendProductName, value );
                Messenger.Default.Send<NotificationMessage>( new NotificationMessage(this.DownloadFolderPreview) );
                RaisePropertyChanged(() => this.PreviewText);
            }
        }

        public string PreviewText
        {
            // Adds a sample file name to the preview folder for display. With no options set and
            // base C:\Dl this gives C:\Dl\spXXXXX.exe.
            get { return System.IO.Path.Combine( this.DownloadFolderPreview, "spXXXXX.exe" ); }
        }

        public CfgSettingsDownloadViewModel()
        {
            RestoreDefaults = new RelayCommand(OnRestoreDefaults);

            Browse = new RelayCommand(OnBrowse);

            // Fills the fields from Settings.Default before registering, so the first NotifyAction
            // acts on a loaded copy.
            Revert();
            Messenger.Default.Register<CfgSettingsMainViewModel.NotifyAction>(this, OnNotify);
        }
    }
}
