/*
 * Stores each account as a JSON document in one MySQL table row, found by its token. Init must run
 * first: it builds the connection string, creates the table and seeds the in-memory account-id
 * counter. Create, Save and Delete write rows by token. Lookups by token use an indexed query,
 * while lookups by scid or identity scan and deserialize every row. Each query opens a connection
 * just for itself, and database errors outside Init and GetMaxAccountId reach the caller.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Telrarix.Laser.Server.Settings;
using Telrarix.Laser.Server.Database.Models;
using System;
using System.Data.Common;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace Telrarix.Laser.Server.SCID
{
    /// <summary>
    /// MySQL-backed SCID account store that keeps its accounts in a table of its own.
    /// </summary>
    public static class SCIDBase
    {
        /// <summary>
        /// Last account id handed out in this process. It is seeded from the table's highest Id at
        /// Init and advanced atomically by Create.
        /// </summary>
        private static long AccountsMaxId;
        /// <summary>
        /// Set once by Init. Every query method needs it to be set first.
        /// </summary>
        private static string ConnectionString;

        public static void Init(string user, string password)
        {
            MySqlConnectionStringBuilder connectionStringBuilder = new MySqlConnectionStringBuilder
            {
                Server = "127.0.0.1",
                UserID = user,
                Password = password,
                SslMode = MySqlSslMode.Disabled,
                Database = Configuration.Instance.DatabaseName,
                CharacterSet = "utf8mb4"
            };
            // Replaces the process-wide Json.NET defaults, so every JsonConvert call that relies
            // on defaults, not only in this class, leaves out null and default-valued properties.
            // Such a property is missing from the stored JSON and reads back as the type default.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
            {
                DefaultValueHandling = DefaultValueHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore
            };
            ConnectionString = connectionStringBuilder.ToString();

            try
            {
                using MySqlConnection con = new MySqlConnection(ConnectionString);
                con.Open();
                using MySqlCommand cmd = new MySqlCommand("CREATE TABLE IF NOT EXISTS `SCIDaccounts` (`Id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY, `ScidToken` VARCHAR(255) NOT NULL, `Data` LONGTEXT NOT NULL, KEY `idx_scidtoken` (`ScidToken`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;", con);
                cmd.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                // A failed create is only logged and Init carries on. If the database cannot be
                // reached, GetMaxAccountId then seeds the counter with 0.
                SCIDStart.Log("Table init warning: " + exception.Message);
            }

            AccountsMaxId = GetMaxAccountId();
        }

        public static long GetMaxAccountId()
        {
            try
            {
                using MySqlConnection con = new MySqlConnection(ConnectionString);
                con.Open();
                using MySqlCommand cmd = new MySqlCommand("SELECT coalesce(MAX(Id), 0) FROM SCIDaccounts", con);
                // coalesce makes an empty table return 0 instead of NULL, so the first Create
                // after Init hands out id 1. Any failure also yields 0.
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
            catch
            {
                return 0;
            }
        }

        public static void Create(SCIDAccount account)
        {
            if (account == null) return;
            // Interlocked gives concurrent Create calls distinct ids: with the counter at 41, this
            // account gets 42. The id is stored in the JSON Data, while the row's Id column is
            // assigned by the database.
            account.AccountId = Interlocked.Increment(ref AccountsMaxId);
            string data = JsonConvert.SerializeObject(account);

            using MySqlConnection connection = new MySqlConnection(ConnectionString);
            // Exceptions from opening the connection or running the insert are not caught here and
            // reach the caller.
            connection.Open();
            using MySqlCommand command = new MySqlCommand("INSERT INTO SCIDaccounts (`ScidToken`, `Data`) VALUES (@token, @data)", connection);
            command.Parameters.AddWithValue("@token", account.ScidToken);
            command.Parameters.AddWithValue("@data", data);
            command.ExecuteNonQuery();
        }

        public static void Save(SCIDAccount account)
        {
            if (account == null) return;
            string data = JsonConvert.SerializeObject(account);

            using MySqlConnection connection = new MySqlConnection(ConnectionString);
            connection.Open();
            using MySqlCommand command = new MySqlCommand("UPDATE SCIDaccounts SET `Data` = @data WHERE `ScidToken` = @token", connection);
            // The row is matched by the token the account holds now. If ScidToken was changed in
            // memory, the update matches no row and does nothing, without any error.
            command.Parameters.AddWithValue("@token", account.ScidToken);
            command.Parameters.AddWithValue("@data", data);
            command.ExecuteNonQuery();
        }

        private static SCIDAccount Load(string token)
        {
            using MySqlConnection connection = new MySqlConnection(ConnectionString);
            connection.Open();
            using MySqlCommand command = new MySqlCommand("SELECT `Data` FROM SCIDaccounts WHERE `ScidToken` = @token", connection);
            command.Parameters.AddWithValue("@token", token);
            using MySqlDataReader reader = command.ExecuteReader();
            // Only the first row the reader returns is used. A row with malformed JSON yields null
            // here.
            return reader.Read() ? Deserialize(reader) : null;
        }

        public static SCIDAccount LoadAny(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            // Trailing NUL characters are stripped after whitespace, so "abc\0\0" becomes "abc".
            input = input.Trim().TrimEnd('\0');

            // Lookups go by token, then scid, then identity. The scid and identity lookups each
            // scan the whole table, and the token lookup's JWT fallback can scan too, so an input
            // that matches nothing can cost several full scans.
            SCIDAccount account = LoadByToken(input);
            if (account != null) return account;

            account = LoadByScid(input);
            if (account != null) return account;

            account = LoadByIdentity(input);
            if (account != null) return account;

            return null;
        }

        public static SCIDAccount LoadByToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            token = token.Trim().TrimEnd('\0');
            SCIDAccount account = Load(token);
            if (account != null) return account;

            // A JWT token carries the account's scid in its payload, so look the account up by that. The payload is not
            // signed, so only the token that account holds is taken.
            try
            {
                string[] parts = token.Split('.');
                // A JWT has header, payload and signature parts, and only the payload is read. A
                // missing scid, a non-string scid or invalid JSON ends either in the catch or in
                // skipping the lookup, and the method returns null.
                if (parts.Length >= 2)
                {
                    string payload = TryDecodeBase64Url(parts[1]);
                    if (!string.IsNullOrEmpty(payload))
                    {
                        using JsonDocument json = JsonDocument.Parse(payload);
                        if (json.RootElement.TryGetProperty("scid", out JsonElement scidElement))
                        {
                            string scid = scidElement.GetString();
                            if (!string.IsNullOrEmpty(scid))
                            {
                                account = LoadByScid(scid);
                                if (account != null && string.Equals(account.ScidToken, token, StringComparison.Ordinal)) return account;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Tokens that are not JWTs are ignored by this fallback.
            }

            return null;
        }

        private static string TryDecodeBase64Url(string value)
        {
            try
            {
                string normal = value.Replace('-', '+').Replace('_', '/');
                // Pads the length to a multiple of four: a 10-character segment gets two '=' to
                // reach 12, and an 8-character one gets none. A length with remainder 1 is never
                // valid Base64, so FromBase64String throws and the result is null.
                normal = normal.PadRight((normal.Length + 3) / 4 * 4, '=');
                return Encoding.UTF8.GetString(Convert.FromBase64String(normal));
            }
            catch
            {
                return null;
            }
        }

        public static SCIDAccount LoadByIdentity(string identity)
        {
            // Identity is compared without regard to case, unlike LoadByScid, which needs an exact
            // match.
            return LoadFirst(account => string.Equals(account.Identity, identity, StringComparison.OrdinalIgnoreCase));
        }

        public static SCIDAccount LoadByScid(string scid)
        {
            return LoadFirst(account => string.Equals(account.Scid, scid, StringComparison.Ordinal));
        }

        private static SCIDAccount LoadFirst(Func<SCIDAccount, bool> predicate)
        {
            using MySqlConnection connection = new MySqlConnection(ConnectionString);
            connection.Open();
            using MySqlCommand command = new MySqlCommand("SELECT `Data` FROM SCIDaccounts", connection);
            using MySqlDataReader reader = command.ExecuteReader();
            // Rows come back in whatever order the unordered SELECT returns, and the first match
            // wins. Rows that fail to deserialize are skipped and do not stop the scan.
            while (reader.Read())
            {
                SCIDAccount account = Deserialize(reader);
                if (account != null && predicate(account)) return account;
            }
            return null;
        }

        private static SCIDAccount Deserialize(MySqlDataReader reader)
        {
            try
            {
                object value = reader["Data"];
                // Only Json.NET parse errors are caught and logged. Any other exception, such as a
                // missing Data column, propagates.
                return value == null || value == DBNull.Value ? null : JsonConvert.DeserializeObject<SCIDAccount>(Convert.ToString(value));
            }
            catch (Newtonsoft.Json.JsonException exception)
            {
                SCIDStart.Log("ignoring malformed SCID account data: " + exception.Message);
                return null;
            }
        }

        public static void Delete(string token)
        {
            using MySqlConnection connection = new MySqlConnection(ConnectionString);
            connection.Open();
            using MySqlCommand command = new MySqlCommand("DELETE FROM SCIDaccounts WHERE ScidToken = @token", connection);
            // Every row holding this token is removed. An unknown token removes nothing and raises
            // no error.
            command.Parameters.AddWithValue("@token", token);
            command.ExecuteNonQuery();
        }
    }
}
