/*
 * Keeps in-memory statistics for the running server: a start time for uptime, and one message
 * tally for each direction, keyed by class name and message type. Callers report each message
 * through RecordIncomingPacket or RecordOutgoingPacket, and the Build methods turn the current
 * state into one-line text summaries. ShouldLogPacket is a separate filter over raw message type
 * numbers. Counts live only in process memory and start from zero on each run.
 */
using Telrarix.Laser.Logic.Message;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Telrarix.Laser.Logic.Util
{
    public static class ServerDiagnostics
    {
        /// <summary>
        /// Set when the static fields initialize, so Uptime counts from then and not from any
        /// explicit startup call.
        /// </summary>
        private static readonly DateTime StartedAtUtc = DateTime.UtcNow;
        private static readonly ConcurrentDictionary<string, long> IncomingPacketCounts = new();
        private static readonly ConcurrentDictionary<string, long> OutgoingPacketCounts = new();

        public static TimeSpan Uptime => DateTime.UtcNow - StartedAtUtc;

        public static string DescribeMessage(GameMessage message)
        {
            return message != null ? $"{message.GetType().Name}({message.GetMessageType()})" : "UnknownMessage(?)";
        }

        public static void RecordIncomingPacket(GameMessage message)
        {
            RecordPacket(IncomingPacketCounts, message);
        }

        public static void RecordOutgoingPacket(GameMessage message)
        {
            RecordPacket(OutgoingPacketCounts, message);
        }

        public static string BuildRuntimeSummary(int tcpOnline, int online)
        {
            // For example, 1 day, 2 hours, 3 minutes and 4 seconds formats as 01.02:03:04.
            return $"uptime={Uptime:dd\\.hh\\:mm\\:ss} tcp_online={tcpOnline} online={online}";
        }

        public static string BuildPacketSummary(int top = 5)
        {
            var incoming = string.Join(", ", GetTopPackets(IncomingPacketCounts, top));
            var outgoing = string.Join(", ", GetTopPackets(OutgoingPacketCounts, top));

            if (string.IsNullOrEmpty(incoming))
                incoming = "none";

            if (string.IsNullOrEmpty(outgoing))
                outgoing = "none";

            return $"incoming[{incoming}] outgoing[{outgoing}]";
        }

        private static void RecordPacket(ConcurrentDictionary<string, long> packetCounts, GameMessage message)
        {
            var packetName = DescribeMessage(message);
            // Keyed by the description string, so a null message and every message sharing class
            // and type pool into one counter. The first report stores 1 and later ones add 1
            // without an explicit lock.
            packetCounts.AddOrUpdate(packetName, 1, static (_, count) => count + 1);
        }

        private static IEnumerable<string> GetTopPackets(ConcurrentDictionary<string, long> packetCounts, int top)
        {
            return packetCounts
                .OrderByDescending(entry => entry.Value)
                .Take(top)
                .Select(entry => $"{entry.Key}={entry.Value}");
        }

        public static bool ShouldLogPacket(int messageType)
        {
            return messageType != 10108 &&
                   messageType != 10555 &&
                   messageType != 14102 &&
                   messageType != 20108;
        }
        
    }
}
