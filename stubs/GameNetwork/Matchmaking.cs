// Stand-in for the game's battle layer (matchmaking, battles, teams), which these files do not hold and nothing here
// starts: the registries with the members the server's code calls, all empty.
namespace Telrarix.Laser.Server.Logic.Game
{
    public static class Matchmaking
    {
        public static int SlotCount => 0;

        public static int GetTotalQueueCount() => 0;
    }

    public static class Battles
    {
        public static int Count => 0;
    }

    public static class Teams
    {
        public static int Count => 0;
    }
}
