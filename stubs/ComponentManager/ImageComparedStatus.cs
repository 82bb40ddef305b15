// Stands in for ComponentManager.ImageComparedStatus of the HP component library (not in this repo): the image
// comparison states that ImagePal's StatusToImageConverter maps to icons.
namespace ComponentManager
{
    public enum ImageComparedStatus
    {
        InTarget,
        InBase,
        InBothDiff,
        InBothSame,
        InBothDiffVersion,
        InBothDiffVersionOlder,
        SignatureInvalid,
        SignatureNotFound,
        ActionRequired,
        InBaseNotInstalled,
    }
}
