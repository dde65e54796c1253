using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using System.Collections.Generic;
using System.Threading;

using System.Diagnostics;

using library.briritix.messages;

namespace library.briritix
{
    /// <summary>
    /// Earlier socket client. It queues outgoing messages and sends one every TIMER_SEND ms, and it
    /// retries the connection every TIMER_CONNECT ms.
    /// </summary>
    public class BririTixClientOld
    {
        /// <summary>
        /// The handlers take a BririTixClient, not this class, so ServiceConnect and
        /// ServiceDisconnect are raised with null in this class.
        /// </summary>
        public delegate void BririTixEvent(BririTixClient briritix);
        public event BririTixEvent Connect;
        public event BririTixEvent Disconnect;
        public event BririTixEvent ServiceConnect;
        public event BririTixEvent ServiceDisconnect;
        public event BririTixEvent NewData;

        private const int TIMER_CONNECT = 1000;
        private const int TIMER_SEND = 100;
        private const int BUFFER_SIZE = 1024;

        private System.Timers.Timer connectTimer;
        private System.Timers.Timer sendTimer;

        private IPAddress[] ipAddresses;
        private IPEndPoint ipEnd;
        private Socket service;

        private List<InMessage> messageQueue = new List<InMessage>();

        private bool _connectingService;
        private bool _serviceConnected;
        private bool _initialized;
        private bool _connected;
        public bool connected
        {
            // service is null after disconnect() until init() runs again.
            get
            {
                Socket socket = service;
                return (socket != null && socket.Connected && _connected);
            }
        }
        private BririTixStreamType streamType;


        public library.briritix.data.BririTixRawDataPacket raw = new data.BririTixRawDataPacket();
        public library.briritix.data.BririTixDataPacket processed = new data.BririTixDataPacket();


        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public BririTixClientOld()
        {
            // service event handlers, added once: init() runs again after each failed connect
            ServiceConnect += new BririTixEvent(BririTixClient_ServiceConnect);
            ServiceDisconnect += new BririTixEvent(BririTixClient_ServiceDisconnect);
            init();
        }

        protected void init()
        {
            // init() runs again after a failed connect, because disconnect() clears _initialized.
            if (!_initialized)
            {
                // create the socket
                ipAddresses = Dns.GetHostAddresses("localhost");
                // The socket is InterNetwork, so the first IPv4 address of localhost is used.
                ipEnd = new IPEndPoint(Array.Find(ipAddresses, address => address.AddressFamily == AddressFamily.InterNetwork), BririTixService.SERVICE_PORT);
                service = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Stream,
                    ProtocolType.IP);

                // timer that attempts to connect to the service
                connectTimer = new System.Timers.Timer(TIMER_CONNECT);
                connectTimer.Elapsed += connectTimer_Elapsed;

                // timers that handle how we send data
                
                sendTimer = new System.Timers.Timer(TIMER_SEND);
                sendTimer.Elapsed += sendTimer_Elapsed;

                _connected = false;
                _serviceConnected = false;
                _connectingService = false;



                // start trying to connect
                attemptConnect();
                _initialized = true;
            }


        }


        private void sendTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            sendQueue();
        }

        protected void sendQueue()
        {
            try
            {
                lock (messageQueue)
                {
                    // if messages are queued, send the first one out
                    if (messageQueue.Count > 0 && service.Connected && _serviceConnected)
                    {
                        InMessage message = messageQueue[0];
                        byte[] byData = System.Text.Encoding.ASCII.GetBytes(message.export() + InMessage.MESSAGE_END_DELIM);
                        service.BeginSend(byData, 0, byData.Length, SocketFlags.None, new AsyncCallback(service_send), service);
                        // Removed once the send has started, so one that fails to start is tried again.
                        messageQueue.RemoveAt(0);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Debug("sendQueue Exception " + e.Message);
            }
        }



        // attempts to connect to the briritix service
        protected void attemptConnect()
        {
            if (!_connectingService && !_serviceConnected)
            {
                _connectingService = true;
                connectTimer.Start();
            }
        }
        protected void connectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            connect();
        }
        // stop attempting to connect to service
        protected void endAttemptConnect()
        {
            if (_connectingService)
            {
                connectTimer.Stop();
                _connectingService = false;
            }
        }
        // handle connect; attempt to establish connection to service
        protected void connect()
        {
            try
            {
                // Connect blocks the timer thread. A failure rebuilds the whole socket, because a
                // socket whose connect has failed is not reused.
                service.Connect(ipEnd);
                if (service.Connected)
                {
                    listenForData(service);
                    // ServiceConnect stops the connect timer and starts the send timer.
                    if(!_serviceConnected)
                    {
                        _serviceConnected = true;
                        if (ServiceConnect != null) ServiceConnect(null);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Debug("connect Exception " + e.Message);
                logger.Debug("Lets try to reinitialize the client");
                // disconnect() stops connectTimer and init() starts it again, which keeps the
                // retry loop going.
                disconnect();
                init();
            }
        }
        
        // handle disconnect; stop the timers, close socket connection
        protected void disconnect()
        {
            // init() makes new timers.
            connectTimer.Dispose();
            sendTimer.Dispose();
            // Close and Dispose come before the null assignment, so the old socket is released
            // before init() creates a new one.
            service.Close();
            service.Dispose();
            service = null;
            _initialized = false;
        }



        // handles event caused by disconnect event from socket client
        // stops the send timer and restarts the attempt to connect timer
        protected void BririTixClient_ServiceDisconnect(BririTixClient briritix)
        {
            sendTimer.Stop();
            attemptConnect();
        }

        // handles event caused by connect event from socket client
        // restarts the send timer
        protected void BririTixClient_ServiceConnect(BririTixClient briritix)
        {
            endAttemptConnect();
            requestStatus();
            sendTimer.Start();
        }


        private void service_send(IAsyncResult ar)
        {
            try {
                service.EndSend(ar);
            }
            catch (Exception e)
            {
                logger.Debug("service_send Exception: "+e.Message);
            }
        }


        private void listenForData(Socket socket)
        {
            try
            {
                // Create the state object.
                library.sockets.SocketPacket packet = new library.sockets.SocketPacket(socket);

                socket.BeginReceive(packet.data, 0, packet.data.Length, SocketFlags.None, new AsyncCallback(service_receiveData), packet);
            }
            catch (Exception exc)
            {
                logger.Debug("listenForData Exception: "+exc.Message);
            }
        }



        // collect data received by the socket
        private void service_receiveData(IAsyncResult async)
        {
            try
            {
                library.sockets.SocketPacket packet = (library.sockets.SocketPacket)async.AsyncState;

                int count = packet.client.EndReceive(async);
                // Zero bytes means the service closed the connection. Each message ends with '\0';
                // the text after the last one stays in sb for the next receive.
                if (count > 0)
                {
                    packet.sb.Append(System.Text.Encoding.ASCII.GetString(packet.data, 0, count));
                    foreach (string message in packet.takeWhole(OutMessage.MESSAGE_END_DELIM).Split(OutMessage.MESSAGE_END_DELIM))
                    {
                        if (message.Length > 0) parseMessage(message);
                    }
                    packet.client.BeginReceive(packet.data, 0, packet.data.Length, SocketFlags.None, new AsyncCallback(service_receiveData), packet);

                }
                else
                    throw new SocketException((int)SocketError.ConnectionReset);

            }
            catch (Exception exc)
            {
                logger.Debug("service_receiveData Exception: "+exc.Message+" :: "+exc.ToString());
                // The service is gone: ServiceDisconnect starts the connect timer again.
                _serviceConnected = false;
                if (ServiceDisconnect != null) ServiceDisconnect(null);
            }
        }

        /// <summary>
        /// Returns false on parse failure.
        /// </summary>
        private bool parseMessage(String message)
        {
            bool success = true;
            try
            {
                OutMessage outMessage = new OutMessage(message);
                logger.Debug("parseMessage: " + outMessage.ToString().Replace(OutMessage.MESSAGE_END_DELIM, ' '));
                switch (outMessage.type)
                {
                    case BririTixServiceOutMessageType.DATA:
                        if (streamType == BririTixStreamType.RAW)
                            raw.import(outMessage.parameters);
                        else
                            processed.import(outMessage.parameters);
                        break;
                    case BririTixServiceOutMessageType.STATUS:
                        if (outMessage.parameters.Equals(((int)BririTixDeviceStatus.CONNECTED).ToString()))
                        {
                            if (!_connected)
                            {
                                _connected = true;
                                if (Connect != null) Connect(null);
                            }

                        }
                        else
                        {
                            if (_connected)
                            {
                                _connected = false;
                                if (Disconnect != null) Disconnect(null);
                            }
                        }
                        break;
                }
            }
            catch (Exception exc)
            {
                success = false;
                logger.Debug("parseMessage: " + exc.Message + " :: "+message);
            }
            return success;

        }


        private void receiveEvent_Completed(object sender, SocketAsyncEventArgs e)
        {
            logger.Debug("we have received some info from the client.. parse it");
        }



        private void send(InMessage message)
        {
            lock (messageQueue)
            {
                messageQueue.Add(message);
            }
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

    }
}
