/*
 * Checks AsyncStringClient against a plain TcpListener on the IPv6 loopback. The listener accepts
 * the client and sends one message in two writes 200 ms apart, and the test expects a single
 * DataReceived event with the joined text.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using library.sockets;
using Xunit;

namespace library.tests
{
    public class SocketTests
    {
        [Fact]
        public void clientReachesItsHostAndRaisesASplitMessageWhole()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the client.
            TcpListener listener = new TcpListener(IPAddress.IPv6Loopback, 0);
            listener.Start();
            IAsyncResult accepted = listener.BeginAcceptSocket(null, null);
            AsyncStringClient client = new AsyncStringClient(IPAddress.IPv6Loopback.ToString(), ((IPEndPoint)listener.LocalEndpoint).Port);
            BlockingCollection<string> received = new BlockingCollection<string>();
            client.DataReceived += (message) => received.Add(message);
            client.start();
            try
            {
                Assert.True(accepted.AsyncWaitHandle.WaitOne(10000));
                Socket peer = listener.EndAcceptSocket(accepted);
                peer.Send(Encoding.ASCII.GetBytes("2|"));
                Thread.Sleep(200);
                // The NUL byte ends the message, and the raised text 2|1 leaves it out.
                peer.Send(Encoding.ASCII.GetBytes("1\0"));
                string message;
                Assert.True(received.TryTake(out message, 10000));
                Assert.Equal("2|1", message);
            }
            finally
            {
                // Runs even when an assertion fails, so the client and the listener stop.
                client.stop();
                listener.Stop();
            }
        }
    }
}
