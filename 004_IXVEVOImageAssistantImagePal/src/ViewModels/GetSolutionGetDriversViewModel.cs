using System.Collections.ObjectModel;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class GetSolutionGetDriversViewModel : GetSolutionBaseViewModel
    {
        // These are all transient lifecycle viewmodels so the values will not persist.
        // Remember these extract values for the next usage
        static string _lastDownloadFolder = null;
        static int _lastDriverPackIndex = 0;  // 0-based, initialize to zero-th index, .zip


        public string DriverPackName { get; set; } 

        // This properties is to represent the number of drivers being downloaded
        public string DriverPackInfo { get; set; }

        // This property allows call back from view when we want the Driver pack to be built.
        public bool CallDpbBuild { get; set; }
        
        // when the driver count is greater than Zero  then we should see the driver pack option is enabled.
        public void Initialize(int dpbDriverCount)
        {
           

            Initialize(false, PasswordBIOSAdmin.Usage.None);
            // Uses the folder from the last OK in this process, otherwise the saved download
            // folder.
            if (!string.IsNullOrEmpty(_lastDownloadFolder)) // If have previous value, take it
            {
                DownloadFolder = _lastDownloadFolder;
            }
            else
            {
                DownloadFolder = Properties.Settings.Default.DownloadFolder;
            }

            // With zero drivers the pack option is disabled and unchecked, which leaves
            // download-only set.
            IsCreateDriverPackEnabled = dpbDriverCount > 0;
            IsCreateDriverPack = dpbDriverCount > 0;
            CallDpbBuild = IsCreateDriverPack;
           
            IsDownloadOnly = !IsCreateDriverPack;
            // Index into ListDriverPackTypes: 0 zip, 1 cab, and 2 wim, which is listed only when
            // elevated.
            DriverPackTypeIndex = _lastDriverPackIndex;

            // Figuring out the number of drivers to be downloaded for creating driver pack.
            DriverPackInfo = (dpbDriverCount==1)?string.Format(Strings.DPB_DRIVER_COUNT_LBL1,dpbDriverCount):string.Format(Strings.DPB_DRIVER_COUNT_LBL2,dpbDriverCount);
        }

        protected override void OnOk()
        {
            // Saved only on OK, so a cancel keeps the earlier folder and pack type.
            _lastDownloadFolder = DownloadFolder;
            _lastDriverPackIndex = DriverPackTypeIndex;
            // Read again here because the user may change IsCreateDriverPack while the dialog is
            // open.
            CallDpbBuild = IsCreateDriverPack;
            base.OnOk();
        }

        //  Driver pack type: zip and cab formats, plus wim when the process is elevated
        private ObservableCollection<string> _listDrivePackTypes = null;
        public ObservableCollection<string> ListDriverPackTypes
        {
            // Built once on first read, so elevation is checked only at that moment.
            get { return _listDrivePackTypes ?? (_listDrivePackTypes = (UACHelper.IsProcessElevated) ? new ObservableCollection<string>() { Strings.SDM_DRIVER_PACK_ZIP, Strings.SDM_DRIVER_PACK_CAB,Strings.SDM_DRIVER_PACK_WIM } : new ObservableCollection<string>() { Strings.SDM_DRIVER_PACK_ZIP, Strings.SDM_DRIVER_PACK_CAB }); }
        }

        // Binding the Old Driver pack content display
        int _listDriverPackIndex = 0;
        public int DriverPackTypeIndex
        {
            get { return _listDriverPackIndex; }
            set { Set(() => DriverPackTypeIndex, ref _listDriverPackIndex, value); }
        }

        private string _driverPackType;

        public string DriverPackType
        {
            get { return _driverPackType; }
            set { Set(() => DriverPackType, ref _driverPackType, value); }
        }

    }
}
