/*
 * Lists the possible outcomes of a last operation: unknown, success or failure.
 */
namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    public enum LastOperationStatusType
    {
        /// <summary>
        /// Being first, Unknown is zero, the default value of this enum.
        /// </summary>
        Unknown,
        Success,
        Failure
    }
}
