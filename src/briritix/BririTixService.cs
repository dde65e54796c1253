/*
 * Runs a TCP service that connects the device to socket clients. start claims a named system
 * mutex, then a separate thread builds the device, loads the calibration file and starts a
 * broadcaster on port 9875. Device events become outgoing messages: a status on connect and
 * disconnect, and a data message on every processed tick. Incoming text is split into requests to
 * read or set the LEDs, report status or version, change or reload the calibration, or signal
 * shutdown. A calibration change first backs up the current file, then writes the new one to both
 * the calibration and backup directories and notifies every client. stop tears all of this down.
 */
using System;
using library.sockets;
using System.Net.Sockets;
using NLog;
using library.briritix.messages;
using System.Threading;
using library.briritix.processors;
using System.IO;
using System.Xml.Serialization;
using System.Globalization;

namespace library.briritix
{
    public class BririTixService
    {
        public delegate void ShutdownEvent();

        public event ShutdownEvent Shutdown;

        public bool isRunning
        {
            get
            {
                return _isRunning;
            }
        }

        public const int SERVICE_PORT = 9875;
        public const int SERVICE_TIMEOUT = 1000;

        public const string SERVICE_NAME = "BririTixService";

        /// <summary>
        /// These paths are relative, so they resolve against the process's current directory; the
        /// backup directory sits one level above it.
        /// </summary>
        public const string BACKUP_DIR = "../backup";
        public const string CALIBRATION_DIR = "calibration";
        public const string CALIBRATION_FILE = "calibration";
        public const string CALIBRATION_EXT = "xml";
        
        private ManualResetEvent clientsLock = new ManualResetEvent(false);

        private bool _isRunning = false;

        private BririTixDevice device;

        private SocketBroadcaster server;
        private Mutex mutex;
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private Thread serviceThread;

        public BririTixService()
        {
        }

        public void start()
        {
            bool createdNew;
            // The mutex is held until stop(), so that another instance finds it taken.
            mutex = new Mutex(true, SERVICE_NAME, out createdNew);
            // createdNew is false when the name already exists. This instance then neither owns
            // the mutex nor starts the service thread.
            if (createdNew)
            {
                serviceThread = new Thread(new ThreadStart(_startService));
                serviceThread.Start();
            } 
            else
            {
                mutex.Dispose();
                logger.Debug("Service already running");
            }
        }

        /// <summary>
        /// Stops the service, waits for the start thread to end, then closes the named mutex. If
        /// start never created the thread, Join throws and the exception is only logged.
        /// </summary>
        public void stop()
        {
            try
            {
                _stopService();
                serviceThread.Join();
            }
            catch (Exception e)
            {
                logger.Debug("stop "+(e.Message));
            }
            if (mutex != null)
                mutex.Dispose();
        }

        /// <summary>
        /// Tells every client that the device came up, sending the numeric value of
        /// BririTixServiceStatus.CONNECTED as the parameter.
        /// </summary>
        void device_Connect(BririTixDevice source)
        {
            OutMessage statusMessage = new OutMessage(BririTixServiceOutMessageType.STATUS);
            statusMessage.parameters = ((int)BririTixServiceStatus.CONNECTED).ToString();
            logger.Debug("device_Connect " + statusMessage.parameters);
            server.sendToAll(statusMessage.export(), true);
        }

        /// <summary>
        /// Called from the device's timer tick. The server check covers ticks that run after _stop
        /// has cleared it. The catch keeps a failed export or send from escaping into the tick, so
        /// the tick completes and resets its processing flag.
        /// </summary>
        void device_ReadData(BririTixDevice source)
        {
            OutMessage dataMessage;
            try
            {
                if (server != null)
                {
                    dataMessage = new OutMessage(BririTixServiceOutMessageType.DATA);
                    // Reading processedData imports the newest raw packet into the processed
                    // packet when a report has arrived since the last read.
                    dataMessage.parameters = device.processedData.export();
                    server.sendToAll(dataMessage.export());
                }
            }
            catch (Exception e)
            {
                logger.Debug("device_ReadData "+(e.Message));
            }
        }

        /// <summary>
        /// Mirrors device_Connect with the DISCONNECTED value. BririTixDevice.destroy also raises
        /// this event, but _stop detaches the handler before calling destroy.
        /// </summary>
        void device_Disconnect(BririTixDevice source)
        {
            OutMessage statusMessage = new OutMessage(BririTixServiceOutMessageType.STATUS);
            statusMessage.parameters = ((int)BririTixServiceStatus.DISCONNECTED).ToString();
            logger.Debug("device_Disconnect " + statusMessage.parameters);
            server.sendToAll(statusMessage.export(), true);
        }

        void device_Recalibrate(BririTixDevice source)
        {
        }

        /// <summary>
        /// One socket read may hold several messages, each ended by '\0'. Empty pieces, such as the
        /// one after a trailing delimiter, are skipped. Example: "1|x\0" + "2|y\0" splits into
        /// "1|x", "2|y" and "", and only the first two are handled.
        /// </summary>
        private void server_ClientMessage(SocketBroadcaster source, TcpClient client, string message)
        {
            string[] messages = message.Split(new char[] { InMessage.MESSAGE_END_DELIM });
            for (int i = 0; i < messages.Length; i++)
            {
                string currentMessage = messages[i];
                if (currentMessage.Length > 0)
                {
                    InMessage inMessage = new InMessage(currentMessage);
                    logger.Debug("server_ClientMessage from " + client.Client.Handle + " " + inMessage.type + " msg[" + inMessage.export().Replace('\0', '?') + "]");
                    switch (inMessage.type)
                    {
                        // The reply goes only to the asking client, as the LED string with one
                        // character per position.
                        case BririTixServiceInMessageType.GET_LED:
                            OutMessage ledMessage = new OutMessage(BririTixServiceOutMessageType.LED);
                            ledMessage.parameters = device.leds.export();
                            server.sendTo(client, ledMessage.export(), true);
                            break;
                        // Applies the LED string, and no reply is sent. import pushes the state to
                        // the hardware when connected and ignores a string of the wrong length.
                        case BririTixServiceInMessageType.SET_LED:
                            logger.Debug("server_ClientMessage Set LED " + inMessage.parameters);
                            device.leds.import(inMessage.parameters);
                            break;
                        case BririTixServiceInMessageType.GET_STATUS:
                            OutMessage statusMessage = new OutMessage(BririTixServiceOutMessageType.STATUS);
                            statusMessage.parameters = device.connected ? ((int)BririTixServiceStatus.CONNECTED).ToString() : ((int)BririTixServiceStatus.DISCONNECTED).ToString();
                            logger.Debug("server_ClientMessage send " + client.Client.Handle + " statusMessage => " + statusMessage.export().Replace('\0', '?'));
                            server.sendTo(client, statusMessage.export(), true);
                            break;
                        case BririTixServiceInMessageType.GET_VERSION:
                            OutMessage versionMessage = new OutMessage(BririTixServiceOutMessageType.VERSION);
                            // Replies with the version number of the executing assembly.
                            versionMessage.parameters = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                            server.sendTo(client, versionMessage.export(), true);
                            break;
                        case BririTixServiceInMessageType.GET_CALIBRATION:
                            OutMessage calibrationMessage = new OutMessage(BririTixServiceOutMessageType.CALIBRATION);
                            calibrationMessage.parameters = device.calibration.export();
                            logger.Debug("sending calibration => " + calibrationMessage.export());
                            server.sendTo(client, calibrationMessage.export(), true);
                            break;
                        // Parameters are colon-separated. A payload that starts with "14:" and
                        // holds exactly three colons, such as "14:a:b:c", is treated as a restore:
                        // no backup is taken and no file is written, so only the in-memory
                        // calibration changes before clients are notified.
                        case BririTixServiceInMessageType.SET_CALIBRATION:
                            bool restoring = false;
                            // Counts the colons by comparing the length with and without them:
                            // "14:a:b:c" is 8 characters long and 5 without colons, which gives 3.
                            int totalParams = inMessage.parameters.Length - (inMessage.parameters.Replace(":", "")).Length;
                            if (inMessage.parameters.Substring(0, 3) == "14:" && totalParams == 3)
                            {
                                restoring = true;
                            }

                            // The backup moves the current file aside, so it must run before
                            // toFile writes; otherwise the dated copy would hold the new values.
                            if(!restoring)
                                backupCalibration();

                            logger.Debug("Importing calibration : " + inMessage.parameters);
                            device.calibration.import(inMessage.parameters);
                            if (!restoring)
                            {
                                // Written to both places so the backup directory keeps a copy of
                                // the latest calibration.
                                device.calibration.toFile(BririTixService.CALIBRATION_DIR + "/" + BririTixService.CALIBRATION_FILE + "." + BririTixService.CALIBRATION_EXT);
                                device.calibration.toFile(BririTixService.BACKUP_DIR + "/" + BririTixService.CALIBRATION_FILE + "." + BririTixService.CALIBRATION_EXT);
                            }
                            // Broadcast to every client, the sender included, so all clients see
                            // the same calibration.
                            notifyCalibration();
                            break;
                        // Only raises Shutdown; stopping the service is left to whatever handles
                        // that event.
                        case BririTixServiceInMessageType.CLOSE_APP:
                            if (Shutdown != null)
                                Shutdown();
                            break;
                        // Loads from the path the client supplies, then takes the same backup,
                        // save and notify steps as a non-restoring SET_CALIBRATION.
                        case BririTixServiceInMessageType.LOAD_CALIBRATION_FILE:
                            backupCalibration();
                            logger.Debug("Loading calibration File : " + inMessage.parameters);
                            device.calibration.load(inMessage.parameters);
                            device.calibration.toFile(BririTixService.CALIBRATION_DIR + "/" + BririTixService.CALIBRATION_FILE + "." + BririTixService.CALIBRATION_EXT);
                            device.calibration.toFile(BririTixService.BACKUP_DIR + "/" + BririTixService.CALIBRATION_FILE + "." + BririTixService.CALIBRATION_EXT);
                            notifyCalibration();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Moves calibration/calibration.xml to a dated name in the same directory and copies it to
        /// a dated name in the backup directory. Names take the form calibration-Y-M-D.xml, with
        /// month and day unpadded. If that name exists, the first free -1, -2 and so on suffix is
        /// used, so with the base and -1 both taken the file becomes calibration-Y-M-D-2.xml.
        /// </summary>
        private void backupCalibration()
        {
            string currentCalibrationPath = BririTixService.CALIBRATION_DIR + "/" + BririTixService.CALIBRATION_FILE + "-" + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day;
            string currentCalibrationBackupFile = currentCalibrationPath + "." + BririTixService.CALIBRATION_EXT;
            string appCalibrationPath = BririTixService.BACKUP_DIR + "/" + BririTixService.CALIBRATION_FILE + "-" + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day;
            string appCalibrationBackupFile = appCalibrationPath + "." + BririTixService.CALIBRATION_EXT;
            if (File.Exists(currentCalibrationBackupFile))
            {
                int i = 1;
                while (File.Exists(currentCalibrationPath + "-" + i.ToString("G", CultureInfo.InvariantCulture) + "." + BririTixService.CALIBRATION_EXT)) { i++; }
                currentCalibrationBackupFile = currentCalibrationPath + "-" + i.ToString("G", CultureInfo.InvariantCulture) + "." + BririTixService.CALIBRATION_EXT;
            }
            if (File.Exists(appCalibrationBackupFile))
            {
                int i = 1;
                while (File.Exists(appCalibrationPath + "-" + i.ToString("G", CultureInfo.InvariantCulture) + "." + BririTixService.CALIBRATION_EXT)) { i++; }
                appCalibrationBackupFile = appCalibrationPath + "-" + i.ToString("G", CultureInfo.InvariantCulture) + "." + BririTixService.CALIBRATION_EXT;
            }
            // The copy runs before the move because the move removes the source. If the current
            // file is missing, Copy throws, nothing is moved and the failure is only logged, so
            // callers go on to write new files.
            try
            {
                Directory.CreateDirectory(BririTixService.BACKUP_DIR);
                File.Copy(BririTixService.CALIBRATION_DIR + "/" + BririTixService.CALIBRATION_FILE + "." + BririTixService.CALIBRATION_EXT, appCalibrationBackupFile, true);
                File.Move(BririTixService.CALIBRATION_DIR + "/" + BririTixService.CALIBRATION_FILE + "." + BririTixService.CALIBRATION_EXT, currentCalibrationBackupFile);
            }
            catch (Exception e)
            {
                logger.Error("Calibration file couldn't be backed up:" + e.Message);
            }
        }

        /// <summary>
        /// Sends the current calibration to all clients after each calibration change.
        /// </summary>
        protected void notifyCalibration()
        {
            OutMessage calibrationMessage = new OutMessage(BririTixServiceOutMessageType.CALIBRATION);
            calibrationMessage.parameters = device.calibration.export();
            logger.Debug("notify all of calibration change => " + calibrationMessage.export());
            server.sendToAll(calibrationMessage.export(), true);
        }

        private void _startService()
        {
            _start();
        }

        /// <summary>
        /// Runs on the service thread and returns at once if the service is already running.
        /// Otherwise it builds and wires the device, loads the calibration and starts the server,
        /// and marks the service running only if the server started.
        /// </summary>
        private bool _start()
        {
            if (_isRunning) return _isRunning;

            logger.Info("Service is Starting");
            device = new BririTixDevice();
            // Raw packets are averaged over the last five before clients see them.
            device.addProcessor(new RunningAverageDataProcessor(5));
            device.Recalibrate += device_Recalibrate;

            // These handlers are attached after the device has already tried to connect in its
            // constructor. GET_STATUS reads connected directly and does not depend on them.
            device.Connect += device_Connect;
            device.Disconnect += device_Disconnect;
            device.ReadData += device_ReadData;
            // A failed load is only logged, and the service carries on with the calibration the
            // device was created with.
            if (!device.calibration.load(BririTixService.CALIBRATION_DIR + "/" + BririTixService.CALIBRATION_FILE + "." + BririTixService.CALIBRATION_EXT))
            {
                logger.Error("Calibration file can't be loaded");
            }

            server = new SocketBroadcaster(BririTixService.SERVICE_PORT);
            // The handlers are attached before start so that no client event is missed.
            server.ClientConnect += server_ClientConnect;
            server.ClientDisconnect += server_ClientDisconnect;
            server.ClientMessage += server_ClientMessage;

            if (!server.start())
            {
                logger.Debug("Server was attempted to be started but wasnt started");
            }
            else
            {
                _isRunning = true;
            };
            return _isRunning;
        }

        private void server_ClientDisconnect(SocketBroadcaster source, TcpClient client, string message)
        {
            logger.Debug("server_ClientDisconnect " + (client.Client.Handle));
        }

        private void server_ClientConnect(SocketBroadcaster source, TcpClient client, string message)
        {
            logger.Debug("server_ClientConnect " + (client.Client.Handle));
        }

        private void _stopService()
        {
            _stop();
        }

        private void _stop()
        {
            // A start whose server failed has created the device too, so that is stopped as well.
            if (!_isRunning && device == null) return;

            logger.Info("Service is stopping...");
            // Handlers are detached first so that events from the server's stop, and the
            // Disconnect that the device's destroy raises, do not reach this service.
            if (server != null)
            {
                server.ClientConnect -= server_ClientConnect;
                server.ClientDisconnect -= server_ClientDisconnect;
                server.ClientMessage -= server_ClientMessage;
                server.stop();
                // Cleared so that device_ReadData, which may still run on a timer tick, finds null
                // and sends nothing.
                server = null;
            }

            if (device != null)
            {
                device.Connect -= device_Connect;
                device.Disconnect -= device_Disconnect;
                device.ReadData -= device_ReadData;

                device.destroy();
                device = null;
            }
            _isRunning = false;
        }
    }
}
