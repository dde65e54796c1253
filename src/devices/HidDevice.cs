/*
 * Keeps one HID device, picked by vendor and product ID, open for overlapped reads and writes, and
 * reopens it after it is lost. A connection attempt happens in the constructor, on each tick of a
 * timer that runs only while disconnected, and on WMI USB change events handled by
 * watcher_EventArrived. attemptConnect finds the device path through SetupDi enumeration, opens
 * the device and reads its report lengths. It then wraps the handle in a FileStream and starts a
 * read loop in which every completed read raises NewData and queues the next read. A failed read
 * raises Disconnect and restarts the timer. The _connected flag, _fileStream and the timer are
 * shared by the timer thread, WMI callbacks and read callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Timers;
using System.Management;

namespace library.devices
{
    public class HidDevice : Win32Usb, IDisposable
    {
        private UInt16 _vendorID;
        private UInt16 _productID;
        private Timer connectionTimer;
        private IntPtr _hidHandle;
        private FileStream _fileStream;
        private Int32 _inputReportLength;
        private Int32 _outputReportLength;
        private Boolean _connected;
        private Boolean _disposed;
        /// <summary>
        /// Milliseconds between reconnect attempts; the constructor creates the timer with this
        /// value.
        /// </summary>
        private int _reconnectInterval = 1000;
        private ManagementEventWatcher watcher;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Setting _disposed makes every later attemptConnect return false. Closing the stream also
        /// closes the device handle, because the SafeFileHandle that wraps it owns it.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            _disposed = true;
            if (isDisposing)
            {
                if(_fileStream != null){
                    _fileStream.Close();
                    _fileStream = null;
                }
            }
        }

        public delegate void HidDeviceInputReport(Byte[] bytes);
        public event HidDeviceInputReport NewData;

        public delegate void HidDeviceStatusChange(HidDevice target);
        public event HidDeviceStatusChange Connect;
        public event HidDeviceStatusChange Disconnect;

        public Int32 reconnectInterval
        {
            get
            {
                return _reconnectInterval;
            }
            set
            {
                _reconnectInterval = value;
                // Takes effect on the timer immediately, whether or not it is running.
                connectionTimer.Interval = _reconnectInterval;
            }
        }

        public Boolean connected
        {
            get
            {
                return _connected;
            }
        }

        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public HidDevice(UInt16 vendorID, UInt16 productID)
        {
            _vendorID = vendorID;
            _productID = productID;

            connectionTimer = new Timer(_reconnectInterval);
            connectionTimer.Elapsed += new ElapsedEventHandler(connectionTimer_Elapsed);
            // The timer runs only while the device is absent; it starts when this first attempt
            // fails.
            connectionTimer.Stop();

            // A successful attempt here raises Connect before any caller can subscribe, so callers
            // should read connected after construction.
            if (!attemptConnect())
            {
                connectionTimer.Start();
            }
        }

        public void Write(Byte[] buffer)
        {
            // Uses 0 as the report byte for buffers shorter than a report.
            Write(buffer, 0);
        }

        /// <summary>
        /// A buffer exactly one output report long is sent unchanged. A shorter one gets reportByte
        /// in front and is zero-padded. With a 65-byte report length, a 10-byte buffer becomes
        /// reportByte, the 10 bytes, then 54 zeros. A longer buffer is logged and dropped. Before
        /// any connection the report length is 0, so any nonempty buffer is dropped as too big.
        /// Errors from the stream are logged and not thrown to the caller.
        /// </summary>
        public void Write(Byte[] buffer, Byte reportByte)
        {
            try
            {
                Byte[] sendBuffer = new Byte[_outputReportLength];

                if (buffer.Length == _outputReportLength)
                {
                    buffer.CopyTo(sendBuffer, 0);
                }
                else if (buffer.Length < _outputReportLength)
                {
                    sendBuffer[0] = reportByte;
                    buffer.CopyTo(sendBuffer, 1);
                }
                else
                {
                    logger.Debug("Attempting to write a message to the USB that is too big");
                    return;
                }
                
                logger.Debug("Write(" + BitConverter.ToString(sendBuffer) + ") ");

                _fileStream.Write(sendBuffer, 0, sendBuffer.Length);
            }
            catch (Exception e)
            {
                logger.Debug("Write(" + BitConverter.ToString(buffer) + ") " + e.Message + " :: " + e.ToString());
            }
        }

        /// <summary>
        /// Watches creation, deletion and modification events for Win32_USBControllerDevice.
        /// Failures in creating or starting the watcher are logged and rethrown. A later call
        /// restarts the existing watcher rather than building a new one.
        /// </summary>
        private void registerForNotifications()
        {
            if (watcher == null)
            {
                try
                {
                    WqlEventQuery query = new WqlEventQuery();
                    query.EventClassName = "__InstanceOperationEvent";
                    // The TimeSpan(long) constructor counts ticks, so 500 is 50 microseconds.
                    query.WithinInterval = new TimeSpan(500);
                    query.Condition = "TargetInstance ISA 'Win32_USBControllerDevice'";

                    watcher = new ManagementEventWatcher(query);
                    watcher.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);
                    watcher.Start();
                }
                catch (Exception e)
                {
                    logger.Debug("registerForNotifications " + e.Message + " :: " + e.ToString());
                    throw;
                }
            }
            else
            {
                watcher.Start();
            }
        }

        private void unregisterForNotifications()
        {
            if (watcher != null)
            {
                watcher.Stop();
            }
        }

        /// <summary>
        /// Runs on a WMI thread for any USB controller change, not only this device's. Each branch
        /// therefore re-runs attemptConnect, which checks for this device by its path.
        /// </summary>
        private void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            logger.Debug("USB event from windows");
            if (_connected)
            {
                //Windows told us of some change 
                //but we're already connected so see if this affects us
                logger.Debug("currently connected");
                if (!attemptConnect())
                {
                    logger.Debug("disconnect");
                    //While we were previously connected some event caused the connection attempt to fail.
                    //This means we have an error or the device has been physically disconnected by the user.
                    //thus we need to start our timer to automatically attempt to reconnect
                    if (Disconnect != null) Disconnect(this);
                    connectionTimer.Start();
                }
            }
            else
            {
                logger.Debug("currently disconnected");
                //Windows told us of a hardware change and we're not connected right now, so what the hey
                //lets try attempting to reconnect to immediately identify when the device is back on.
                if (attemptConnect())
                {
                    logger.Debug("connect");
                    if (Connect != null) Connect(this);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The result is ignored because a successful attemptConnect
        /// stops this timer itself.
        /// </summary>
        private void connectionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            attemptConnect();
        }

        /// <summary>
        /// Uses the two-call SetupDi pattern. The first call has no buffer, fails and reports the
        /// needed size; the second fills the details. Returns "" on failure or on exception.
        /// </summary>
        private string getDevicePath(IntPtr deviceList, ref DeviceInterfaceData deviceInterface)
        {
            uint buffer_size = 0; 

            try
            {
                if (!SetupDiGetDeviceInterfaceDetail(deviceList, ref deviceInterface, IntPtr.Zero, 0, ref buffer_size, IntPtr.Zero))
                {
                    DeviceInterfaceDetailData details = new DeviceInterfaceDetailData();
                    // The size of the fixed part as the API sees it: 8 in a 64-bit process, 5 in a
                    // 32-bit one.
                    details.Size = IntPtr.Size == 8 ? 8 : 5;

                    if (SetupDiGetDeviceInterfaceDetail(deviceList, ref deviceInterface, ref details, buffer_size, ref buffer_size, IntPtr.Zero))
                    {
                        return details.DevicePath;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Debug("getDevicePath " + e.Message + " :: " + e.ToString());
            }

            return "";
        }

        private string getPath()
        {
            string ret = "";
            // Lowercase hex padded to four digits: vendor 0x04D8 and product 0x003F give
            // "vid_04d8&pid_003f". IndexOf below matches it case-sensitively within the path.
            string expectedDeviceString = string.Format("vid_{0:x4}&pid_{1:x4}", _vendorID, _productID);
            Guid guid;

            HidD_GetHidGuid(out guid);

            // Lists only devices that are present and expose the HID interface class.
            IntPtr deviceList = SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, DIGCF_DEVICEINTERFACE | DIGCF_PRESENT);
            try
            {
                DeviceInterfaceData deviceInterface = new DeviceInterfaceData();
                deviceInterface.Size = Marshal.SizeOf(deviceInterface);

                // Enumerates until the call returns false. If several interfaces match, the last
                // one found wins.
                for (int i = 0; SetupDiEnumDeviceInterfaces(deviceList, 0, ref guid, (uint)i, ref deviceInterface); i++)
                {
                    string devicePath = getDevicePath(deviceList, ref deviceInterface);

                    if (devicePath.IndexOf(expectedDeviceString) >= 0)
                    { 
                        ret = devicePath; 
                    }
                }
            }
            catch (Exception e)
            {
                logger.Debug("getPath " + e.Message + " :: " + e.ToString());
            }
            finally
            {
                // Frees the list whether or not enumeration threw.
                SetupDiDestroyDeviceInfoList(deviceList);
            }

            return ret;
        }

        /// <summary>
        /// Returns true at once when already connected and false once disposed. Otherwise it
        /// returns true only when the device was opened, its capabilities were read and the read
        /// loop was started.
        /// </summary>
        private Boolean attemptConnect()
        {
            Boolean ret = false;
            if (_connected)
            {
                return true;
            }
            // A disposed device neither reconnects nor keeps the device open.
            if (_disposed)
            {
                return false;
            }

            String devicePath = getPath();

            try
            {
                if (devicePath != "")
                {
                    // The stream of an earlier connection owns its handle: closing it releases the
                    // device before it is opened again.
                    if (_fileStream != null) _fileStream.Close();
                    // Share mode 0 asks for exclusive access. FILE_FLAG_OVERLAPPED is required
                    // because the FileStream below is opened for asynchronous I/O and reads with
                    // BeginRead.
                    _hidHandle = CreateFile(devicePath, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
                    if (_hidHandle != InvalidHandleValue)
                    {
                        _connected = true;
                        if (Connect != null) Connect(this);

                        connectionTimer.Stop();

                        IntPtr preparseData;

                        if (HidD_GetPreparsedData(_hidHandle, out preparseData))
                        {
                            try
                            {
                                ret = true;

                                HidCaps caps;
                                // HID report byte lengths include the leading report ID byte,
                                // which is why Write puts reportByte in front of a short buffer.
                                HidP_GetCaps(preparseData, out caps);

                                _inputReportLength = caps.InputReportByteLength;
                                _outputReportLength = caps.OutputReportByteLength;

                                // ownsHandle is true, so closing the stream closes _hidHandle.
                                SafeFileHandle file = new SafeFileHandle(_hidHandle, true);
                                // Buffer size is one input report, and the last argument opens the
                                // stream asynchronously to match the overlapped handle.
                                _fileStream = new FileStream(file, FileAccess.ReadWrite, _inputReportLength, true);
                                beginAsyncRead();
                            }
                            catch (Exception e)
                            {
                                logger.Debug("attempt connect internal " + e.ToString());
                            }
                            finally
                            {
                                // Preparsed data is freed even when building the stream throws.
                                HidD_FreePreparsedData(ref preparseData);
                            }
                        }
                    }
                    else
                    {
                        _hidHandle = IntPtr.Zero;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Debug("attemptConnect " + e.Message + " :: " + e.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Each read asks for exactly one input report into a fresh array, so a NewData handler can
        /// keep the array it receives. A stream that can no longer read while still marked
        /// connected is treated as a disconnect.
        /// </summary>
        protected void beginAsyncRead()
        {
            try
            {
                Byte[] readBuffer = new byte[_inputReportLength];
                if (!_fileStream.CanRead && _connected)
                {
                    //Something's wrong, we appear to have become disconnected:
                    if (Disconnect != null) Disconnect(this);
                    _connected = false;
                    connectionTimer.Start();
                }
                else
                {
                    _fileStream.BeginRead(readBuffer, 0, _inputReportLength,
                        new AsyncCallback(fileStream_readComplete), readBuffer);
                }
            }
            catch (Exception e)
            {
                logger.Debug("beginAsyncRead " + e.Message + " :: " + e.ToString());
            }
        }

        /// <summary>
        /// EndRead throws when the device has gone, which leads to the catch below. The byte count
        /// it returns is not used, so NewData always gets the whole report-sized buffer. If a
        /// NewData handler throws, the finally still queues the next read. The exception then
        /// reaches the outer catch, which marks the device disconnected.
        /// </summary>
        protected void fileStream_readComplete(IAsyncResult ar)
        {
            try
            {
                Byte[] readBuffer = (Byte[])ar.AsyncState;
                _fileStream.EndRead(ar);
                try
                {
                    if (NewData != null) NewData(readBuffer);
                }
                finally
                {
                    beginAsyncRead();
                }
            }
            catch
            {
                // Disconnect is raised only on the change from connected, so repeated failures
                // raise it once.
                if (_connected)
                {
                    if (Disconnect != null) Disconnect(this);
                    _connected = false;
                }
                // Starting an already running System.Timers.Timer leaves it running, so this is
                // harmless when the timer is already on.
                connectionTimer.Start();
            }
        }
    }
}
