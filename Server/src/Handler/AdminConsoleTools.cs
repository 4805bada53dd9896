/*
 * Admin console helpers: they resolve accounts by tag or numeric id, grant currency, build server
 * statistics as JSON or as a formatted chat message, write database backups and audit log
 * extracts, print leaderboards and create or update vouchers in a JSON file. Each method is static
 * and stands alone; BackupRoot and LogsRoot, under the application base directory, are their only
 * shared state. GrantCurrency saves the account and then calls RefreshOnlineAccount, so a
 * connected player gets the new home data at once. Failures surface as InvalidOperationException,
 * or as false from TryResolveAccount.
 */
using Newtonsoft.Json;
using Telrarix.Laser.Logic.Message.Home;
using Telrarix.Laser.Logic.Util;
using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Database.Cache;
using Telrarix.Laser.Server.Database.Models;
using Telrarix.Laser.Server.Logic.Game;
using Telrarix.Laser.Server.Networking;
using Telrarix.Laser.Server.Networking.Session;

namespace Telrarix.Laser.Server.Handler
{
    internal static class AdminConsoleTools
    {
        /// <summary>
        /// Each backup gets its own timestamped subfolder under this root.
        /// </summary>
        private static readonly string BackupRoot = Path.Combine(AppContext.BaseDirectory, "backups");
        /// <summary>
        /// Audit logs are read from this folder, and extracts are written to its exports subfolder.
        /// </summary>
        private static readonly string LogsRoot = Path.Combine(AppContext.BaseDirectory, "logs");

        /// <summary>
        /// Accepts a tag such as "#ABC" or a plain numeric id. On success the account is loaded,
        /// accountId holds its id and tag holds the "#"-prefixed code. On false, accountId may
        /// still hold a decoded or parsed value, so callers should only trust the out values when
        /// true is returned.
        /// </summary>
        public static bool TryResolveAccount(string value, out Account? account, out long accountId, out string tag)
        {
            account = null;
            accountId = 0;
            tag = value;

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Tags are decoded back to the numeric id. Any other text must parse as a long, so a
            // bare code without "#" is rejected.
            if (value.StartsWith('#'))
            {
                accountId = LogicLongCodeGenerator.ToId(value);
                tag = value;
            }
            else if (!long.TryParse(value, out accountId))
            {
                return false;
            }

            account = Accounts.Load(accountId);
            if (account == null)
            {
                return false;
            }

            // Only a numeric input needs its tag built. For example, an input of "12" becomes "#"
            // plus ToCode(12).
            if (!value.StartsWith('#'))
            {
                tag = "#" + LogicLongCodeGenerator.ToCode(accountId);
            }

            return true;
        }

        /// <summary>
        /// Currency names are trimmed and compared case-insensitively, so " Gems " matches "gems".
        /// A null or unknown name throws before anything is saved, so the account is never left
        /// half-updated.
        /// </summary>
        public static void GrantCurrency(Account account, string currency, int amount, string reason)
        {
            var normalized = currency?.Trim().ToLowerInvariant();

            switch (normalized)
            {
                case "gems":
                    account.Avatar.AddDiamonds(amount);
                    break;
                case "gold":
                    account.Avatar.AddGold(amount);
                    break;
                case "starpoints":
                    account.Avatar.AddStarPoints(amount);
                    break;
                default:
                    throw new InvalidOperationException("Unsupported currency: " + currency);
            }

            // The save comes before the refresh, so the home data sent to the client matches the
            // stored account.
            Accounts.Save(account);
            RefreshOnlineAccount(account.AccountId, $"{normalized}:{amount}");
            Logger.Success($"{normalized} +{amount} issued to {account.Avatar.Name}#{account.AccountId}");
        }

        /// <summary>
        /// Does nothing when the player is offline or the session has no home or avatar yet.
        /// Otherwise it pushes a full OwnHomeDataMessage built from the connection's own Home and
        /// Avatar.
        /// </summary>
        public static void RefreshOnlineAccount(long accountId, string reason)
        {
            if (!Sessions.IsSessionActive(accountId))
            {
                return;
            }

            Session session = Sessions.GetSession(accountId);
            // The null-conditional chain covers a session removed between the activity check and
            // the lookup.
            if (session?.Connection?.Home == null || session.Connection.Avatar == null)
            {
                return;
            }

            session.Connection.Send(new OwnHomeDataMessage
            {
                Home = session.Connection.Home,
                Avatar = session.Connection.Avatar
            });
        }

        /// <summary>
        /// Returns indented JSON of a snapshot object. Memory is GC.GetTotalMemory(false) converted
        /// from bytes to MB and rounded to two places, so 52428800 bytes gives 50. The false
        /// argument means no collection is forced first.
        /// </summary>
        public static string BuildServerStats()
        {
            // The uptime format dd.hh:mm:ss shows 1 day, 2 hours and 5 minutes as "01.02:05:00".
            var diagnostics = new
            {
                Uptime = ServerDiagnostics.Uptime.ToString(@"dd\.hh\:mm\:ss"),
                Connections = Connections.Count,
                OnlineSessions = Sessions.Count,
                Maintenance = Sessions.Maintenance,
                AccountsInCache = AccountCache.Count,
                AlliancesInCache = AllianceCache.Count,
                TotalAccounts = Accounts.GetTotalCount(),
                TotalAlliances = Alliances.GetTotalCount(),
                LeaderboardAvatars = Leaderboards.GetAvatarRankingList().Length,
                LeaderboardAlliances = Leaderboards.GetAllianceRankingList().Length,
                ApproximateMemoryMb = Math.Round(GC.GetTotalMemory(false) / 1024d / 1024d, 2),
                PacketTop = ServerDiagnostics.BuildPacketSummary(5)
            };

            return JsonConvert.SerializeObject(diagnostics, Formatting.Indented);
        }

        /// <summary>
        /// Builds a Russian-language status message using &lt;b&gt; tags for bold text. It covers
        /// online sessions, connections, matchmaking, battles, teams, data counts, resources and
        /// the top packets.
        /// </summary>
        public static string BuildServerStatsForBot()
        {
            string uptimeText;
            TimeSpan uptime = ServerDiagnostics.Uptime;
            // Runs of a day or more show days, hours and minutes, so 1 day 2 h 5 m reads "1д 2ч
            // 5м". Shorter runs show hours, minutes and seconds instead.
            if (uptime.TotalDays >= 1)
                uptimeText = $"{(int)uptime.TotalDays}д {uptime.Hours}ч {uptime.Minutes}м";
            else
                uptimeText = $"{uptime.Hours}ч {uptime.Minutes}м {uptime.Seconds}с";
            // Memory is rounded to one decimal here, against two in the JSON stats.
            double memoryMb = Math.Round(GC.GetTotalMemory(false) / 1024d / 1024d, 1);
            string packetTop = ServerDiagnostics.BuildPacketSummary(4);
            // The packet summary is split on CR and LF, blank lines are dropped and each line gets
            // a bullet. An empty summary becomes a single placeholder bullet.
            string packetLines = string.IsNullOrWhiteSpace(packetTop)
                ? "• нет данных"
                : string.Join("\n", packetTop.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => "• " + l));

            return string.Concat(
                "🖥 <b>Состояние сервера</b>\n\n",
                $"• <b>Онлайн:</b> {Sessions.Count}\n",
                $"• <b>TCP:</b> {Connections.Count}\n",
                $"• <b>Матчмейкинг:</b> {Matchmaking.GetTotalQueueCount()} в очереди / {Matchmaking.SlotCount} слотов\n",
                $"• <b>Бои:</b> {Battles.Count}\n",
                $"• <b>Команды:</b> {Teams.Count}\n\n",
                "🗃 <b>Данные</b>\n\n",
                $"• <b>Аккаунты:</b> {Accounts.GetTotalCount()} (кэш {AccountCache.Count})\n",
                $"• <b>Клубы:</b> {Alliances.GetTotalCount()} (кэш {AllianceCache.Count})\n",
                $"• <b>Топ игроков:</b> {Leaderboards.GetAvatarRankingList().Length}\n",
                $"• <b>Топ клубов:</b> {Leaderboards.GetAllianceRankingList().Length}\n\n",
                "⚙\uFE0F <b>Ресурсы</b>\n\n",
                $"• <b>Память:</b> {memoryMb} МБ\n",
                $"• <b>Аптайм:</b> {uptimeText}\n",
                $"• <b>Техобслуживание:</b> {(Sessions.Maintenance ? "вкл" : "выкл")}\n\n",
                "📦 <b>Топ пакетов</b>\n",
                packetLines);
        }

        /// <summary>
        /// Exports accounts and alliances to separate JSON files and adds a meta.json with the
        /// creation time and totals. It returns the backup folder path.
        /// </summary>
        public static string BackupDatabase()
        {
            // The UTC timestamp in the folder name keeps backups in order. Two backups started in
            // the same second would share a folder.
            string backupDir = Path.Combine(BackupRoot, $"db_{DateTime.UtcNow:yyyyMMdd_HHmmss}");
            Directory.CreateDirectory(backupDir);

            string accountsPath = Path.Combine(backupDir, "accounts.json");
            string alliancesPath = Path.Combine(backupDir, "alliances.json");
            string metaPath = Path.Combine(backupDir, "meta.json");

            Accounts.ExportAll(accountsPath);
            Alliances.ExportAll(alliancesPath);

            // These totals are read after both exports have finished.
            var meta = new
            {
                CreatedUtc = DateTime.UtcNow,
                TotalAccounts = Accounts.GetTotalCount(),
                TotalAlliances = Alliances.GetTotalCount()
            };
            File.WriteAllText(metaPath, JsonConvert.SerializeObject(meta, Formatting.Indented));

            return backupDir;
        }

        /// <summary>
        /// Collects the newest count lines from audit_*.log files, or from suspicious_*.log files
        /// when suspiciousOnly is set. When a filter is given, only lines containing it, ignoring
        /// case, are kept. The result is written to a timestamped file under logs/exports and its
        /// path is returned.
        /// </summary>
        public static string ExportAudit(int count, string? filter, bool suspiciousOnly)
        {
            Directory.CreateDirectory(LogsRoot);
            Directory.CreateDirectory(Path.Combine(LogsRoot, "exports"));

            string searchPattern = suspiciousOnly ? "suspicious_*.log" : "audit_*.log";
            // Newest files come first, ranked by last write time, so the search walks backwards
            // through time.
            string[] files = Directory.GetFiles(LogsRoot, searchPattern)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToArray();

            List<string> lines = new();
            foreach (string file in files)
            {
                // Each file is read from its end, so the most recent matching lines are collected
                // first. Reverse() buffers the whole file to do this.
                foreach (string line in File.ReadLines(file).Reverse())
                {
                    if (!string.IsNullOrWhiteSpace(filter) &&
                        line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    lines.Add(line);
                    // The limit is checked after the add, so a count of zero or less still keeps
                    // one matching line.
                    if (lines.Count >= count)
                    {
                        break;
                    }
                }

                // Stops moving on to older files once enough lines are held. For example, with
                // count 3 and a newest file holding two matches, the last match of the next file
                // completes the set.
                if (lines.Count >= count)
                {
                    break;
                }
            }

            // Puts the collected lines back in oldest-to-newest order for the export.
            lines.Reverse();

            string exportPath = Path.Combine(LogsRoot, "exports", $"{(suspiciousOnly ? "suspicious" : "audit")}_extract_{DateTime.UtcNow:yyyyMMdd_HHmmss}.log");
            File.WriteAllLines(exportPath, lines);
            return exportPath;
        }

        /// <summary>
        /// Lists the top entries as numbered lines starting at 1. Count is clamped to 1..50, so 0
        /// gives one line and 200 gives fifty. "alliances" or "clubs" in any case selects clubs,
        /// and any other type, null included, selects players.
        /// </summary>
        public static string BuildLeaderboardReport(string type, int count)
        {
            count = Math.Clamp(count, 1, 50);

            if (string.Equals(type, "alliances", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "clubs", StringComparison.OrdinalIgnoreCase))
            {
                var alliances = Leaderboards.GetAllianceRankingList().Take(count).ToArray();
                return string.Join(
                    Environment.NewLine,
                    alliances.Select((alliance, index) =>
                        $"{index + 1}. {alliance.Name} | trophies={alliance.Trophies} | id={alliance.Id}"));
            }

            // Player lines show both the "#" tag and the numeric id.
            var accounts = Leaderboards.GetAvatarRankingList().Take(count).ToArray();
            return string.Join(
                Environment.NewLine,
                accounts.Select((account, index) =>
                    $"{index + 1}. {account.Avatar.Name} | trophies={account.Avatar.Trophies} | tag=#{LogicLongCodeGenerator.ToCode(account.AccountId)} | id={account.AccountId}"));
        }

        /// <summary>
        /// Each reward argument takes the form key=value, for example "gems=100" or "brawler=5".
        /// Every argument is parsed and checked before the vouchers file is read, so one bad
        /// argument throws and leaves the file unchanged.
        /// </summary>
        public static string CreateVoucher(string code, IReadOnlyList<string> rewardArgs)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new InvalidOperationException("Voucher code is empty.");
            }

            List<VoucherManager.VoucherItemDefinition> items = new();

            foreach (string argument in rewardArgs)
            {
                // The text is split only at the first '=' and both sides are trimmed. Keys are
                // lowercased but values keep their case, which matters for the raw data of the
                // random rewards.
                string[] parts = argument.Split('=', 2, StringSplitOptions.TrimEntries);
                if (parts.Length != 2)
                {
                    throw new InvalidOperationException("Invalid reward format: " + argument);
                }

                string type = parts[0].ToLowerInvariant();
                string value = parts[1];

                switch (type)
                {
                    // Aliases such as "coins" and "sp" map to the same item as their main key.
                    case "gold":
                    case "coins":
                        items.Add(new VoucherManager.VoucherItemDefinition
                        {
                            ID = 1,
                            Multiplier = ParsePositiveInt(value, type)
                        });
                        break;

                    case "gems":
                        items.Add(new VoucherManager.VoucherItemDefinition
                        {
                            ID = 16,
                            Multiplier = ParsePositiveInt(value, type)
                        });
                        break;

                    case "starpoints":
                    case "sp":
                        items.Add(new VoucherManager.VoucherItemDefinition
                        {
                            ID = 17,
                            Multiplier = ParsePositiveInt(value, type)
                        });
                        break;

                    case "brawler":
                        items.Add(new VoucherManager.VoucherItemDefinition
                        {
                            ID = 3,
                            BrawlerID = ParsePositiveInt(value, type)
                        });
                        break;

                    case "skin":
                        items.Add(new VoucherManager.VoucherItemDefinition
                        {
                            ID = 4,
                            SkinID = ParsePositiveInt(value, type)
                        });
                        break;

                    case "emote":
                        items.Add(new VoucherManager.VoucherItemDefinition
                        {
                            ID = 19,
                            SkinID = ParsePositiveInt(value, type)
                        });
                        break;

                    // Box rewards are marked by RewardType rather than ID, and the parsed number
                    // goes into Multiplier.
                    case "box_small":
                        items.Add(new VoucherManager.VoucherItemDefinition
                        {
                            RewardType = "box_small",
                            Multiplier = ParsePositiveInt(value, type)
                        });
                        break;

                    case "box_big":
                        items.Add(new VoucherManager.VoucherItemDefinition
                        {
                            RewardType = "box_big",
                            Multiplier = ParsePositiveInt(value, type)
                        });
                        break;

                    case "box_mega":
                        items.Add(new VoucherManager.VoucherItemDefinition
                        {
                            RewardType = "box_mega",
                            Multiplier = ParsePositiveInt(value, type)
                        });
                        break;

                    // Random rewards store the value text as given, with no numeric check.
                    case "brawler_random":
                        items.Add(new VoucherManager.VoucherItemDefinition
                        {
                            RewardType = "brawler_random",
                            RewardData = value
                        });
                        break;

                    case "skin_random":
                        items.Add(new VoucherManager.VoucherItemDefinition
                        {
                            RewardType = "skin_random",
                            RewardData = value
                        });
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported voucher reward type: " + type);
                }
            }

            // Throws when rewardArgs is empty, so no voucher without rewards is ever written.
            if (items.Count == 0)
            {
                throw new InvalidOperationException("Voucher must contain at least one reward.");
            }

            string vouchersPath = LogicHelperConfig.vouchersPath;
            Directory.CreateDirectory(Path.GetDirectoryName(vouchersPath) ?? AppContext.BaseDirectory);

            // A missing file, or one that deserializes to null, starts an empty list.
            List<VoucherManager.VoucherDefinition> vouchers = File.Exists(vouchersPath)
                ? JsonConvert.DeserializeObject<List<VoucherManager.VoucherDefinition>>(File.ReadAllText(vouchersPath)) ?? new List<VoucherManager.VoucherDefinition>()
                : new List<VoucherManager.VoucherDefinition>();

            // Voucher codes match case-insensitively. On a match the rewards are replaced, and the
            // existing WhoUsed list is kept, so players who already redeemed the code stay
            // recorded.
            VoucherManager.VoucherDefinition? existing = vouchers.FirstOrDefault(v => string.Equals(v.Voucher, code, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Items = items;
                existing.WhoUsed ??= new List<long>();
            }
            else
            {
                vouchers.Add(new VoucherManager.VoucherDefinition
                {
                    Voucher = code,
                    Items = items,
                    WhoUsed = new List<long>()
                });
            }

            // The whole list is rewritten in place, and the file path is returned.
            File.WriteAllText(vouchersPath, JsonConvert.SerializeObject(vouchers, Formatting.Indented));
            return vouchersPath;
        }

        /// <summary>
        /// Accepts only whole numbers from 1 to int.MaxValue, so "25" gives 25. Text, "0",
        /// negatives and out-of-range numbers throw with the key named in the message.
        /// </summary>
        private static int ParsePositiveInt(string value, string key)
        {
            if (!int.TryParse(value, out int parsed) || parsed <= 0)
            {
                throw new InvalidOperationException("Invalid value for " + key + ": " + value);
            }

            return parsed;
        }
    }
}
