using System;
using System.Globalization;
using System.Linq;
using NLog;

namespace library.briritix.data
{
    /// <summary>
    /// One HID input report: byte 0 is the report id, bytes 1 to 30 the 15 analog values (low byte
    /// first) and byte 31 the digital byte.
    /// </summary>
    public class BririTixRawDataPacket
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private const char DELIMITER = ',';

        public ushort[] analogValues = new ushort[BririTixConstants.RAW_ANALOG_COUNT];
        public byte[] digitalBytes = new byte[BririTixConstants.RAW_DIGITAL_COUNT];

        public bool import(byte[] bytes)
        {
            if (bytes == null || bytes.Length < BririTixConstants.INPUT_REPORT_LENGTH)
            {
                logger.Debug("import: report too short");
                return false;
            }
            for (int i = 0; i < BririTixConstants.RAW_ANALOG_COUNT; i++)
            {
                analogValues[i] = (ushort)(bytes[1 + 2 * i] | (bytes[2 + 2 * i] << 8));
            }
            for (int i = 0; i < BririTixConstants.RAW_DIGITAL_COUNT; i++)
            {
                digitalBytes[i] = bytes[1 + 2 * BririTixConstants.RAW_ANALOG_COUNT + i];
            }
            return true;
        }

        public bool import(string serializedString)
        {
            string[] parts = serializedString.Split(DELIMITER);
            if (parts.Length != BririTixConstants.RAW_ANALOG_COUNT + BririTixConstants.RAW_DIGITAL_COUNT)
            {
                return false;
            }
            ushort[] analog = new ushort[BririTixConstants.RAW_ANALOG_COUNT];
            byte[] digital = new byte[BririTixConstants.RAW_DIGITAL_COUNT];
            try
            {
                for (int i = 0; i < analog.Length; i++)
                {
                    analog[i] = ushort.Parse(parts[i], CultureInfo.InvariantCulture);
                }
                for (int i = 0; i < digital.Length; i++)
                {
                    digital[i] = byte.Parse(parts[analog.Length + i], CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e)
            {
                logger.Debug("import " + e.Message);
                return false;
            }
            analogValues = analog;
            digitalBytes = digital;
            return true;
        }

        public string export()
        {
            string[] values = analogValues.Select(value => value.ToString("G", CultureInfo.InvariantCulture))
                .Concat(digitalBytes.Select(value => value.ToString("G", CultureInfo.InvariantCulture))).ToArray();
            return string.Join(DELIMITER.ToString(), values);
        }
    }
}
