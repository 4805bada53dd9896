/*
 * Runs the creator-program part of the Telegram bot. Admins approve or reject elixir-reward and
 * tier-upgrade requests, and configured admins are sent HTML review cards with inline keyboards.
 * Creators spend elixirs on vouchers or a VIP month, or leave the program. The handlers share
 * static state: request dictionaries, creator profiles and per-admin input states. Most handlers
 * follow the same order: validate the callback payload and Pending status, change the record, save
 * it, try to notify the creator while ignoring any send failure, then edit the message that held
 * the pressed button.
 */
using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Handler;
using Telrarix.Laser.Server.Networking.Session;
using Telrarix.Laser.Server.Settings;
using Telrarix.Laser.Titan.DataStream;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;

namespace Telrarix.Laser.Server.Message;

public static partial class TelegramBot
{
    /// <summary>
    /// Expects a payload of the form "requestId:amount". For example, "42:150" gives request 42 and
    /// 150 elixirs, while "42", "42:0" or "42:-5" get the "invalid amount" answer. Because empty
    /// entries are dropped, "42::150" still splits into two parts and is accepted. Only a request
    /// whose status equals Pending, compared case-insensitively, can be approved.
    /// </summary>
    private static async Task ApproveCreatorRewardRequestAsync(ITelegramBotClient botClient, CallbackQuery callback, string payload, CancellationToken cancellationToken)
    {
        string[] parts = payload.Split(':', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !long.TryParse(parts[0], out long requestId) || !int.TryParse(parts[1], out int amount) || amount <= 0)
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Некорректная сумма.", true, cancellationToken: cancellationToken);
            return;
        }

        if (!CreatorRewardRequests.TryGetValue(requestId, out CreatorRewardRequest? request) || !string.Equals(request.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase))
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Заявка не найдена.", true, cancellationToken: cancellationToken);
            return;
        }

        // The amount goes back in as text. If crediting fails, the method returns before the
        // status is touched, so the request stays Pending and can be approved again.
        if (!TryApplyCreatorRewardInput(request, amount.ToString(), out string rewardResult))
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Не удалось начислить эликсиры.", true, cancellationToken: cancellationToken);
            return;
        }

        // The request is marked Approved only after the reward was applied. Its Decision keeps the
        // result text from crediting, which is also what the creator and the admin are shown.
        request.Status = CreatorRecordStatus.Approved;
        request.Decision = rewardResult;
        request.ReviewedAtUtc = DateTime.UtcNow;
        request.ReviewedByTelegramId = callback.From.Id;
        SaveCreatorRewardRequests();
        // Clears this admin's pending-reward input once the request is settled.
        ClearAdminPendingReward(callback.From.Id);

        // A missing profile does not block approval; only the RewardApprovals counter is skipped.
        CreatorProfile? creator = GetCreatorProfile(request.UserId);
        if (creator != null)
        {
            creator.RewardApprovals++;
            SaveCreatorProfiles();
        }

        // Any failure sending to the creator is swallowed, so the admin's message is still edited
        // below.
        try
        {
            await botClient.SendMessage(new ChatId(request.UserId), $"✅ <b>Заявка на эликсиры одобрена</b>\n\n{Escape(rewardResult)}", ParseMode.Html, replyMarkup: BuildCreatorMenuKeyboard(request.UserId), cancellationToken: cancellationToken);
        }
        catch
        {
        }

        // Moves the admin straight to the first request returned as pending. If none is left, it
        // falls back to the admin creators menu.
        CreatorRewardRequest? nextReward = GetPendingCreatorRewardRequests().FirstOrDefault();
        if (nextReward != null)
        {
            await EditMenuAsync(botClient, callback,
                $"✅ <b>Эликсиры начислены</b>\n{Escape(rewardResult)}\n\nПоказываю следующую заявку.\n\n{BuildCreatorRewardRequestText(nextReward)}\n\n{BuildCreatorRewardQueueHeader(nextReward.RequestId)}",
                BuildAdminRewardReviewKeyboard(nextReward),
                cancellationToken);
        }
        else
        {
            await EditMenuAsync(botClient, callback, $"✅ <b>Эликсиры начислены</b>\n\n{Escape(rewardResult)}\n\nОчередь заявок пуста.", BuildAdminCreatorsMenuKeyboard(), cancellationToken);
        }
    }

    /// <summary>
    /// Approval needs both a Pending request and an existing creator profile. If either is missing,
    /// the method answers and returns before anything is changed or saved.
    /// </summary>
    private static async Task ApproveCreatorUpgradeRequestAsync(ITelegramBotClient botClient, CallbackQuery callback, string requestIdRaw, CancellationToken cancellationToken)
    {
        if (!long.TryParse(requestIdRaw, out long requestId) || !CreatorUpgradeRequests.TryGetValue(requestId, out CreatorUpgradeRequest? request) || !string.Equals(request.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase))
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Заявка не найдена.", true, cancellationToken: cancellationToken);
            return;
        }

        CreatorProfile? creator = GetCreatorProfile(request.UserId);
        if (creator == null)
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Креатор не найден.", true, cancellationToken: cancellationToken);
            return;
        }

        // Promotes the profile and saves it, sets the linked account's creator level to 2 and
        // re-syncs the creator code file. Only after these steps is the request itself marked
        // Approved, so an exception here leaves it Pending.
        creator.Tier = CreatorTier.SuperCreator;
        SaveCreatorProfiles();
        SetAccountCreatorLevel(creator.AccountId, 2);
        SyncCreatorCodeFile();

        request.Status = CreatorRecordStatus.Approved;
        request.Decision = "Уровень повышен до суперкреатора";
        request.ReviewedAtUtc = DateTime.UtcNow;
        request.ReviewedByTelegramId = callback.From.Id;
        SaveCreatorUpgradeRequests();

        // Notifying the creator is best effort; any exception is ignored.
        try
        {
            await botClient.SendMessage(new ChatId(request.UserId), "✅ <b>Заявка на повышение одобрена</b>\n\nТвой уровень повышен до <b>суперкреатора</b>.", ParseMode.Html, replyMarkup: BuildCreatorMenuKeyboard(request.UserId), cancellationToken: cancellationToken);
        }
        catch
        {
        }

        await EditMenuAsync(botClient, callback, "✅ Уровень креатора повышен.", BuildAdminCreatorsMenuKeyboard(), cancellationToken);
    }

    /// <summary>
    /// Rejection only updates and saves the request record. The creator profile, tier and account
    /// level stay as they were.
    /// </summary>
    private static async Task RejectCreatorUpgradeRequestAsync(ITelegramBotClient botClient, CallbackQuery callback, string requestIdRaw, CancellationToken cancellationToken)
    {
        if (!long.TryParse(requestIdRaw, out long requestId) || !CreatorUpgradeRequests.TryGetValue(requestId, out CreatorUpgradeRequest? request) || !string.Equals(request.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase))
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Заявка не найдена.", true, cancellationToken: cancellationToken);
            return;
        }

        request.Status = CreatorRecordStatus.Rejected;
        request.Decision = "Отклонено";
        request.ReviewedAtUtc = DateTime.UtcNow;
        request.ReviewedByTelegramId = callback.From.Id;
        SaveCreatorUpgradeRequests();

        // Any failure sending to the creator is ignored, so the admin menu is still edited.
        try
        {
            await botClient.SendMessage(new ChatId(request.UserId), "❌ Заявка на повышение уровня отклонена.", cancellationToken: cancellationToken);
        }
        catch
        {
        }

        await EditMenuAsync(botClient, callback, "❌ Заявка отклонена.", BuildAdminCreatorsMenuKeyboard(), cancellationToken);
    }

    /// <summary>
    /// Builds the HTML card sent to admins for a new creator application. Every user-supplied
    /// string goes through Escape because the message is sent with ParseMode.Html, so characters
    /// such as '&lt;' cannot break the markup.
    /// </summary>
    private static string BuildCreatorApplicationReviewText(CreatorApplicationRecord application)
    {
        return
            "📝 <b>Заявка на креатора</b>\n\n" +
            $"👤 <b>Пользователь:</b> {Escape(application.AccountName)}\n" +
            $"🏷 <b>Аккаунт:</b> <code>{Escape(application.AccountTag)}</code>\n" +
            $"🔑 <b>Код:</b> <code>{Escape(application.CreatorCode)}</code>\n" +
            $"📱 <b>Платформа:</b> {Escape(application.PlatformName)}\n" +
            $"🔗 <b>Ссылка:</b> {Escape(application.PlatformUrl)}\n" +
            $"🧾 <b>Описание:</b> {Escape(application.Note)}\n" +
            $"🕒 <b>Создана:</b> {application.CreatedAtUtc:dd.MM.yyyy HH:mm} UTC";
    }

    /// <summary>
    /// With no profile, the card shows the request's creator code in place of an account name and a
    /// balance of 0.
    /// </summary>
    private static string BuildCreatorRewardRequestText(CreatorRewardRequest request)
    {
        CreatorProfile? creator = GetCreatorProfile(request.UserId);
        string creatorName = creator != null ? creator.AccountName : request.CreatorCode;
        int balance = creator?.Elixirs ?? 0;
        return
            "🧪 <b>Заявка на эликсиры</b>\n\n" +
            $"👤 <b>Креатор:</b> {Escape(creatorName)}\n" +
            $"🔑 <b>Код:</b> <code>{Escape(request.CreatorCode)}</code>\n" +
            $"🏷 <b>Аккаунт:</b> <code>{Escape(request.AccountTag)}</code>\n" +
            $"💠 <b>Текущий баланс:</b> {balance} эликсиров\n" +
            $"📱 <b>Платформа:</b> {Escape(request.PlatformName)}\n" +
            $"🔗 <b>Материал:</b> {Escape(request.VideoUrl)}\n" +
            $"🧾 <b>Комментарий:</b> {Escape(request.Comment)}\n" +
            $"🕒 <b>Создана:</b> {request.CreatedAtUtc:dd.MM.yyyy HH:mm} UTC";
    }

    /// <summary>
    /// Counts are integers and are inserted unescaped; free-text fields are escaped.
    /// </summary>
    private static string BuildCreatorUpgradeRequestText(CreatorUpgradeRequest request)
    {
        return
            "📈 <b>Заявка на повышение уровня</b>\n\n" +
            $"🔑 <b>Код:</b> <code>{Escape(request.CreatorCode)}</code>\n" +
            $"🏷 <b>Аккаунт:</b> <code>{Escape(request.AccountTag)}</code>\n" +
            $"⭐ <b>Текущий уровень:</b> {Escape(GetCreatorTierLabel(request.CurrentTier))}\n" +
            $"👥 <b>Подписчики:</b> {request.SubscribersCount}\n" +
            $"👁 <b>Средние просмотры:</b> {request.AverageViews}\n" +
            $"🔥 <b>Максимальные просмотры:</b> {request.BestViews}\n" +
            $"🧾 <b>Зачем повышение:</b> {Escape(request.Reason)}\n" +
            $"📌 <b>Дополнительно:</b> {Escape(request.AdditionalInfo)}\n" +
            $"🕒 <b>Создана:</b> {request.CreatedAtUtc:dd.MM.yyyy HH:mm}";
    }

    /// <summary>
    /// The status line reads "активен" or "отключен" from IsActive. A creator who left still has a
    /// profile and shows as disabled.
    /// </summary>
    private static string BuildAdminCreatorProfileText(CreatorProfile creator)
    {
        return
            "🎬 <b>Профиль креатора</b>\n\n" +
            $"🔑 <b>Код:</b> <code>{Escape(creator.CreatorCode)}</code>\n" +
            $"👤 <b>Игрок:</b> {Escape(creator.AccountName)}\n" +
            $"🏷 <b>Тег:</b> <code>{Escape(creator.AccountTag)}</code>\n" +
            $"📱 <b>Платформа:</b> {Escape(creator.PlatformName)}\n" +
            $"🔗 <b>Ссылка:</b> {Escape(creator.PlatformUrl)}\n" +
            $"⭐ <b>Уровень:</b> {Escape(GetCreatorTierLabel(creator.Tier))}\n" +
            $"🧪 <b>Эликсиры:</b> {creator.Elixirs}\n" +
            $"📅 <b>Вступил:</b> {creator.JoinedAtUtc:dd.MM.yyyy HH:mm} UTC\n" +
            $"📍 <b>Статус:</b> {(creator.IsActive ? "активен" : "отключен")}";
    }

    /// <summary>
    /// Each callback string ends with the creator's Telegram user id (UserId), not the game
    /// AccountId. For example, "admin:creator:kick:123" targets Telegram user 123.
    /// </summary>
    private static InlineKeyboardMarkup BuildAdminCreatorProfileKeyboard(CreatorProfile creator)
    {
        return new InlineKeyboardMarkup(new[]
        {
            new[]
            {
                InlineKeyboardButton.WithCallbackData("Обычный", $"admin:creator:level:ordinary:{creator.UserId}"),
                InlineKeyboardButton.WithCallbackData("Супер", $"admin:creator:level:super:{creator.UserId}")
            },
            new[]
            {
                InlineKeyboardButton.WithCallbackData("🧪 Эликсиры", $"admin:creator:elixir:{creator.UserId}"),
                InlineKeyboardButton.WithCallbackData("❌ Кик", $"admin:creator:kick:{creator.UserId}")
            },
            new[] { InlineKeyboardButton.WithCallbackData("◀\uFE0F Назад", "admin:creators:list") }
        });
    }

    /// <summary>
    /// With no configuration loaded, the admin list is empty and nothing is sent. Each admin's send
    /// has its own try, so one failing chat does not stop the rest.
    /// </summary>
    private static async Task NotifyAdminsAboutCreatorApplicationAsync(ITelegramBotClient botClient, CreatorApplicationRecord application, CancellationToken cancellationToken)
    {
        foreach (long adminId in Configuration.Instance?.AdminTelegramIds ?? Array.Empty<long>())
        {
            try
            {
                await botClient.SendMessage(
                    new ChatId(adminId),
                    BuildCreatorApplicationReviewText(application),
                    ParseMode.Html,
                    replyMarkup: new InlineKeyboardMarkup(new[]
                    {
                        new[]
                        {
                            InlineKeyboardButton.WithCallbackData("✅ Одобрить", $"admin:creator:approve:{application.ApplicationId}"),
                            InlineKeyboardButton.WithCallbackData("❌ Отклонить", $"admin:creator:reject:{application.ApplicationId}")
                        }
                    }),
                    cancellationToken: cancellationToken);
            }
            catch
            {
            }
        }
    }

    private static async Task NotifyAdminsAboutRewardRequestAsync(ITelegramBotClient botClient, CreatorRewardRequest request, CancellationToken cancellationToken)
    {
        foreach (long adminId in Configuration.Instance?.AdminTelegramIds ?? Array.Empty<long>())
        {
            try
            {
                // Each admin gets the request card, the queue header for this request and the same
                // review keyboard used when moving to the next request after an approval.
                await botClient.SendMessage(new ChatId(adminId), BuildCreatorRewardRequestText(request) + "\n\n" + BuildCreatorRewardQueueHeader(request.RequestId), ParseMode.Html, replyMarkup: BuildAdminRewardReviewKeyboard(request), cancellationToken: cancellationToken);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Lays out the current rotation two buttons per row, so five rewards give rows of 2, 2 and 1.
    /// With no profile, creator?.Elixirs is null, the lifted &gt;= comparison is false, and every
    /// item shows the lock.
    /// </summary>
    private static InlineKeyboardMarkup BuildCreatorElixirShopKeyboard(long telegramId)
    {
        CreatorProfile? creator = GetCreatorProfile(telegramId);
        List<InlineKeyboardButton[]> rows = GetCurrentCreatorShopRewards()
            .Chunk(2)
            .Select(chunk => chunk.Select(reward =>
            {
                bool enough = creator?.Elixirs >= reward.ElixirCost;
                string text = $"{reward.Icon} {reward.ElixirCost} • {reward.Title}";
                // The lock is only a label. Locked and unlocked buttons carry the same callback
                // data, so the redeem handler checks the balance again.
                return InlineKeyboardButton.WithCallbackData(enough ? text : text + " 🔒", "creator:redeem:" + reward.Id);
            }).ToArray())
            .ToList();

        // The VIP row uses the same lock rule against CreatorVipMonthElixirCost. The refresh and
        // back rows always follow it.
        rows.Add(new[]
        {
            InlineKeyboardButton.WithCallbackData(creator?.Elixirs >= CreatorVipMonthElixirCost ? $"👑 VIP 1 мес. • {CreatorVipMonthElixirCost}" : $"👑 VIP 1 мес. • {CreatorVipMonthElixirCost} 🔒", "creator:vip:buy")
        });

        rows.Add(new[] { InlineKeyboardButton.WithCallbackData("🔄 Обновить витрину", "creator:elixir:shop") });
        rows.Add(new[] { InlineKeyboardButton.WithCallbackData("◀\uFE0F Назад", "creator:menu") });
        return new InlineKeyboardMarkup(rows);
    }

    /// <summary>
    /// Only an active creator can redeem. A profile marked inactive after leaving is refused the
    /// same way as a missing one.
    /// </summary>
    private static async Task HandleCreatorElixirRedeemAsync(ITelegramBotClient botClient, CallbackQuery callback, string itemId, CancellationToken cancellationToken)
    {
        CreatorProfile? creator = GetCreatorProfile(callback.From.Id);
        if (creator == null || !creator.IsActive)
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Раздел доступен только креаторам.", true, cancellationToken: cancellationToken);
            return;
        }

        // Matches the id against the current rotation, ignoring case. A button left in an older
        // message for an item that has rotated out gets the "no longer in rotation" answer.
        CreatorShopReward? reward = GetCurrentCreatorShopRewards().FirstOrDefault(x => string.Equals(x.Id, itemId, StringComparison.OrdinalIgnoreCase));
        if (reward == null)
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Этой награды уже нет в текущей ротации.", true, cancellationToken: cancellationToken);
            return;
        }

        // The balance is checked here because the shop keyboard does not stop a press on a locked
        // item.
        if (creator.Elixirs < reward.ElixirCost)
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Недостаточно эликсиров.", true, cancellationToken: cancellationToken);
            return;
        }

        // "CR" plus the 32 hex digits of a new GUID is cut to 10 characters, giving "CR" and 8
        // uppercase hex digits.
        string voucherCode = $"CR{Guid.NewGuid():N}".Substring(0, 10).ToUpperInvariant();
        AdminConsoleTools.CreateVoucher(voucherCode, reward.VoucherRewards);
        string activateLink = BuildVoucherActivationLink(voucherCode);

        // The cost is subtracted after the voucher is created and its link built, and the profile
        // is then saved. The shop keyboard is rebuilt from the new balance.
        creator.Elixirs -= reward.ElixirCost;
        SaveCreatorProfiles();

        await EditMenuAsync(botClient, callback,
            $"✅ <b>Покупка выполнена</b>\n\n" +
            $"🎁 <b>Награда:</b> {Escape(reward.Title)}\n" +
            $"🏷 <b>Код ваучера:</b> <code>{Escape(voucherCode)}</code>\n" +
            $"🔗 <b>Ссылка:</b> {Escape(activateLink)}\n" +
            $"Остаток эликсиров: <b>{creator.Elixirs}</b>",
            BuildCreatorElixirShopKeyboard(callback.From.Id),
            cancellationToken);
    }

    /// <summary>
    /// Checks follow the same order as redeeming: active creator first, then enough elixirs for
    /// CreatorVipMonthElixirCost.
    /// </summary>
    private static async Task HandleCreatorVipPurchaseAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
    {
        CreatorProfile? creator = GetCreatorProfile(callback.From.Id);
        if (creator == null || !creator.IsActive)
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Раздел доступен только креаторам.", true, cancellationToken: cancellationToken);
            return;
        }

        if (creator.Elixirs < CreatorVipMonthElixirCost)
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Недостаточно эликсиров для VIP.", true, cancellationToken: cancellationToken);
            return;
        }

        // Grants one VIP month. If the grant fails, the method returns before any elixirs are
        // taken.
        if (!GrantCreatorVip(creator, 1))
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Не удалось выдать VIP. Проверь привязку аккаунта.", true, cancellationToken: cancellationToken);
            return;
        }

        // The cost is deducted and saved only after a successful grant.
        creator.Elixirs -= CreatorVipMonthElixirCost;
        SaveCreatorProfiles();

        await EditMenuAsync(botClient, callback,
            "✅ <b>VIP активирован</b>\n\n" +
            "👑 <b>Услуга:</b> VIP на 1 месяц\n" +
            $"🧪 <b>Списано:</b> {CreatorVipMonthElixirCost} эликсиров\n" +
            $"💠 <b>Остаток:</b> {creator.Elixirs} эликсиров",
            BuildCreatorElixirShopKeyboard(callback.From.Id),
            cancellationToken);
    }

    /// <summary>
    /// Only shows a confirmation with the creator code. No state changes until the "creator:leave"
    /// button is pressed.
    /// </summary>
    private static async Task ShowCreatorLeaveConfirmAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
    {
        CreatorProfile? creator = GetCreatorProfile(callback.From.Id);
        if (creator == null || !creator.IsActive)
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Ты уже не состоишь в программе.", true, cancellationToken: cancellationToken);
            return;
        }

        await EditMenuAsync(
            botClient,
            callback,
            "🚪 <b>Выход из программы креаторов</b>\n\n" +
            $"Код: <code>{Escape(creator.CreatorCode)}</code>\n\n" +
            "После выхода твой креаторский статус будет снят, магазин и заявки станут недоступны.\n\n" +
            "Продолжить?",
            new InlineKeyboardMarkup(new[]
            {
                new[] { InlineKeyboardButton.WithCallbackData("✅ Да, выйти", "creator:leave") },
                new[] { InlineKeyboardButton.WithCallbackData("◀\uFE0F Назад", "creator:menu") }
            }),
            cancellationToken);
    }

    /// <summary>
    /// Leaving deactivates the profile rather than deleting it. The profile remains, but every
    /// handler in this file that checks IsActive then refuses this user.
    /// </summary>
    private static async Task HandleCreatorLeaveAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
    {
        CreatorProfile? creator = GetCreatorProfile(callback.From.Id);
        if (creator == null || !creator.IsActive)
        {
            await botClient.AnswerCallbackQuery(callback.Id, "Ты уже не состоишь в программе.", true, cancellationToken: cancellationToken);
            return;
        }

        creator.IsActive = false;
        SaveCreatorProfiles();
        // Resets the linked account's creator level to 0 and re-syncs the creator code file after
        // the deactivation is saved.
        SetAccountCreatorLevel(creator.AccountId, 0);
        SyncCreatorCodeFile();

        await EditMenuAsync(
            botClient,
            callback,
            "✅ <b>Ты вышел из программы креаторов</b>\n\n" +
            "Если захочешь вернуться позже, можно будет подать новую заявку.",
            BuildCreatorMenuKeyboard(callback.From.Id),
            cancellationToken);
    }

    /// <summary>
    /// Finds the creator profile an admin is currently editing. Reads of AdminStates happen under a
    /// lock on that dictionary.
    /// </summary>
    private static bool TryGetAdminPendingCreator(long adminTelegramId, out CreatorProfile? creator)
    {
        lock (AdminStates)
        {
            // The out value is set to null first, so it is null on every false path.
            creator = null;
            // A PendingCreatorUserId of 0 or below counts as "no creator selected". The method
            // also returns false when the selected profile no longer exists.
            if (!AdminStates.TryGetValue(adminTelegramId, out AdminInputState? state) || state.PendingCreatorUserId <= 0)
            {
                return false;
            }

            creator = GetCreatorProfile(state.PendingCreatorUserId);
            return creator != null;
        }
    }
}
