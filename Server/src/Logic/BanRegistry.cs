/*
 * Keeps IP-address and country-code bans in memory and mirrors them to a bans.json file next to
 * the executable. Init loads the file, creating it with empty lists if it is absent. Every read
 * and write takes the same lock. Lookups purge expired entries first, so callers never see a
 * lapsed ban. Each ban or unban rewrites the whole file at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Telrarix.Laser.Server.Networking;
using Telrarix.Laser.Titan.DataStream;
using Telrarix.Laser.Server.Logic.Game;
using Telrarix.Laser.Server.Message;
using Telrarix.Laser.Server.Settings;
using System.Linq;

namespace Telrarix.Laser.Server.Logic
{
    public static class BanRegistry
    {
        /// <summary>
        /// Guards State and the file. Every method ending in Locked assumes the caller already
        /// holds this lock.
        /// </summary>
        private static readonly object SyncRoot = new();
        private static readonly string StoragePath = Path.Combine(AppContext.BaseDirectory, "bans.json");
        /// <summary>
        /// Replaced wholesale by Init. A null deserialization result falls back to an empty state.
        /// </summary>
        private static BanRegistryState State = new();

        public static void Init()
        {
            lock (SyncRoot)
            {
                if (File.Exists(StoragePath))
                {
                    State = JsonConvert.DeserializeObject<BanRegistryState>(File.ReadAllText(StoragePath)) ?? new BanRegistryState();
                }
                else
                {
                    State = new BanRegistryState();
                    // Writes the empty state so the file exists from the first run.
                    SaveLocked();
                }

                CleanupExpiredLocked();
            }
        }

        public static string NormalizeIp(string ipAddress)
        {
            // Blank or whitespace-only input becomes null. BanIp treats that as a no-op, so it
            // never stores a null value.
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                return null;
            }

            return ipAddress.Trim();
        }

        public static string NormalizeCountryCode(string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode))
            {
                return null;
            }

            // Trims and upper-cases so the stored key is the same whatever the caller's casing,
            // e.g. " ru " becomes "RU".
            return countryCode.Trim().ToUpperInvariant();
        }

        public static bool TryGetIpBan(string ipAddress, out BanEntry entry)
        {
            string normalizedIpAddress = NormalizeIp(ipAddress);
            lock (SyncRoot)
            {
                // Expired entries are removed before the search, so a ban whose expiry has passed
                // reports false here.
                CleanupExpiredLocked();
                entry = State.IpBans.FirstOrDefault(x => x.Value == normalizedIpAddress);
                return entry != null;
            }
        }

        public static bool TryGetCountryBan(string countryCode, out BanEntry entry)
        {
            string normalizedCountryCode = NormalizeCountryCode(countryCode);
            lock (SyncRoot)
            {
                CleanupExpiredLocked();
                entry = State.CountryBans.FirstOrDefault(x => x.Value == normalizedCountryCode);
                return entry != null;
            }
        }

        public static void BanIp(string ipAddress, DateTime? expiresAtUtc = null, string reason = null)
        {
            string normalizedIpAddress = NormalizeIp(ipAddress);
            if (normalizedIpAddress == null)
            {
                return;
            }

            lock (SyncRoot)
            {
                // Banning a value that is already listed keeps one entry and overwrites its expiry
                // and reason rather than adding a duplicate.
                UpsertLocked(State.IpBans, normalizedIpAddress, expiresAtUtc, reason);
                SaveLocked();
            }
        }

        public static void UnbanIp(string ipAddress)
        {
            string normalizedIpAddress = NormalizeIp(ipAddress);
            lock (SyncRoot)
            {
                // Removes every matching entry and saves even when nothing matched.
                State.IpBans.RemoveAll(x => x.Value == normalizedIpAddress);
                SaveLocked();
            }
        }

        public static void BanCountry(string countryCode, DateTime? expiresAtUtc = null, string reason = null)
        {
            string normalizedCountryCode = NormalizeCountryCode(countryCode);
            if (normalizedCountryCode == null)
            {
                return;
            }

            lock (SyncRoot)
            {
                UpsertLocked(State.CountryBans, normalizedCountryCode, expiresAtUtc, reason);
                SaveLocked();
            }
        }

        public static void UnbanCountry(string countryCode)
        {
            string normalizedCountryCode = NormalizeCountryCode(countryCode);
            lock (SyncRoot)
            {
                State.CountryBans.RemoveAll(x => x.Value == normalizedCountryCode);
                SaveLocked();
            }
        }

        private static void UpsertLocked(List<BanEntry> entries, string value, DateTime? expiresAtUtc, string reason)
        {
            // Values are compared exactly, so callers must pass values already normalized.
            BanEntry entry = entries.FirstOrDefault(x => x.Value == value);
            if (entry == null)
            {
                entry = new BanEntry
                {
                    Value = value,
                };
                entries.Add(entry);
            }

            // A null expiry makes the entry permanent (IsPermanent). Re-banning with null
            // therefore turns a timed ban into a permanent one.
            entry.ExpiresAtUtc = expiresAtUtc;
            entry.Reason = reason;
        }

        private static void CleanupExpiredLocked()
        {
            bool changed = false;
            // Compared against UTC, so ExpiresAtUtc is expected to hold a UTC time. An entry whose
            // expiry equals now counts as expired.
            DateTime now = DateTime.UtcNow;

            changed |= State.IpBans.RemoveAll(x => x.ExpiresAtUtc.HasValue && x.ExpiresAtUtc.Value <= now) > 0;
            changed |= State.CountryBans.RemoveAll(x => x.ExpiresAtUtc.HasValue && x.ExpiresAtUtc.Value <= now) > 0;

            // Saves only when something was removed, so ordinary lookups do not rewrite the file.
            if (changed)
            {
                SaveLocked();
            }
        }

        private static void SaveLocked()
        {
            // Overwrites the file with the full indented state. It must run under SyncRoot so the
            // lists are not modified mid-serialization.
            File.WriteAllText(StoragePath, JsonConvert.SerializeObject(State, Formatting.Indented));
        }
    }

    public class BanRegistryState
    {
        [JsonProperty] public List<BanEntry> IpBans = [];
        [JsonProperty] public List<BanEntry> CountryBans = [];
    }

    public class BanEntry
    {
        [JsonProperty] public string Value;
        [JsonProperty] public DateTime? ExpiresAtUtc;
        [JsonProperty] public string Reason;

        [JsonIgnore]
        public bool IsPermanent => !ExpiresAtUtc.HasValue;
    }
}
