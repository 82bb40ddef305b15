/*
 * Sets up the dialog for downloading softpaqs, with the extract choice carried across instances in
 * a static field read on Initialize and written on OK. Folder previews come from the shared
 * configuration download and unpack view models, so these texts follow the current settings pages.
 */
using GalaSoft.MvvmLight.Ioc;
using IXVEVO.ImageAssistant.ImagePal.Common;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class GetSolutionDownloadSoftpaqsViewModel : GetSolutionBaseViewModel
    {
        private readonly CfgSettingsDownloadViewModel _cfgSettingsDownloadViewModel;
        private readonly CfgSettingsUnpackViewModel _cfgSettingsUnpackViewModel;

        public GetSolutionDownloadSoftpaqsViewModel()
        {
            // Get access to Configuration Settings Download and Unpack Viewmodels
            var thisViewModelLocator = ViewModelLocator.Locator;
            // Both references come from the locator once; the preview properties read through
            // them.
            _cfgSettingsDownloadViewModel = thisViewModelLocator.CfgSettingsDownload;
            _cfgSettingsUnpackViewModel = thisViewModelLocator.CfgSettingsUnpack;
        }

        // These are all transient lifecycle viewmodels so the values will not persist.
        // Remember these extract values for the next usage
        static bool _lastExtractFiles = true;

        /// <summary>
        /// Install is disallowed and no BIOS admin password is used; the folder is taken as given.
        /// </summary>
        public void Initialize(string downloadPath)
        {
            Initialize(false, PasswordBIOSAdmin.Usage.None);
            IsDownloadOnly = true;
            IsDownloadAndExtract = _lastExtractFiles;
            DownloadFolder = downloadPath;
        }

        protected override void OnOk()
        {
            // Saved before the base OK handling so the next instance starts with this choice.
            _lastExtractFiles = IsDownloadAndExtract;
            base.OnOk();
        }

        public string DownloadPreviewText
        {
            get { return _cfgSettingsDownloadViewModel.PreviewText; }
        }

        public string UnpackPreviewText
        {
            get { return _cfgSettingsUnpackViewModel.PreviewText; }
        }
    
    }
}
