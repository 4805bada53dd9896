/*
 * A notification has an id and message text; the factory appends them in arrival order, keeping
 * duplicates.
 */
namespace Telrarix.Laser.Logic.Home.Items
{
    public class Notification
    {
        public int Id;
        public string MessageEntry;
    }

    public class NotificationFactory
    {
        public List<Notification> Notifications = new();

        public void Add(Notification notification)
        {
            Notifications.Add(notification);
        }
    }
}
