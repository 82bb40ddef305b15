using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Properties;
using IXVEVO.ImageAssistant.ImagePal.Resources;


namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class GetSolutionAnalyzeImageViewModel : GetSolutionBaseViewModel
    {
        // These are all transient lifecycle viewmodels so the values will not persist.
        // Remember these extract values for the next usage
        static bool _lastExtractFiles = false;

        public void Initialize(bool allowInstall, PasswordBIOSAdmin.Usage biosAdminPasswordUsage, string downloadPath)
        {
            Initialize(allowInstall, biosAdminPasswordUsage);

            IsDownloadOnly = true;
            IsDownloadAndExtract = _lastExtractFiles;
            // The passed path is used only when the download folder came from the command line;
            // otherwise the default folder replaces it.
            if (!CfgSettings.Default.IsDownloadFolderFromCmdLine)
            {
                downloadPath = DownloadFolderDefault();
            }
            DownloadFolder = downloadPath;
        }

        protected override void OnOk()
        {
            // Kept in a static field so the next dialog instance starts with the same extract
            // choice. It starts as false.
            _lastExtractFiles = IsDownloadAndExtract;
            base.OnOk();
        }

    }
}
