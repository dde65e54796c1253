/*
 * Connects to the service through an AsyncStringClient on BririTixService.SERVICE_PORT and turns
 * its text messages into state and events. Each received message is parsed as an OutMessage and
 * dispatched by type. Data updates the processed packet, status toggles the device-connected flag,
 * and calibration updates the calibration object that the processed packet shares. Connection
 * state is tracked at two levels, the service link and the device behind it, and events fire only
 * when either one changes. Outgoing requests are InMessages sent as text ending in the message
 * delimiter.
 */
using System;
using System.Net.Sockets;
using System.Timers;

using System.Diagnostics;

using library.briritix.messages;

namespace library.briritix
{
    public class BririTixClient : IDisposable
    {
        public delegate void BririTixEvent(BririTixClient briritix);
        public event BririTixEvent Connect;
        public event BririTixEvent Disconnect;
        public event BririTixEvent ServiceConnect;
        public event BririTixEvent ServiceDisconnect;
        public event BririTixEvent NewData;


        protected library.sockets.AsyncStringClient service;
        protected bool _serviceConnected;
        protected bool _briritixConnected;
        /// <summary>
        /// True only when the socket client exists and reports a connection, the service has
        /// signalled connect, and the last status said the device is connected. After Dispose the
        /// null service makes it false.
        /// </summary>
        public bool connected
        {
            get
            {
                return ((service != null) && service.connected && _serviceConnected && _briritixConnected);
            }
        }

        protected BririTixCalibration calibration = new BririTixCalibration();



        public String lastMessage;
        public library.briritix.data.BririTixDataPacket processed;
        private BririTixStreamType streamType;

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public BririTixClient()
        {

            // processed and the CALIBRATION handler share one BririTixCalibration instance, so
            // calibration messages change it in place for the packet.
            processed = new library.briritix.data.BririTixDataPacket();
            processed.calibration = calibration;
            service = new library.sockets.AsyncStringClient(BririTixService.SERVICE_PORT);
            service.Connect += service_Connect;
            service.Disconnect += service_Disconnect;
            service.DataReceived += service_DataReceived;
            // Handlers are attached before start, so callbacks raised once the client runs reach
            // this object.
            service.start();

            
        }

        /// <summary>
        /// lastMessage is set only after the OutMessage constructor accepts the text. A message
        /// that fails to parse is logged and leaves lastMessage and all other state as they were.
        /// </summary>
        protected void service_DataReceived(string message)
        {
            try
            {
                OutMessage outMessage = new OutMessage(message);
                lastMessage = message;
                handleMessage(outMessage);
            }
            catch (Exception e)
            {
                logger.Debug("service_DataReceived " + e.Message + " - "+e.ToString());
            }
        }

        protected void handleMessage(OutMessage message)
        {
            try
            {
                switch (message.type)
                {
                    case BririTixServiceOutMessageType.DATA:
                        processed.import(message.parameters);
                        if (NewData != null)
                            NewData(this);
                        break;
                    // Only the exact integer text of CONNECTED counts as connected; any other
                    // status value is treated as disconnected. Events fire only on a change, so
                    // repeated identical status replies raise nothing.
                    case BririTixServiceOutMessageType.STATUS:
                        if (message.parameters.Equals(((int)BririTixDeviceStatus.CONNECTED).ToString()))
                        {
                            if (!_briritixConnected)
                            {
                                _briritixConnected = true;
                                if (Connect != null) Connect(this);
                            }
                        }
                        else
                        {
                            if (_briritixConnected)
                            {
                                _briritixConnected = false;
                                if (Disconnect != null) Disconnect(this);
                            }
                        }
                        break;
                    // Replies to requestCalibration carry the id:min:rest:max text that
                    // BririTixCalibration.import reads.
                    case BririTixServiceOutMessageType.CALIBRATION:
                        calibration.import(message.parameters);
                        break;
                    default:
                        // The end delimiter is replaced with '?' so that it shows as a visible
                        // character in the log.
                        logger.Debug("other message " + message.ToString().Replace(OutMessage.MESSAGE_END_DELIM, '?'));
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Debug("handleMessage " + e.Message + " - " + e.ToString());
            }
        }



        /// <summary>
        /// Losing the service also clears the device flag, and Disconnect is raised before
        /// ServiceDisconnect.
        /// </summary>
        protected void service_Disconnect()
        {
            if (_briritixConnected)
            {
                _briritixConnected = false;
                if (Disconnect != null) Disconnect(this);
            }
            if (_serviceConnected)
            {
                _serviceConnected = false;
                if (ServiceDisconnect != null) ServiceDisconnect(this);
            }
        }
        /// <summary>
        /// A status request goes out on every connect, even when the flag was already set, so the
        /// device state is refreshed from the service's STATUS reply.
        /// </summary>
        protected void service_Connect()
        {
            if (!_serviceConnected)
            {
                _serviceConnected = true;
                if (ServiceConnect != null) ServiceConnect(this);
            }
            requestStatus();
        }


        private void send(InMessage message)
        {
            // The appended end delimiter marks where each message ends on the stream.
            service.send(message.export() + InMessage.MESSAGE_END_DELIM);
        }




        public void sendLeds(BririTixLEDConfiguration leds)
        {
            InMessage message = new InMessage(BririTixServiceInMessageType.SET_LED);
            message.parameters = leds.export();
            send(message);
        }

        public void requestStatus()
        {
            InMessage message = new InMessage(BririTixServiceInMessageType.GET_STATUS);
            send(message);
        }

        public void requestCalibration()
        {
            InMessage message = new InMessage(BririTixServiceInMessageType.GET_CALIBRATION);
            send(message);
        }

        public void loadCalibrationFile(String filename)
        {
            InMessage message = new InMessage(BririTixServiceInMessageType.LOAD_CALIBRATION_FILE);
            message.parameters = filename;
            send(message);
        }

        /// <summary>
        /// Handlers are removed before stop, so no event raised while the client shuts down reaches
        /// this object.
        /// </summary>
        public void Dispose()
        {
            service.Connect -= service_Connect;
            service.Disconnect -= service_Disconnect;
            service.DataReceived -= service_DataReceived;
            service.stop();
            service = null;
        }

    }
}
