/*
 * Holds one download folder name, set by the constructor and changeable later.
 */
namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    public class DownloadFolderChangeMessage
    {
        public DownloadFolderChangeMessage(string name)
        {
            FolderName = name;
        }

        public string FolderName { get; set; }
    }
}
