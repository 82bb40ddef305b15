using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using static IXVEVO.ImageAssistant.ImagePal.Common.CfgSettings;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using System.IO;
using System.Linq;

using System.Windows.Input;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// View model for the unpack settings page. Edits stay in fields and reach Settings only when a
    /// Save notification arrives; a Revert notification reloads them from Settings.
    /// </summary>
    public class CfgSettingsUnpackViewModel : ViewModelBase
    {
        string _DownloadFolder;
        /// <summary>
        /// Under Legacy the UnpackFolder getter shows the download folder instead of this field,
        /// but the field keeps its value, so switching back to a separate option brings the last
        /// separate folder back.
        /// </summary>
        string _UnpackFolder = null;  // The string displayed in the txtbox
        UnpackOption _UnpackOption = UnpackOption.Legacy;

        /// <summary>
        /// Command to restore the default values. Routed to OnRestoreDefaults.
        /// </summary>
        public ICommand RestoreDefaults { get; private set; }

        /// <summary>
        /// Command to show the browse dialog. Routed to OnBrowse.
        /// </summary> 
        public ICommand Browse { get; private set; }

        /// <summary>
        /// Ctor. The constructor registers all of the commands.
        /// </summary> 
        public CfgSettingsUnpackViewModel()
        {
            // Seeded from the saved setting so the getters have a folder before the preview value
            // below replaces it.
            _DownloadFolder = Settings.Default.DownloadFolder;  // Ya, there is no change notification here.
            RestoreDefaults = new RelayCommand(OnRestoreDefaults);
            Browse = new RelayCommand(OnBrowse);
            // Must run before the call at the end of the constructor. That call raises
            // UnpackFolder and PreviewText, which read the option and folder loaded here.
            Revert();
            Messenger.Default.Register<CfgSettingsMainViewModel.NotifyAction>(this, OnNotify);
            Messenger.Default.Register<DownloadFolderChangeMessage>(this, OnNewDownloadFolder);
            var cfgSettingsDownloadViewModel =
                GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.GetInstance<CfgSettingsDownloadViewModel>();
            // Takes the Download page's current, possibly unsaved, preview folder, so Legacy shows
            // the same folder as that page from the start. GetInstance needs
            // CfgSettingsDownloadViewModel registered in SimpleIoc.
            OnNewDownloadFolder(new DownloadFolderChangeMessage(cfgSettingsDownloadViewModel.DownloadFolderPreview));
        }

        private void Save()
        {
            // Under Legacy this saves the separate folder field, not the download folder the page
            // displays.
            Settings.Default.UnpackFolder = _UnpackFolder;
            Settings.Default.UnpackOption = (uint)_UnpackOption;
        }

        /// <summary>
        /// Reload. Copy the saved values into the viewmodel.
        /// </summary> 
        private void Revert()
        {
            _UnpackFolder = Settings.Default.UnpackFolder;
            // A C# cast from uint succeeds even for a number that is not a defined member, so the
            // check below is what limits the option to the three known values.
            _UnpackOption = (UnpackOption) Settings.Default.UnpackOption;
            if (_UnpackOption != UnpackOption.Legacy &&
                _UnpackOption != UnpackOption.SeparateBySoftpaqIDs &&
                _UnpackOption != UnpackOption.SeparateFoldersBySoftpaqNames)
            {
                // Reset to default value if an invalid option is read from the stored settings file
                _UnpackOption = UnpackOption.Legacy;
            }
        }

        // Reset the page to its default values.
        private void OnRestoreDefaults()
        {
            // Goes through the property setter so change notifications fire. If the option is
            // still Legacy, the new folder stays hidden behind the download folder until a
            // separate option is chosen.
            UnpackFolder = Settings.Default.Properties["UnpackFolder"].DefaultValue.ToString();
            UnpackOptionLegacy = true;
        }

        /// <summary>
        /// Show the browse dialog.
        /// </summary> 
        private void OnBrowse()
        {
            string path = FileDialog.GetSaveFolder(Strings.UNPACK_DIRECTORY);
            // A null or empty result means the dialog gave no folder, and the current folder is
            // kept.
            if (!string.IsNullOrEmpty(path))
            {
                UnpackFolder = path;
            }
        }

        /// <summary>
        /// Response to save or revert.
        /// </summary> 
        private void OnNotify(CfgSettingsMainViewModel.NotifyAction action)
        {
            // Any other action is ignored.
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
        /// Legacy reads the download folder, but the setter always writes the separate folder
        /// field.
        /// </summary>
        public string UnpackFolder
        {
            get
            {
                switch (_UnpackOption)
                {
                    case UnpackOption.Legacy:
                        return _DownloadFolder;
                    default:
                        return _UnpackFolder;
                }
            }
            set
            {
                // Set raises UnpackFolder only when the value differs; PreviewText is raised every
                // time.
                Set(() => UnpackFolder, ref _UnpackFolder, value);
                RaisePropertyChanged(() => PreviewText);
            }
        }

        /// <summary>
        /// Response to download folder change in the Download page.
        /// The unpack folder is always the same as the download folder when the 
        /// legacy unpack option is chose.  Otherwise, the unpack folder is separate.
        /// </summary> 
        private void OnNewDownloadFolder(DownloadFolderChangeMessage msg)
        {
            _DownloadFolder = msg.FolderName;
            RaisePropertyChanged(() => UnpackFolder);
            RaisePropertyChanged(() => PreviewText);
        }

        public bool IsBrowseEnable
        {
            // When the UnpackOption is legacy, the unpack hardness is same as the 
            // download hardness. Therefore, make this branch read-only, grey out 
            // the 'browse' button.
            get { return UnpackOption.Legacy != _UnpackOption; }
        }

        public bool UnpackOptionLegacy
        {
            get { return (_UnpackOption == UnpackOption.Legacy); }
            set
            {
                // Only an assignment of true acts. A false from a deselected radio button is
                // ignored, so the option is never left unset.
                if (!value) return;
                _UnpackOption = UnpackOption.Legacy;
                RaisePropertyChanged(() => UnpackOptionLegacy);
                RaisePropertyChanged(() => IsBrowseEnable);
                RaisePropertyChanged(() => UnpackFolder);  // Retrieves download hardness
                RaisePropertyChanged(() => PreviewText);
            }

        }

        public bool UnpackOptionSeparateBySoftpaqIDs
        {
            get { return (_UnpackOption == UnpackOption.SeparateBySoftpaqIDs); }
            set
            {
                if (!value) return;
                _UnpackOption = UnpackOption.SeparateBySoftpaqIDs;
                RaisePropertyChanged(() => UnpackOptionSeparateBySoftpaqIDs);
                RaisePropertyChanged(() => IsBrowseEnable);
                RaisePropertyChanged(() => UnpackFolder); // Retrieves unpackfolder
                RaisePropertyChanged(() => PreviewText);
            }
        }

        public bool UnpackOptionSeparateBySoftpaqNames
        {
            get { return (_UnpackOption == UnpackOption.SeparateFoldersBySoftpaqNames); }
            set
            {
                if (!value) return;
                _UnpackOption = UnpackOption.SeparateFoldersBySoftpaqNames;
                RaisePropertyChanged(() => UnpackOptionSeparateBySoftpaqNames);
                RaisePropertyChanged(() => IsBrowseEnable);
                RaisePropertyChanged(() => UnpackFolder); // Retrieves unpackfolder
                RaisePropertyChanged(() => PreviewText);
            }
        }

        /// <summary>
        /// Sample path for the page. With download folder C:\SP, Legacy gives C:\SP\spXXXXX. With
        /// unpack folder C:\U, SeparateBySoftpaqIDs gives C:\U\&lt;CATEGORY&gt;\spXXXXX.
        /// Path.Combine throws on a null part, so the separate folder must be non-null under the
        /// separate options.
        /// </summary>
        public string PreviewText
        {
            get
            {
                switch (_UnpackOption)
                {
                    case UnpackOption.Legacy:
                        return Path.Combine(_DownloadFolder, "spXXXXX");
                    case UnpackOption.SeparateBySoftpaqIDs:
                        return Path.Combine(_UnpackFolder, Strings.CATEGORY, "spXXXXX");
                    // Covers SeparateFoldersBySoftpaqNames, the only other value Revert allows.
                    default:
                        return Path.Combine(_UnpackFolder, Strings.CATEGORY, Strings.SOFTPAQ_NAME, "spXXXXX");
                }
            }
        }
    }
}
