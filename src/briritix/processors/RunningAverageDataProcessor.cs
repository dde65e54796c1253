/*
 * Smooths raw packets with a moving average. Each call adds the packet to a queue of at most
 * length recent packets. It returns a new packet holding the integer mean of every analog and
 * digital value over that queue.
 */
using System;
using System.Collections.Generic;
using library.sockets;

using library.briritix.data;
using library.briritix.messages;
using System.Threading;

namespace library.briritix.processors
{
    public class RunningAverageDataProcessor : BaseBririTixDataProcessor, IBririTixDataProcessor
    {
        public int length
        {
            get
            {
                return _length;
            }
        }
        private int _length = 5;

        private List<BririTixRawDataPacket> queue;
        /// <summary>
        /// Guards the queue. WaitOne and ReleaseMutex both run on the same thread within process,
        /// as a Mutex requires.
        /// </summary>
        private Mutex processing = new Mutex();
        public RunningAverageDataProcessor(int length)
        {
            _length = length;
            queue = new List<BririTixRawDataPacket>();
        }

        /// <summary>
        /// Until the queue fills, the mean is taken over fewer packets, so the first call returns
        /// the input's values in a new packet. Example with length 5: readings 10, 20, 30, 40 and
        /// 50 give 30. A sixth reading of 60 drops the 10 and gives 40.
        /// </summary>
        public new BririTixRawDataPacket process(BririTixRawDataPacket input)
        {
            processing.WaitOne();
            // The oldest packet is dropped before the new one is added, which keeps the queue at
            // length.
            if(queue.Count>=length) queue.RemoveAt(0);
            queue.Add(input);

            BririTixRawDataPacket output = new BririTixRawDataPacket();
            // The values are summed first and divided once, so no share of a value is lost.
            int[] analogSums = new int[BririTixConstants.RAW_ANALOG_COUNT];
            int[] digitalSums = new int[BririTixConstants.RAW_DIGITAL_COUNT];

            foreach (BririTixRawDataPacket raw in queue)
            {
                for (int analogIndex = 0; analogIndex < BririTixConstants.RAW_ANALOG_COUNT; analogIndex++)
                {
                    analogSums[analogIndex] += raw.analogValues[analogIndex];
                }
                for (int digitalIndex = 0; digitalIndex < BririTixConstants.RAW_DIGITAL_COUNT; digitalIndex++)
                {
                    digitalSums[digitalIndex] += raw.digitalBytes[digitalIndex];
                }
            }
            for (int analogIndex = 0; analogIndex < BririTixConstants.RAW_ANALOG_COUNT; analogIndex++)
            {
                // Integer division truncates, so readings of 10 and 11 average to 10.
                output.analogValues[analogIndex] = Convert.ToUInt16(analogSums[analogIndex] / queue.Count);
            }
            for (int digitalIndex = 0; digitalIndex < BririTixConstants.RAW_DIGITAL_COUNT; digitalIndex++)
            {
                output.digitalBytes[digitalIndex] = Convert.ToByte(digitalSums[digitalIndex] / queue.Count);
            }

            processing.ReleaseMutex();
            return output;
        }

    }
}
