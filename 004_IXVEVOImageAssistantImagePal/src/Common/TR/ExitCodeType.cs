namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    /// <summary>
    /// Process exit codes. The first six have the values of Models.Softpaq.IntegrityResults, which /VerifySoftpaq exits with.
    /// Continue is not an exit code: the message it comes with does not end the program.
    /// </summary>
    public enum ExitCodeType
    {
        Continue = -1,
        NoError = 0,
        NotFound = 1,
        ExceptionOccurred = 2,
        InvalidCompany = 3,
        AuthenticodeFailed = 4,
        CertificateChainFailed = 5,

        NoRecommendations = 256,
        NoRecommendationsSelected = 257,

        InstallRebootRequired = 3010,
        InstallFailed = 3020,

        UnsupportedPlatform = 4096,
        InvalidParameters = 4097,
        NoInternetConnection = 4098,
        FailedToCreateOutputFolder = 4099,
        FailedToCreateDownloadFolder = 4100,
        NoProductsToDownload = 4101,

        FailedOperation = 8192,
        FailedImageCapture = 8193,
        FailedToDownloadKB = 8194,
        FailedToDownloadSoftpaq = 8195,
        FailedToDownloadSupportedPlatformList = 8196,
        FailedDownloadControlVA = 8197,
        FailedExtractSoftpaq = 8198,
        FailedReadSoftpaqList = 8199,

        ReferenceFileOpenFailed = 16384,
        ReferenceFileUnsupportedWin10Release = 16385,
        ReferenceIsNotSupported = 16386,
        TargetIsNotSupported = 16387,
        UnableToReadTargetImage = 16388
    }
}
