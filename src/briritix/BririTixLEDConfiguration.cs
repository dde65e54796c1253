/*
 * Holds the on/off state of eight named LEDs plus a blinking flag, and converts it to and from a
 * string of '1'/'0' characters and the device's output report. Every change made through import or
 * a property setter calls autoUpdate. When a device is attached and connected, that has the device
 * write ToBytes() to the hardware. The string form carries only the LED states. The byte form also
 * carries blinking, and import(byte[]) reads the same bytes that ToBytes writes.
 */
using System;
using NLog;

namespace library.briritix
{
    public partial class BririTixLEDConfiguration
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Member order is the bit order: the Nth member is bit N of byte 1 in ToBytes and the Nth
        /// character in export and import(string).
        /// </summary>
        public enum LedPositions
        {
            LED_COIN,
            LED_PEG,
            LED_GRIPPER,
            LED_DOORKNOB,
            LED_KEY,
            LED_RIGHT_HANDLE,
            LED_LEFT_HANDLE,
            LED_JAR
        }

        /// <summary>
        /// This is eight with the current enum, and it sizes the state array and both serial forms.
        /// The byte form holds only eight positions, since bit 8 would not fit in byte 1.
        /// </summary>
        public int Count  
        { 
            get
            { 
                return Enum.GetValues(typeof(LedPositions)).Length; 
            }
        }

        public BririTixDevice device 
        { 
            get
            {
                return _device;
            }
            set
            {
                _device = value;
                autoUpdate();
            }
        }
        /// <summary>
        /// Starts as on. Among the methods here only import(byte[]) changes it, and ToBytes reports
        /// it in byte 2.
        /// </summary>
        private bool blinking = true;

        private bool[] leds;
        private BririTixDevice _device;
        private bool _autoupdate = true;

        public BririTixLEDConfiguration() 
        {
            leds = new bool[Count];
        }

        /// <summary>
        /// Sets the field directly instead of the device property, so construction sends no report.
        /// BririTixDevice builds its configuration this way inside its own constructor, before any
        /// HID device exists.
        /// </summary>
        public BririTixLEDConfiguration(BririTixDevice device) : this()
        {
            _device = device;
            _autoupdate = true;
        }

        public BririTixLEDConfiguration(BririTixDevice device, string input) : this(device)
        {
            import(input);
        }

        public BririTixLEDConfiguration(BririTixDevice device, byte[] input) : this(device)
        {
            import(input);
        }

        /// <summary>
        /// Example: with coin and gripper on and the rest off, the result is "10100000".
        /// </summary>
        public string export()
        {
            string output = "";
            for (int i = 0; i < Count; i++)
            {
                output += leds[i] ? "1" : "0";
            }
            return output;
        }

        /// <summary>
        /// Byte 0 is fixed at 0x01, byte 1 is the LED bit mask, byte 2 is 0xFF when blinking, bytes
        /// 3 and 4 are 0x01 when the gripper LED is on, and the remaining bytes stay zero. Example:
        /// coin and gripper on with blinking gives 01-05-FF-01-01-00-00-00.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] output = new byte[BririTixConstants.OUTPUT_REPORT_LENGTH];
            output[0] = 0x01;
            // Adding distinct powers of two is the same as OR-ing them, so the mask builds up with
            // no carries.
            for(int led =0; led < Count; led++)
                if (leds[led])
                    output[1] += (byte)(0x01 << led);
            if (blinking)
                output[2] = 0xFF;
            else
                output[2] = 0x00;

            if (leds[(int)BririTixLEDConfiguration.LedPositions.LED_GRIPPER])
            {
                output[3] = 0x01;
                output[4] = 0x01;
            }
            logger.Debug("sending LEDS "+BitConverter.ToString(output));
            return output;
        }

        /// <summary>
        /// A string whose length differs from Count is rejected and the state is left untouched.
        /// Otherwise '1' turns a position on and any other character turns it off.
        /// </summary>
        public void import(string input)
        {
            if (input.Length != Count)
            {
                logger.Error("Attempting to import an invalid LED configuration");
                return;
            }

            for (int i = 0; i < Count; i++)
            {
                leds[i] = (input.Substring(i, 1) == "1");
            }
            autoUpdate();
        }

        /// <summary>
        /// Needs at least three bytes. Byte 0 is ignored, byte 1 gives the LED bits and byte 2 the
        /// blinking flag, so feeding ToBytes() output back restores the same LEDs and blinking.
        /// </summary>
        public void import(byte[] input)
        {
            if (input.Length < 3)
            {
                logger.Error("Attempting to import an invalid LED configuration");
                return;
            }

            for (int i = 0; i < Count; i++)
            {
                leds[i] = (input[1] & (0x01 << i)) != 0;
            }
            blinking = (input[2] != 0);
            autoUpdate();
        }

        /// <summary>
        /// The literal has one character per position; a length other than Count would make import
        /// reject it.
        /// </summary>
        public void turnOnAll()
        {
            import("11111111");
        }

        public void turnOffAll()
        {
            import("00000000");
        }

        /// <summary>
        /// Each setter changes one position and then goes through autoUpdate, so setting several
        /// LEDs one by one sends one report per change while connected.
        /// </summary>
        public bool coin
        {
            get
            {
                return leds[(int)LedPositions.LED_COIN];
            }
            set
            {
                leds[(int)LedPositions.LED_COIN] = value;
                autoUpdate();
            }
        }
        public bool peg
        {
            get
            {
                return leds[(int)LedPositions.LED_PEG];
            }
            set
            {
                leds[(int)LedPositions.LED_PEG] = value;
                autoUpdate();
            }
        }
        public bool gripper
        {
            get
            {
                return leds[(int)LedPositions.LED_GRIPPER];
            }
            set
            {
                leds[(int)LedPositions.LED_GRIPPER] = value;
                autoUpdate();
            }
        }
        public bool door
        {
            get
            {
                return leds[(int)LedPositions.LED_DOORKNOB];
            }
            set
            {
                leds[(int)LedPositions.LED_DOORKNOB] = value;
                autoUpdate();
            }
        }
        public bool key
        {
            get
            {
                return leds[(int)LedPositions.LED_KEY];
            }
            set
            {
                leds[(int)LedPositions.LED_KEY] = value;
                autoUpdate();
            }
        }
        public bool leftHandle
        {
            get
            {
                return leds[(int)LedPositions.LED_LEFT_HANDLE];
            }
            set
            {
                leds[(int)LedPositions.LED_LEFT_HANDLE] = value;
                autoUpdate();
            }
        }
        public bool rightHandle
        {
            get
            {
                return leds[(int)LedPositions.LED_RIGHT_HANDLE];
            }
            set
            {
                leds[(int)LedPositions.LED_RIGHT_HANDLE] = value;
                autoUpdate();
            }
        }
        public bool jar
        {
            get
            {
                return leds[(int)LedPositions.LED_JAR];
            }
            set
            {
                leds[(int)LedPositions.LED_JAR] = value;
                autoUpdate();
            }
        }

        /// <summary>
        /// While _autoupdate is true, every state change is forwarded to updateDevice.
        /// </summary>
        private void autoUpdate()
        {
            if (_autoupdate)
                updateDevice();
        }

        /// <summary>
        /// Does nothing when no device is attached or the device is disconnected. The change stays
        /// in memory and goes out with the next update.
        /// </summary>
        public void updateDevice()
        {
            if (_device != null && _device.connected)
            {
                _device.updateLEDs();
            }
        }
    }
}
