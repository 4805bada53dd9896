/*
 * Holds fixed absolute locations of the events, timers, vouchers and creators JSON files;
 * VoucherManager reads and rewrites the vouchers file through vouchersPath.
 */
namespace Telrarix.Laser.Logic.Util
{
    public static class LogicHelperConfig
    {
        public static readonly string eventsPath = "/root/shiny-v27/Telrarix.Laser.Server/Json/events.json";
        public static readonly string timersPath = "/root/shiny-v27/Telrarix.Laser.Server/Json/timers.json";
        public static readonly string vouchersPath = "/root/shiny-v27/Telrarix.Laser.Server/Json/vouchers.json";
        public static readonly string creatorPath = "/root/shiny-v27/Telrarix.Laser.Server/Json/creators.json";
    }
}
