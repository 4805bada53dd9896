/*
 * Message type 20103 for service node 1, carrying a text; the console ban sends it to an online
 * player.
 */
namespace Telrarix.Laser.Logic.Message.Account.Auth
{
    public class AuthenticationFailedMessage : GameMessage
    {
        public string Message;

        public override int GetMessageType()
        {
            return 20103;
        }

        public override int GetServiceNodeType()
        {
            return 1;
        }
    }
}
