/*
 * Holds calibration for each raw analog channel as three parallel arrays of minimum, rest and
 * maximum values, and converts it to and from two formats: comma-separated text of id:min:rest:max
 * entries, and an XML document of sensor elements under a calibration root. The getters and
 * setters bounds-check the sensor id, so on every import path an id at or above RAW_ANALOG_COUNT
 * is dropped without an error. The text export also appends derived positions, computed by passing
 * the rest values through a BririTixDataPacket built on this calibration. load and toFile read and
 * write the XML form on disk.
 */
using System;

using System.Xml;
using System.Globalization;

using library.briritix.messages;
using library.briritix.data;


namespace library.briritix
{
    public class BririTixCalibration
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const char DELIMITER = ',';
        private const char PARTS = ':';
        private const string XML_CALIBRATION = "calibration";
        private const string XML_SENSOR = "sensor";
        private const string XML_ID = "id";
        private const string XML_REST = "rest";
        private const string XML_MIN = "min";
        private const string XML_MAX = "max";

        /// <summary>
        /// Parallel arrays indexed by sensor id, each RAW_ANALOG_COUNT long; toXml uses
        /// rests.Length as the sensor count.
        /// </summary>
        private ushort[] rests;
        private ushort[] mins;
        private ushort[] maxs;

        public BririTixCalibration() {

            rests = new ushort[BririTixConstants.RAW_ANALOG_COUNT];
            mins = new ushort[BririTixConstants.RAW_ANALOG_COUNT];
            maxs = new ushort[BririTixConstants.RAW_ANALOG_COUNT];
            // The defaults span the full ushort range with rest near its midpoint: 0, 65535 and
            // 32767. The getters return these same values for an out-of-range id.
            for (int i = 0; i < BririTixConstants.RAW_ANALOG_COUNT; i++)
            {
                mins[i] = 0;
                maxs[i] = 65535;
                rests[i] = 32767;
            }
        }

        /// <summary>
        /// An out-of-range id reads as the default instead of throwing, so callers can pass any id
        /// without an exception.
        /// </summary>
        internal ushort getMin(uint sensorId)
        {
            if (sensorId < BririTixConstants.RAW_ANALOG_COUNT)
                return mins[sensorId];
            else
                return 0;
        }
        internal ushort getMax(uint sensorId)
        {
            if (sensorId < BririTixConstants.RAW_ANALOG_COUNT)
                return maxs[sensorId];
            else
                return 65535;
        }
        internal ushort getRest(uint sensorId)
        {
            if (sensorId < BririTixConstants.RAW_ANALOG_COUNT)
                return rests[sensorId];
            else
                return 65535 / 2;
        }

        /// <summary>
        /// Writes for an out-of-range id are ignored without an error.
        /// </summary>
        internal void setMin(uint sensorId, ushort newValue)
        {
            if (sensorId < BririTixConstants.RAW_ANALOG_COUNT)
                mins[sensorId] = newValue;
        }
        internal void setMax(uint sensorId, ushort newValue)
        {
            if (sensorId < BririTixConstants.RAW_ANALOG_COUNT)
                maxs[sensorId] = newValue;
        }
        internal void setRest(uint sensorId, ushort newValue)
        {
            if (sensorId < BririTixConstants.RAW_ANALOG_COUNT)
                rests[sensorId] = newValue;
        }

        /// <summary>
        /// Reads every sensor element in the document, however deeply it is nested. All four
        /// attributes are parsed before any setter runs. A sensor with a missing attribute (a null
        /// Attributes entry) or an unparsable value throws, is logged at debug level and is left
        /// wholly unchanged, while the other sensors still load. A later element with the same id
        /// overwrites an earlier one.
        /// </summary>
        public void import(XmlDocument xml)
        {
            XmlNodeList sensors = xml.GetElementsByTagName(XML_SENSOR);
            for (int i = 0; i < sensors.Count; i++)
            {
                XmlNode sensor = sensors[i];
                try
                {
                    ushort id = ushort.Parse(sensor.Attributes[XML_ID].Value);
                    ushort rest = ushort.Parse(sensor.Attributes[XML_REST].Value);
                    ushort min = ushort.Parse(sensor.Attributes[XML_MIN].Value);
                    ushort max = ushort.Parse(sensor.Attributes[XML_MAX].Value);
                    setRest(id, rest);
                    setMin(id, min);
                    setMax(id, max);
                }
                catch (Exception e)
                {
                    logger.DebugException(e.Message,e);
                }
            }
        }

        /// <summary>
        /// Entries are split on ',' and each entry on ':'; an entry without exactly four parts is
        /// skipped. An empty part keeps the current value, so "3::100:" sets only the rest of
        /// sensor 3 to 100 and leaves its min and max as they were. The id is checked before the
        /// other values are parsed, so entries at or above RAW_ANALOG_COUNT, such as the position
        /// entries that export appends, are skipped.
        /// </summary>
        public void import(String message)
        {
            
            // ID:[MIN]:[REST]:[MAX]
            string[] sensors = message.Split(DELIMITER);
            foreach (string sensor in sensors) {
                string[] values = sensor.Split(PARTS);
                if (values.Length == 4)
                {
                    // A parse failure, including a value outside 0..65535, is logged and leaves
                    // that sensor untouched, because the setters run only after all three values
                    // parse.
                    try
                    {
                        ushort id = ushort.Parse(values[0]);
                        if (id < BririTixConstants.RAW_ANALOG_COUNT)
                        {
                            ushort min = (values[1] != "") ? ushort.Parse(values[1]) : mins[id];
                            ushort rest = (values[2] != "") ? ushort.Parse(values[2]) : rests[id];
                            ushort max = (values[3] != "") ? ushort.Parse(values[3]) : maxs[id];
                            setRest(id, rest);
                            setMin(id, min);
                            setMax(id, max);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.DebugException(e.Message,e);
                    }
                }
            }
        }

        /// <summary>
        /// The raw packet receives every channel's rest value, so the positions appended after the
        /// sensor entries are what the data packet derives from this calibration at rest.
        /// </summary>
        public String export() {
            BririTixRawDataPacket raw = new BririTixRawDataPacket();
            BririTixDataPacket dp = new BririTixDataPacket(raw, this);

            String output = "";
            uint i;
            // i is declared outside the loop, so when the loop ends it equals RAW_ANALOG_COUNT,
            // and the appended entries continue the numbering from there.
            for (i = 0; i < BririTixConstants.RAW_ANALOG_COUNT; i++)
            {
                if (i != 0)
                {
                    output += DELIMITER;
                }
                // Invariant culture keeps the formatted numbers independent of the machine's
                // locale.
                output += i.ToString("G", CultureInfo.InvariantCulture);
                output += PARTS;
                output += getMin(i).ToString("G", CultureInfo.InvariantCulture);
                output += PARTS;
                output += getRest(i).ToString("G", CultureInfo.InvariantCulture);
                output += PARTS;
                output += getMax(i).ToString("G", CultureInfo.InvariantCulture);
                raw.analogValues[i] = getRest(i);
            }

            // Runs after the loop has filled the raw packet, so the derivation sees the rest
            // values and not the packet's initial ones.
            dp.import(raw);

            // Each position becomes an entry of the form index:x:y:z, and the seven entries take
            // indices RAW_ANALOG_COUNT to RAW_ANALOG_COUNT + 6. Invariant culture makes the
            // decimal separator '.', which in decimal-comma locales would otherwise clash with ','
            // as the entry delimiter.
            output += DELIMITER + (i++).ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.elbowPosition.x.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.elbowPosition.y.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.elbowPosition.z.ToString("G", CultureInfo.InvariantCulture);
            output += DELIMITER + (i++).ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.wristPosition.x.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.wristPosition.y.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.wristPosition.z.ToString("G", CultureInfo.InvariantCulture);
            output += DELIMITER + (i++).ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.swingPosition.x.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.swingPosition.y.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.swingPosition.z.ToString("G", CultureInfo.InvariantCulture);
            output += DELIMITER + (i++).ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.gripperPosition.x.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.gripperPosition.y.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.gripperPosition.z.ToString("G", CultureInfo.InvariantCulture);
            output += DELIMITER + (i++).ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.handlesPosition.x.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.handlesPosition.y.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.handlesPosition.z.ToString("G", CultureInfo.InvariantCulture);
            output += DELIMITER + (i++).ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.leftHandlePosition.x.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.leftHandlePosition.y.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.leftHandlePosition.z.ToString("G", CultureInfo.InvariantCulture);
            output += DELIMITER + (i++).ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.rightHandlePosition.x.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.rightHandlePosition.y.ToString("G", CultureInfo.InvariantCulture) + PARTS 
                + dp.rightHandlePosition.z.ToString("G", CultureInfo.InvariantCulture);

            return output;
        }

        /// <summary>
        /// Writes one sensor element per channel, with id, min, rest and max attributes. These are
        /// the same names import(XmlDocument) reads, so the output loads back through load or
        /// import.
        /// </summary>
        public XmlDocument toXml() {
            XmlDocument output = new XmlDocument();
            XmlDeclaration xmldecl = output.CreateXmlDeclaration("1.0", "ISO-8859-1", null);
            output.AppendChild(xmldecl);

            XmlElement root = output.CreateElement(XML_CALIBRATION);
            output.AppendChild(root);
            for(uint i = 0; i < rests.Length; i++)
            {
                XmlElement sensor = output.CreateElement(XML_SENSOR);

                sensor.SetAttribute(XML_ID, i.ToString("G", CultureInfo.InvariantCulture));
                sensor.SetAttribute(XML_MIN, getMin(i).ToString("G", CultureInfo.InvariantCulture));
                sensor.SetAttribute(XML_REST, getRest(i).ToString("G", CultureInfo.InvariantCulture));
                sensor.SetAttribute(XML_MAX, getMax(i).ToString("G", CultureInfo.InvariantCulture));
                
                root.AppendChild(sensor);
            }
            return output;
        }

        /// <summary>
        /// Writes the document from toXml to the named file with indented formatting.
        /// </summary>
        public void toFile(string filename)
        {
            XmlDocument xml = toXml();
            XmlTextWriter xmlWriter = new XmlTextWriter(filename, null);
            xmlWriter.Formatting = Formatting.Indented;
            xml.Save(xmlWriter);
            xmlWriter.Close();
        }

        /// <summary>
        /// Returns false only if the file cannot be read or parsed as XML. Bad sensor entries are
        /// caught inside import, so a well-formed file with no valid sensors still returns true and
        /// leaves the calibration unchanged. Setting XmlResolver to null stops the document from
        /// fetching external resources such as a DTD.
        /// </summary>
        public bool load(string filename)
        {
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            try
            {
                xml.Load(filename);
                import(xml);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the whole XML document, declaration included, as a single string.
        /// </summary>
        public String ToString() {
            return this.toXml().OuterXml;
        }
    }
}
