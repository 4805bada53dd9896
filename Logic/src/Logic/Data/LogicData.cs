/*
 * Defines the data row types: a base that reads the Name column and holds the global id a table
 * assigns, and one subclass per table that reads its own columns. Reads never throw; a missing
 * column gives an empty string, and a missing or non-numeric number gives 0.
 */
namespace Telrarix.Laser.Logic.Data
{
    public class LogicData
    {
        public string Name;
        /// <summary>
        /// Internal so LogicDataTable can set it after the constructor runs.
        /// </summary>
        internal int GlobalId;

        protected LogicData(Dictionary<string, string> row)
        {
            Name = Text(row, "Name");
        }

        public int GetGlobalId()
        {
            return GlobalId;
        }

        protected static string Text(Dictionary<string, string> row, string column)
        {
            return row.TryGetValue(column, out string value) ? value : string.Empty;
        }

        protected static int Number(Dictionary<string, string> row, string column)
        {
            return int.TryParse(Text(row, column), out int value) ? value : 0;
        }
    }

    public class CharacterData : LogicData
    {
        public string Type;
        public bool Disabled;

        public CharacterData(Dictionary<string, string> row) : base(row)
        {
            Type = Text(row, "Type");
            // Only true in any letter case sets Disabled; empty, false or other text leave it
            // false.
            Disabled = string.Equals(Text(row, "Disabled"), "true", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsHero()
        {
            // Exact match, so hero or HERO does not count.
            return Type == "Hero";
        }
    }

    public class CardData : LogicData
    {
        public string Rarity;

        public CardData(Dictionary<string, string> row) : base(row)
        {
            Rarity = Text(row, "Rarity");
        }
    }

    public class SkinData : LogicData
    {
        public string Conf;
        public int CostGems;
        public int CostLegendaryTrophies;

        public SkinData(Dictionary<string, string> row) : base(row)
        {
            Conf = Text(row, "Conf");
            // A cell such as 12.5 fails integer parsing and becomes 0.
            CostGems = Number(row, "CostGems");
            CostLegendaryTrophies = Number(row, "CostLegendaryTrophies");
        }
    }

    public class SkinConfData : LogicData
    {
        public string Character;

        public SkinConfData(Dictionary<string, string> row) : base(row)
        {
            Character = Text(row, "Character");
        }
    }
}
