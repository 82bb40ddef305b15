using IXVEVO.ImageAssistant.ImagePal.Common;

namespace IXVEVO.ImageAssistant.ImagePal.Interfaces
{
    /// <summary>
    /// Downloads the list of supported platforms.
    /// </summary>
    public interface ISupportedPlatformsService
    {
        void Download(WebDownloadJob job);

        void Download(bool force = false);
    }
}
