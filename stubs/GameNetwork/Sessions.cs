// Stand-in for the game's network layer (the game client's TCP protocol and its sessions), which these files do not hold
// and nothing here starts: the session registry with the members the server's code calls. No game client connects, so
// it stays empty.
using System.Collections.Concurrent;
using Telrarix.Laser.Logic.Home;
using Telrarix.Laser.Logic.Listener;

namespace Telrarix.Laser.Server.Networking.Session
{
    public static class Sessions
    {
        private static readonly ConcurrentDictionary<long, Session> Active = new();

        public static int Count => Active.Count;

        public static bool Maintenance { get; set; }

        public static bool IsSessionActive(long accountId) => Active.ContainsKey(accountId);

        public static Session GetSession(long accountId) => Active.TryGetValue(accountId, out Session session) ? session : null;

        public static void Remove(long accountId) => Active.TryRemove(accountId, out _);

        public static Session Find(Predicate<Session> match) => Active.Values.FirstOrDefault(x => match(x));
    }

    public class Session
    {
        public Connection Connection { get; set; }
        public LogicGameListener GameListener => Connection;
        public HomeMode Home { get; set; }
    }
}
