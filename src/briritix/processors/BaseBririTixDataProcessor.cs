/*
 * A pass-through processor whose process returns its input packet unchanged.
 */
using library.sockets;
using library.briritix.data;
using library.briritix.messages;

namespace library.briritix.processors
{
    public abstract class BaseBririTixDataProcessor : IBririTixDataProcessor
    {
        public delegate void DataProcessorEventHandler(SocketBroadcaster source, string message);

        public BaseBririTixDataProcessor() { }

        /// <summary>
        /// Not virtual: subclasses hide it with new and list the interface again so that interface
        /// calls reach their own version.
        /// </summary>
        public BririTixRawDataPacket process(BririTixRawDataPacket input)
        {
            return input;
        }

    }
}
