/*
 * Integration tests that run the service in-process inside a temporary working folder seeded with
 * a default calibration file. The tests drive the service through raw string clients and the
 * higher-level client classes. The constructor creates the folder, makes it the current directory
 * and starts the service. Dispose stops every client opened by connect, stops the service,
 * restores the directory and deletes the folder. The current directory is process-wide, so every
 * relative path in a test, including ../backup, resolves inside that test's folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using library.briritix;
using library.briritix.messages;
using library.sockets;
using Xunit;

namespace library.tests
{
    /// <summary>
    /// Each test starts BririTixService as its program does, in a working folder of its own that
    /// holds calibration/calibration.xml, and talks to it on port 9875.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Saved so that Dispose can restore the process-wide current directory, which the
        /// constructor changes.
        /// </summary>
        private string previous = Directory.GetCurrentDirectory();
        /// <summary>
        /// A random name under the temp path; the service runs in folder/work, so anything written
        /// to ../backup stays inside this folder and is deleted with it.
        /// </summary>
        private string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private BririTixService service = new BririTixService();
        /// <summary>
        /// Every client opened by connect; send always writes through the first one, and Dispose
        /// stops them all.
        /// </summary>
        private List<AsyncStringClient> clients = new List<AsyncStringClient>();
        /// <summary>
        /// Month and day are not zero-padded: month 3 and day 5 give year-3-5, the form the tests
        /// expect in the service's dated calibration file names.
        /// </summary>
        private string today = DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day;

        public ServiceTests()
        {
            // One call creates folder, work and work/calibration together.
            Directory.CreateDirectory(Path.Combine(folder, "work", "calibration"));
            Directory.SetCurrentDirectory(Path.Combine(folder, "work"));
            // A default-constructed calibration is written before the service starts, so later
            // comparisons with a new BririTixCalibration's export see the same values.
            new BririTixCalibration().toFile("calibration/calibration.xml");
            startService();
        }

        /// <summary>
        /// From a thread of its own, which ends at once: the service holds its named mutex until
        /// it stops, whatever thread took it.
        /// </summary>
        private void startService()
        {
            Thread starter = new Thread(service.start);
            starter.Start();
            // Join waits for start to return on its thread; waitFor then polls isRunning for up to
            // ten seconds.
            starter.Join();
            waitFor(() => service.isRunning);
        }

        public void Dispose()
        {
            // Clients are stopped first, then the service, and only then is the directory restored
            // and the folder deleted with every calibration and backup file the test left.
            foreach (AsyncStringClient client in clients) client.stop();
            service.stop();
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Polls every 20 ms and fails the test through Assert once ten seconds have passed; a
        /// condition that is already true returns at once without sleeping.
        /// </summary>
        private static void waitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Opens a raw client on the service port and returns a queue filled by its DataReceived
        /// event. It waits until the client reports connected and records the client for send and
        /// Dispose.
        /// </summary>
        private BlockingCollection<string> connect()
        {
            BlockingCollection<string> received = new BlockingCollection<string>();
            AsyncStringClient client = new AsyncStringClient(BririTixService.SERVICE_PORT);
            client.DataReceived += (message) => received.Add(message);
            client.start();
            waitFor(() => client.connected);
            clients.Add(client);
            return received;
        }

        /// <summary>
        /// Appends the end delimiter to each message and writes it through the first recorded
        /// client, pausing 100 ms after each one; connect must come first, or clients[0] throws.
        /// </summary>
        private void send(params string[] messages)
        {
            foreach (string message in messages)
            {
                clients[0].send(message + InMessage.MESSAGE_END_DELIM);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Parses each received message and discards any whose type differs, returning the
        /// parameters of the first match. Each wait lasts up to ten seconds, and a wait that ends
        /// empty throws TimeoutException naming the wanted type.
        /// </summary>
        private static string next(BlockingCollection<string> received, BririTixServiceOutMessageType type)
        {
            string message;
            while (received.TryTake(out message, 10000))
            {
                OutMessage outMessage = new OutMessage(message);
                if (outMessage.type == type) return outMessage.parameters;
            }
            throw new TimeoutException(type.ToString());
        }

        /// <summary>
        /// Loads a file relative to the current directory and fails the test if load returns false;
        /// the export string is compared by prefix or by entries split on commas.
        /// </summary>
        private static string calibrationIn(string file)
        {
            BririTixCalibration calibration = new BririTixCalibration();
            Assert.True(calibration.load(file));
            return calibration.export();
        }

        /// <summary>
        /// The open files of this process that are terminals, as the stand-in device is.
        /// </summary>
        private static int openTerminals()
        {
            // Reads the Linux /proc listing of this process's file descriptors; each line pointing
            // under /dev/pts/ counts as one open terminal.
            ProcessStartInfo start = new ProcessStartInfo("ls", "-l /proc/" + Process.GetCurrentProcess().Id + "/fd");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process ls = Process.Start(start))
            {
                return ls.StandardOutput.ReadToEnd().Split('\n').Count(line => line.Contains("/dev/pts/"));
            }
        }

        [Fact]
        public void clientSeesTheServiceAndTheDeviceStatus()
        {
            List<string> events = new List<string>();
            BririTixClient client = new BririTixClient();
            client.ServiceConnect += (briritix) => events.Add("ServiceConnect");
            client.Connect += (briritix) => events.Add("Connect");
            client.ServiceDisconnect += (briritix) => events.Add("ServiceDisconnect");
            waitFor(() => client.lastMessage == "2|" + (int)BririTixServiceStatus.DISCONNECTED);
            Assert.False(client.connected);

            service.stop();
            waitFor(() => events.Contains("ServiceDisconnect"));
            // The constructor starts the socket, so ServiceConnect may come before the handler is
            // attached; ServiceDisconnect is raised only after it.
            events.Remove("ServiceConnect");
            Assert.Equal(new[] { "ServiceDisconnect" }, events);
            client.Dispose();
        }

        [Fact]
        public void aSecondInstanceFindsTheServiceRunning()
        {
            bool createdNew;
            using (new Mutex(false, BririTixService.SERVICE_NAME, out createdNew))
            {
                Assert.False(createdNew);
            }
        }

        [Fact]
        public void clientStartedBeforeTheServiceConnectsWhenItStarts()
        {
            service.stop();
            BririTixClient client = new BririTixClient();
            Thread.Sleep(100);
            // Sent while there is no service: dropped, and the client keeps trying.
            client.requestStatus();
            startService();
            waitFor(() => client.lastMessage == "2|" + (int)BririTixServiceStatus.DISCONNECTED);
            client.Dispose();
        }

        [Fact]
        public void versionIsAnsweredAfterAMalformedMessage()
        {
            BlockingCollection<string> received = connect();
            // An unknown message type must not stop the service from answering the next message.
            send("x|");
            // One message in two reads.
            clients[0].send("4");
            Thread.Sleep(100);
            send("|");
            Assert.Equal(typeof(BririTixService).Assembly.GetName().Version.ToString(), next(received, BririTixServiceOutMessageType.VERSION));
        }

        [Fact]
        public void ledsAreSetAndAnswered()
        {
            BlockingCollection<string> received = connect();
            send("2|10100000", "1|");
            Assert.Equal("10100000", next(received, BririTixServiceOutMessageType.LED));
        }

        [Fact]
        public void calibrationIsSetBackedUpSavedAndSentToAll()
        {
            BlockingCollection<string> received = connect();
            BlockingCollection<string> other = connect();
            send("5|");
            Assert.Equal(new BririTixCalibration().export(), next(received, BririTixServiceOutMessageType.CALIBRATION));

            // Setting sensor 0 to 10:20:30 is broadcast with sensor 1 still at its default and is
            // written to calibration.xml and ../backup; the previous defaults go to copies named
            // with today's date.
            send("6|0:10:20:30");
            Assert.StartsWith("0:10:20:30,1:0:32767:65535,", next(other, BririTixServiceOutMessageType.CALIBRATION));
            Assert.StartsWith("0:10:20:30,", calibrationIn("calibration/calibration.xml"));
            Assert.StartsWith("0:10:20:30,", calibrationIn("../backup/calibration.xml"));
            Assert.StartsWith("0:0:32767:65535,", calibrationIn("calibration/calibration-" + today + ".xml"));
            Assert.StartsWith("0:0:32767:65535,", calibrationIn("../backup/calibration-" + today + ".xml"));

            // A second change on the same day keeps the first dated copy and writes the previous
            // state, which now holds sensor 0's new values, to a -1 copy.
            send("6|1:1:2:3");
            next(other, BririTixServiceOutMessageType.CALIBRATION);
            Assert.StartsWith("0:10:20:30,", calibrationIn("calibration/calibration-" + today + "-1.xml"));
            Assert.StartsWith("0:10:20:30,", calibrationIn("../backup/calibration-" + today + "-1.xml"));

            // A single entry for sensor 14 is only imported: no backup, no file written.
            send("6|14:4:5:6");
            Assert.Contains("14:4:5:6", next(other, BririTixServiceOutMessageType.CALIBRATION).Split(','));
            Assert.False(File.Exists("calibration/calibration-" + today + "-2.xml"));
            // calibration.xml still lacks the sensor 14 entry even though the broadcast carried
            // it.
            Assert.DoesNotContain("14:4:5:6", calibrationIn("calibration/calibration.xml").Split(','));
        }

        [Fact]
        public void calibrationFileIsLoadedSavedAndSent()
        {
            BlockingCollection<string> received = connect();
            BririTixCalibration loaded = new BririTixCalibration();
            // Only sensor 0 is imported, so the other sensors keep their defaults; the full export
            // strings are compared.
            loaded.import("0:5:6:7");
            loaded.toFile("other.xml");
            send("8|other.xml");
            Assert.Equal(loaded.export(), next(received, BririTixServiceOutMessageType.CALIBRATION));
            Assert.Equal(loaded.export(), calibrationIn("calibration/calibration.xml"));
            Assert.Equal(loaded.export(), calibrationIn("../backup/calibration.xml"));
            Assert.True(File.Exists("calibration/calibration-" + today + ".xml"));
        }

        [Fact]
        public void closeAppRaisesShutdown()
        {
            ManualResetEvent shutdown = new ManualResetEvent(false);
            service.Shutdown += () => shutdown.Set();
            connect();
            send("7|");
            Assert.True(shutdown.WaitOne(10000));
        }

        [Fact]
        public void deviceDataAndLedsReachTheClient()
        {
            // Walks up parent folders from the test output folder until one holds the device
            // script; that folder becomes the script's working directory.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "briritix-device.py"))) root = Path.GetDirectoryName(root);
            // Set on this process and inherited by each Python process started from it, pointing
            // into this test's folder; the finally block clears it.
            Environment.SetEnvironmentVariable("HID_DEVICE_DIR", Path.Combine(folder, "hid"));
            // Python's -u flag turns off output buffering, so each printed line reaches
            // OutputDataReceived as soon as it is written.
            ProcessStartInfo start = new ProcessStartInfo("python3", "-u stubs/briritix-device.py 32765 32765 32765 40000 65535 0 0 0 32765 32765 32765 32765 32765 32765 65535");
            start.WorkingDirectory = root;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            BlockingCollection<string> printed = new BlockingCollection<string>();
            // Starts a new device process with the same settings on each call and feeds its output
            // lines into printed, so the device can be plugged in again.
            Func<Process> plug = () =>
            {
                Process started = Process.Start(start);
                started.OutputDataReceived += (sender, e) => { if (e.Data != null) printed.Add(e.Data); };
                started.BeginOutputReadLine();
                return started;
            };
            // Counted before the device starts, so the later check can demand exactly one terminal
            // more.
            int terminals = openTerminals();
            Process device = plug();
            BririTixClient client = new BririTixClient();
            BririTixClientOld old = new BririTixClientOld();
            try
            {
                // Both client kinds must connect and report gripper 100 before the other processed
                // fields are compared.
                waitFor(() => client.connected && client.processed.gripper == 100);
                waitFor(() => old.connected && old.processed.gripper == 100);
                Assert.Equal(new[] { 0, 0, 22, 0 }, new[] { client.processed.rotator, client.processed.shoulder, client.processed.wrist, client.processed.swivel });
                Assert.True(client.processed.coinFront);
                Assert.False(client.processed.coinBack);

                // Unplugged and plugged again: the device is opened again, and the earlier handle
                // is closed. Mono's FileStream leaves closing its handle to the handle's finalizer.
                device.StandardInput.Close();
                waitFor(() => !client.connected && !old.connected);
                device = plug();
                waitFor(() => client.connected && old.connected);
                // Forcing a collection and waiting for finalizers lets the earlier handle's
                // finalizer run before the count.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.Equal(terminals + 1, openTerminals());

                client.sendLeds(new BririTixLEDConfiguration(null, "10100000"));
                string line;
                // Printed lines are read and discarded until the expected one arrives; after ten
                // seconds without a line TryTake fails and the assertion checks the last line
                // read.
                while (printed.TryTake(out line, 10000) && line != "01 05 FF 01 01 00 00 00") { }
                Assert.Equal("01 05 FF 01 01 00 00 00", line);
                old.sendLeds(new BririTixLEDConfiguration(null, "01000000"));
                while (printed.TryTake(out line, 10000) && line != "01 02 FF 00 00 00 00 00") { }
                Assert.Equal("01 02 FF 00 00 00 00 00", line);

                device.StandardInput.Close();
                waitFor(() => !client.connected && !old.connected);
            }
            finally
            {
                // Runs even when an assertion fails: the variable is cleared, the client disposed,
                // and the device killed only if it is still running.
                Environment.SetEnvironmentVariable("HID_DEVICE_DIR", null);
                client.Dispose();
                if (!device.HasExited) device.Kill();
            }
        }
    }
}
