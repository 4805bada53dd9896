/*
 * Helpers for a partial Telegram bot class. They cover admin pending-input state, the creator
 * program (elixir rewards, in-game currency, VIP time, creator level), account-tag formatting,
 * HTML admin reports and shop payments made through an external payment HTTP API. Per-admin input
 * state lives in AdminStates, which is locked on itself, and an entry is dropped once none of its
 * pending fields remain. A payment starts in CreatePaymentAsync, which posts a transaction and
 * stores a PaymentState under a fresh id in PaymentStates under SyncRoot. HandleCheckPaymentAsync
 * later looks up that record, asks the API for its status and, once it is confirmed, delivers the
 * product and removes the record.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using Telrarix.Laser.Logic.Util;
using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Database.Models;
using Telrarix.Laser.Server.Handler;
using Telrarix.Laser.Server.Networking;
using Telrarix.Laser.Server.Networking.Session;
using Telrarix.Laser.Server.Settings;
using Telegram.Bot;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;

namespace Telrarix.Laser.Server.Message;

public static partial class TelegramBot
{
    /// <summary>
    /// Succeeds only when the admin has a state entry, a positive pending reward id, a matching
    /// stored request and that request's status equals Pending, ignoring case. In every other case
    /// it returns false, and request may still be set to a non-pending request.
    /// </summary>
    private static bool TryGetAdminPendingReward(long adminTelegramId, out CreatorRewardRequest? request)
    {
        lock (AdminStates)
        {
            request = null;
            if (!AdminStates.TryGetValue(adminTelegramId, out AdminInputState? state)) return false;
            if (state.PendingRewardRequestId <= 0) return false;
            CreatorRewardRequests.TryGetValue(state.PendingRewardRequestId, out request);
            return request != null && string.Equals(request.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Drops only the pending-creator part of the admin's state. The whole entry is removed only
    /// when no mode, voucher or pending reward is left, so other in-progress admin input survives.
    /// </summary>
    private static void ClearAdminPendingCreator(long adminTelegramId)
    {
        lock (AdminStates)
        {
            if (!AdminStates.TryGetValue(adminTelegramId, out AdminInputState? state)) return;
            state.PendingCreatorUserId = 0;
            // A blank or whitespace-only Mode counts as no mode, so the entry can be removed even
            // if Mode holds spaces.
            if (string.IsNullOrWhiteSpace(state.Mode) && state.Voucher == null && state.PendingRewardRequestId <= 0)
            {
                AdminStates.Remove(adminTelegramId);
            }
        }
    }

    /// <summary>
    /// Sends the same HTML request card with approve and reject buttons to every configured admin.
    /// With no configuration the list is empty and nothing is sent.
    /// </summary>
    private static async Task NotifyAdminsAboutCreatorUpgradeRequestAsync(ITelegramBotClient botClient, CreatorUpgradeRequest request, CancellationToken cancellationToken)
    {
        long[] admins = Configuration.Instance?.AdminTelegramIds ?? Array.Empty<long>();
        foreach (long adminId in admins)
        {
            try
            {
                await botClient.SendMessage(
                    chatId: adminId,
                    text: BuildCreatorUpgradeRequestText(request),
                    parseMode: ParseMode.Html,
                    replyMarkup: new InlineKeyboardMarkup(new[]
                    {
                        new[]
                        {
                            InlineKeyboardButton.WithCallbackData("✅ Одобрить", $"admin:upgrade:approve:{request.RequestId}"),
                            InlineKeyboardButton.WithCallbackData("❌ Отклонить", $"admin:upgrade:reject:{request.RequestId}")
                        }
                    }),
                    cancellationToken: cancellationToken);
            }
            catch { }
        }
    }

    /// <summary>
    /// Mirror of ClearAdminPendingCreator: it clears only the pending reward id and keeps the entry
    /// while a mode, voucher or pending creator is still set.
    /// </summary>
    private static void ClearAdminPendingReward(long adminTelegramId)
    {
        lock (AdminStates)
        {
            if (!AdminStates.TryGetValue(adminTelegramId, out AdminInputState? state)) return;
            state.PendingRewardRequestId = 0;
            if (string.IsNullOrWhiteSpace(state.Mode) && state.Voucher == null && state.PendingCreatorUserId <= 0)
            {
                AdminStates.Remove(adminTelegramId);
            }
        }
    }

    /// <summary>
    /// Accepts either a bare positive number or the form "elixir &lt;n&gt;", with the type matched
    /// case-insensitively. Examples: "250" adds 250, "Elixir 40" adds 40, while "gems 5", "0", "-3"
    /// and "elixir" alone are all rejected. On success the creator's elixirs grow, the profiles are
    /// saved and result holds the confirmation text. A request whose user has no creator profile is
    /// rejected before the input is parsed.
    /// </summary>
    private static bool TryApplyCreatorRewardInput(CreatorRewardRequest request, string input, out string? result)
    {
        result = null;

        CreatorProfile? creator = GetCreatorProfile(request.UserId);
        if (creator == null) return false;

        string raw = (input ?? string.Empty).Trim();
        if (int.TryParse(raw, out int plain))
        {
            if (plain <= 0) return false;
        }
        else
        {
            // The split is limited to two parts, so "elixir 1 2" leaves "1 2" as the amount, which
            // then fails to parse.
            string[] parts = raw.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return false;
            string type = parts[0].Trim().ToLowerInvariant();
            string amountText = parts[1].Trim();
            if (type != "elixir") return false;
            if (!int.TryParse(amountText, out plain)) return false;
            if (plain <= 0) return false;
        }

        if (plain <= 0) return false;

        // Math.Max keeps the balance at zero or above. Because plain is positive here, that only
        // matters if the stored balance was already negative.
        creator.Elixirs = Math.Max(0, creator.Elixirs + plain);
        SaveCreatorProfiles();
        result = $"Начислено {plain} эликсиров";
        return true;
    }

    /// <summary>
    /// Does nothing when the creator's account tag cannot be resolved. Otherwise the grant is
    /// labelled "creator-program" as its source.
    /// </summary>
    private static void GrantCreatorAccountCurrency(CreatorProfile creator, string currency, int amount)
    {
        if (!AdminConsoleTools.TryResolveAccount(creator.AccountTag, out Account? account, out _, out _))
            return;

        AdminConsoleTools.GrantCurrency(account, currency, amount, "creator-program");
    }

    /// <summary>
    /// Extends VIP by whole months. An expired premium end restarts from now, for example now plus
    /// 3 months. A premium end still in the future is pushed later from that end date, so remaining
    /// time is kept. The account is saved and then refreshed if online, and the method returns
    /// false only when the tag cannot be resolved.
    /// </summary>
    private static bool GrantCreatorVip(CreatorProfile creator, int months)
    {
        if (!AdminConsoleTools.TryResolveAccount(creator.AccountTag, out Account? account, out _, out _))
            return false;

        if (account.Home.PremiumEndTime < DateTime.UtcNow)
        {
            account.Home.PremiumEndTime = DateTime.UtcNow.AddMonths(months);
        }
        else
        {
            account.Home.PremiumEndTime = account.Home.PremiumEndTime.AddMonths(months);
        }

        // Premium is switched on and its level set to 1 on every grant, whatever level the account
        // had before.
        account.Avatar.IsPremium = true;
        account.Avatar.PremiumLevel = 1;
        Accounts.Save(account);
        AdminConsoleTools.RefreshOnlineAccount(account.AccountId, "creator-vip");
        return true;
    }

    /// <summary>
    /// Silently ignores an unknown account id. The online refresh after saving lets a connected
    /// player see the new level.
    /// </summary>
    private static void SetAccountCreatorLevel(long accountId, int level)
    {
        Account? account = Accounts.Load(accountId);
        if (account == null) return;
        account.Avatar.CreatorLevel = level;
        Accounts.Save(account);
        AdminConsoleTools.RefreshOnlineAccount(accountId, "creator-level");
    }

    /// <summary>
    /// Lists at most the first 20 bindings in snapshot order, numbered from 1. For 25 bindings the
    /// text shows entries 1–20 and a "20 of 25" note. Usernames and names are escaped because the
    /// text is sent as HTML.
    /// </summary>
    private static string BuildBindingsText()
    {
        TelegramBindingRecord[] bindings = GetBindingsSnapshot();
        if (bindings.Length == 0)
        {
            return "🔗 <b>Привязки</b>\n\n<i>Привязок пока нет.</i>";
        }

        string list = string.Join('\n', bindings.Take(20).Select((TelegramBindingRecord x, int i) =>
        {
            // A binding without a username is shown by its numeric Telegram id.
            string who = string.IsNullOrWhiteSpace(x.TelegramUsername) ? $"id:{x.TelegramId}" : $"@{Escape(x.TelegramUsername)}";
            return $"{i + 1}. {Escape(x.AccountName)} <code>{Escape(NormalizeAccountTag(x.AccountTag))}</code> — {who}";
        }));

        string tail = bindings.Length > 20 ? $"\n\n<i>Показано 20 из {bindings.Length}</i>" : "";
        return $"🔗 <b>Привязки ({bindings.Length})</b>\n\n{list}{tail}";
    }

    /// <summary>
    /// The leaderboard report is escaped and wrapped in pre so its column layout survives HTML
    /// rendering. It is then cut to fit one message.
    /// </summary>
    private static string BuildTopPlayersText()
    {
        string report = AdminConsoleTools.BuildLeaderboardReport("players", 10);
        if (string.IsNullOrWhiteSpace(report)) return "🏆 <b>Топ игроков</b>\n\n<i>Рейтинг пока недоступен.</i>";
        return TrimTelegram("🏆 <b>Топ игроков</b>\n\n<pre>" + Escape(report) + "</pre>");
    }

    private static string BuildTopAlliancesText()
    {
        string report = AdminConsoleTools.BuildLeaderboardReport("alliances", 10);
        if (string.IsNullOrWhiteSpace(report)) return "👥 <b>Топ клубов</b>\n\n<i>Рейтинг пока недоступен.</i>";
        return TrimTelegram("👥 <b>Топ клубов</b>\n\n<pre>" + Escape(report) + "</pre>");
    }

    /// <summary>
    /// Caps text at 3900 characters, below Telegram's 4096 message limit. A 5000-character text
    /// becomes its first 3897 characters plus "...", exactly 3900. Blank input becomes "-" so a
    /// message is never empty.
    /// </summary>
    private static string TrimTelegram(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "-";
        return text.Length <= 3900 ? text : text[..3897] + "...";
    }

    /// <summary>
    /// Tags are always built from the account id with a single leading '#'.
    /// </summary>
    private static string BuildAccountTag(long accountId)
    {
        return "#" + LogicLongCodeGenerator.ToCode(accountId);
    }

    /// <summary>
    /// Reduces any run of leading '#' to one and adds one if it is missing. "  ##ABC " becomes
    /// "#ABC" and "ABC" becomes "#ABC", while blank input gives null so callers can fall back to
    /// BuildAccountTag.
    /// </summary>
    private static string? NormalizeAccountTag(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return null;
        string trimmed = tag.Trim();
        while (trimmed.StartsWith("##", StringComparison.Ordinal))
            trimmed = trimmed[1..];

        if (!trimmed.StartsWith('#'))
            return "#" + trimmed;

        return trimmed;
    }

    /// <summary>
    /// New bindings store a tag derived from the account id rather than user input. LastLoginAtUtc
    /// starts null until a login through the binding is recorded.
    /// </summary>
    private static TelegramBindingRecord BuildBindingRecord(Account account, long telegramId, string? telegramUsername)
    {
        return new TelegramBindingRecord
        {
            TelegramId = telegramId,
            TelegramUsername = telegramUsername,
            AccountId = account.AccountId,
            AccountName = account.Avatar.Name,
            AccountTag = BuildAccountTag(account.AccountId),
            BoundAtUtc = DateTime.UtcNow,
            LastLoginAtUtc = null
        };
    }

    /// <summary>
    /// Mutates and returns the same record, filling in a tag from the account id when the stored
    /// tag is blank.
    /// </summary>
    private static TelegramBindingRecord? NormalizeBindingRecord(TelegramBindingRecord? binding)
    {
        if (binding == null) return null;

        binding.AccountTag = NormalizeAccountTag(binding.AccountTag) ?? BuildAccountTag(binding.AccountId);
        return binding;
    }

    /// <summary>
    /// Removes links that are expired or already consumed, in place. It returns true only when
    /// something was removed, so the caller can skip saving when nothing changed.
    /// </summary>
    private static bool CleanupPendingLinks(List<PendingLinkRecord> pendingLinks)
    {
        int before = pendingLinks.Count;
        pendingLinks.RemoveAll(x => x.ExpiresAtUtc <= DateTime.UtcNow || x.Consumed);
        return pendingLinks.Count != before;
    }

    /// <summary>
    /// The menu is edited first and the file is sent afterwards, matching the "sent in the next
    /// message" text. The stream is disposed once the upload call finishes.
    /// </summary>
    private static async Task SendAuditExportAsync(ITelegramBotClient botClient, CallbackQuery callback, string exportPath, CancellationToken cancellationToken)
    {
        await EditMenuAsync(botClient, callback,
            "📁 <b>Аудит-лог подготовлен</b>\n\nФайл отправлен следующим сообщением.",
            BuildAdminMenuKeyboard(), cancellationToken);

        await using FileStream stream = File.OpenRead(exportPath);
        await botClient.SendDocument(
            chatId: callback.Message!.Chat.Id,
            document: InputFile.FromStream(stream, Path.GetFileName(exportPath)),
            caption: "📁 Аудит-лог",
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Rejects the click with an alert when payments are not configured, the user has no bound
    /// account or the product id is unknown. Each check returns before any HTTP call is made.
    /// </summary>
    private static async Task CreatePaymentAsync(ITelegramBotClient botClient, CallbackQuery callback, string productId, string paymentMethod, CancellationToken cancellationToken)
    {
        if (!IsPaymentConfigured())
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Оплата сейчас недоступна.", showAlert: true, cancellationToken: cancellationToken);
            return;
        }

        TelegramBindingRecord? binding = GetBindingByTelegramId(callback.From.Id);
        if (binding == null)
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Сначала привяжи аккаунт.", showAlert: true, cancellationToken: cancellationToken);
            return;
        }

        ShopProduct? product = GetShopProduct(productId);
        if (product == null)
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Товар не найден.", showAlert: true, cancellationToken: cancellationToken);
            return;
        }

        // The 32-hex-digit id without dashes serves as the local key, the callback data suffix and
        // the payload sent to the payment API.
        string paymentId = Guid.NewGuid().ToString("N");
        string tag = NormalizeAccountTag(binding.AccountTag) ?? BuildAccountTag(binding.AccountId);
        // Only "sbp", matched case-insensitively, selects method 2; any other value, including
        // null, selects method 10.
        int paymentMethodId = string.Equals(paymentMethod, "sbp", StringComparison.OrdinalIgnoreCase) ? 2 : 10;
        var paymentState = new PaymentState
        {
            PaymentId = paymentId,
            UserId = callback.From.Id,
            Tag = tag,
            ProductType = product.Type,
            Amount = product.Amount,
            PriceRub = product.PriceRub,
            Status = "created",
            CreatedAtUtc = DateTime.UtcNow
        };

        string returnUrl = "https://t.me/";
        var requestBody = new
        {
            paymentMethod = paymentMethodId,
            paymentDetails = new { amount = (float)product.PriceRub, currency = "RUB" },
            description = $"Покупка {GetProductName(product.Type, product.Amount)} для аккаунта {tag}",
            @return = returnUrl,
            failedUrl = returnUrl,
            payload = paymentId
        };

        // The merchant id and secret come from configuration and are sent as headers on each
        // request to the payment API.
        using var request = new HttpRequestMessage(HttpMethod.Post, GetPlategaBaseUrl() + "transaction/process");
        request.Headers.Add("X-MerchantId", Configuration.Instance.PlategaMerchantId);
        request.Headers.Add("X-Secret", Configuration.Instance.PlategaSecret);
        request.Content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        string responseBody;

        // A network failure or cancellation is logged and answered with an alert, and no payment
        // state is stored.
        try
        {
            response = await PaymentHttpClient.SendAsync(request, cancellationToken);
            responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception exception)
        {
            Logger.Exception("Failed to create Platega payment", exception);
            await botClient.AnswerCallbackQuery(callback.Id, "Не удалось создать платёж.", showAlert: true, cancellationToken: cancellationToken);
            return;
        }

        // A non-success status is logged together with its response body, and nothing is stored.
        if (!response.IsSuccessStatusCode)
        {
            Logger.Warning($"Platega create payment failed: {(int)response.StatusCode} {responseBody}");
            await botClient.AnswerCallbackQuery(callback.Id, "Platega вернула ошибку при создании платежа.", showAlert: true, cancellationToken: cancellationToken);
            return;
        }

        JsonElement payload;
        try
        {
            payload = JsonSerializer.Deserialize<JsonElement>(responseBody);
        }
        catch (Exception exception)
        {
            Logger.Exception("Failed to parse Platega create payment response", exception);
            await botClient.AnswerCallbackQuery(callback.Id, "Некорректный ответ от Platega.", showAlert: true, cancellationToken: cancellationToken);
            return;
        }

        // transactionId, redirect and qr are each optional in the response. A missing field leaves
        // the matching state property unset.
        if (payload.TryGetProperty("transactionId", out JsonElement transactionId))
        {
            paymentState.TransactionId = transactionId.GetString();
        }

        if (payload.TryGetProperty("redirect", out JsonElement redirect))
        {
            paymentState.PaymentUrl = redirect.GetString();
        }

        if (payload.TryGetProperty("qr", out JsonElement qr))
        {
            paymentState.QrCodeUrl = qr.GetString();
        }

        // The state is stored and persisted under SyncRoot so it is recorded before the user is
        // shown the check button that refers to it.
        lock (SyncRoot)
        {
            PaymentStates[paymentId] = paymentState;
            SavePaymentStates();
        }

        var rows = new List<InlineKeyboardButton[]>();
        if (!string.IsNullOrWhiteSpace(paymentState.PaymentUrl))
        {
            rows.Add(new[] { InlineKeyboardButton.WithUrl("🔗 Перейти к оплате", paymentState.PaymentUrl) });
        }

        // The QR button is offered only for method 2, even when the API returned a QR link for
        // another method.
        if (!string.IsNullOrWhiteSpace(paymentState.QrCodeUrl) && paymentMethodId == 2)
        {
            rows.Add(new[] { InlineKeyboardButton.WithUrl("📱 QR для СБП", paymentState.QrCodeUrl) });
        }

        rows.Add(new[] { InlineKeyboardButton.WithCallbackData("✅ Я оплатил", $"shop:check:{paymentId}") });
        rows.Add(new[] { InlineKeyboardButton.WithCallbackData("◀️ В магазин", "shop:menu") });

        await EditMenuAsync(botClient, callback,
            "💳 <b>Платёж создан</b>\n\n" +
            $"📦 <b>Товар:</b> {Escape(product.Title)}\n" +
            $"🏷 <b>Аккаунт:</b> <code>{Escape(tag)}</code>\n" +
            $"💰 <b>Цена:</b> {FormatShopPrice(product)}\n" +
            $"🆔 <b>Платёж:</b> <code>{Escape(paymentId)}</code>\n\n" +
            $"<i>В Platega будет создан платёж на {product.PriceRub:0.##} 💸.</i>\n\n" +
            "После оплаты нажми кнопку проверки.",
            new InlineKeyboardMarkup(rows), cancellationToken);
    }

    /// <summary>
    /// A payment id that is unknown or belongs to another Telegram user gets the same "not found"
    /// alert. The callback is then answered before the HTTP call so the client's loading state ends
    /// early.
    /// </summary>
    private static async Task HandleCheckPaymentAsync(ITelegramBotClient botClient, CallbackQuery callback, string paymentId, CancellationToken cancellationToken)
    {
        PaymentState? paymentState;
        lock (SyncRoot)
        {
            if (!PaymentStates.TryGetValue(paymentId, out paymentState) || paymentState.UserId != callback.From.Id)
            {
                paymentState = null;
            }
        }

        if (paymentState == null)
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Платёж не найден.", showAlert: true, cancellationToken: cancellationToken);
            return;
        }

        await botClient.AnswerCallbackQuery(callback.Id, "Проверяем платёж...", cancellationToken: cancellationToken);

        // The status is looked up by the transaction id returned at creation, not by the local
        // payment id.
        using var request = new HttpRequestMessage(HttpMethod.Get, GetPlategaBaseUrl() + "transaction/" + paymentState.TransactionId);
        request.Headers.Add("X-MerchantId", Configuration.Instance.PlategaMerchantId);
        request.Headers.Add("X-Secret", Configuration.Instance.PlategaSecret);

        HttpResponseMessage response;
        string responseBody;

        try
        {
            response = await PaymentHttpClient.SendAsync(request, cancellationToken);
            responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception exception)
        {
            Logger.Exception("Failed to check Platega payment", exception);
            await botClient.SendMessage(callback.From.Id, "Ошибка проверки платежа.", cancellationToken: cancellationToken);
            return;
        }

        if (!response.IsSuccessStatusCode)
        {
            Logger.Warning($"Platega check payment failed: {(int)response.StatusCode} {responseBody}");
            await botClient.SendMessage(callback.From.Id, "Platega не дала статус платежа.", cancellationToken: cancellationToken);
            return;
        }

        JsonElement payload = JsonSerializer.Deserialize<JsonElement>(responseBody);
        // A missing or null status field becomes "unknown", which falls through to the
        // not-yet-complete screen.
        string status = payload.TryGetProperty("status", out JsonElement statusElement) ? statusElement.GetString() ?? "unknown" : "unknown";

        paymentState.Status = status;
        SavePaymentStates();

        if (string.Equals(status, "CONFIRMED", StringComparison.OrdinalIgnoreCase))
        {
            // Taken out before its delivery, so this check and the payment callback deliver it once between them.
            bool claimed;
            lock (SyncRoot)
            {
                claimed = PaymentStates.Remove(paymentId);
            }

            // When delivery fails, the record is put back and saved so a later check can retry it.
            if (claimed && !DeliverProduct(paymentState))
            {
                lock (SyncRoot)
                {
                    PaymentStates[paymentId] = paymentState;
                    SavePaymentStates();
                }
                await botClient.SendMessage(callback.From.Id, "Платёж подтверждён, но зачисление не удалось.", cancellationToken: cancellationToken);
                return;
            }

            // After a successful delivery the removal is saved to disk. Removing the
            // already-removed key again is harmless.
            lock (SyncRoot)
            {
                PaymentStates.Remove(paymentId);
                SavePaymentStates();
            }

            await EditMenuAsync(botClient, callback,
                "✅ <b>Платёж подтверждён</b>\n\n" +
                $"📦 <b>Товар:</b> {Escape(GetProductName(paymentState.ProductType, paymentState.Amount))}\n" +
                $"🏷 <b>Аккаунт:</b> <code>{Escape(paymentState.Tag)}</code>\n" +
                $"💰 <b>Сумма:</b> {paymentState.PriceRub:0.##} ₽\n\n" +
                "Начисление выполнено.",
                new InlineKeyboardMarkup(new[] { new[] { InlineKeyboardButton.WithCallbackData("◀️ В магазин", "shop:menu") } }), cancellationToken);

            return;
        }

        // Any status other than CONFIRMED leaves the record in place and offers a button that
        // repeats this check.
        await EditMenuAsync(botClient, callback,
            "⏳ <b>Платёж ещё не завершён</b>\n\n" +
            $"📍 <b>Статус:</b> {Escape(GetPaymentStatusLabel(status))}\n" +
            $"🆔 <b>Платёж:</b> <code>{Escape(paymentId)}</code>",
            new InlineKeyboardMarkup(new[]
            {
                new[] { InlineKeyboardButton.WithCallbackData("🔄 Проверить снова", $"shop:check:{paymentId}") },
                new[] { InlineKeyboardButton.WithCallbackData("◀️ В магазин", "shop:menu") }
            }), cancellationToken);
    }
}
