/*
 * Contract for a step that takes one raw packet and returns one.
 */
using library.briritix.data;

namespace library.briritix.processors
{
    public interface IBririTixDataProcessor
    {
        BririTixRawDataPacket process(BririTixRawDataPacket input);
    }
}
