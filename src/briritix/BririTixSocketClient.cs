/*
 * Pairs a socket with its stream type and only holds data.
 */
using System.Net.Sockets;

namespace library.briritix
{
    public class BririTixSocketClient
    {
        public Socket client;
        public BririTixStreamType type;
        
        public BririTixSocketClient(Socket socketClient)
        {
            this.client = socketClient;
        }
    }
}
