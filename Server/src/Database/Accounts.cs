/*
 * Stores accounts as JSON rows in the accounts table behind an in-memory cache. Load returns null
 * when neither the cache nor the table holds the id, and Save updates the cache before it upserts
 * the row.
 */
using Newtonsoft.Json;
using Telrarix.Laser.Server.Database.Cache;
using Telrarix.Laser.Server.Database.Models;

namespace Telrarix.Laser.Server.Database
{
    public static class Accounts
    {
        public static Account Load(long accountId)
        {
            if (AccountCache.Accounts.TryGetValue(accountId, out Account cached))
            {
                return cached;
            }

            string data = DatabaseManager.ReadData("SELECT `Data` FROM accounts WHERE `Id` = @id", accountId).FirstOrDefault();
            if (data == null)
            {
                return null;
            }

            // GetOrAdd keeps an object that another thread cached in the meantime, so concurrent
            // loaders share one instance.
            return AccountCache.Accounts.GetOrAdd(accountId, _ => JsonConvert.DeserializeObject<Account>(data));
        }

        public static void Save(Account account)
        {
            // The cache takes the new object first, so later loads see it even if the database
            // write below throws.
            AccountCache.Accounts[account.AccountId] = account;
            DatabaseManager.Execute("INSERT INTO accounts (`Id`, `Data`) VALUES (@id, @data) ON DUPLICATE KEY UPDATE `Data` = @data",
                account.AccountId, JsonConvert.SerializeObject(account));
        }

        public static int GetTotalCount()
        {
            return Convert.ToInt32(DatabaseManager.Execute("SELECT COUNT(*) FROM accounts"));
        }

        public static void ExportAll(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(LoadAll(), Formatting.Indented));
        }

        internal static Account[] LoadAll()
        {
            // A cached account wins over the row just read, so the array holds in-memory state,
            // including changes not yet saved.
            return DatabaseManager.ReadData("SELECT `Data` FROM accounts")
                .Select(JsonConvert.DeserializeObject<Account>)
                .Select(account => AccountCache.Accounts.GetOrAdd(account.AccountId, account))
                .ToArray();
        }
    }
}
