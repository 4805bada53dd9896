/*
 * Outgoing reply that writes a 1, then the Name string, then another 1; Name is written as stored,
 * so set it before Encode runs.
 */
using Telrarix.Laser.Logic.Helper;
using Telrarix.Laser.Logic.Message.Home;

namespace Telrarix.Laser.Logic.Message.Home
{
    public class SetSupportedCreatorResponse : GameMessage
    {
        public string Name;

        public override void Encode()
        {
            Stream.WriteVInt(1);
            Stream.WriteString(Name);
            Stream.WriteVInt(1);
        }

        public override int GetMessageType()
        {
            return 28686;
        }

        public override int GetServiceNodeType()
        {
            return 9;
        }
    }
}
