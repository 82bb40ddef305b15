// Stands in for Hardware.HardwareCodeChecker of the HP CVA/hardware library (not in this repo): the CVA states
// that ImagePal's StatusToPathConverter switches on. The numbers start at 100 so that they never equal the
// CommLib.Constants.CVAState values that the same switch also lists.
namespace Hardware
{
    public class HardwareCodeChecker
    {
        public enum CVAState
        {
            TARGET_ONLY = 100,
            REFERENCE = 101,
            REFERENCE_ONLY = 102,
            THE_SAME = 103,
            OUTOFDATE = 104,
            FRIENDLY_WARNING = 105,
            OTHER = 106,
            CRITICAL = 107,
            DIFFERENT = 108,
        }
    }
}
