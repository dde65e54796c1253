namespace library.sockets
{
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// State of one receive: the socket, the buffer it reads into and the text gathered so far.
    /// </summary>
    public class SocketPacket
    {
        public Socket client;
        public byte[] data = new byte[1024];
        public StringBuilder sb = new StringBuilder();

        public SocketPacket(Socket client)
        {
            this.client = client;
        }
    }
}
