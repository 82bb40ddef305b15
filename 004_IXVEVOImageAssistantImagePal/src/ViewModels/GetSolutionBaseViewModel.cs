/*
 * Holds the choices of a get-solutions dialog as MVVM Light bindable properties. Initialize(bool,
 * Usage) resets every field and loads the saved download folder. Initialize(JobOperation, bool)
 * may then preset some choices from the command line. OK first reads the typed passwords from the
 * dialog passed as the command parameter, then OnOk turns the checkboxes into one JobOperation,
 * sets GoDownload and sends the close message. Cancel only clears GoDownload and closes, and the
 * caller reads GoDownload, JobOperation and BIOSAdminPassword afterwards.
 */
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Controls;
using IXVEVO.ImageAssistant.ImagePal.Resources;
using static IXVEVO.ImageAssistant.ImagePal.ViewModels.Solutions;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// Base of the "get solutions" dialogs: where to download, what to do with the SoftPaqs and the BIOS administrator password.
    /// The dialog window is closed by the message sent with CloseWindowNotificationToken.
    /// </summary>
    public class GetSolutionBaseViewModel : ViewModelBase
    {
        /// <summary>
        /// Only its identity matters: the close message is delivered only to listeners registered
        /// with this same token.
        /// </summary>
        public static readonly object CloseWindowNotificationToken = new object();

        private string _downloadFolder;
        private bool _isDownloadOnly;
        private bool _isDownloadAndExtract;
        private bool _isDownloadAndInstall;
        private bool _isInstallEnabled;
        private bool _isCreateDriverPack;
        private bool _isCreateDriverPackEnabled;
        private PasswordBIOSAdmin.Usage _biosAdminPasswordUsage;
        /// <summary>
        /// Set from the command line and read only in OnOk, where it keeps UpdateCVA, which none of
        /// the checkboxes can express.
        /// </summary>
        private JobOperation _requestedOperation;

        public GetSolutionBaseViewModel()
        {
            // The parameter is expected to be the dialog itself. Passwords are read before OnOk
            // runs, so OnOk sees BIOSAdminPassword already filled when the password boxes exist.
            OkCommand = new RelayCommand<object>(p =>
            {
                ReadPasswords(p as DependencyObject);
                OnOk();
            });
            CancelCommand = new RelayCommand(OnCancel);
            BrowseCommand = new RelayCommand(OnBrowse);
        }

        #region Properties
        public string DownloadFolder
        {
            get { return _downloadFolder; }
            set { Set(() => DownloadFolder, ref _downloadFolder, value); }
        }

        /// <summary>
        /// Download (true) rather than install
        /// </summary>
        public bool IsDownloadOnly
        {
            get { return _isDownloadOnly; }
            set { Set(() => IsDownloadOnly, ref _isDownloadOnly, value); }
        }

        /// <summary>
        /// Also extract the downloaded SoftPaqs
        /// </summary>
        public bool IsDownloadAndExtract
        {
            get { return _isDownloadAndExtract; }
            set { Set(() => IsDownloadAndExtract, ref _isDownloadAndExtract, value); }
        }

        public bool IsDownloadAndInstall
        {
            get { return _isDownloadAndInstall; }
            set { Set(() => IsDownloadAndInstall, ref _isDownloadAndInstall, value); }
        }

        /// <summary>
        /// Install is offered only for this computer with administrator rights
        /// </summary>
        public bool IsInstallEnabled
        {
            get { return _isInstallEnabled; }
            set { Set(() => IsInstallEnabled, ref _isInstallEnabled, value); }
        }

        public bool IsCreateDriverPack
        {
            get { return _isCreateDriverPack; }
            set { Set(() => IsCreateDriverPack, ref _isCreateDriverPack, value); }
        }

        public bool IsCreateDriverPackEnabled
        {
            get { return _isCreateDriverPackEnabled; }
            set { Set(() => IsCreateDriverPackEnabled, ref _isCreateDriverPackEnabled, value); }
        }

        public PasswordBIOSAdmin.Usage BIOSAdminPasswordUsage
        {
            get { return _biosAdminPasswordUsage; }
            set
            {
                // The two password flags derive from the usage, so their change notifications are
                // raised on every set; without them, bound password boxes would not show or hide.
                Set(() => BIOSAdminPasswordUsage, ref _biosAdminPasswordUsage, value);
                RaisePropertyChanged(() => IsCurrentPasswordNeeded);
                RaisePropertyChanged(() => IsNewPasswordNeeded);
            }
        }

        /// <summary>
        /// Only WithoutSPM asks for the current password, and only Set asks for a new one; None and
        /// WithSPM ask for neither.
        /// </summary>
        public bool IsCurrentPasswordNeeded
        {
            get { return BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.WithoutSPM; }
        }

        public bool IsNewPasswordNeeded
        {
            get { return BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.Set; }
        }

        /// <summary>
        /// True once the user confirmed the dialog
        /// </summary>
        public bool GoDownload { get; protected set; }

        /// <summary>
        /// The operation chosen, set when the dialog is confirmed
        /// </summary>
        public JobOperation JobOperation { get; protected set; }

        public PasswordBIOSAdmin BIOSAdminPassword { get; protected set; }

        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand BrowseCommand { get; }
        #endregion

        /// <summary>
        /// The download folder used when none is given on the command line
        /// </summary>
        public string DownloadFolderDefault()
        {
            return Path.Combine(FileDialog.ShellDownloadFolder, "HPIA");
        }

        /// <summary>
        /// Resets every field for a new showing of the dialog. It must run before the command-line
        /// overload, which overrides only some fields. Download-only is the default, and the folder
        /// comes from the saved user settings.
        /// </summary>
        public void Initialize(bool allowInstall, PasswordBIOSAdmin.Usage biosAdminPasswordUsage)
        {
            GoDownload = false;
            JobOperation = JobOperation.None;
            _requestedOperation = JobOperation.None;
            BIOSAdminPassword = null;
            IsInstallEnabled = allowInstall;
            BIOSAdminPasswordUsage = biosAdminPasswordUsage;
            IsDownloadOnly = true;
            IsDownloadAndExtract = false;
            IsDownloadAndInstall = false;
            IsCreateDriverPack = false;
            IsCreateDriverPackEnabled = false;
            DownloadFolder = Properties.Settings.Default.DownloadFolder;
        }

        /// <summary>
        /// Presets the choices from the command-line action
        /// </summary>
        /// <param name="action">The /Action: operation</param>
        /// <param name="biosAdminPasswordRequired">Some SoftPaq needs the BIOS administrator password</param>
        public void Initialize(JobOperation action, bool biosAdminPasswordRequired)
        {
            // Remembered for OnOk. UpdateCVA and any other value that matches no case below leave
            // the checkboxes as they were.
            _requestedOperation = action;
            switch (action)
            {
                case JobOperation.DownloadOnly:
                    IsDownloadOnly = true;
                    IsDownloadAndExtract = false;
                    IsDownloadAndInstall = false;
                    break;
                case JobOperation.DownloadAndExtract:
                    IsDownloadOnly = true;
                    IsDownloadAndExtract = true;
                    IsDownloadAndInstall = false;
                    break;
                case JobOperation.DownloadAndInstall:
                    // Install is chosen only when it is allowed; otherwise the download-only
                    // defaults stay. IsDownloadAndExtract is left as it was.
                    if (IsInstallEnabled)
                    {
                        IsDownloadOnly = false;
                        IsDownloadAndInstall = true;
                    }
                    break;
            }

            // When no SoftPaq needs the password, the usage becomes None and the password boxes
            // hide. When the password is needed and the usage is None, the current password is
            // asked for (WithoutSPM). Any other usage set earlier, Set or WithSPM, is kept.
            if (!biosAdminPasswordRequired)
            {
                BIOSAdminPasswordUsage = PasswordBIOSAdmin.Usage.None;
            }
            else if (BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.None)
            {
                BIOSAdminPasswordUsage = PasswordBIOSAdmin.Usage.WithoutSPM;
            }
        }

        /// <summary>
        /// The dialog is confirmed: fixes the operation and the password, then closes the dialog
        /// </summary>
        protected virtual void OnOk()
        {
            // Order of precedence: UpdateCVA from the command line, then install (only when
            // enabled), then extract or driver pack, then download only. For example, extract and
            // install both checked with install enabled gives DownloadAndInstall, while a driver
            // pack alone gives DownloadAndExtract.
            if (_requestedOperation == JobOperation.UpdateCVA)
            {
                JobOperation = JobOperation.UpdateCVA;
            }
            else if (IsDownloadAndInstall && IsInstallEnabled)
            {
                JobOperation = JobOperation.DownloadAndInstall;
            }
            else if (IsDownloadAndExtract || IsCreateDriverPack)
            {
                JobOperation = JobOperation.DownloadAndExtract;
            }
            else
            {
                JobOperation = JobOperation.DownloadOnly;
            }

            // Reached for WithSPM, or when no dialog was passed. The password object is then built
            // with null passwords, so it still carries the usage.
            if (BIOSAdminPassword == null && BIOSAdminPasswordUsage != PasswordBIOSAdmin.Usage.None)
            {
                BIOSAdminPassword = new PasswordBIOSAdmin(BIOSAdminPasswordUsage, null, null);
            }

            Logger.Default.WriteLine("Get solutions: {0} to '{1}'", JobOperation, DownloadFolder);
            // Set before the message is sent, so a listener that closes the window already sees
            // the confirmed result.
            GoDownload = true;
            Messenger.Default.Send(this, CloseWindowNotificationToken);
        }

        private void OnCancel()
        {
            // JobOperation and BIOSAdminPassword keep their earlier values, which are None and
            // null after Initialize unless OK was pressed before.
            GoDownload = false;
            Messenger.Default.Send(this, CloseWindowNotificationToken);
        }

        private void OnBrowse()
        {
            string path = FileDialog.GetSaveFolder(Strings.SELECT_DOWNLOAD_FOLDER);
            // A cancelled browse returns null, which keeps the previous folder.
            if (!string.IsNullOrEmpty(path))
            {
                DownloadFolder = path;
            }
        }

        /// <summary>
        /// Takes the passwords typed in the dialog's password boxes (PbCurrent, PbNew)
        /// </summary>
        private void ReadPasswords(DependencyObject dialog)
        {
            // Cleared first, so passwords from an earlier OK do not carry over. For None, WithSPM
            // or a missing dialog, no password boxes are read.
            BIOSAdminPassword = null;
            if (dialog == null || BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.None ||
                BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.WithSPM)
            {
                return;
            }

            // FindLogicalNode looks up the element by name in the dialog's logical tree. A box
            // that is missing, or is not a PasswordTextBox, gives a null password.
            SecureString current = (LogicalTreeHelper.FindLogicalNode(dialog, "PbCurrent") as PasswordTextBox)?.SecurePassword;
            SecureString newPassword = (LogicalTreeHelper.FindLogicalNode(dialog, "PbNew") as PasswordTextBox)?.SecurePassword;
            BIOSAdminPassword = new PasswordBIOSAdmin(BIOSAdminPasswordUsage, current, newPassword);
        }
    }
}
