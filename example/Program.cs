using System;

using library.briritix;

namespace library.example
{
    /// <summary>
    /// Shows BririTixClient's use: prints its events and, at most once a second, the processed
    /// data; reads requests from standard input: leds 10100000, status, calibration, load FILE,
    /// quit.
    /// </summary>
    static class Program
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private static DateTime lastPrinted = DateTime.MinValue;

        static void Main()
        {
            BririTixClient client = new BririTixClient();
            client.ServiceConnect += (briritix) => Console.WriteLine("ServiceConnect");
            client.Connect += (briritix) => Console.WriteLine("Connect");
            client.Disconnect += (briritix) => Console.WriteLine("Disconnect");
            client.ServiceDisconnect += (briritix) => Console.WriteLine("ServiceDisconnect");
            client.NewData += printData;

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Trim().Split(new char[] { ' ' }, 2);
                switch (words[0])
                {
                    case "leds":
                        client.sendLeds(new BririTixLEDConfiguration(null, words[1]));
                        break;
                    case "status":
                        client.requestStatus();
                        break;
                    case "calibration":
                        client.requestCalibration();
                        break;
                    case "load":
                        client.loadCalibrationFile(words[1]);
                        break;
                }
            }
            client.Dispose();
        }

        private static void printData(BririTixClient briritix)
        {
            if ((DateTime.Now - lastPrinted).TotalSeconds < 1) return;
            lastPrinted = DateTime.Now;
            library.briritix.data.BririTixDataPacket data = briritix.processed;
            Console.WriteLine("rotator {0} elbow {1} shoulder {2} wrist {3} swing {4} swivel {5} gripper {6} door {7} jar {8} handles {9}/{10}",
                data.rotator, data.elbow, data.shoulder, data.wrist, data.swing, data.swivel, data.gripper, data.door, data.jar, data.leftHandle, data.rightHandle);
            Console.WriteLine("coinFront {0} coinBack {1} peg {2} key {3} gripper at {4:F1}, {5:F1}, {6:F1}",
                data.coinFront, data.coinBack, data.peg, data.key, data.gripperPosition.x, data.gripperPosition.y, data.gripperPosition.z);
        }
    }
}
