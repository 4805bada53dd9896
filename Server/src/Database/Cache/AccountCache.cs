using System.Collections.Concurrent;
using Telrarix.Laser.Server.Database.Models;
using Alliance = Telrarix.Laser.Server.Logic.Alliance.Alliance;

namespace Telrarix.Laser.Server.Database.Cache
{
    /// <summary>
    /// The accounts the store holds in memory.
    /// </summary>
    public static class AccountCache
    {
        internal static readonly ConcurrentDictionary<long, Account> Accounts = new();

        /// <summary>
        /// Counts only accounts loaded into memory, which can be fewer than the rows in the table.
        /// </summary>
        public static int Count => Accounts.Count;
    }

    /// <summary>
    /// The clubs the store holds in memory.
    /// </summary>
    public static class AllianceCache
    {
        internal static readonly ConcurrentDictionary<long, Alliance> Alliances = new();

        public static int Count => Alliances.Count;
    }
}
