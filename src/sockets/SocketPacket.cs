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

        /// <summary>
        /// Takes the gathered text up to and including the last separator: the whole messages.
        /// The rest stays in sb for the next receive.
        /// </summary>
        public string takeWhole(char separator)
        {
            string text = sb.ToString();
            int end = text.LastIndexOf(separator) + 1;
            sb.Remove(0, end);
            return text.Substring(0, end);
        }
    }
}
