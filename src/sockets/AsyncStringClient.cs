/*
 * Keeps a TCP connection to one host and port on a background thread and turns its ASCII byte
 * stream into separator-delimited string messages. After start(), runClient loops: connect()
 * blocks on connectDone until the connect callback or stop() signals, then receive() posts a read
 * and blocks on receiveDone until server_receive has handled a whole batch. Text is split on
 * separator, with any unfinished tail kept for the next batch, and each nonempty message goes out
 * through DataReceived. Connect and Disconnect fire on changes of _connected; stop() or Dispose()
 * clears _running and sets both events.
 */
namespace library.sockets
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    public class AsyncStringClient : IDisposable
    {
        /// <summary>
        /// No method rethrows what it catches; all but send log the exception here at Debug level,
        /// so failures show only in the log.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        const int TIMEOUT_RECEIVE = 250;
        const int TIMEOUT_SEND = 250;
        const int DELAY_CONNECT = 1000;

        protected Socket server;
        protected Thread appThread;

        /// <summary>
        /// True between raising Connect and raising Disconnect, so each event fires once per
        /// connection even though connect() runs on every loop pass.
        /// </summary>
        private bool _connected = false;
        /// <summary>
        /// Loop flag for runClient; cleared by stop(), disconnect() and Dispose, after which the
        /// loop ends at its next check.
        /// </summary>
        private bool _running = false;
        private bool _disposed = false;
        /// <summary>
        /// Defaults to the NUL character; server_receive reads it for each batch, so a change
        /// applies from the next batch on.
        /// </summary>
        private char _separator = '\0';
        /// <summary>
        /// Text after the last separator of a batch: the start of a message whose end is still to
        /// come.
        /// </summary>
        private string _pending = string.Empty;

        protected string _host = string.Empty;
        protected int _port = 0;
        protected int _delay = 0;
        protected int _timeout = 0;

        /// <summary>
        /// The client thread resets one of these, starts the async call and waits on it; the
        /// callback or stop() sets it to release the thread.
        /// </summary>
        protected ManualResetEvent connectDone = new ManualResetEvent(false);
        protected ManualResetEvent sendDone = new ManualResetEvent(false);
        protected ManualResetEvent receiveDone = new ManualResetEvent(false);

        public delegate void ConnectionEvent();
        public event ConnectionEvent Connect;
        public event ConnectionEvent Disconnect;
        public delegate void MessageEvent(string message);
        public event MessageEvent DataReceived;

        public char separator { get { return _separator; } set { _separator = value; } }

        /// <summary>
        /// Asks the socket itself rather than _connected, so it turns false as soon as disconnect()
        /// nulls server.
        /// </summary>
        public bool connected { get { return this.server != null && this.server.Connected; } }

        public AsyncStringClient(int port)
            : this("localhost", port)
        {
        }

        /// <summary>
        /// Only stores the endpoint; the DNS lookup and connecting happen on the client thread
        /// after start().
        /// </summary>
        public AsyncStringClient(string host, int port)
        {
            _host = host;
            _port = port;
        }

        /// <summary>
        /// Runs only if Dispose() was not called; this path neither joins the thread nor disposes
        /// the socket.
        /// </summary>
        ~AsyncStringClient()
        {
            _running = false;
            Dispose(false);
        }

        /// <summary>
        /// appThread is never cleared, so only the first call starts a thread; later calls, even
        /// after stop(), do nothing.
        /// </summary>
        public void start()
        {
            try
            {
                if (this.appThread == null)
                {
                    _running = true;
                    this.appThread = new Thread(new ThreadStart(runClient));
                    this.appThread.Start();
                }
            }
            catch (Exception ex)
            {
                logger.Debug("start " + ex.Message + " - " + ex.ToString());
            }
        }

        /// <summary>
        /// _running is cleared first so the loop starts no further pass, then both events are set
        /// to release whichever wait the thread is in, and Join waits for runClient to return.
        /// Called before start(), Join on a null thread throws and is only logged.
        /// </summary>
        public void stop()
        {
            try
            {
                _running = false;
                this.connectDone.Set();
                this.receiveDone.Set();
                this.appThread.Join();
            }
            catch (Exception ex)
            {
                logger.Debug("stop " + ex.Message + " - " + ex.ToString());
            }
        }

        /// <summary>
        /// Each pass handles at most one received batch: connect() returns at once while the socket
        /// is connected, then receive() blocks until that batch is done. Sleep(10) spaces out the
        /// passes.
        /// </summary>
        protected void runClient()
        {
            try
            {
                while (_running == true)
                {
                    this.connect();

                    if (_running == true)
                    {
                        this.receive();
                    }

                    Thread.Sleep(10);
                }
            }
            catch (Exception ex)
            {
                logger.Debug("runClient " + ex.Message + " - " + ex.ToString());
            }
        }

        /// <summary>
        /// Resets receiveDone before posting the read so a signal left from an earlier batch cannot
        /// release the wait early.
        /// </summary>
        public void receive()
        {
            SocketPacket packet = null;

            try
            {
                packet = new SocketPacket(server);

                this.receiveDone.Reset();

                server.BeginReceive(packet.data, 0, packet.data.Length, 0, new AsyncCallback(server_receive), packet);

                if (this.receiveDone.WaitOne() == false)
                {
                    logger.Debug("timed out receive");
                }
            }
            catch (Exception ex)
            {
                logger.Debug("receive " + ex.Message + " - " + ex.ToString());
            }
            finally
            {
                packet = null;
            }
        }

        /// <summary>
        /// The same packet goes to each chained read, so its builder collects every chunk until
        /// Available reports nothing more queued.
        /// </summary>
        protected void server_receive(IAsyncResult asyn)
        {
            bool _socket_dead = false;
            SocketPacket packet = null;

            try
            {
                packet = (SocketPacket)asyn.AsyncState;

                string data = string.Empty;
                int count = packet.client.EndReceive(asyn);
                // A receive of nothing means the service closed the connection.
                if (count == 0) throw new SocketException((int)SocketError.ConnectionReset);

                packet.sb.Append(ASCIIEncoding.ASCII.GetString(packet.data, 0, count));

                if (packet.client.Available != 0)
                {
                    server.BeginReceive(packet.data, 0, packet.data.Length, 0, new AsyncCallback(server_receive), packet);
                }
                else
                {
                    // With separator '\n', _pending empty and a batch "ab\ncd\nef", the last
                    // separator is at index 5, so _pending becomes "ef" and data "ab\ncd\n", whose
                    // split raises "ab" and "cd" and skips the trailing empty piece. A batch with
                    // no separator moves wholly into _pending.
                    data = _pending + packet.sb.ToString();
                    _pending = data.Substring(data.LastIndexOf(_separator) + 1);
                    data = data.Substring(0, data.Length - _pending.Length);

                    // data always ends with a separator when nonempty, so length 1 can only be a
                    // lone separator, which holds no message.
                    if (data.Length > 1)
                    {
                        foreach (string msg in data.Split(_separator))
                        {
                            if (this.DataReceived != null && msg != null && msg.Length > 0)
                            {
                                // Handlers run inside the receive callback while the client thread
                                // still waits in receive(), so a slow handler delays the next
                                // read.
                                this.DataReceived(msg);
                            }
                        }
                    }

                    packet.client = null;
                    packet.sb.Clear();
                    packet.sb = null;
                    packet = null;

                    // Set only after every message of the batch is raised, releasing receive() for
                    // the next loop pass.
                    this.receiveDone.Set();
                }
            }
            catch (SocketException ex)
            {
                _socket_dead = true;
                logger.Debug("server_receive " + ex.Message + " - " + ex.ToString());
            }
            catch (Exception ex)
            {
                _socket_dead = true;
                logger.Debug("server_receive " + ex.Message + " - " + ex.ToString());
            }
            finally
            {
                // The socket is disposed, and Disconnect is raised only if Connect was raised
                // before. disconnect() then clears _running and receive() is released, so runClient
                // leaves its loop and does not reconnect.
                if (_socket_dead == true)
                {
                    logger.Debug("socket is dead");
                    
                    packet.client.Dispose();
                    packet.client = null;
                    packet = null;

                    if (this._connected == true)
                    {
                        this._connected = false;
                        if (this.Disconnect != null)
                        {
                            this.Disconnect();
                        }
                    }

                    this.disconnect();
                    this.receiveDone.Set();
                }
            }
        }

        public void connect()
        {
            if (connected == true) return;

            try
            {
                // The first IPv4 address of _host, or its first address if it has no IPv4 one.
                IPAddress remoteHost = Dns.GetHostAddresses(_host).OrderBy(address => address.AddressFamily != AddressFamily.InterNetwork).First();
                IPEndPoint remoteEndPoint = new IPEndPoint(remoteHost, _port);

                if (Socket.OSSupportsIPv6 == true && remoteHost.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    this.server = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                }
                else
                {
                    this.server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                }

                // Reset so a signal from stop() or an earlier attempt does not end the wait before
                // this attempt completes.
                this.connectDone.Reset();

                this.server.BeginConnect(remoteEndPoint, new AsyncCallback(server_connect), this.server);

                // Waits with no timeout. It is released by server_connect once the attempt ends,
                // or by stop().
                this.connectDone.WaitOne();

                // A refused or failed attempt, or stop(), leaves the socket unconnected: it is
                // dropped, and runClient tries again DELAY_CONNECT ms later, or stops at stop().
                if (this.server.Connected == false)
                {
                    this.server.Dispose();
                    // Reset again so the signal that just fired does not end the DELAY_CONNECT
                    // wait at once; stop() can still cut it short.
                    this.connectDone.Reset();
                    this.connectDone.WaitOne(DELAY_CONNECT);
                    return;
                }

                if (this._connected == false)
                {
                    this._connected = true;
                    if (this.Connect != null)
                    {
                        this.Connect();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Debug("connect " + ex.Message + " - " + ex.ToString());
            }
        }

        /// <summary>
        /// Sets connectDone on success and failure alike; connect() tells them apart by
        /// server.Connected.
        /// </summary>
        protected void server_connect(IAsyncResult asyn)
        {
            try
            {
                Socket s = (Socket)asyn.AsyncState;

                s.EndConnect(asyn);

                this.connectDone.Set();
            }
            catch (Exception ex)
            {
                logger.Debug("server_connect " + ex.Message + " - " + ex.ToString());
                this.connectDone.Set();
            }
        }

        /// <summary>
        /// A second call returns at once because server is null. No event is raised here;
        /// server_receive raises Disconnect before calling this.
        /// </summary>
        public void disconnect()
        {
            try
            {
                if (this.server == null) return;

                this.server.Dispose();
                _running = false;

                this.server = null;
            }
            catch (Exception ex)
            {
                logger.Debug("disconnect " + ex.Message + " - " + ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the caller's thread, not the client thread, and sends the text as given, adding
        /// no separator.
        /// </summary>
        public void send(string message)
        {
            bool _error = false;

            try
            {
                // Sends synchronously as ASCII. A failure on a connection closes the socket and
                // stops the loop without reaching the caller; before one, the message is dropped.
                byte[] sendBuf = System.Text.Encoding.ASCII.GetBytes(message);

                server.Send(sendBuf, 0, sendBuf.Length, 0);
            }
            catch
            {
                _error = true;
            }
            finally
            {
                // This path raises no Disconnect event and leaves _connected set.
                if (_error == true && this._connected == true)
                {
                    this.disconnect();
                }
            }
        }

        protected void server_send(IAsyncResult asyn)
        {
            try
            {
                Socket s = (Socket)asyn.AsyncState;
                s.EndSend(asyn);

                this.sendDone.Set();
            }
            catch (Exception ex)
            {
                logger.Debug("server_send " + ex.Message + " - " + ex.ToString());
            }
        }

        /// <summary>
        /// The finalizer is suppressed because Dispose(true) has already stopped the thread and
        /// disposed the socket.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path stops the thread and disposes the socket; _running is cleared on
        /// every call.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _running = false;
                        
            if (!this._disposed)
            {
                if (disposing)
                {
                    // stop() runs first so the client thread has left its loop before the socket
                    // it reads from is disposed.
                    this.stop();
                }

                if (disposing && this.server != null)
                {
                    this.server.Dispose();
                }

                this.server = null;
                this._disposed = true;
            }
        }
    }
}
