// Stands in for CommLib.Constants of the HP CVA library (not in this repo): the CVA states that ImagePal's
// StatusToPathConverter switches on.
namespace CommLib
{
    public class Constants
    {
        public enum CVAState
        {
            TARGET_ONLY = 0,
            REFERENCE = 1,
            REFERENCE_ONLY = 2,
            THE_SAME = 3,
            DIFFERENT = 4,
            CRITICAL = 5,
            WARNING = 6,
            FRIENDLY_WARNING = 7,
            OUTOFDATE = 8,
        }
    }
}
