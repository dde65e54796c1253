namespace library.sockets
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// TCP server on the loopback address: accepts any number of clients, raises each one's text
    /// as its messages, ended by '\0', come whole, and sends such messages to one client or to all.
    /// </summary>
    public class SocketBroadcaster
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const char SEPARATOR = '\0';

        public delegate void SocketBroadcasterEvent(SocketBroadcaster source, TcpClient client, string message);
        public event SocketBroadcasterEvent ClientConnect;
        public event SocketBroadcasterEvent ClientDisconnect;
        public event SocketBroadcasterEvent ClientMessage;

        private int _port;
        private TcpListener listener;
        private List<TcpClient> clients = new List<TcpClient>();

        public SocketBroadcaster(int port)
        {
            _port = port;
        }

        public bool start()
        {
            try
            {
                listener = new TcpListener(IPAddress.Loopback, _port);
                listener.Start();
                listener.BeginAcceptTcpClient(new AsyncCallback(accept), listener);
                return true;
            }
            catch (Exception ex)
            {
                logger.Debug("start " + ex.Message + " - " + ex.ToString());
                return false;
            }
        }

        public void stop()
        {
            try
            {
                listener.Stop();
            }
            catch (Exception ex)
            {
                logger.Debug("stop " + ex.Message + " - " + ex.ToString());
            }
            foreach (TcpClient client in connected())
            {
                drop(client);
            }
        }

        private void accept(IAsyncResult asyn)
        {
            TcpClient client;
            try
            {
                client = ((TcpListener)asyn.AsyncState).EndAcceptTcpClient(asyn);
                listener.BeginAcceptTcpClient(new AsyncCallback(accept), listener);
            }
            catch (Exception ex)
            {
                // The listener was stopped.
                logger.Debug("accept " + ex.Message);
                return;
            }
            lock (clients)
            {
                clients.Add(client);
            }
            raise(ClientConnect, client, "");
            receive(new SocketPacket(client.Client), client);
        }

        private void receive(SocketPacket packet, TcpClient client)
        {
            try
            {
                packet.client.BeginReceive(packet.data, 0, packet.data.Length, SocketFlags.None, new AsyncCallback(received), new object[] { packet, client });
            }
            catch (Exception ex)
            {
                logger.Debug("receive " + ex.Message);
                drop(client);
            }
        }

        private void received(IAsyncResult asyn)
        {
            object[] state = (object[])asyn.AsyncState;
            SocketPacket packet = (SocketPacket)state[0];
            TcpClient client = (TcpClient)state[1];
            int count = 0;
            try
            {
                count = packet.client.EndReceive(asyn);
            }
            catch (Exception ex)
            {
                logger.Debug("received " + ex.Message);
            }
            if (count <= 0)
            {
                drop(client);
                return;
            }
            // Only whole messages are raised; the text after the last separator waits in the packet
            // for the rest of its message.
            packet.sb.Append(Encoding.ASCII.GetString(packet.data, 0, count));
            string whole = packet.takeWhole(SEPARATOR);
            if (whole.Length > 0) raise(ClientMessage, client, whole);
            receive(packet, client);
        }

        private void raise(SocketBroadcasterEvent handler, TcpClient client, string message)
        {
            try
            {
                if (handler != null) handler(this, client, message);
            }
            catch (Exception ex)
            {
                logger.Debug("handler " + ex.Message + " - " + ex.ToString());
            }
        }

        /// <summary>
        /// Closes the client and raises ClientDisconnect, once per client.
        /// </summary>
        private void drop(TcpClient client)
        {
            lock (clients)
            {
                if (!clients.Remove(client)) return;
            }
            raise(ClientDisconnect, client, "");
            client.Close();
        }

        /// <summary>
        /// wait: true sends before returning; false sends asynchronously.
        /// </summary>
        public void sendTo(TcpClient client, string message, bool wait = false)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(message + SEPARATOR);
            try
            {
                if (wait)
                {
                    client.Client.Send(bytes);
                }
                else
                {
                    client.Client.BeginSend(bytes, 0, bytes.Length, SocketFlags.None, new AsyncCallback(sent), client);
                }
            }
            catch (Exception ex)
            {
                logger.Debug("sendTo " + ex.Message);
                drop(client);
            }
        }

        private void sent(IAsyncResult asyn)
        {
            TcpClient client = (TcpClient)asyn.AsyncState;
            try
            {
                client.Client.EndSend(asyn);
            }
            catch (Exception ex)
            {
                logger.Debug("sent " + ex.Message);
                drop(client);
            }
        }

        private TcpClient[] connected()
        {
            lock (clients)
            {
                return clients.ToArray();
            }
        }

        public void sendToAll(string message, bool wait = false)
        {
            foreach (TcpClient client in connected())
            {
                sendTo(client, message, wait);
            }
        }
    }
}
