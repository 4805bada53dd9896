/*
 * Runs the creator program's Telegram dialogs. Three entry handlers (joining, an elixir reward
 * request and a tier upgrade) check the caller's binding or creator profile. Each then seeds a
 * per-user conversation state holding a draft record. HandleCreatorConversationInputAsync advances
 * that state one typed message at a time, until the draft is stored as a pending record, saved and
 * announced to admins. The shared dictionaries of profiles, applications and requests are written
 * under SyncRoot, with ids taken from counters inside that lock. The remaining helpers validate
 * input and build the admin creators menu and the reward review keyboard, which walks pending
 * reward requests oldest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;

namespace Telrarix.Laser.Server.Message
{
    public static partial class TelegramBot
    {
        /// <summary>
        /// Starts the join dialog for a user who has a linked account and no active creator
        /// profile. An inactive profile does not block a new application.
        /// </summary>
        private static async Task StartCreatorApplicationAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            var binding = GetBindingByTelegramId(callback.From.Id);
            if (binding == null)
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Сначала привяжи аккаунт.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            var creator = GetCreatorProfile(callback.From.Id);
            if (creator != null && creator.IsActive)
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Ты уже в программе.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            // The pending-application check and the state write happen inside one SyncRoot
            // section. This keeps them consistent with the submission step, which adds
            // applications under the same lock.
            lock (SyncRoot)
            {
                if (!CreatorApplications.Values.Any(x => x.UserId == callback.From.Id && string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase)))
                {
                    // The mode "creator_apply_code" is the first step handled by
                    // HandleCreatorConversationInputAsync. The account tag falls back to
                    // BuildAccountTag(AccountId) when NormalizeAccountTag returns null.
                    SetCreatorConversationState(callback.From.Id, new CreatorConversationState
                    {
                        Mode = "creator_apply_code",
                        DraftApplication = new CreatorApplicationRecord
                        {
                            UserId = callback.From.Id,
                            TelegramUsername = callback.From.Username,
                            AccountId = binding.AccountId,
                            AccountTag = NormalizeAccountTag(binding.AccountTag) ?? BuildAccountTag(binding.AccountId),
                            AccountName = binding.AccountName
                        }
                    });
                }
            }

            // If no state exists after the locked block, no draft was set, and the code treats
            // that as an application already waiting for review.
            if (!TryGetCreatorConversationState(callback.From.Id, out _))
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Заявка уже ожидает проверки.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            // Replaces the callback's menu with the first prompt. The Back button returns to
            // "creator:menu".
            await EditMenuAsync(
                botClient,
                callback,
                "📝 <b>Заявка на креатора</b>\n\n" +
                "Отправь желаемый код креатора.\n\n" +
                "Дальше бот запросит ссылку на <b>YouTube</b> или <b>TikTok</b>.\n\n" +
                "Требования: 3-10 символов, латиница и цифры.",
                new InlineKeyboardMarkup(new[]
                {
                    new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "creator:menu") }
                }),
                cancellationToken);
        }

        /// <summary>
        /// Opens the elixir reward flow for active creators only. The draft copies the creator code
        /// and account tag from the profile rather than from the binding.
        /// </summary>
        private static async Task StartCreatorRewardRequestAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            var creator = GetCreatorProfile(callback.From.Id);
            if (creator == null || !creator.IsActive)
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Раздел доступен только креаторам.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            // The state is set without a pending-request check, so an active creator can file
            // several reward requests one after another.
            SetCreatorConversationState(callback.From.Id, new CreatorConversationState
            {
                Mode = "creator_reward_url",
                DraftReward = new CreatorRewardRequest
                {
                    UserId = callback.From.Id,
                    CreatorCode = creator.CreatorCode,
                    AccountTag = creator.AccountTag
                }
            });

            await EditMenuAsync(
                botClient,
                callback,
                "🧪 <b>Заявка на эликсиры</b>\n\n" +
                "Отправь ссылку на видео из <b>YouTube</b> или <b>TikTok</b>, за которое хочешь получить эликсиры.",
                new InlineKeyboardMarkup(new[]
                {
                    new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "creator:menu") }
                }),
                cancellationToken);
        }

        /// <summary>
        /// Opens the upgrade flow for active creators below SuperCreator. The current tier is
        /// stored in the draft so admins see where the request starts from.
        /// </summary>
        private static async Task StartCreatorUpgradeRequestAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            var creator = GetCreatorProfile(callback.From.Id);
            if (creator == null || !creator.IsActive)
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Раздел доступен только креаторам.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            if (creator.Tier == CreatorTier.SuperCreator)
            {
                await botClient.AnswerCallbackQuery(callback.Id, "У тебя уже максимальный уровень.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            // This follows the same pattern as the join flow: a pending upgrade request for this
            // user stops a new draft from being created.
            lock (SyncRoot)
            {
                if (!CreatorUpgradeRequests.Values.Any(x => x.UserId == callback.From.Id && string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase)))
                {
                    SetCreatorConversationState(callback.From.Id, new CreatorConversationState
                    {
                        Mode = "creator_upgrade_subscribers",
                        DraftUpgrade = new CreatorUpgradeRequest
                        {
                            UserId = callback.From.Id,
                            CreatorCode = creator.CreatorCode,
                            AccountTag = creator.AccountTag,
                            CurrentTier = creator.Tier
                        }
                    });
                }
            }

            // Requiring DraftUpgrade separates a freshly created upgrade draft from any other
            // creator state left for this user. If there is no state or no DraftUpgrade, a pending
            // upgrade blocked the draft.
            if (!TryGetCreatorConversationState(callback.From.Id, out var upgradeState) || upgradeState.DraftUpgrade == null)
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Заявка уже ожидает проверки.", showAlert: true, cancellationToken: cancellationToken);
                return;
            }

            await EditMenuAsync(
                botClient,
                callback,
                "📈 <b>Заявка на повышение уровня</b>\n\n" +
                "Напиши, сколько подписчиков сейчас у твоей платформы.",
                new InlineKeyboardMarkup(new[]
                {
                    new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "creator:menu") }
                }),
                cancellationToken);
        }

        /// <summary>
        /// A step machine keyed on state.Mode. On bad input a case sets an error text and keeps
        /// Mode, so the user repeats the same step. On good input it stores the field and advances
        /// Mode. The last step of each flow saves the record, notifies admins, clears the state and
        /// returns early. All other paths fall through to the shared reply at the end.
        /// </summary>
        private static async Task HandleCreatorConversationInputAsync(
            ITelegramBotClient botClient,
            Telegram.Bot.Types.Message message,
            CreatorConversationState state,
            string input,
            CancellationToken cancellationToken)
        {
            // With no sender this falls back to 0. userId is used only to clear the state and to
            // build the final menu keyboard.
            var userId = message.From?.Id ?? 0;
            string responseText;

            switch (state.Mode)
            {
                case "creator_apply_code":
                    // Trimming and upper-casing come before validation. For example, " ab12 "
                    // becomes "AB12", which is 4 characters and passes.
                    var normalizedCode = input.Trim().ToUpperInvariant();
                    if (!IsCreatorCodeValid(normalizedCode))
                    {
                        responseText = "❌ Код должен быть длиной 3-10 символов и содержать только латиницу и цифры.";
                        break;
                    }

                    // This check gives early feedback only. The code is checked again at
                    // submission, because another user may claim it while this dialog continues.
                    if (IsCreatorCodeTaken(normalizedCode))
                    {
                        responseText = "❌ Такой код уже занят.";
                        break;
                    }

                    // The null-forgiving operator relies on StartCreatorApplicationAsync, which
                    // sets DraftApplication together with this flow's first mode.
                    state.DraftApplication!.CreatorCode = normalizedCode;
                    state.Mode = "creator_apply_platform";
                    responseText = "Теперь отправь ссылку на свой канал или аккаунт в <b>YouTube</b> или <b>TikTok</b>.";
                    break;

                case "creator_apply_platform":
                    // On success the normalized URL and the detected platform name are stored. On
                    // failure Mode stays "creator_apply_platform".
                    if (!TryNormalizeCreatorPlatformUrl(input, out var normalizedPlatformUrl, out var platformName))
                    {
                        responseText = "❌ Для подачи нужен валидный профиль <b>YouTube</b> или <b>TikTok</b>.";
                        break;
                    }

                    state.DraftApplication!.PlatformUrl = normalizedPlatformUrl;
                    state.DraftApplication!.PlatformName = platformName;
                    state.Mode = "creator_apply_note";
                    responseText = "Хорошо. Теперь коротко опиши канал, контент и почему хочешь вступить в программу.";
                    break;

                case "creator_apply_note":
                    var draftApplication = state.DraftApplication;
                    // The note is any text, trimmed; an empty note is accepted.
                    draftApplication!.Note = input.Trim();

                    // IsCreatorCodeTaken locks SyncRoot again. Monitor locks are reentrant on the
                    // same thread, and no await occurs inside, so the recheck and the insert form
                    // one atomic step.
                    lock (SyncRoot)
                    {
                        // If the code was claimed meanwhile, the user goes back to the code step.
                        // The draft keeps its platform and note, and those are asked for and
                        // overwritten again after a new code.
                        if (IsCreatorCodeTaken(draftApplication.CreatorCode))
                        {
                            state.Mode = "creator_apply_code";
                            responseText = "❌ Такой код уже занят. Отправь другой код креатора.";
                            // This break leaves the switch and releases the lock, so the error
                            // text is sent by the shared reply at the end.
                            break;
                        }

                        // Post-increment: the record gets the current counter value and the
                        // counter moves on, so ids grow by one per submitted application.
                        draftApplication.ApplicationId = NextCreatorApplicationId++;
                        draftApplication.CreatedAtUtc = DateTime.UtcNow;
                        draftApplication.Status = CreatorRecordStatus.Pending;
                        CreatorApplications[draftApplication.ApplicationId] = draftApplication;
                        SaveCreatorApplications();
                    }

                    // Notification happens after the lock is released, since await is not allowed
                    // inside a lock. The record is already saved before admins are told. The state
                    // is cleared only once the notification call returns.
                    await NotifyAdminsAboutCreatorApplicationAsync(botClient, draftApplication, cancellationToken);
                    ClearCreatorConversationState(userId);

                    responseText = "✅ Заявка отправлена на проверку администрации.";
                    // The final reply shows the creator menu keyboard instead of the conversation
                    // keyboard. The return then skips the shared reply below.
                    await botClient.SendMessage(
                        chatId: message.Chat.Id,
                        text: TrimTelegram(responseText),
                        parseMode: ParseMode.Html,
                        replyMarkup: BuildCreatorMenuKeyboard(userId),
                        cancellationToken: cancellationToken);
                    return;

                case "creator_reward_url":
                    // Reward requests use the same URL normalizer as applications, so only links
                    // it accepts as YouTube or TikTok move the flow on.
                    if (!TryNormalizeCreatorPlatformUrl(input, out var normalizedRewardUrl, out var rewardPlatformName))
                    {
                        responseText = "❌ Заявка принимается только по ссылке из <b>YouTube</b> или <b>TikTok</b>.";
                        break;
                    }

                    state.DraftReward!.VideoUrl = normalizedRewardUrl;
                    state.DraftReward!.PlatformName = rewardPlatformName;
                    state.Mode = "creator_reward_comment";
                    responseText = "Теперь коротко опиши материал и почему за него стоит начислить эликсиры.";
                    break;

                case "creator_reward_comment":
                    var rewardDraft = state.DraftReward!;
                    rewardDraft.Comment = input.Trim();

                    // Unlike applications, there is no uniqueness rule here, so the lock only
                    // guards id allocation, the insert and the save.
                    lock (SyncRoot)
                    {
                        rewardDraft.RequestId = NextCreatorRewardRequestId++;
                        rewardDraft.CreatedAtUtc = DateTime.UtcNow;
                        rewardDraft.Status = CreatorRecordStatus.Pending;
                        CreatorRewardRequests[rewardDraft.RequestId] = rewardDraft;
                        SaveCreatorRewardRequests();
                    }

                    await NotifyAdminsAboutRewardRequestAsync(botClient, rewardDraft, cancellationToken);
                    ClearCreatorConversationState(userId);
                    responseText = "✅ Заявка на эликсиры отправлена. Ожидай решения администратора.";
                    await botClient.SendMessage(
                        chatId: message.Chat.Id,
                        text: TrimTelegram(responseText),
                        parseMode: ParseMode.Html,
                        replyMarkup: BuildCreatorMenuKeyboard(userId),
                        cancellationToken: cancellationToken);
                    return;

                case "creator_upgrade_subscribers":
                    // Uses the digit-stripping parser, so inputs such as "12 500" are accepted.
                    // Zero or unparsable input keeps the same step.
                    if (!TryParseFlexiblePositiveInt(input, out var subscribersCount))
                    {
                        responseText = "❌ Введи количество подписчиков числом.";
                        break;
                    }

                    state.DraftUpgrade!.SubscribersCount = subscribersCount;
                    state.Mode = "creator_upgrade_views";
                    responseText = "Теперь напиши средние просмотры на последних роликах.";
                    break;

                case "creator_upgrade_views":
                    if (!TryParseFlexiblePositiveInt(input, out var averageViews))
                    {
                        responseText = "❌ Введи количество просмотров числом.";
                        break;
                    }

                    state.DraftUpgrade!.AverageViews = averageViews;
                    state.Mode = "creator_upgrade_best_views";
                    responseText = "Теперь напиши максимальные просмотры на одном из последних роликов.";
                    break;

                case "creator_upgrade_best_views":
                    if (!TryParseFlexiblePositiveInt(input, out var bestViews))
                    {
                        responseText = "❌ Введи количество просмотров числом.";
                        break;
                    }

                    state.DraftUpgrade!.BestViews = bestViews;
                    state.Mode = "creator_upgrade_reason";
                    responseText = "Зачем тебе повышение до суперкреатора?";
                    break;

                // The reason and the extra answer accept any text without validation, including an
                // empty string after trimming.
                case "creator_upgrade_reason":
                    state.DraftUpgrade!.Reason = input.Trim();
                    state.Mode = "creator_upgrade_extra";
                    responseText = "Последний вопрос: что ты планируешь делать после повышения и какие результаты можешь дать проекту?";
                    break;

                case "creator_upgrade_extra":
                    var upgradeDraft = state.DraftUpgrade!;
                    upgradeDraft.AdditionalInfo = input.Trim();

                    // The same allocate, stamp, insert and save sequence is used for the other two
                    // record types, with its own id counter and store.
                    lock (SyncRoot)
                    {
                        upgradeDraft.RequestId = NextCreatorUpgradeRequestId++;
                        upgradeDraft.CreatedAtUtc = DateTime.UtcNow;
                        upgradeDraft.Status = CreatorRecordStatus.Pending;
                        CreatorUpgradeRequests[upgradeDraft.RequestId] = upgradeDraft;
                        SaveCreatorUpgradeRequests();
                    }

                    await NotifyAdminsAboutCreatorUpgradeRequestAsync(botClient, upgradeDraft, cancellationToken);
                    ClearCreatorConversationState(userId);
                    responseText = "✅ Заявка на повышение уровня отправлена. Ожидай решения администратора.";
                    await botClient.SendMessage(
                        chatId: message.Chat.Id,
                        text: TrimTelegram(responseText),
                        parseMode: ParseMode.Html,
                        replyMarkup: BuildCreatorMenuKeyboard(userId),
                        cancellationToken: cancellationToken);
                    return;
                // An unknown mode clears the state and sends no reply, so the next message is
                // handled as ordinary input.
                default:
                    ClearCreatorConversationState(userId);
                    return;
            }

            // This is reached after a rejected input or a step advance. The keyboard is built from
            // Mode as it is now, so it matches the step the user must answer next.
            await botClient.SendMessage(
                chatId: message.Chat.Id,
                text: TrimTelegram(responseText),
                parseMode: ParseMode.Html,
                replyMarkup: BuildCreatorConversationKeyboard(state.Mode),
                cancellationToken: cancellationToken);
        }

        /// <summary>
        /// A code is valid when it has 3 to 10 characters, each a letter or digit below 128. The ch
        /// &lt; 128 test rejects non-ASCII letters that char.IsLetterOrDigit accepts. For example,
        /// Cyrillic "АБВ" fails and "AB1" passes.
        /// </summary>
        private static bool IsCreatorCodeValid(string code)
        {
            if (string.IsNullOrWhiteSpace(code) || code.Length < 3 || code.Length > 10)
            {
                return false;
            }

            return code.All(ch => char.IsLetterOrDigit(ch) && ch < 128);
        }

        /// <summary>
        /// A code is taken when an active profile or a pending application uses it, compared
        /// case-insensitively. Inactive profiles and applications in any other status do not
        /// reserve it.
        /// </summary>
        private static bool IsCreatorCodeTaken(string code)
        {
            lock (SyncRoot)
            {
                return CreatorProfiles.Values.Any(x => string.Equals(x.CreatorCode, code, StringComparison.OrdinalIgnoreCase) && x.IsActive)
                    || CreatorApplications.Values.Any(x => string.Equals(x.CreatorCode, code, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Keeps only the digit characters and parses them. "12 500" gives 12500, "1.5k" gives 15,
        /// and "abc" gives an empty string, which fails. Values above int.MaxValue fail TryParse,
        /// and zero is rejected by the value &gt; 0 test.
        /// </summary>
        private static bool TryParseFlexiblePositiveInt(string input, out int value)
        {
            var digits = new string((input ?? string.Empty).Where(char.IsDigit).ToArray());
            return int.TryParse(digits, out value) && value > 0;
        }

        /// <summary>
        /// Builds the admin summary from four counts. Pending status is compared
        /// case-insensitively, the same way as in the user flows.
        /// </summary>
        private static string BuildAdminCreatorsMenuText()
        {
            var activeCreatorsCount = CreatorProfiles.Values.Count(x => x.IsActive);
            var pendingApplicationsCount = CreatorApplications.Values.Count(x => string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase));
            var pendingRewardsCount = CreatorRewardRequests.Values.Count(x => string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase));
            var pendingUpgradesCount = CreatorUpgradeRequests.Values.Count(x => string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase));

            return
                "🎬 <b>Креаторы</b>\n\n" +
                $"• Активных: <b>{activeCreatorsCount}</b>\n" +
                $"• Заявок: <b>{pendingApplicationsCount}</b>\n" +
                $"• Заявок на эликсиры: <b>{pendingRewardsCount}</b>\n" +
                $"• Заявок на повышение: <b>{pendingUpgradesCount}</b>";
        }

        /// <summary>
        /// A fixed layout. Each button's callback data carries an "admin:creators:" or "admin:menu"
        /// route, which the admin callback dispatcher reads.
        /// </summary>
        private static InlineKeyboardMarkup BuildAdminCreatorsMenuKeyboard()
        {
            return new InlineKeyboardMarkup(new[]
            {
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("📝 Вступление", "admin:creators:applications"),
                    InlineKeyboardButton.WithCallbackData("🧪 Эликсиры", "admin:creators:rewards")
                },
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("📈 Повышения", "admin:creators:upgrades")
                },
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("👥 Список креаторов", "admin:creators:list")
                },
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("◀️ Назад", "admin:menu")
                }
            });
        }

        /// <summary>
        /// The Back button returns to the creator's card, addressed by the creator's Telegram user
        /// id.
        /// </summary>
        private static InlineKeyboardMarkup BuildAdminCreatorElixirPromptKeyboard(CreatorProfile creator)
        {
            return new InlineKeyboardMarkup(new[]
            {
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("◀️ Назад", $"admin:creator:view:{creator.UserId}")
                }
            });
        }

        /// <summary>
        /// Pending reward requests are sorted oldest first. This order defines both the queue
        /// positions shown in the header and the previous and next navigation.
        /// </summary>
        private static CreatorRewardRequest[] GetPendingCreatorRewardRequests()
        {
            return CreatorRewardRequests.Values
                .Where(x => string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.CreatedAtUtc)
                .ToArray();
        }

        /// <summary>
        /// A linear search that returns -1 when the id is not in the given array, for example when
        /// a request is no longer pending or does not exist.
        /// </summary>
        private static int GetPendingCreatorRewardRequestIndex(CreatorRewardRequest[] requests, long requestId)
        {
            for (var i = 0; i < requests.Length; i++)
            {
                if (requests[i].RequestId == requestId)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Each preset grant button encodes the request id and a fixed amount in its callback data
        /// as "admin:reward:grant:{id}:{amount}". The video and card row appears whenever the
        /// request exists in the dictionary, pending or not. The manual-amount button can be hidden
        /// by the caller.
        /// </summary>
        private static InlineKeyboardMarkup BuildAdminCreatorRewardPromptKeyboard(long requestId, bool includeManualButton = true)
        {
            var request = CreatorRewardRequests.TryGetValue(requestId, out var current) ? current : null;
            var pendingRequests = GetPendingCreatorRewardRequests();
            var currentIndex = GetPendingCreatorRewardRequestIndex(pendingRequests, requestId);
            var keyboard = new List<InlineKeyboardButton[]>
            {
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("➕ 20", $"admin:reward:grant:{requestId}:20"),
                    InlineKeyboardButton.WithCallbackData("➕ 35", $"admin:reward:grant:{requestId}:35"),
                    InlineKeyboardButton.WithCallbackData("➕ 50", $"admin:reward:grant:{requestId}:50")
                },
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("➕ 75", $"admin:reward:grant:{requestId}:75"),
                    InlineKeyboardButton.WithCallbackData("➕ 100", $"admin:reward:grant:{requestId}:100"),
                    InlineKeyboardButton.WithCallbackData("➕ 150", $"admin:reward:grant:{requestId}:150")
                }
            };

            if (request != null)
            {
                keyboard.Add(new[]
                {
                    InlineKeyboardButton.WithUrl("▶️ Открыть ролик", request.VideoUrl),
                    InlineKeyboardButton.WithCallbackData("📄 Карточка", $"admin:reward:view:{requestId}")
                });
            }

            if (includeManualButton)
            {
                keyboard.Add(new[]
                {
                    InlineKeyboardButton.WithCallbackData("✍️ Своя сумма", $"admin:reward:approve:{requestId}")
                });
            }

            // Navigation appears only when more than one request is pending and the current one is
            // among them. With three pending, index 0 gets only Next, index 2 only Previous, and
            // index 1 both.
            if (pendingRequests.Length > 1 && currentIndex >= 0)
            {
                var navigationRow = new List<InlineKeyboardButton>();
                if (currentIndex > 0)
                {
                    navigationRow.Add(InlineKeyboardButton.WithCallbackData("⬅️ Пред.", $"admin:reward:view:{pendingRequests[currentIndex - 1].RequestId}"));
                }

                if (currentIndex < pendingRequests.Length - 1)
                {
                    navigationRow.Add(InlineKeyboardButton.WithCallbackData("След. ➡️", $"admin:reward:view:{pendingRequests[currentIndex + 1].RequestId}"));
                }

                if (navigationRow.Count > 0)
                {
                    keyboard.Add(navigationRow.ToArray());
                }
            }

            // Back always returns to the reward list, whatever the request's status.
            keyboard.Add(new[]
            {
                InlineKeyboardButton.WithCallbackData("◀️ Назад", "admin:creators:rewards")
            });

            return new InlineKeyboardMarkup(keyboard);
        }

        /// <summary>
        /// Shows the 1-based position in the pending queue. For example, index 0 of 4 reads "1 из
        /// 4". A request that is not pending gets the out-of-queue line instead.
        /// </summary>
        private static string BuildCreatorRewardQueueHeader(long requestId)
        {
            var pendingRequests = GetPendingCreatorRewardRequests();
            var currentIndex = GetPendingCreatorRewardRequestIndex(pendingRequests, requestId);
            if (currentIndex < 0)
            {
                return "📬 <b>Очередь</b>: заявка вне активной очереди";
            }

            return $"📬 <b>Очередь</b>: {currentIndex + 1} из {pendingRequests.Length}";
        }
    }
}
