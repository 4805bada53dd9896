/*
 * Reads one CSV file into data rows. The header line names the columns, and each later non-blank
 * line becomes a column map, case-insensitive by name, which is passed to the factory. Lookups
 * scan the list in order.
 */
using Telrarix.Laser.Logic.Data.Helper;

namespace Telrarix.Laser.Logic.Data
{
    public class LogicDataTable
    {
        private readonly List<LogicData> m_datas = new();

        public LogicDataTable(string path, int classId, Func<Dictionary<string, string>, LogicData> create)
        {
            string[] lines = File.ReadAllLines(path);
            string[] columns = lines[0].Split(',');

            foreach (string line in lines.Skip(1).Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                string[] values = line.Split(',');
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < columns.Length; i++)
                {
                    // Missing trailing cells become empty strings, cells beyond the header are
                    // dropped, and if a column name repeats, the later cell wins.
                    row[columns[i].Trim()] = i < values.Length ? values[i].Trim() : string.Empty;
                }

                LogicData data = create(row);
                // Instance ids count from 0 in row order, not counting blank lines, so class 16's
                // third row is 16000002.
                data.GlobalId = GlobalId.CreateGlobalId(classId, m_datas.Count);
                m_datas.Add(data);
            }
        }

        public List<LogicData> GetDatas()
        {
            return m_datas;
        }

        public T GetData<T>(string name) where T : LogicData
        {
            // The first row with that exact name wins; the result is null when none matches or the
            // match is not a T.
            return m_datas.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal)) as T;
        }

        public T GetDataByGlobalId<T>(int globalId) where T : LogicData
        {
            return m_datas.FirstOrDefault(x => x.GlobalId == globalId) as T;
        }
    }
}
