/*
 * Throttles requests for sign-in codes using sliding windows of timestamps kept in memory for each
 * key. AllowCodeRequest checks three windows in turn through Allow. Allow prunes old timestamps
 * and records the new one under a single lock that guards every queue.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Telrarix.Laser.Server.SCID
{
    internal static class SCIDRateLimiter
    {
        private static readonly ConcurrentDictionary<string, Queue<DateTime>> Requests = new();
        private static readonly object Sync = new();

        public static bool AllowCodeRequest(HttpRequest request, string identity)
        {
            string remote = GetAddress(request);
            // && stops at the first refusal, but windows already passed keep their new timestamp.
            // The limits are 1 per minute and 5 per hour per identity, and 20 per hour per
            // address.
            bool allowed = Allow("identity:" + identity, 1, TimeSpan.FromMinutes(1))
                && Allow("identity-hour:" + identity, 5, TimeSpan.FromHours(1))
                && Allow("address-hour:" + remote, 20, TimeSpan.FromHours(1));
            SCIDStart.Log($"rate limit check address={remote} allowed={allowed}");
            return allowed;
        }

        public static void ResetIdentity(string identity)
        {
            lock (Sync)
            {
                // Clears only the per-minute window, so the hourly identity and address limits
                // still count earlier requests.
                Requests.TryRemove("identity:" + identity, out _);
            }
        }

        private static bool Allow(string key, int limit, TimeSpan period)
        {
            lock (Sync)
            {
                DateTime now = DateTime.UtcNow;
                Queue<DateTime> values = Requests.GetOrAdd(key, _ => new Queue<DateTime>());
                while (values.Count > 0 && now - values.Peek() >= period) values.Dequeue();
                // With a limit of 1 per minute, a call at 10:00:00 is recorded and one at 10:00:30
                // is refused. One at 10:01:00 is allowed, because an entry whose age equals the
                // period has been pruned.
                if (values.Count >= limit) return false;
                values.Enqueue(now);
                return true;
            }
        }

        private static string GetAddress(HttpRequest request)
        {
            if (request == null) return "unknown";
            string raw = request.HttpContext.Connection.RemoteIpAddress?.ToString();
            // A null request or missing remote address gives "unknown", so all such requests share
            // one address window.
            return IPAddress.TryParse(raw, out IPAddress parsed) ? parsed.ToString() : raw ?? "unknown";
        }
    }
}
