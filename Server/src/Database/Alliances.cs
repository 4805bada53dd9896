/*
 * Counts, exports and loads clubs stored as JSON rows in the alliances table.
 */
using Newtonsoft.Json;
using Telrarix.Laser.Server.Database.Cache;
using Alliance = Telrarix.Laser.Server.Logic.Alliance.Alliance;

namespace Telrarix.Laser.Server.Database
{
    public static class Alliances
    {
        public static int GetTotalCount()
        {
            return Convert.ToInt32(DatabaseManager.Execute("SELECT COUNT(*) FROM alliances"));
        }

        public static void ExportAll(string path)
        {
            // The export is indented JSON of every club after the cache merge in LoadAll.
            File.WriteAllText(path, JsonConvert.SerializeObject(LoadAll(), Formatting.Indented));
        }

        internal static Alliance[] LoadAll()
        {
            // A club already cached under its Id is returned instead of the row just read.
            return DatabaseManager.ReadData("SELECT `Data` FROM alliances")
                .Select(JsonConvert.DeserializeObject<Alliance>)
                .Select(alliance => AllianceCache.Alliances.GetOrAdd(alliance.Id, alliance))
                .ToArray();
        }
    }
}
