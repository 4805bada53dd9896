/*
 * Runs the admin side of the creator program in the Telegram bot. Each handler takes a callback
 * query and parses the numeric id carried in its callback data. It then looks that id up in the
 * shared dictionaries (CreatorApplications, CreatorRewardRequests, CreatorUpgradeRequests,
 * CreatorProfiles), changes the record, persists it with the matching Save call and redraws the
 * admin's message through EditMenuAsync. Review screens show one pending record at a time, and its
 * buttons carry that record's id back into the approve and reject handlers. Approving, retiering
 * or kicking a creator also sets a numeric creator level on the game account and calls
 * SyncCreatorCodeFile afterwards, while prompt handlers only put the admin's state into an input
 * mode and ask for a number.
 */
using Newtonsoft.Json.Linq;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using MySql.Data.MySqlClient;
using Telrarix.Laser.Logic.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telegram.Bot.Exceptions;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using Spectre.Console;
using Telrarix.Laser.Logic.Avatar;
using Telegram.Bot;
using Telegram.Bot.Polling;

namespace Telrarix.Laser.Server.Message
{
    public static partial class TelegramBot
    {
        /// <summary>
        /// Builds the reward review keyboard. The first row holds "custom amount" (callback
        /// admin:reward:approve:{id}) and "reject" (admin:reward:reject:{id}). The rows from
        /// BuildAdminCreatorRewardPromptKeyboard with its flag set to false are added under that
        /// row, so the quick actions sit below the two main choices.
        /// </summary>
        private static InlineKeyboardMarkup BuildAdminRewardReviewKeyboard(CreatorRewardRequest request)
        {
            var rows = new List<InlineKeyboardButton[]>
            {
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("✍️ Своя сумма", $"admin:reward:approve:{request.RequestId}"),
                    InlineKeyboardButton.WithCallbackData("❌ Отклонить", $"admin:reward:reject:{request.RequestId}")
                }
            };

            // InlineKeyboard exposes each row as a sequence of buttons, while this list holds
            // arrays, so each row is copied with ToArray before it is appended.
            rows.AddRange(BuildAdminCreatorRewardPromptKeyboard(request.RequestId, false).InlineKeyboard.Select(x => x.ToArray()));
            return new InlineKeyboardMarkup(rows);
        }

        private static InlineKeyboardMarkup BuildAdminInputPromptKeyboard(string state)
        {
            // Only the exact state "voucher" leads back to the voucher prompt. Any other value,
            // null included, sends the admin back to the main admin menu.
            var back = state == "voucher" ? "admin:voucher:prompt" : "admin:menu";
            return new InlineKeyboardMarkup(new[]
            {
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("◀️ Назад", back)
                }
            });
        }

        private static async Task ShowAdminCreatorApplicationsAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            // Status is compared case-insensitively and the list is ordered by creation time.
            // Take(10) does not change which record is shown, because only the oldest pending
            // application (pending[0]) is displayed below.
            var pending = CreatorApplications.Values
                .Where(x => string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.CreatedAtUtc)
                .Take(10)
                .ToArray();
            // With nothing pending, the same message is edited into a placeholder with the
            // creators menu keyboard, so the admin is not left on a stale review screen.
            if (pending.Length == 0)
            {
                await EditMenuAsync(botClient, callback, "📝 <b>Заявки креаторов</b>\n\n<i>Новых заявок нет.</i>", BuildAdminCreatorsMenuKeyboard(), cancellationToken);
                return;
            }

            var first = pending[0];
            // Both buttons embed ApplicationId. ApproveCreatorApplicationAsync and
            // RejectCreatorApplicationAsync receive it back as a string and parse it again.
            await EditMenuAsync(botClient, callback, BuildCreatorApplicationReviewText(first), new InlineKeyboardMarkup(new[]
            {
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("✅ Одобрить", $"admin:creator:approve:{first.ApplicationId}"),
                    InlineKeyboardButton.WithCallbackData("❌ Отклонить", $"admin:creator:reject:{first.ApplicationId}")
                },
                new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "admin:creators:menu") }
            }), cancellationToken);
        }

        private static async Task ShowAdminCreatorRewardRequestsAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            // The first element of this array is treated as the head of the reward queue. The same
            // call is used after a rejection to pick the next request.
            var currentPending = GetPendingCreatorRewardRequests();

            if (currentPending.Length == 0)
            {
                await EditMenuAsync(botClient, callback, "🧪 <b>Заявки на эликсиры</b>\n\n<i>Ожидающих заявок нет.</i>", BuildAdminCreatorsMenuKeyboard(), cancellationToken);
                return;
            }

            // The id is turned back into a string so that this entry point goes through the same
            // parse-and-lookup path as a button press with an id.
            await ShowAdminCreatorRewardRequestAsync(botClient, callback, currentPending[0].RequestId.ToString(), cancellationToken);
        }

        private static async Task ShowAdminCreatorRewardRequestAsync(ITelegramBotClient botClient, CallbackQuery callback, string requestIdRaw, CancellationToken cancellationToken)
        {
            // A non-numeric id or an id missing from CreatorRewardRequests produces an alert
            // popup, not a message edit. Status is not checked here, so a request that was already
            // reviewed can still be displayed.
            if (!long.TryParse(requestIdRaw, out var requestId) || !CreatorRewardRequests.TryGetValue(requestId, out var request))
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Заявка не найдена.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            // The screen is the request details followed by the queue header built from the same
            // request id.
            await EditMenuAsync(botClient, callback, BuildCreatorRewardRequestText(request) + "\n\n" + BuildCreatorRewardQueueHeader(request.RequestId), BuildAdminRewardReviewKeyboard(request), cancellationToken);
        }

        private static async Task ShowAdminCreatorUpgradeRequestsAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            // Uses the same selection as the application screen: case-insensitive Pending, oldest
            // first. Only pending[0] is shown.
            var pending = CreatorUpgradeRequests.Values
                .Where(x => string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.CreatedAtUtc)
                .Take(10)
                .ToArray();
            if (pending.Length == 0)
            {
                await EditMenuAsync(botClient, callback, "📈 <b>Заявки на повышение</b>\n\n<i>Ожидающих заявок нет.</i>", BuildAdminCreatorsMenuKeyboard(), cancellationToken);
                return;
            }

            var first = pending[0];
            await EditMenuAsync(botClient, callback, BuildCreatorUpgradeRequestText(first), new InlineKeyboardMarkup(new[]
            {
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("✅ Одобрить", $"admin:upgrade:approve:{first.RequestId}"),
                    InlineKeyboardButton.WithCallbackData("❌ Отклонить", $"admin:upgrade:reject:{first.RequestId}")
                },
                new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "admin:creators:menu") }
            }), cancellationToken);
        }

        private static async Task ShowAdminCreatorsListAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            // Lists only active creators, sorted by creator code and capped at 20. A kicked
            // creator keeps a profile but drops out of this list.
            var profiles = CreatorProfiles.Values
                .Where(x => x.IsActive)
                .OrderBy(x => x.CreatorCode)
                .Take(20)
                .ToArray();
            if (profiles.Length == 0)
            {
                await EditMenuAsync(botClient, callback, "👥 <b>Креаторы</b>\n\n<i>Список пуст.</i>", BuildAdminCreatorsMenuKeyboard(), cancellationToken);
                return;
            }

            // Each creator gets its own row labelled "code • tier". The view callback carries the
            // Telegram UserId, which is the key GetCreatorProfile is given in the profile
            // handlers. A back row is appended last.
            var buttons = profiles
                .Select(x => new[] { InlineKeyboardButton.WithCallbackData($"{x.CreatorCode} • {GetCreatorTierLabel(x.Tier)}", $"admin:creator:view:{x.UserId}") })
                .Append(new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "admin:creators:menu") })
                .ToArray();

            // The count in the title is the number of buttons shown, so it never exceeds 20 even
            // when more creators are active.
            await EditMenuAsync(botClient, callback, $"👥 <b>Креаторы ({profiles.Length})</b>\n\nВыбери креатора:", new InlineKeyboardMarkup(buttons), cancellationToken);
        }

        private static async Task ApproveCreatorApplicationAsync(ITelegramBotClient botClient, CallbackQuery callback, string applicationIdRaw, CancellationToken cancellationToken)
        {
            // The request is refused if the id does not parse, the application is unknown or it is
            // no longer Pending. A second tap on approve therefore finds the status Approved and
            // gets the alert, instead of building another profile.
            if (!long.TryParse(applicationIdRaw, out var applicationId) || !CreatorApplications.TryGetValue(applicationId, out var application) || !string.Equals(application.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase))
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Заявка не найдена.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            CreatorProfile profile;
            // The status change, the profile creation and both saves happen together under
            // SyncRoot, so the two stored collections are written in the same step.
            lock (SyncRoot)
            {
                application.Status = CreatorRecordStatus.Approved;
                application.ReviewedAtUtc = DateTime.UtcNow;
                CreatorApplications[applicationId] = application;
                // A new profile always starts at Ordinary tier with 0 elixirs and active. It is
                // stored by UserId, so the indexer replaces any existing profile for that user,
                // including a kicked one, and resets its balance.
                profile = new CreatorProfile
                {
                    UserId = application.UserId,
                    AccountId = application.AccountId,
                    AccountTag = application.AccountTag,
                    AccountName = application.AccountName,
                    CreatorCode = application.CreatorCode,
                    PlatformName = application.PlatformName,
                    PlatformUrl = application.PlatformUrl,
                    Tier = CreatorTier.Ordinary,
                    Elixirs = 0,
                    JoinedAtUtc = DateTime.UtcNow,
                    IsActive = true
                };
                CreatorProfiles[profile.UserId] = profile;
                SaveCreatorApplications();
                SaveCreatorProfiles();
            }

            // Level 1 corresponds to an ordinary creator. SetCreatorLevelAsync uses 2 for
            // SuperCreator and 1 otherwise, and KickCreatorAsync uses 0.
            SetAccountCreatorLevel(application.AccountId, 1);
            SyncCreatorCodeFile();

            // Any exception from messaging the applicant is caught and ignored. The approval is
            // already saved, and the admin still gets the confirmation edit below.
            try
            {
                await botClient.SendMessage(
                    chatId: application.UserId,
                    text: $"✅ <b>Заявка на креатора одобрена</b>\n\nТвой код: <code>{Escape(profile.CreatorCode)}</code>\nУровень: <b>{Escape(GetCreatorTierLabel(profile.Tier))}</b>",
                    parseMode: ParseMode.Html,
                    replyMarkup: BuildCreatorMenuKeyboard(application.UserId),
                    cancellationToken: cancellationToken);
            }
            catch
            {
            }

            await EditMenuAsync(botClient, callback, "✅ Заявка одобрена.", BuildAdminCreatorsMenuKeyboard(), cancellationToken);
        }

        private static async Task RejectCreatorApplicationAsync(ITelegramBotClient botClient, CallbackQuery callback, string applicationIdRaw, CancellationToken cancellationToken)
        {
            if (!long.TryParse(applicationIdRaw, out var applicationId) || !CreatorApplications.TryGetValue(applicationId, out var application) || !string.Equals(application.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase))
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Заявка не найдена.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            // Rejection only changes and saves the application. No profile is created and no
            // account level is touched.
            lock (SyncRoot)
            {
            application.Status = CreatorRecordStatus.Rejected;
            application.ReviewedAtUtc = DateTime.UtcNow;
            CreatorApplications[applicationId] = application;
            SaveCreatorApplications();
            }

            try
            {
                await botClient.SendMessage(
                    chatId: application.UserId,
                    text: "❌ Заявка на креатора отклонена.",
                    cancellationToken: cancellationToken);
            }
            catch
            {
            }

            await EditMenuAsync(botClient, callback, "❌ Заявка отклонена.", BuildAdminCreatorsMenuKeyboard(), cancellationToken);
        }

        private static async Task ShowAdminCreatorProfileAsync(ITelegramBotClient botClient, CallbackQuery callback, string creatorUserIdRaw, CancellationToken cancellationToken)
        {
            // The pattern `is not { } profile` fails when GetCreatorProfile returns null, so an
            // unknown creator gets the alert.
            if (!long.TryParse(creatorUserIdRaw, out var creatorUserId) || GetCreatorProfile(creatorUserId) is not { } profile)
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Креатор не найден.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            await EditMenuAsync(botClient, callback, BuildAdminCreatorProfileText(profile), BuildAdminCreatorProfileKeyboard(profile), cancellationToken);
        }

        private static async Task SetCreatorLevelAsync(ITelegramBotClient botClient, CallbackQuery callback, string creatorUserIdRaw, CreatorTier tier, CancellationToken cancellationToken)
        {
            if (!long.TryParse(creatorUserIdRaw, out var creatorUserId) || GetCreatorProfile(creatorUserId) is not { } profile)
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Креатор не найден.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            // The new tier is saved first, then mapped to the account level (SuperCreator → 2,
            // every other tier → 1) and written to the code file. The profile screen is then
            // redrawn with the updated tier.
            profile.Tier = tier;
            SaveCreatorProfiles();
            SetAccountCreatorLevel(profile.AccountId, tier == CreatorTier.SuperCreator ? 2 : 1);
            SyncCreatorCodeFile();
            await EditMenuAsync(botClient, callback, BuildAdminCreatorProfileText(profile), BuildAdminCreatorProfileKeyboard(profile), cancellationToken);
        }

        private static async Task PromptCreatorElixirGrantAsync(ITelegramBotClient botClient, CallbackQuery callback, string creatorUserIdRaw, CancellationToken cancellationToken)
        {
            if (!long.TryParse(creatorUserIdRaw, out var creatorUserId) || GetCreatorProfile(creatorUserId) is not { } profile)
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Креатор не найден.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            // The admin's state entry is created or fetched and changed inside the AdminStates
            // lock. The mode string and PendingCreatorUserId record which creator the requested
            // number is meant for.
            lock (AdminStates)
            {
                var state = GetOrCreateAdminStateLocked(callback.From.Id);
                state.Mode = "creator_elixir_grant";
                state.PendingCreatorUserId = creatorUserId;
            }

            // The prompt shows the current balance and asks for a signed number to add or remove.
            // Its back button returns to this creator's profile view.
            await EditMenuAsync(
                botClient,
                callback,
                $"🧪 <b>Выдача эликсиров</b>\n\nКреатор: <b>{Escape(profile.CreatorCode)}</b>\nТекущий баланс: <b>{profile.Elixirs}</b>\n\nОтправь числом, сколько эликсиров добавить или снять.",
                new InlineKeyboardMarkup(new[] { new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", $"admin:creator:view:{profile.UserId}") } }),
                cancellationToken);
        }

        private static async Task KickCreatorAsync(ITelegramBotClient botClient, CallbackQuery callback, string creatorUserIdRaw, CancellationToken cancellationToken)
        {
            if (!long.TryParse(creatorUserIdRaw, out var creatorUserId) || GetCreatorProfile(creatorUserId) is not { } profile)
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Креатор не найден.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            // Kicking only deactivates the profile, so the record and balance are kept. The
            // account level is set to 0 and the code file is resynced.
            profile.IsActive = false;
            SaveCreatorProfiles();
            SetAccountCreatorLevel(profile.AccountId, 0);
            SyncCreatorCodeFile();

            try
            {
                await botClient.SendMessage(profile.UserId, "❌ Ты исключён из креаторской программы.", cancellationToken: cancellationToken);
            }
            catch
            {
            }

            await EditMenuAsync(botClient, callback, "❌ Креатор исключён из программы.", BuildAdminCreatorsMenuKeyboard(), cancellationToken);
        }

        private static async Task PromptRewardApprovalAsync(ITelegramBotClient botClient, CallbackQuery callback, string requestIdRaw, CancellationToken cancellationToken)
        {
            // Unlike the reject handler, this one does not require the request to be Pending. It
            // only needs to exist before the admin's state is set.
            if (!long.TryParse(requestIdRaw, out var requestId) || !CreatorRewardRequests.TryGetValue(requestId, out var request))
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Заявка не найдена.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            // Sets the admin into "creator_reward_approve" mode with the request id, inside the
            // AdminStates lock, just like the elixir grant prompt.
            lock (AdminStates)
            {
                var state = GetOrCreateAdminStateLocked(callback.From.Id);
                state.Mode = "creator_reward_approve";
                state.PendingRewardRequestId = requestId;
            }

            // The prompt lists the two accepted reply forms, a bare number such as 100 or "elixir
            // 100". The prompt keyboard is built with its flag set to true here, while the review
            // screen uses false.
            await EditMenuAsync(
                botClient,
                callback,
                BuildCreatorRewardRequestText(request) + "\n\nОтправь сумму числом или в формате:\n<code>100</code>\n<code>elixir 100</code>",
                BuildAdminCreatorRewardPromptKeyboard(request.RequestId, true),
                cancellationToken);
        }

        private static async Task RejectCreatorRewardRequestAsync(ITelegramBotClient botClient, CallbackQuery callback, string requestIdRaw, CancellationToken cancellationToken)
        {
            // Only a Pending request can be rejected, so a repeated tap after the first rejection
            // gets the "not found" alert.
            if (!long.TryParse(requestIdRaw, out var requestId) || !CreatorRewardRequests.TryGetValue(requestId, out var request) || !string.Equals(request.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase))
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Заявка не найдена.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            // The rejection is recorded with the decision text "Отклонено" ("Rejected"), the
            // review time and the reviewing admin's Telegram id.
            request.Status = CreatorRecordStatus.Rejected;
            request.Decision = "Отклонено";
            request.ReviewedAtUtc = DateTime.UtcNow;
            request.ReviewedByTelegramId = callback.From.Id;

            SaveCreatorRewardRequests();

            // A request whose creator has no profile is still rejected. The RewardRejections
            // counter is only increased and saved when a profile exists.
            var profile = GetCreatorProfile(request.UserId);
            if (profile != null)
            {
                profile.RewardRejections++;
                SaveCreatorProfiles();
            }

            // A failed notification to the creator is caught and ignored, so the admin still moves
            // on to the next screen.
            try
            {
                await botClient.SendMessage(request.UserId, "❌ Заявка на эликсиры отклонена.", cancellationToken: cancellationToken);
            }
            catch
            {
            }

            // After rejecting, the head of the pending queue is shown at once with its review
            // keyboard. When the queue is empty, the admin is returned to the creators menu.
            var nextPending = GetPendingCreatorRewardRequests().FirstOrDefault();
            if (nextPending != null)
            {
                await EditMenuAsync(botClient, callback, "❌ <b>Заявка отклонена</b>\n\nПоказываю следующую в очереди.\n\n" + BuildCreatorRewardRequestText(nextPending) + "\n\n" + BuildCreatorRewardQueueHeader(nextPending.RequestId), BuildAdminRewardReviewKeyboard(nextPending), cancellationToken);
            }
            else
            {
                await EditMenuAsync(botClient, callback, "❌ <b>Заявка отклонена</b>\n\nНовых заявок в очереди больше нет.", BuildAdminCreatorsMenuKeyboard(), cancellationToken);
            }
        }
    }
}
