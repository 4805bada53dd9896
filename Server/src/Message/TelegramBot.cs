/*
 * Links Telegram users to game accounts through single-use tokens kept as pending-link records,
 * and runs a long-polling bot that routes chat text and inline-button callbacks. A link is created
 * by CreatePendingLink and turned into a URL. When the game client later presents that token,
 * TryHandleBindingVoucher sends it to HandleRegister, which writes a binding, or to HandleLogin,
 * which redirects the current account and drops its session. Pending links and bindings are read,
 * changed and saved as whole lists under the SyncRoot lock. Start must run first: it loads the
 * stored state and, only when a bot token is configured, creates BotClient and begins polling.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Telrarix.Laser.Logic.Helper;
using Telrarix.Laser.Logic.Home;
using Telrarix.Laser.Logic.Message.Account.Auth;
using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Database.Models;
using Telrarix.Laser.Server.Logic;
using Telrarix.Laser.Server.Networking.Session;
using Telrarix.Laser.Server.Settings;
using Telrarix.Laser.Titan.DataStream;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using Account = Telrarix.Laser.Server.Database.Models.Account;
using Alliance = Telrarix.Laser.Server.Logic.Alliance.Alliance;
using Task = System.Threading.Tasks.Task;

namespace Telrarix.Laser.Server.Message
{
    public static partial class TelegramBot
    {
        /// <summary>
        /// Null until Start finds a configured token. It is never recreated by the code here.
        /// </summary>
        private static CancellationTokenSource? BotCancellation;
        /// <summary>
        /// Stays null when no token is configured. NotifyTelegramBindingSucceeded checks for that
        /// case, while LogBotIdentityAsync is only scheduled after the client exists.
        /// </summary>
        private static TelegramBotClient? BotClient;
        /// <summary>
        /// Base for every URL built here. For example, a login record with token abc yields base +
        /// "/login/abc".
        /// </summary>
        private const string PublicWebBaseUrl = "https://brawlhub.example";
        private const int CreatorVipMonthElixirCost = 125;
        private const string SupportUsername = "@support_desk";

        public static void Start()
        {
            // Storage is prepared and all persisted state is loaded before the token check. Token
            // lookups from the game therefore still work when the bot itself is disabled.
            EnsureStorage();
            LoadPaymentStates();
            LoadCreatorApplications();
            LoadCreatorProfiles();
            LoadCreatorRewardRequests();
            LoadCreatorUpgradeRequests();
            SyncCreatorCodeFile();

            if (string.IsNullOrWhiteSpace(Configuration.Instance?.TelegramBotToken))
            {
                Logger.Warning("Telegram bot token is not configured. Binding/login links will work only via stored tokens.");
                return;
            }

            BotCancellation = new CancellationTokenSource();
            // An empty or whitespace TelegramApiUrl becomes null, so the client falls back to its
            // default API server.
            BotClient = new TelegramBotClient(new TelegramBotClientOptions(Configuration.Instance.TelegramBotToken, string.IsNullOrWhiteSpace(Configuration.Instance.TelegramApiUrl) ? null : Configuration.Instance.TelegramApiUrl));
            var receiverOptions = new ReceiverOptions
            {
                AllowedUpdates = Array.Empty<UpdateType>()
            };

            BotClient.StartReceiving(
                HandleUpdateAsync,
                HandlePollingErrorAsync,
                receiverOptions,
                BotCancellation.Token);

            // The identity check runs in the background, so Start does not wait on a network round
            // trip.
            _ = Task.Run(LogBotIdentityAsync);
            Logger.Info("Telegram bot with inline menus initialized.");
        }

        /// <summary>
        /// Reads a token without consuming it. The match ignores case and skips consumed records,
        /// but it does not check expiry; the caller gets ExpiresAtUtc and must decide for itself.
        /// </summary>
        public static bool TryGetPendingInfo(string token, out string tag, out DateTime expiresAtUtc, out string mode)
        {
            tag = null;
            expiresAtUtc = default;
            mode = null;
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            lock (SyncRoot)
            {
                var links = LoadPendingLinks();
                var record = links.FirstOrDefault(link =>
                    string.Equals(link.Token, token, StringComparison.OrdinalIgnoreCase) &&
                    !link.Consumed);
                // The record was already picked before cleanup, so an expired record can still be
                // returned. The file is rewritten only when CleanupPendingLinks reports a change.
                if (CleanupPendingLinks(links))
                {
                    SavePendingLinks(links);
                }

                if (record == null)
                {
                    return false;
                }

                // Register links carry no account tag, so the Telegram id stands in. For example,
                // TelegramId 12345 with no tag gives "TG:12345".
                tag = NormalizeAccountTag(record.AccountTag) ?? $"TG:{record.TelegramId}";
                expiresAtUtc = record.ExpiresAtUtc;
                mode = record.Mode;
                return true;
            }
        }

        /// <summary>
        /// Returns true whenever the token was recognised and acted on, including the expired case.
        /// Returns false for unknown tokens and unknown modes, and those are left unconsumed.
        /// </summary>
        public static bool TryHandleBindingVoucher(HomeMode homeMode, string token)
        {
            if (homeMode?.Avatar == null || string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            // HandleRegister and HandleLogin run inside this lock and take no lock of their own.
            // They must only be called from here.
            lock (SyncRoot)
            {
                var links = LoadPendingLinks();
                var record = links.FirstOrDefault(link =>
                    string.Equals(link.Token, token, StringComparison.OrdinalIgnoreCase) &&
                    !link.Consumed);
                if (record == null)
                {
                    return false;
                }

                // An expired token is burned so it cannot be retried, and the player is told to
                // request a new one.
                if (record.ExpiresAtUtc <= DateTime.UtcNow)
                {
                    record.Consumed = true;
                    SavePendingLinks(links);
                    PushNotification(homeMode, "Срок действия ссылки истёк. Запросите новую ссылку в Telegram.");
                    return true;
                }

                // A null mode falls into the default branch and returns false.
                var actualMode = (record.Mode ?? "voucher").Trim().ToLowerInvariant();

                switch (actualMode)
                {
                    case "register":
                        HandleRegister(homeMode, record, links);
                        return true;
                    case "login":
                        HandleLogin(homeMode, record, links);
                        return true;
                    default:
                        return false;
                }
            }
        }

        public static string CreateRegisterLink(long telegramId, string telegramUsername, TimeSpan lifetime)
        {
            var record = CreatePendingLink("register", telegramId, telegramUsername, 0, null, lifetime);
            return BuildLink(record);
        }

        /// <summary>
        /// The nested CreatePendingLink locks SyncRoot again. Monitor locks are re-entrant, so the
        /// same thread does not deadlock.
        /// </summary>
        public static bool TryCreateLoginLinkForAccount(long accountId, TimeSpan lifetime, out string url, out string error)
        {
            url = null;
            error = null;

            lock (SyncRoot)
            {
                var bindings = LoadBindings();
                var binding = bindings.FirstOrDefault(x => x.AccountId == accountId);
                if (binding == null)
                {
                    error = "Для этого аккаунта нет Telegram-привязки.";
                    return false;
                }

                // The login link carries the bound account id and tag. HandleLogin, however, looks
                // the binding up again by TelegramId when the token is used.
                var record = CreatePendingLink("login", binding.TelegramId, binding.TelegramUsername, binding.AccountId, binding.AccountTag, lifetime);
                url = BuildLink(record);
                return true;
            }
        }

        public static void BindTelegramToAccount(long accountId, long telegramId, string telegramUsername)
        {
            lock (SyncRoot)
            {
                var account = Database.Accounts.Load(accountId);
                if (account == null)
                {
                    throw new InvalidOperationException($"Аккаунт {accountId} не найден.");
                }

                var bindings = LoadBindings();
                // Dropping every record that matches either the account or the Telegram id keeps
                // the mapping one-to-one: one Telegram user per account and one account per
                // Telegram user.
                bindings.RemoveAll(x => x.AccountId == accountId || x.TelegramId == telegramId);
                bindings.Add(BuildBindingRecord(account, telegramId, telegramUsername));
                SaveBindings(bindings);
            }
        }

        public static bool TryUnbindTelegram(long telegramId, out TelegramBindingRecord binding)
        {
            lock (SyncRoot)
            {
                var bindings = LoadBindings();
                binding = bindings.FirstOrDefault(x => x.TelegramId == telegramId);
                if (binding == null)
                {
                    return false;
                }

                // The lookup above matched by TelegramId, so this removes that record and any
                // duplicates.
                bindings.RemoveAll(x => x.TelegramId == telegramId);
                SaveBindings(bindings);

                var links = LoadPendingLinks();
                // Outstanding register or login links for this Telegram user are discarded with
                // the binding, so they cannot be redeemed afterwards.
                links.RemoveAll(x => x.TelegramId == telegramId);
                SavePendingLinks(links);
                binding = NormalizeBindingRecord(binding);
                return true;
            }
        }

        public static TelegramBindingRecord[] GetBindingsSnapshot()
        {
            lock (SyncRoot)
            {
                // Sorting by TelegramId gives callers a stable order from call to call.
                return LoadBindings()
                    .Select(NormalizeBindingRecord)
                    .OrderBy(x => x.TelegramId)
                    .ToArray();
            }
        }

        public static TelegramBindingRecord GetBindingByTelegramId(long telegramId)
        {
            lock (SyncRoot)
            {
                var binding = LoadBindings().FirstOrDefault(x => x.TelegramId == telegramId);
                return binding != null ? NormalizeBindingRecord(binding) : null;
            }
        }

        public static bool TryCreateLoginLinkForTelegram(long telegramId, TimeSpan lifetime, out string url, out string error)
        {
            url = null;
            error = null;

            // The binding is read under one lock and the link is created under another.
            var binding = GetBindingByTelegramId(telegramId);
            if (binding == null)
            {
                error = "Сначала привяжи аккаунт.";
                return false;
            }

            return TryCreateLoginLinkForAccount(binding.AccountId, lifetime, out url, out error);
        }

        /// <summary>
        /// Binds to the account whose game session presented the token, not to record.AccountId,
        /// which register links create as 0.
        /// </summary>
        private static void HandleRegister(HomeMode homeMode, PendingLinkRecord record, List<PendingLinkRecord> pendingLinks)
        {
            var account = Database.Accounts.Load(homeMode.Avatar.AccountId);
            if (account == null)
            {
                PushNotification(homeMode, "Не удалось загрузить аккаунт для привязки.");
                return;
            }

            var bindings = LoadBindings();
            bindings.RemoveAll(x => x.AccountId == account.AccountId || x.TelegramId == record.TelegramId);
            bindings.Add(BuildBindingRecord(account, record.TelegramId, record.TelegramUsername));

            // The record is filled in and consumed before both lists are saved. The stored link
            // then shows which account it ended on.
            record.AccountId = account.AccountId;
            record.AccountTag = NormalizeAccountTag(record.AccountTag) ?? BuildAccountTag(account.AccountId);
            record.Consumed = true;

            // Bindings are saved before pending links. Both saves happen while the caller still
            // holds SyncRoot.
            SaveBindings(bindings);
            SavePendingLinks(pendingLinks);

            PushNotification(homeMode, $"Telegram успешно привязан к аккаунту {account.Avatar.Name} ({record.AccountTag}).");
            NotifyTelegramBindingSucceeded(record.TelegramId, account, record.AccountTag);
            Logger.Success($"Telegram {record.TelegramId} linked to {account.Avatar.Name}#{account.AccountId}");
        }

        /// <summary>
        /// Sends the confirmation as a background task and swallows every exception. A failed
        /// Telegram send never affects a binding that is already saved.
        /// </summary>
        private static void NotifyTelegramBindingSucceeded(long telegramId, Account account, string accountTag)
        {
            if (BotClient == null || telegramId <= 0 || account == null)
            {
                return;
            }

            var tag = NormalizeAccountTag(accountTag) ?? BuildAccountTag(account.AccountId);
            _ = Task.Run(async () =>
            {
                try
                {
                    await BotClient.SendMessage(
                        telegramId,
                        TrimTelegram("✅ <b>Аккаунт привязан</b>\n\n👤 <b>Ник:</b> " + Escape(account.Avatar.Name) + "\n🏷 <b>Тег:</b> <code>" + Escape(tag) + "</code>\n\nТеперь можно входить в игру и получать услуги через Telegram."),
                        parseMode: ParseMode.Html,
                        replyMarkup: BuildAccountMenuKeyboard(telegramId));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Cases traced: no binding consumes the token and reports it; a failed account load leaves
        /// the token unconsumed so it can be retried; a same-account login only stamps
        /// LastLoginAtUtc; any other account is redirected.
        /// </summary>
        private static void HandleLogin(HomeMode homeMode, PendingLinkRecord record, List<PendingLinkRecord> pendingLinks)
        {
            var bindings = LoadBindings();
            var binding = bindings.FirstOrDefault(x => x.TelegramId == record.TelegramId);
            if (binding == null)
            {
                record.Consumed = true;
                SavePendingLinks(pendingLinks);
                PushNotification(homeMode, "Для этого Telegram нет привязанного аккаунта.");
                return;
            }

            var currentAccount = Database.Accounts.Load(homeMode.Avatar.AccountId);
            if (currentAccount == null)
            {
                PushNotification(homeMode, "Не удалось подготовить вход в привязанный аккаунт.");
                return;
            }

            if (binding.AccountId == currentAccount.AccountId)
            {
                record.Consumed = true;
                binding.LastLoginAtUtc = DateTime.UtcNow;
                SaveBindings(bindings);
                SavePendingLinks(pendingLinks);
                PushNotification(homeMode, "Этот Telegram уже привязан к текущему аккаунту.");
                return;
            }

            // The current account is saved with AccountIdRedirect set to the bound account id
            // before the token is consumed.
            currentAccount.Avatar.AccountIdRedirect = binding.AccountId;
            Database.Accounts.Save(currentAccount);

            record.Consumed = true;
            binding.LastLoginAtUtc = DateTime.UtcNow;
            SaveBindings(bindings);
            SavePendingLinks(pendingLinks);

            // An active session is told to reopen the game and is then removed, so the next
            // connection goes through login again.
            if (Sessions.IsSessionActive(currentAccount.AccountId))
            {
                var activeSession = Sessions.GetSession(currentAccount.AccountId);
                activeSession?.GameListener?.SendTCPMessage(new AuthenticationFailedMessage
                {
                    Message = $"Выполняется вход в привязанный аккаунт {binding.AccountTag}. Откройте игру снова."
                });
                Sessions.Remove(currentAccount.AccountId);
            }

            Logger.Success($"Prepared linked-account login from {currentAccount.AccountId} to {binding.AccountId}");
        }

        /// <summary>
        /// Storage is ensured again here because link creation can be reached without Start having
        /// run.
        /// </summary>
        private static PendingLinkRecord CreatePendingLink(string mode, long telegramId, string telegramUsername, long accountId, string accountTag, TimeSpan lifetime)
        {
            EnsureStorage();

            // A zero or negative lifetime becomes 15 minutes, so a link never expires the moment
            // it is created.
            if (lifetime <= TimeSpan.Zero)
            {
                lifetime = TimeSpan.FromMinutes(15);
            }

            lock (SyncRoot)
            {
                var links = LoadPendingLinks();
                // The cleanup result is ignored because the list is saved unconditionally below.
                CleanupPendingLinks(links);
                // Only the newest link per Telegram user and mode stays valid. Asking for a new
                // login link invalidates the previous login link but not a register link.
                links.RemoveAll(x => x.TelegramId == telegramId && string.Equals(x.Mode, mode, StringComparison.OrdinalIgnoreCase));

                var record = new PendingLinkRecord
                {
                    Token = Guid.NewGuid().ToString("N"),
                    Mode = mode,
                    TelegramId = telegramId,
                    TelegramUsername = telegramUsername,
                    AccountId = accountId,
                    AccountTag = NormalizeAccountTag(accountTag),
                    ExpiresAtUtc = DateTime.UtcNow.Add(lifetime),
                    CreatedAtUtc = DateTime.UtcNow,
                    Consumed = false
                };

                links.Add(record);
                SavePendingLinks(links);
                return record;
            }
        }

        private static string BuildLink(PendingLinkRecord record)
        {
            return $"{PublicWebBaseUrl}/{record.Mode}/{record.Token}";
        }

        private static string BuildVoucherActivationLink(string code)
        {
            // The code is URL-escaped, and a null code becomes an empty query value.
            return $"{PublicWebBaseUrl}/voucher.html?code={Uri.EscapeDataString(code ?? string.Empty)}";
        }

        private static async Task LogBotIdentityAsync()
        {
            try
            {
                var info = await BotClient.GetMe();
                Logger.Success("Telegram bot connected as @" + info.Username);
            }
            catch (Exception ex)
            {
                Logger.Exception("Failed to fetch Telegram bot identity", ex);
            }
        }

        /// <summary>
        /// Every exception is logged here and not rethrown, so one failing update is not passed
        /// back to the polling receiver.
        /// </summary>
        private static async Task HandleUpdateAsync(ITelegramBotClient botClient, Update update, CancellationToken cancellationToken)
        {
            try
            {
                // Text messages are handled first and return early. Messages without text, such as
                // photos, fall through and match neither branch.
                if (update.Type == UpdateType.Message && update.Message?.Text is not null)
                {
                    await HandleMessageAsync(botClient, update.Message, cancellationToken);
                    return;
                }

                if (update.Type == UpdateType.CallbackQuery && update.CallbackQuery is not null)
                {
                    await HandleCallbackAsync(botClient, update.CallbackQuery, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                Logger.Exception("Telegram update handler failed", ex);
            }
        }

        private static Task HandlePollingErrorAsync(ITelegramBotClient botClient, Exception exception, CancellationToken cancellationToken)
        {
            // API errors are logged with their Telegram error code and message. Any other
            // exception is logged with its full ToString, including the stack trace.
            Logger.Error(exception is ApiRequestException apiRequestException
                ? $"Telegram API Error [{apiRequestException.ErrorCode}]: {apiRequestException.Message}"
                : exception.ToString());
            return Task.CompletedTask;
        }

        private static async Task HandleMessageAsync(ITelegramBotClient botClient, Telegram.Bot.Types.Message message, CancellationToken cancellationToken)
        {
            var text = message.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // A message without a sender uses 0 as the user id, and that id then goes through the
            // same checks below.
            var userId = message.From?.Id ?? 0;
            // Priority order: pending admin input, then a creator conversation, then /start, then
            // a hint. An earlier match stops the later checks.
            if (IsAdmin(userId) && TryGetAdminState(userId, out var adminState))
            {
                // The admin state is cleared before its handler runs, so each stored state answers
                // exactly one message.
                ClearAdminState(userId);
                await HandleAdminInputAsync(botClient, message, adminState, text, cancellationToken);
                return;
            }
            
            if (TryGetCreatorConversationState(userId, out var creatorState))
            {
                // The creator state is not cleared here. Its handler decides whether the
                // conversation continues.
                await HandleCreatorConversationInputAsync(botClient, message, creatorState, text, cancellationToken);
                return;
            }

            // This is a prefix match, so "/start" followed by a payload also opens the main menu.
            if (text.StartsWith("/start", StringComparison.OrdinalIgnoreCase))
            {
                await botClient.SendMessage(
                    message.Chat.Id,
                    BuildMainMenuText(message.From),
                    parseMode: ParseMode.Html,
                    linkPreviewOptions: LinkPreviewOptions.Disabled,
                    replyMarkup: BuildMainMenuKeyboard(userId),
                    cancellationToken: cancellationToken);
                return;
            }

            // Any other text gets a short hint that points to /start.
            await botClient.SendMessage(
                message.Chat.Id,
                "Нажми /start, чтобы открыть меню.",
                parseMode: ParseMode.Html,
                cancellationToken: cancellationToken);
        }

    }
}
