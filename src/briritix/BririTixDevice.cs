/*
 * Connects to the HID device with the fixed vendor and product IDs, keeps the latest input report
 * as a raw packet, and every 30 ms passes that packet through the registered processors before
 * raising ReadData. Input reports arrive through device_NewData and are imported into raw. Each
 * timer tick reassigns raw to each processor's result, in the order the processors were added.
 * processedData imports raw into the processed packet lazily, only when a report has arrived since
 * the last read. HID connect and disconnect events start and stop the timer and are passed on as
 * this class's events, and LED changes go out through updateLEDs.
 */
using System.Collections.Generic;
using library.devices;
using library.briritix.data;
using library.briritix.processors;
using System.Timers;
using NLog;

namespace library.briritix
{
    public class BririTixDevice
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private HidDevice device;

        public bool connected
        {
            get
            {
                if (device == null) return false;
                return device.connected;
            }
        }

        /// <summary>
        /// Assigning the back-reference lets the new configuration send its own reports;
        /// updateDevice then writes its state to the hardware when connected.
        /// </summary>
        public BririTixLEDConfiguration leds
        {
            get
            {
                return _leds;
            }
            set
            {
                _leds = value;
                _leds.device = this;
                _leds.updateDevice();
            }
        }

        public delegate void BririTixDeviceEventHandler(BririTixDevice source);

        public event BririTixDeviceEventHandler Connect;
        public event BririTixDeviceEventHandler Disconnect;
        public event BririTixDeviceEventHandler ReadData;
        public event BririTixDeviceEventHandler Recalibrate;

        /// <summary>
        /// Holds the latest input report, and every tick reassigns it to the processors' output, so
        /// after a tick it holds what the last processor returned.
        /// </summary>
        protected BririTixRawDataPacket raw = new BririTixRawDataPacket();
        public BririTixCalibration calibration;

        /// <summary>
        /// device_NewData sets this flag and the processedData getter clears it, so repeated reads
        /// with no new report return the same packet without importing again.
        /// </summary>
        private bool _newRawData = false;
        public BririTixDataPacket processedData
        {
            get
            {
                if (_newRawData)
                {
                    _processed.import(raw);
                    _newRawData = false;
                }
                return _processed;
            }
        }
        private BririTixDataPacket _processed;

        private BririTixLEDConfiguration _leds;
        private List<IBririTixDataProcessor> processors;

        private Timer dataProcessingTimer;
        /// <summary>
        /// In milliseconds, the unit System.Timers.Timer takes, which gives about 33 ticks a
        /// second.
        /// </summary>
        private const int DATA_PROCESSING_INTERVAL = 30;
        /// <summary>
        /// 0 while no tick is processing and 1 while one is; dataProcessingTimer_Elapsed swaps it
        /// atomically and sets it back to 0 at the end.
        /// </summary>
        private int isProcessing = 0;

        private const ushort BRIRITIX_VID = 0x0B6A;
        private const ushort BRIRITIX_PID = 0x5346;

        /// <summary>
        /// The fields are built before connect() so that HID events arriving right after
        /// subscription find the calibration, LED configuration and processed packet already in
        /// place. The timer starts here only if the device is already connected; otherwise
        /// device_Connect starts it.
        /// </summary>
        public BririTixDevice()
        {
            calibration = new BririTixCalibration();
            _leds = new BririTixLEDConfiguration(this);
            _processed = new BririTixDataPacket(raw, calibration);
            processors = new List<IBririTixDataProcessor>();

            dataProcessingTimer = new Timer(DATA_PROCESSING_INTERVAL);
            dataProcessingTimer.Elapsed += new ElapsedEventHandler(dataProcessingTimer_Elapsed);
            dataProcessingTimer.Stop();
            connect();
            if (connected) 
            {
                logger.Info("start timer");
                dataProcessingTimer.Start();
            }
        }

        /// <summary>
        /// Subscribes the three handlers to a fresh HidDevice, and connected reads that instance's
        /// state from then on.
        /// </summary>
        public void connect()
        {
            logger.Info("Connecting HID device");
            device = new HidDevice(BRIRITIX_VID, BRIRITIX_PID);
            device.NewData += new HidDevice.HidDeviceInputReport(device_NewData);
            device.Connect += new HidDevice.HidDeviceStatusChange(device_Connect);
            device.Disconnect += new HidDevice.HidDeviceStatusChange(device_Disconnect);
        }

        /// <summary>
        /// Raises Disconnect first so listeners still see a live object, then detaches the handlers
        /// before Dispose, in the reverse of connect().
        /// </summary>
        public void destroy()
        {
            if (Disconnect != null)
                Disconnect(this);

            dataProcessingTimer.Stop();

            if (device != null)
            {
                device.NewData -= device_NewData;
                device.Connect -= device_Connect;
                device.Disconnect -= device_Disconnect;
                device.Dispose();
            }
        }

        /// <summary>
        /// The timer is stopped before Disconnect is raised, and any tick that still fires returns
        /// early while connected is false.
        /// </summary>
        void device_Disconnect(HidDevice target)
        {
            logger.Debug("HidDevice was just disconnected");
            dataProcessingTimer.Stop();

            if (Disconnect != null)
                Disconnect(this);
        }

        /// <summary>
        /// Restarts the periodic processing that device_Disconnect stopped, then tells listeners.
        /// </summary>
        void device_Connect(HidDevice target)
        {
            logger.Debug("HidDevice was just reconnected");
            dataProcessingTimer.Start();
            if (Connect != null)
                Connect(this);
        }

        /// <summary>
        /// Only stores the report and sets the flag; processing is left to the timer tick.
        /// </summary>
        void device_NewData(byte[] bytes)
        {
            if (raw == null)
                raw = new BririTixRawDataPacket();

            raw.import(bytes);
            _newRawData = true;
        }

        /// <summary>
        /// Returns early when disconnected. Each processor receives the previous processor's
        /// output, and ReadData listeners such as the service then read processedData.
        /// </summary>
        void dataProcessingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!connected)
                return;

            // Timer ticks run on pool threads: only one of them processes at a time.
            if (System.Threading.Interlocked.Exchange(ref isProcessing, 1) == 1)
                return;

            foreach (IBririTixDataProcessor processor in processors)
            {
                raw = processor.process(raw);
            }
            if (ReadData != null)
            {
                ReadData(this);
            }
            // The flag is released only here, after ReadData returns, so a tick that overlaps a
            // slow listener is skipped rather than queued.
            isProcessing = 0;
        }

        /// <summary>
        /// Sends the current LED state as one output report of OUTPUT_REPORT_LENGTH bytes built by
        /// ToBytes.
        /// </summary>
        public void updateLEDs()
        {
            if (device != null)
                device.Write(leds.ToBytes());
        }

        /// <summary>
        /// Processors run in the order they are added. The list has no lock, so add them before
        /// ticks begin, because changing it during a tick's foreach makes that loop throw.
        /// </summary>
        public void addProcessor(IBririTixDataProcessor processor)
        {
            this.processors.Add(processor);
        }
    }
}
