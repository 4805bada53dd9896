/*
 * Writes a data reference as class id then instance id, so 16000003 becomes 16 and 3.
 */
using Telrarix.Laser.Logic.Data.Helper;
using Telrarix.Laser.Titan.DataStream;

namespace Telrarix.Laser.Logic.Helper
{
    public static class ByteStreamHelper
    {
        public static void WriteDataReference(ByteStream stream, int globalId)
        {
            // Zero or negative ids are written as a single 0.
            if (globalId <= 0)
            {
                stream.WriteVInt(0);
                return;
            }

            stream.WriteVInt(GlobalId.GetClassId(globalId));
            stream.WriteVInt(GlobalId.GetInstanceId(globalId));
        }
    }
}
