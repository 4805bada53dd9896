// Stand-in for the game's network layer: a game client's connection, with the members the server's code calls.
// It counts what it is given to send; the game's wire protocol is not in these files.
using System.Net.Sockets;
using Telrarix.Laser.Logic.Avatar;
using Telrarix.Laser.Logic.Home;
using Telrarix.Laser.Logic.Listener;
using Telrarix.Laser.Logic.Message;
using Telrarix.Laser.Logic.Util;

namespace Telrarix.Laser.Server.Networking
{
    public class Connection : LogicGameListener
    {
        public Socket Socket { get; set; }
        public ClientHome Home { get; set; }
        public ClientAvatar Avatar { get; set; }

        public void Send(GameMessage message)
        {
            ServerDiagnostics.RecordOutgoingPacket(message);
        }

        public override void SendTCPMessage(GameMessage message) => Send(message);
    }

    public static class Connections
    {
        public static int Count => 0;
    }
}
