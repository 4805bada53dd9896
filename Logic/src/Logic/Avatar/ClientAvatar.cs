/*
 * Holds one player's avatar: ids, name, currency and trophy counts, ban and premium flags, owned
 * hero ids and power points per hero id. The Add methods add the count as given, so a negative
 * count lowers the total.
 */
namespace Telrarix.Laser.Logic.Avatar
{
    public class ClientAvatar
    {
        public long AccountId;
        public long AccountIdRedirect;
        public string Name;
        public int Trophies;
        public int Diamonds;
        public int Gold;
        public int StarPoints;
        public bool Banned;
        public bool IsPremium;
        public int PremiumLevel;
        public int CreatorLevel;
        public List<int> Heroes = new();
        /// <summary>
        /// Missing keys read as zero when delivery adds points.
        /// </summary>
        public Dictionary<int, int> PowerPoints = new();

        public bool HasHero(int characterGlobalId)
        {
            return Heroes.Contains(characterGlobalId);
        }

        public void AddDiamonds(int count)
        {
            Diamonds += count;
        }

        public void AddGold(int count)
        {
            Gold += count;
        }

        public void AddStarPoints(int count)
        {
            StarPoints += count;
        }
    }
}
