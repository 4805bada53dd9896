/*
 * Builds four data tables from CSV files and returns them by type, loading them on the first Get
 * if Load was never called.
 */
namespace Telrarix.Laser.Logic.Data
{
    public enum DataType
    {
        Character,
        Card,
        Skin,
        SkinConf
    }

    /// <summary>
    /// The game's data tables, read from the CSV files in Assets/csv_logic beside the program.
    /// </summary>
    public static class DataTables
    {
        private static readonly object SyncRoot = new();
        private static Dictionary<DataType, LogicDataTable> Tables;

        public static void Load()
        {
            string directory = Path.Combine(AppContext.BaseDirectory, "Assets", "csv_logic");
            // The numbers are each table's class id, so the first skin row gets global id
            // 29000000.
            var tables = new Dictionary<DataType, LogicDataTable>
            {
                [DataType.Character] = new LogicDataTable(Path.Combine(directory, "characters.csv"), 16, row => new CharacterData(row)),
                [DataType.Card] = new LogicDataTable(Path.Combine(directory, "cards.csv"), 23, row => new CardData(row)),
                [DataType.Skin] = new LogicDataTable(Path.Combine(directory, "skins.csv"), 29, row => new SkinData(row)),
                [DataType.SkinConf] = new LogicDataTable(Path.Combine(directory, "skin_confs.csv"), 44, row => new SkinConfData(row))
            };

            // All four files are read before this single swap, so a failing file throws and leaves
            // the previous tables in place.
            lock (SyncRoot)
            {
                Tables = tables;
            }
        }

        public static LogicDataTable Get(DataType type)
        {
            lock (SyncRoot)
            {
                // Load takes the same lock again; Monitor locks are reentrant, so this nested call
                // does not block.
                if (Tables == null)
                {
                    Load();
                }

                return Tables[type];
            }
        }
    }
}
