/*
 * Ranks every stored account by avatar trophies and every club by trophies, highest first,
 * reloading all rows through LoadAll on each call; ties keep the read order.
 */
using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Database.Models;

namespace Telrarix.Laser.Server.Logic.Game
{
    using Alliance = Telrarix.Laser.Server.Logic.Alliance.Alliance;

    public static class Leaderboards
    {
        public static Account[] GetAvatarRankingList()
        {
            return Accounts.LoadAll().OrderByDescending(x => x.Avatar.Trophies).ToArray();
        }

        public static Alliance[] GetAllianceRankingList()
        {
            return Alliances.LoadAll().OrderByDescending(x => x.Trophies).ToArray();
        }
    }
}
