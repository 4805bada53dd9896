/*
 * Message type 24101 for service node 9, carrying a player's home and avatar together.
 */
using Telrarix.Laser.Logic.Avatar;
using Telrarix.Laser.Logic.Home;

namespace Telrarix.Laser.Logic.Message.Home
{
    public class OwnHomeDataMessage : GameMessage
    {
        public ClientHome Home;
        public ClientAvatar Avatar;

        public override int GetMessageType()
        {
            return 24101;
        }

        public override int GetServiceNodeType()
        {
            return 9;
        }
    }
}
