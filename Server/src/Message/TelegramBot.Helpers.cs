/*
 * Builds the Telegram bot's creator and admin menus, keyboards and HTML message texts, and checks
 * configured policy URLs, creator platform links and rarity names. It also picks the creator
 * elixir shop, which is fixed for each 10-hour window, and writes active creator codes to a JSON
 * file. Per-user input state sits in shared dictionaries. CreatorProfiles and PaymentStates are
 * read under SyncRoot, while AdminStates and CreatorConversations are each locked on themselves,
 * so every access here takes the matching lock before reading or changing an entry.
 */
using Newtonsoft.Json;
using Telrarix.Laser.Logic.Util;
using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Networking;
using Telrarix.Laser.Server.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telegram.Bot.Types.ReplyMarkups;
using Telrarix.Laser.Server.Logic.Game;

namespace Telrarix.Laser.Server.Message
{
    public static partial class TelegramBot
    {
        /// <summary>
        /// Users with no profile or an inactive one get the application layout, and active creators
        /// get the full menu. Each pending flag turns its action button into a status label whose
        /// callback only reopens "creator:menu", so a second request of the same kind can't be
        /// started from this menu. Status is matched case-insensitively against
        /// CreatorRecordStatus.Pending.
        /// </summary>
        private static InlineKeyboardMarkup BuildCreatorMenuKeyboard(long telegramId)
{
    var profile = GetCreatorProfile(telegramId);
    var hasPendingApplication = CreatorApplications.Values.Any(x =>
        x.UserId == telegramId && string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase));
    var hasPendingReward = CreatorRewardRequests.Values.Any(x =>
        x.UserId == telegramId && string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase));
    var hasPendingUpgrade = CreatorUpgradeRequests.Values.Any(x =>
        x.UserId == telegramId && string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase));

    // The full layout below reads profile.Tier, which is reached only when the profile is non-null
    // and active.
    if (profile == null || !profile.IsActive)
    {
        return new InlineKeyboardMarkup(new[]
        {
            new[]
            {
                InlineKeyboardButton.WithCallbackData(hasPendingApplication ? "🕒 Заявка отправлена" : "📝 Подать заявку", hasPendingApplication ? "creator:menu" : "creator:apply")
            },
            new[]
            {
                InlineKeyboardButton.WithCallbackData("🔄 Обновить", "creator:menu"),
                InlineKeyboardButton.WithCallbackData("◀\uFE0F Назад", "menu:main")
            }
        });
    }

    return new InlineKeyboardMarkup(new[]
    {
        new[]
        {
            InlineKeyboardButton.WithCallbackData("📋 Профиль", "creator:profile"),
            InlineKeyboardButton.WithCallbackData("🧪 Магазин", "creator:elixir:shop")
        },
        new[]
        {
            InlineKeyboardButton.WithCallbackData(hasPendingReward ? "🕒 Видео на проверке" : "📤 Подать видео", hasPendingReward ? "creator:menu" : "creator:reward:new"),
            InlineKeyboardButton.WithCallbackData(profile.Tier == CreatorTier.SuperCreator ? "⭐ Максимальный уровень" : hasPendingUpgrade ? "🕒 Повышение на проверке" : "📈 Заявка на повышение", profile.Tier == CreatorTier.SuperCreator || hasPendingUpgrade ? "creator:menu" : "creator:upgrade:new")
        },
        new[]
        {
            InlineKeyboardButton.WithCallbackData("🚪 Уйти из программы", "creator:leave:confirm")
        },
        new[]
        {
            InlineKeyboardButton.WithCallbackData("🔄 Обновить", "creator:menu"),
            InlineKeyboardButton.WithCallbackData("◀\uFE0F Назад", "menu:main")
        }
    });
}

/// <summary>
/// Every listed mode and the default branch map to "creator:menu", so the back button always leads
/// to the creator menu whatever the conversation step.
/// </summary>
private static InlineKeyboardMarkup BuildCreatorConversationKeyboard(string mode)
{
    var back = mode switch
    {
        "creator_apply_code" => "creator:menu",
        "creator_apply_platform" => "creator:menu",
        "creator_apply_note" => "creator:menu",
        "creator_reward_url" => "creator:menu",
        "creator_reward_comment" => "creator:menu",
        "creator_upgrade_subscribers" => "creator:menu",
        "creator_upgrade_views" => "creator:menu",
        "creator_upgrade_best_views" => "creator:menu",
        "creator_upgrade_reason" => "creator:menu",
        "creator_upgrade_extra" => "creator:menu",
        _ => "creator:menu"
    };

    return new InlineKeyboardMarkup(new[]
    {
        new[]
        {
            InlineKeyboardButton.WithCallbackData("◀\uFE0F Назад", back)
        }
    });
}

        /// <summary>
        /// Counts are a snapshot taken when the text is built, and the &lt;b&gt; tags need the
        /// message to be sent with HTML parsing.
        /// </summary>
        private static string BuildAdminMenuText()
{
    var connections = Networking.Session.Sessions.Count;
    var totalAccounts = Accounts.GetTotalCount();
    var queue       = Matchmaking.GetTotalQueueCount();
    var battles     = Battles.Count;

    return "🛠 <b>Панель администратора</b>\n\n" +
           $"🟢 Онлайн: <b>{connections}</b>  |  🎯 Бои: <b>{battles}</b>\n" +
           $"⏳ Очередь: <b>{queue}</b>  |  👥 Аккаунтов: <b>{totalAccounts}</b>\n\n" +
           "Выбери раздел:";
}

        /// <summary>
        /// Each button sends its "admin:" callback string when pressed, and related actions are
        /// paired two per row.
        /// </summary>
        private static InlineKeyboardMarkup BuildAdminMenuKeyboard()
{
    return new InlineKeyboardMarkup(new[]
    {
        new[]
        {
            InlineKeyboardButton.WithCallbackData("📊 Статистика", "admin:stats"),
            InlineKeyboardButton.WithCallbackData("💾 Бэкап БД",   "admin:backup")
        },
        new[]
        {
            InlineKeyboardButton.WithCallbackData("🏆 Топ игроков", "admin:top:players"),
            InlineKeyboardButton.WithCallbackData("👥 Топ клубов",   "admin:top:alliances")
        },
        new[]
        {
            InlineKeyboardButton.WithCallbackData("📁 Аудит-логи", "admin:audit"),
            InlineKeyboardButton.WithCallbackData("🔗 Привязки", "admin:bindings")
        },
        new[]
        {
            InlineKeyboardButton.WithCallbackData("🔍 Найти игрока", "admin:search:prompt"),
            InlineKeyboardButton.WithCallbackData("🎁 Выдать валюту", "admin:give:prompt")
        },
        new[]
        {
            InlineKeyboardButton.WithCallbackData("🔨 Бан",   "admin:ban:prompt"),
            InlineKeyboardButton.WithCallbackData("✅ Разбан", "admin:unban:prompt")
        },
        new[]
        {
            InlineKeyboardButton.WithCallbackData("🎟 Ваучеры", "admin:voucher:prompt")
        },
        new[]
        {
            InlineKeyboardButton.WithCallbackData("🎬 Креаторы", "admin:creators:menu")
        },
        new[]
        {
            InlineKeyboardButton.WithCallbackData("◀\uFE0F Главное меню", "menu:main")
        }
    });
}

        /// <summary>
        /// A missing configuration or a null id list gives a null nullable bool, which "== true"
        /// turns into false, so only explicitly listed ids count as admins.
        /// </summary>
        private static bool IsAdmin(long telegramId)
{
    var ids = Configuration.Instance?.AdminTelegramIds;
    return ids?.Contains(telegramId) == true;
}

        /// <summary>
        /// A configured value that is blank or lacks an http or https prefix comes back as null.
        /// </summary>
        private static string? GetPrivacyPolicyUrl()
        {
            return NormalizeConfiguredUrl(Configuration.Instance?.PrivacyPolicyUrl);
        }
        private static string? GetTermsOfServiceUrl()
        {
            return NormalizeConfiguredUrl(Configuration.Instance?.TermsOfServiceUrl);
        }

        /// <summary>
        /// Both checks run the value through normalization, so a value with any other scheme counts
        /// as not configured.
        /// </summary>
        private static bool HasPrivacyPolicyUrl()
        {
            return GetPrivacyPolicyUrl() != null;
        }
        private static bool HasTermsOfServiceUrl()
        {
            return GetTermsOfServiceUrl() != null;
        }

        /// <summary>
        /// Leading and trailing whitespace is trimmed before the prefix test, so a padded https
        /// value is returned trimmed. A bare host with no scheme returns null.
        /// </summary>
        private static string? NormalizeConfiguredUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return null;
            var value = url.Trim();
            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return null;
            return value;
        }

        /// <summary>
        /// Any of the user's payments whose status is not "CONFIRMED" (case-insensitive) counts as
        /// pending, including any with a null or unknown status.
        /// </summary>
        private static int GetPendingPaymentsCount(long telegramId)
        {
            lock (SyncRoot)
                return PaymentStates.Values.Count(x => x.UserId == telegramId &&
                                                       !string.Equals(x.Status, "CONFIRMED", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Whole 10-hour blocks since the Unix epoch. For example, 25 hours after the epoch gives
        /// 2.5, which floors to index 2. The input should be UTC, because the difference from the
        /// UTC epoch is taken as is.
        /// </summary>
        private static long GetCreatorShopRotationIndex(DateTime utcNow)
        {
            return (long)Math.Floor((utcNow - DateTime.UnixEpoch).TotalHours / 10d);
        }

        /// <summary>
        /// The next window starts at the next index times 10 hours. Index 2 gives the epoch plus 30
        /// hours, which is always later than utcNow.
        /// </summary>
        private static DateTime GetNextCreatorShopRefreshUtc(DateTime utcNow)
        {
            var currentIndex = GetCreatorShopRotationIndex(utcNow);
            var nextIndex = currentIndex + 1L;
            return DateTime.UnixEpoch.AddHours(nextIndex * 10d);
        }

        /// <summary>
        /// The Random seed comes only from the rotation index, so every call within the same
        /// 10-hour window draws the same sequence and shows the same shop. Changing the seed
        /// constant, or the order or arguments of the AddRandomReward calls, reshuffles the current
        /// shop for everyone.
        /// </summary>
        private static CreatorShopReward[] GetCurrentCreatorShopRewards()
        {
            var rotationIndex = GetCreatorShopRotationIndex(DateTime.UtcNow);
            var random = new Random(unchecked((int)(rotationIndex ^ 0x5A17BEEFL)));
            int slotCount = 9;

            var result = new List<CreatorShopReward>(slotCount);
            var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each category and tier pick fills at most one slot and is skipped when nothing
            // matches, so fewer than nine may be filled here.
            AddRandomReward(result, usedIds, random, "gems", 1, 3);
            AddRandomReward(result, usedIds, random, "gold", 1, 3);
            AddRandomReward(result, usedIds, random, "power", 1, 3);
            AddRandomReward(result, usedIds, random, "box", 1, 3);
            AddRandomReward(result, usedIds, random, "skin", 1, 2);
            AddRandomReward(result, usedIds, random, "brawler", 1, 2);
            AddRandomReward(result, usedIds, random, "gems", 4, 6);
            AddRandomReward(result, usedIds, random, "power", 4, 6);
            AddRandomReward(result, usedIds, random, "skin", 3, 4);

            // Remaining slots are filled from any unused reward until nine are chosen. If the
            // catalogue runs out first, the shop is shorter.
            while (result.Count < slotCount)
            {
                var available = CreatorShopRewards.Where(x => !usedIds.Contains(x.Id)).ToArray();
                if (available.Length == 0)
                    break;
                var reward = available[random.Next(available.Length)];
                usedIds.Add(reward.Id);
                result.Add(reward);
            }

            // Sorting by elixir cost and then category hides the order in which items were drawn.
            return result
                .OrderBy(x => x.ElixirCost)
                .ThenBy(x => x.Category, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Candidates must match the category case-insensitively, fall within the inclusive tier
        /// range and not be used yet. The shared Random is advanced only when a candidate exists,
        /// so an empty category changes the picks that follow it.
        /// </summary>
        private static void AddRandomReward(
            List<CreatorShopReward> result,
            HashSet<string> usedIds,
            Random random,
            string category,
            int minTier,
            int maxTier)
        {
            var candidates = CreatorShopRewards
                .Where(x => string.Equals(x.Category, category, StringComparison.OrdinalIgnoreCase))
                .Where(x => x.Tier >= minTier && x.Tier <= maxTier)
                .Where(x => !usedIds.Contains(x.Id))
                .ToArray();

            if (candidates.Length == 0)
                return;

            var reward = candidates[random.Next(candidates.Length)];
            usedIds.Add(reward.Id);
            result.Add(reward);
        }

        private static bool TryNormalizeCreatorPlatformUrl(string? input, out string normalizedUrl, out string platformName)
{
    normalizedUrl = null!;
    platformName = null!;
    if (string.IsNullOrWhiteSpace(input) || !Uri.TryCreate(input.Trim(), UriKind.Absolute, out var uri))
        return false;

    var host = (uri.Host ?? string.Empty).ToLowerInvariant();
    if (host.StartsWith("www.", StringComparison.Ordinal))
        host = host.Substring(4);

    if (host == "youtube.com" || host == "m.youtube.com" || host == "youtu.be")
    {
        normalizedUrl = uri.ToString();
        platformName = "YouTube";
        return true;
    }

    if (host == "tiktok.com" || host.EndsWith(".tiktok.com", StringComparison.Ordinal))
    {
        normalizedUrl = uri.ToString();
        platformName = "TikTok";
        return true;
    }

    return false;
}

        /// <summary>
        /// Input is trimmed and lowercased, hyphens and underscores are dropped and "ё" is folded
        /// to "е". For example, "Сверх-редкий" becomes "сверхредкий" and then "superrare".
        /// Unrecognized values are returned in their normalized form rather than rejected.
        /// </summary>
        private static string NormalizeCreatorRarityKey(string? value)
        {
            var key = (value ?? string.Empty).Trim().ToLowerInvariant()
                .Replace("-", string.Empty)
                .Replace("_", string.Empty)
                .Replace("ё", "е");

            return key switch
            {
                "редкий" or "rare" => "rare",
                "сверхредкий" or "superrare" or "superraree" => "superrare",
                "epic" or "эпический" => "epic",
                "mythic" or "мифический" => "mythic",
                "легендарный" or "legendary" => "legendary",
                _ => key
            };
        }

        /// <summary>
        /// The gem value written per creator code is set by tier alone.
        /// </summary>
        private static int GetCreatorCodeGems(CreatorTier tier)
        {
            return tier == CreatorTier.SuperCreator ? 50 : 30;
        }

        /// <summary>
        /// Writes all active creators, sorted by code, as an indented JSON list of tag, code and
        /// gems. The list is built under SyncRoot and written after the lock is released, so file
        /// I/O doesn't hold the shared lock. Failures are logged and swallowed, so callers go on
        /// even when the file was not updated.
        /// </summary>
        private static void SyncCreatorCodeFile()
{
    try
    {
        var path = LogicHelperConfig.creatorPath;
        // If the path has no directory part, the application base directory is created instead,
        // and that call does nothing when it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppContext.BaseDirectory);
        List<object> list;
        lock (SyncRoot)
        {
            list = CreatorProfiles.Values
                .Where(x => x.IsActive)
                .OrderBy(x => x.CreatorCode, StringComparer.OrdinalIgnoreCase)
                .Select(x => (object)new
                {
                    Tag = x.AccountTag,
                    Code = x.CreatorCode,
                    Gems = GetCreatorCodeGems(x.Tier)
                })
                .ToList();
        }
        File.WriteAllText(path, JsonConvert.SerializeObject(list, Formatting.Indented));
    }
    catch (Exception ex)
    {
        Logger.Exception("Failed to sync creators.json", ex);
    }
}

        /// <summary>
        /// Overwrites any previous mode and keeps the voucher draft and pending ids on the same
        /// entry.
        /// </summary>
        private static void SetAdminState(long telegramId, string state)
        {
            lock (AdminStates)
                GetOrCreateAdminStateLocked(telegramId).Mode = state;
        }

        /// <summary>
        /// A null or whitespace mode counts as no state, so callers never receive an empty mode.
        /// </summary>
        private static bool TryGetAdminState(long telegramId, out string state)
        {
            lock (AdminStates)
            {
                if (AdminStates.TryGetValue(telegramId, out var current) && !string.IsNullOrWhiteSpace(current.Mode))
                {
                    state = current.Mode!;
                    return true;
                }

                state = null!;
                return false;
            }
        }

        /// <summary>
        /// Clearing the mode keeps the entry while a voucher draft or a pending creator or reward
        /// id is still held. The entry is removed only when all three are empty, so unfinished
        /// voucher or review work survives leaving input mode.
        /// </summary>
        private static void ClearAdminState(long telegramId)
        {
            lock (AdminStates)
            {
                if (!AdminStates.TryGetValue(telegramId, out var current))
                    return;

                current.Mode = null;
                if (current.Voucher == null && current.PendingCreatorUserId <= 0 && current.PendingRewardRequestId <= 0)
                    AdminStates.Remove(telegramId);
            }
        }

        /// <summary>
        /// Same effect as SetAdminState: the mode is written onto a new or existing entry.
        /// </summary>
        private static void RestoreAdminInputState(long telegramId, string state)
        {
            lock (AdminStates)
                GetOrCreateAdminStateLocked(telegramId).Mode = state;
        }

        /// <summary>
        /// The caller must already hold the AdminStates lock, because the lookup and insert here
        /// are not atomic on their own.
        /// </summary>
        private static AdminInputState GetOrCreateAdminStateLocked(long telegramId)
        {
            if (!AdminStates.TryGetValue(telegramId, out var current))
            {
                current = new AdminInputState();
                AdminStates[telegramId] = current;
            }
            return current;
        }

        /// <summary>
        /// Passing reset as true always replaces the draft, and otherwise a draft is created only
        /// when none exists. The returned draft is changed by callers after the lock is released.
        /// </summary>
        private static VoucherDraft EnsureVoucherDraft(long telegramId, bool reset)
        {
            lock (AdminStates)
            {
                var admin = GetOrCreateAdminStateLocked(telegramId);
                if (reset || admin.Voucher == null)
                    admin.Voucher = new VoucherDraft();
                return admin.Voucher;
            }
        }

        private static VoucherDraft GetOrCreateVoucherDraft(long telegramId)
        {
            return EnsureVoucherDraft(telegramId, reset: false);
        }

        /// <summary>
        /// Entries are keyed by the text before "=", matched case-insensitively, so an existing
        /// reward is replaced, not summed. For example, "gems=100" followed by "GEMS" with 50
        /// leaves the single entry "GEMS=50".
        /// </summary>
        private static void UpsertVoucherReward(long telegramId, string reward, int amount)
        {
            var draft = EnsureVoucherDraft(telegramId, reset: false);
            var newEntry = $"{reward}={amount}";
            var index = draft.Rewards.FindIndex(x => x.StartsWith(reward + "=", StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                draft.Rewards[index] = newEntry;
            else
                draft.Rewards.Add(newEntry);
        }

        /// <summary>
        /// The draft's list is reused, so code that holds the draft sees the new rewards.
        /// </summary>
        private static void ReplaceVoucherRewards(VoucherDraft draft, IReadOnlyList<string> rewards)
        {
            draft.Rewards.Clear();
            draft.Rewards.AddRange(rewards);
        }

        /// <summary>
        /// A code is generated only when it is blank, so once set it stays the same across repeated
        /// calls.
        /// </summary>
        private static string EnsureVoucherCode(VoucherDraft draft)
        {
            if (string.IsNullOrWhiteSpace(draft.Code))
                draft.Code = GenerateVoucherCode();
            return draft.Code;
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, and the first 12 are uppercased.
        /// </summary>
        private static string GenerateVoucherCode()
        {
            return Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        }

        /// <summary>
        /// Both the code and the joined rewards pass through Escape before being put into the HTML
        /// text.
        /// </summary>
        private static string BuildVoucherBuilderText(long telegramId)
        {
            var draft = EnsureVoucherDraft(telegramId, reset: false);
            var code = string.IsNullOrWhiteSpace(draft.Code) ? "<i>не задан, сгенерируется при создании</i>" : $"<code>{Escape(draft.Code)}</code>";
            var rewards = draft.Rewards.Count == 0 ? "<i>пока пусто</i>" : $"<code>{Escape(string.Join(" ", OrderVoucherRewards(draft.Rewards)))}</code>";
            return "🎟 <b>Конструктор ваучера</b>\n\n" +
                   $"🏷 <b>Код:</b> {code}\n" +
                   $"🎁 <b>Награды:</b> {rewards}\n\n" +
                   "Можно быстро собрать валютный ваучер кнопками ниже или перейти в ручной ввод для brawler/skin/emote.";
        }

        /// <summary>
        /// Tokens are ranked by the position of their lowercased key in VoucherRewardOrder, so the
        /// array needs lowercase entries to match. Keys not in the array rank at int.MaxValue and
        /// end up last, ordered alphabetically by full token.
        /// </summary>
        private static string[] OrderVoucherRewards(IEnumerable<string> rewards)
        {
            return rewards
                .OrderBy(token =>
                {
                    var key = token.Split('=', 2, StringSplitOptions.TrimEntries)[0].ToLowerInvariant();
                    var index = Array.IndexOf(VoucherRewardOrder, key);
                    return index < 0 ? int.MaxValue : index;
                })
                .ThenBy(token => token, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Quick-add callbacks carry the reward name and amount after "admin:voucher:add:".
        /// </summary>
        private static InlineKeyboardMarkup BuildVoucherBuilderKeyboard()
        {
            return new InlineKeyboardMarkup(new[]
            {
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("🆔 UUID код", "admin:voucher:uuid"),
                    InlineKeyboardButton.WithCallbackData("🧹 Очистить", "admin:voucher:reset")
                },
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("💎 100 gems", "admin:voucher:add:gems:100"),
                    InlineKeyboardButton.WithCallbackData("🪙 1000 gold", "admin:voucher:add:gold:1000")
                },
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("🪙 5000 gold", "admin:voucher:add:gold:5000"),
                    InlineKeyboardButton.WithCallbackData("⭐ 1000 SP", "admin:voucher:add:starpoints:1000")
                },
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("⌨\uFE0F Ручной ввод", "admin:voucher:manual"),
                    InlineKeyboardButton.WithCallbackData("✅ Создать", "admin:voucher:create")
                },
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("◀\uFE0F Назад", "admin:menu")
                }
            });
        }

        /// <summary>
        /// Returns null for an unknown user even though the return type is non-nullable, so callers
        /// have to null-check, as BuildCreatorMenuKeyboard does.
        /// </summary>
        private static CreatorProfile GetCreatorProfile(long telegramId)
{
    lock (SyncRoot)
        return CreatorProfiles.TryGetValue(telegramId, out var item) ? item : null!;
}

        private static string GetCreatorTierLabel(CreatorTier tier)
        {
            return tier == CreatorTier.SuperCreator ? "суперкреатор" : "обычный";
        }

        /// <summary>
        /// On a miss, state is the default value and false is returned.
        /// </summary>
        private static bool TryGetCreatorConversationState(long telegramId, out CreatorConversationState state)
        {
            lock (CreatorConversations)
                return CreatorConversations.TryGetValue(telegramId, out state);
        }

        /// <summary>
        /// Replaces any existing state for the user, and the object is stored by reference.
        /// </summary>
        private static void SetCreatorConversationState(long telegramId, CreatorConversationState state)
        {
            lock (CreatorConversations)
                CreatorConversations[telegramId] = state;
        }

        /// <summary>
        /// Removing a user that has no state does nothing.
        /// </summary>
        private static void ClearCreatorConversationState(long telegramId)
        {
            lock (CreatorConversations)
                CreatorConversations.Remove(telegramId);
        }
    }
}
