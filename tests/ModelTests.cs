using System;
using System.Globalization;
using System.IO;
using System.Linq;
using library.briritix;
using library.briritix.data;
using library.briritix.processors;
using Xunit;

namespace library.tests
{
    public class ModelTests
    {
        private static BririTixCalibration calibration(int min, int rest, int max)
        {
            BririTixCalibration result = new BririTixCalibration();
            result.import(string.Join(",", Enumerable.Range(0, 15).Select(i => i + ":" + min + ":" + rest + ":" + max)));
            return result;
        }

        /// <summary>
        /// A 32-byte input report: report id, 15 values low byte first, the digital byte.
        /// </summary>
        internal static byte[] report(ushort[] values, byte digital)
        {
            byte[] bytes = new byte[32];
            for (int i = 0; i < 15; i++)
            {
                bytes[1 + 2 * i] = (byte)(values[i] & 0xFF);
                bytes[2 + 2 * i] = (byte)(values[i] >> 8);
            }
            bytes[31] = digital;
            return bytes;
        }

        [Fact]
        public void reportGivesCalibratedSensorsSwitchesAndPositions()
        {
            ushort[] values = { 1000, 0, 1000, 2000, 1600, 1400, 500, 2000, 2000, 65535, 1500, 250, 1000, 1000, 0 };
            BririTixDataPacket packet = new BririTixDataPacket(new BririTixRawDataPacket(), calibration(0, 1000, 2000));
            Assert.True(packet.import(report(values, 7)));
            Assert.Equal(string.Join(",", values) + ",7", packet.export());

            Assert.Equal(new[] { 0, -100, 0, 100, 100, 100, 50, -75, 0, 0, -100 },
                new[] { packet.rotator, packet.elbow, packet.shoulder, packet.wrist, packet.swing, packet.door, packet.jar, packet.leftHandle, packet.rightHandle, packet.swivel, packet.gripper });
            Assert.Equal(new[] { true, false, false, true }, new[] { packet.coinFront, packet.coinBack, packet.peg, packet.key });

            // Rotator and shoulder at 0, elbow at its min angle, wrist at its max, swing at its max.
            assertPosition(-1.1940336, 201.9378124, 31.4310723, packet.gripperPosition);
            assertPosition(-2.3183427, 217.2378124, 44.2819839, packet.rightHandlePosition);
            assertPosition(-2.3183426, 186.6378124, 44.2819839, packet.leftHandlePosition);

            // No range above the rest value: 0, not a division by zero.
            packet.calibration.import("14:0:0:0");
            Assert.Equal(0, packet.gripper);
        }

        private static void assertPosition(double x, double y, double z, BririTixPosition position)
        {
            Assert.Equal(x, position.x, 5);
            Assert.Equal(y, position.y, 5);
            Assert.Equal(z, position.z, 5);
        }

        [Fact]
        public void badInputLeavesThePacketAsItWas()
        {
            BririTixRawDataPacket raw = new BririTixRawDataPacket();
            Assert.True(raw.import("1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16"));
            Assert.False(raw.import(new byte[31]));
            Assert.False(raw.import("1,2,3"));
            Assert.False(raw.import("1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,x"));
            Assert.Equal("1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16", raw.export());
        }

        [Fact]
        public void calibrationExportGivesTheRestPosePositions()
        {
            string[] entries = calibration(0, 0, 65535).export().Split(',');
            Assert.Equal(22, entries.Length);
            Assert.Equal("3:0:0:65535", entries[3]);
            // Every joint at its min angle: the elbow lies 100 along rotator -90 degrees, shoulder -80.
            double[] elbow = entries[15].Split(':').Skip(1).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(new[] { -17.364818, 0, -98.480775 }, elbow.Select(v => Math.Round(v, 6)));
            Assert.NotEqual(entries[15], new BririTixCalibration().export().Split(',')[15]);
        }

        [Fact]
        public void calibrationSurvivesItsFileAndSkipsBadEntries()
        {
            BririTixCalibration saved = calibration(10, 20, 30);
            string file = Path.GetTempFileName();
            saved.toFile(file);
            BririTixCalibration loaded = new BririTixCalibration();
            Assert.True(loaded.load(file));
            File.Delete(file);
            Assert.Equal(saved.export(), loaded.export());
            Assert.False(loaded.load(file));

            loaded.import("15:1:2:3,0:x:2:3,1:1:2,2:4:5:6,3::7:");
            string[] entries = loaded.export().Split(',');
            Assert.Equal("0:10:20:30", entries[0]);
            Assert.Equal("1:10:20:30", entries[1]);
            Assert.Equal("2:4:5:6", entries[2]);
            Assert.Equal("3:10:7:30", entries[3]);
        }

        [Fact]
        public void ledConfigurationRoundTripsAndIgnoresAWrongLength()
        {
            BririTixLEDConfiguration leds = new BririTixLEDConfiguration(null, "10100001");
            Assert.Equal("10100001", leds.export());
            Assert.Equal(new byte[] { 0x01, 0x85, 0xFF, 0x01, 0x01, 0, 0, 0 }, leds.ToBytes());
            Assert.Equal("10100001", new BririTixLEDConfiguration(null, leds.ToBytes()).export());

            leds.import("101");
            leds.import(new byte[] { 0x01, 0xFF });
            Assert.Equal("10100001", leds.export());
        }

        [Fact]
        public void runningAverageDropsTheOldestSample()
        {
            RunningAverageDataProcessor average = new RunningAverageDataProcessor(2);
            BririTixRawDataPacket[] samples = new BririTixRawDataPacket[3];
            for (int i = 0; i < 3; i++)
            {
                samples[i] = new BririTixRawDataPacket();
                samples[i].analogValues[0] = (ushort)(100 * (i + 1) * (i + 1) + 1);
            }
            average.process(samples[0]);
            Assert.Equal(251, average.process(samples[1]).analogValues[0]);
            Assert.Equal(651, average.process(samples[2]).analogValues[0]);
        }
    }
}
