/*
 * Fixed sizes and indices for the device's HID reports and raw packets: report lengths in bytes
 * (the output length sizes the LED report), how many analog and digital values a raw packet
 * carries, and which slot each sensor takes among the analog values.
 */
namespace library.briritix
{
    sealed class BririTixConstants
    {
        internal const uint INPUT_REPORT_LENGTH = 32;
        internal const uint OUTPUT_REPORT_LENGTH = 8;

        internal const uint RAW_ANALOG_COUNT = 15;
        internal const uint RAW_DIGITAL_COUNT = 1;
        internal const uint PROCESSED_COUNT = 40;

        /// <summary>
        /// The analog indices run from 0 to 14, which matches RAW_ANALOG_COUNT of 15.
        /// </summary>
        internal const uint RAW_ROTATOR = 0;
        internal const uint RAW_ELBOW    = 1;
        internal const uint RAW_SHOULDER   = 2;
        internal const uint RAW_WRIST    = 3;
        internal const uint RAW_COIN_FRONT   = 4;
        internal const uint RAW_COIN_BACK    = 5;
        internal const uint RAW_PEG      = 6;
        internal const uint RAW_KEY      = 7;
        internal const uint RAW_SWING    = 8;
        internal const uint RAW_DOOR     = 9;
        internal const uint RAW_JAR      = 10;
        internal const uint RAW_LEFTHANDLE   = 11;
        internal const uint RAW_RIGHTHANDLE  = 12;
        internal const uint RAW_SWIVEL   = 13;
        internal const uint RAW_GRIPPER      = 14;
        
    }
}
