/*
 * A processor that passes every packet on unchanged; listing the interface again makes the device
 * call this process.
 */
using library.briritix.data;

namespace library.briritix.processors
{
    public class GripperPressureDiagnosticDataProcessor : BaseBririTixDataProcessor, IBririTixDataProcessor
    {
        public GripperPressureDiagnosticDataProcessor() { }

        public new BririTixRawDataPacket process(BririTixRawDataPacket input)
        {
            return input;
        }
    }
}
