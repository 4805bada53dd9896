/*
 * Holds a player's home state: premium end time, notifications, claimed offers, and unlocked skin
 * and emote ids.
 */
using Telrarix.Laser.Logic.Home.Items;

namespace Telrarix.Laser.Logic.Home
{
    public class ClientHome
    {
        public DateTime PremiumEndTime;
        public NotificationFactory NotificationFactory = new();
        public List<string> OffersClaimed = new();
        public List<int> UnlockedSkins = new();
        public List<int> UnlockedEmotes = new();
    }
}
