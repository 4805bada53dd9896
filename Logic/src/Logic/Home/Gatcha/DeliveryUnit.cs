/*
 * Groups gacha drops into units; each drop's Type decides which of Count, DataGlobalId or
 * SkinGlobalId the delivery command reads.
 */
namespace Telrarix.Laser.Logic.Home.Gatcha
{
    public class DeliveryUnit
    {
        public int Type;
        public List<GatchaDrop> Drops = new();

        public DeliveryUnit(int type)
        {
            Type = type;
        }

        public void AddDrop(GatchaDrop drop)
        {
            Drops.Add(drop);
        }
    }

    public class GatchaDrop
    {
        public int Type;
        public int Count;
        public int DataGlobalId;
        public int SkinGlobalId;

        public GatchaDrop(int type)
        {
            Type = type;
        }
    }
}
