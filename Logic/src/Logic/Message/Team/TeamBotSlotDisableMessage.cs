/*
 * Incoming team message: after base decoding it reads BotSlot with ReadInt and then Disable as a
 * boolean. That read order has to match the order in which the two values arrive.
 */
using System.Buffers;
using Telrarix.Laser.Logic.Helper;
using Telrarix.Laser.Titan.DataStream;
using Telrarix.Laser.Logic.Data;
using Telrarix.Laser.Logic.Data.Helper;

namespace Telrarix.Laser.Logic.Message.Team
{
    public class TeamBotSlotDisableMessage : GameMessage
    {
        public bool Disable;
        public int BotSlot { get; set; }

        public override void Decode()
        {
            base.Decode();
            BotSlot = Stream.ReadInt();
            Disable = Stream.ReadBoolean();
        }

        public override int GetMessageType()
        {
            return 14373;
        }

        public override int GetServiceNodeType()
        {
            return 9;
        }
    }
}
