/*
 * Incoming team message whose Decode reads exactly one boolean into State. Nothing else is read,
 * and GetMessageType and GetServiceNodeType supply its routing identifiers.
 */
using System.Buffers;
using Telrarix.Laser.Logic.Helper;
using Telrarix.Laser.Titan.DataStream;
using Telrarix.Laser.Logic.Data;
using Telrarix.Laser.Logic.Data.Helper;

namespace Telrarix.Laser.Logic.Message.Team
{
    public class SetTeamChatMutedMessage : GameMessage
    {
        public bool State;
        public override void Decode()
        {
            State = Stream.ReadBoolean();
        }

        public override int GetMessageType()
        {
            return 14778;
        }

        public override int GetServiceNodeType()
        {
            return 9;
        }
    }
}
