/*
 * Message type 24111 for service node 9, carrying one command, such as a notification to add.
 */
using Telrarix.Laser.Logic.Command;

namespace Telrarix.Laser.Logic.Message.Home
{
    public class AvailableServerCommandMessage : GameMessage
    {
        public LogicCommand Command;

        public override int GetMessageType()
        {
            return 24111;
        }

        public override int GetServiceNodeType()
        {
            return 9;
        }
    }
}
