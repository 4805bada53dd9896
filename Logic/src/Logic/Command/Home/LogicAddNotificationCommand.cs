/*
 * Command that carries one notification for a player's home.
 */
using Telrarix.Laser.Logic.Home.Items;

namespace Telrarix.Laser.Logic.Command.Home
{
    public class LogicAddNotificationCommand : LogicCommand
    {
        public Notification Notification;
    }
}
