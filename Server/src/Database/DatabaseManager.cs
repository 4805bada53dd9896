/*
 * Init must run first: it builds the connection string and creates both tables if they are absent.
 * Each Execute or ReadData call opens its own connection and disposes it before returning, with
 * @id and @data bound as parameters.
 */
using MySql.Data.MySqlClient;
using Telrarix.Laser.Server.Settings;

namespace Telrarix.Laser.Server.Database
{
    /// <summary>
    /// The MariaDB connection of the account and club stores; each keeps its rows as JSON in a table of its own.
    /// </summary>
    public static class DatabaseManager
    {
        private static string ConnectionString;

        public static void Init(string user, string password)
        {
            // The host is the local machine, TLS is off, and the database name comes from the
            // configuration.
            ConnectionString = new MySqlConnectionStringBuilder
            {
                Server = "127.0.0.1",
                UserID = user,
                Password = password,
                SslMode = MySqlSslMode.Disabled,
                Database = Configuration.Instance.DatabaseName,
                CharacterSet = "utf8mb4"
            }.ToString();

            foreach (string table in new[] { "accounts", "alliances" })
            {
                // Each row holds a BIGINT key and the whole record as LONGTEXT; IF NOT EXISTS
                // leaves existing tables and rows untouched.
                Execute($"CREATE TABLE IF NOT EXISTS `{table}` (`Id` BIGINT NOT NULL PRIMARY KEY, `Data` LONGTEXT NOT NULL) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");
            }
        }

        internal static MySqlConnection Open()
        {
            MySqlConnection connection = new MySqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        internal static object Execute(string sql, long id = 0, string data = null)
        {
            using MySqlConnection connection = Open();
            using MySqlCommand command = new MySqlCommand(sql, connection);
            // Both parameters are bound on every call; id defaults to 0 and data to null.
            command.Parameters.AddWithValue("@id", id);
            command.Parameters.AddWithValue("@data", data);
            // ExecuteScalar returns the first column of the first row, as for COUNT(*), or null
            // when no rows come back.
            return command.ExecuteScalar();
        }

        internal static List<string> ReadData(string sql, long id = 0)
        {
            using MySqlConnection connection = Open();
            using MySqlCommand command = new MySqlCommand(sql, connection);
            command.Parameters.AddWithValue("@id", id);
            using MySqlDataReader reader = command.ExecuteReader();
            List<string> rows = new();
            while (reader.Read())
            {
                rows.Add(reader.GetString(0));
            }
            return rows;
        }
    }
}
