/*
 * Routes the inline-button callback queries the bot receives to the screen or action each button
 * names. HandleCallbackAsync takes the callback data string and turns away any admin-prefixed
 * action from a non-admin. It then dispatches in three layers: exact strings through a switch,
 * prefixed strings that carry an id or key suffix through a StartsWith chain, and admin tools and
 * the voucher builder through a nested switch. Most actions redraw the same message through
 * EditMenuAsync, and some store a per-admin pending state that a later chat message is meant to
 * fill. The remaining methods drive account binding, unbinding and login-link screens.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Telrarix.Laser.Logic.Data;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using Newtonsoft.Json.Linq;
using InputFile = Telegram.Bot.Types.InputFile;
using MySql.Data.MySqlClient;

namespace Telrarix.Laser.Server.Message
{
    public static partial class TelegramBot
    {
        /// <summary>
        /// Entry point for one callback query. Whether the closing empty answer is sent depends on
        /// how each branch leaves the switch. A break reaches the final AnswerCallbackQuery, while
        /// a return skips it. Any branch that answers the query with its own text must use return
        /// so the query is not answered a second time.
        /// </summary>
        private static async Task HandleCallbackAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            // Both the source message and the sender are needed: EditMenuAsync edits
            // callback.Message and every path keys on callback.From.Id. If either is missing the
            // query is dropped without any answer.
            if (callback.Message == null || callback.From == null)
            {
                return;
            }

            // A null payload becomes an empty string so the StartsWith calls below cannot throw.
            // An empty string matches no case and no prefix, so it ends in the inner default and
            // gets the "unknown action" reply.
            string data = callback.Data ?? string.Empty;
            long telegramId = callback.From.Id;

            // Single gate for the whole admin namespace, checked before any dispatch. It covers
            // the exact admin cases and the prefixed ones such as "admin:creator:kick:<id>". The
            // third argument, true, makes Telegram show the text as a modal alert rather than a
            // brief toast. It then returns at once, so the query is answered only here.
            if (data.StartsWith("admin:", StringComparison.Ordinal) && !IsAdmin(telegramId))
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Нет доступа.", true, cancellationToken: cancellationToken);
                return;
            }

            // C# matches string cases exactly, so their order does not matter. Any payload that
            // carries a suffix, such as "admin:reward:view:7", matches none of them and lands in
            // default.
            switch (data)
            {
                case "menu:main":
                    await EditMenuAsync(botClient, callback, BuildMainMenuText(callback.From), BuildMainMenuKeyboard(telegramId), cancellationToken);
                    break;
                case "account:menu":
                    await EditMenuAsync(botClient, callback, BuildAccountMenuText(callback.From), BuildAccountMenuKeyboard(callback.From.Id), cancellationToken);
                    break;
                case "creator:menu":
                    await EditMenuAsync(botClient, callback, BuildCreatorMenuText(callback.From.Id), BuildCreatorMenuKeyboard(callback.From.Id), cancellationToken);
                    break;
                case "creator:apply":
                    await StartCreatorApplicationAsync(botClient, callback, cancellationToken);
                    break;
                case "creator:reward:new":
                    await StartCreatorRewardRequestAsync(botClient, callback, cancellationToken);
                    break;
                case "creator:upgrade:new":
                    await StartCreatorUpgradeRequestAsync(botClient, callback, cancellationToken);
                    break;
                case "creator:elixir:shop":
                    await EditMenuAsync(botClient, callback, BuildCreatorElixirShopText(callback.From.Id), BuildCreatorElixirShopKeyboard(callback.From.Id), cancellationToken);
                    break;
                // This case returns instead of breaking, so the closing empty answer is not sent
                // for a VIP purchase.
                case "creator:vip:buy":
                    await HandleCreatorVipPurchaseAsync(botClient, callback, cancellationToken);
                    return;
                case "creator:leave:confirm":
                    await ShowCreatorLeaveConfirmAsync(botClient, callback, cancellationToken);
                    break;
                // Like the VIP purchase, leaving the creator programme returns and bypasses the
                // closing answer.
                case "creator:leave":
                    await HandleCreatorLeaveAsync(botClient, callback, cancellationToken);
                    return;
                case "creator:profile":
                    await EditMenuAsync(botClient, callback, BuildCreatorProfileText(callback.From.Id), BuildCreatorMenuKeyboard(callback.From.Id), cancellationToken);
                    break;
                case "info:menu":
                    await EditMenuAsync(botClient, callback, BuildInfoMenuText(), BuildInfoMenuKeyboard(), cancellationToken);
                    break;
                case "info:privacy":
                    await EditMenuAsync(botClient, callback, BuildDocumentPlaceholderText("политика конфиденциальности"), BuildInfoMenuKeyboard(), cancellationToken);
                    break;
                case "info:terms":
                    await EditMenuAsync(botClient, callback, BuildDocumentPlaceholderText("пользовательское соглашение"), BuildInfoMenuKeyboard(), cancellationToken);
                    break;
                case "admin:menu":
                    if (!IsAdmin(telegramId))
                    {
                        await botClient.AnswerCallbackQuery(callback.Id, "Нет доступа.", true, cancellationToken: cancellationToken);
                        return;
                    }
                    await EditMenuAsync(botClient, callback, BuildAdminMenuText(), BuildAdminMenuKeyboard(), cancellationToken);
                    break;
                case "admin:creators:menu":
                    if (!IsAdmin(telegramId))
                    {
                        await botClient.AnswerCallbackQuery(callback.Id, "Нет доступа.", true, cancellationToken: cancellationToken);
                        return;
                    }
                    await EditMenuAsync(botClient, callback, BuildAdminCreatorsMenuText(), BuildAdminCreatorsMenuKeyboard(), cancellationToken);
                    break;
                case "admin:creators:applications":
                    await ShowAdminCreatorApplicationsAsync(botClient, callback, cancellationToken);
                    break;
                case "admin:creators:rewards":
                    await ShowAdminCreatorRewardRequestsAsync(botClient, callback, cancellationToken);
                    break;
                case "admin:creators:upgrades":
                    await ShowAdminCreatorUpgradeRequestsAsync(botClient, callback, cancellationToken);
                    break;
                case "admin:creators:list":
                    await ShowAdminCreatorsListAsync(botClient, callback, cancellationToken);
                    break;
                // Prefix dispatch for payloads that end in an argument. Each prefix in the chain
                // is distinct and none is a leading part of another, so at most one branch can
                // match. After a match, the text after the prefix is passed on as a raw string and
                // any parsing is left to the handler. A branch with no break of its own falls
                // through to the return at the end of default, so the closing answer is skipped
                // for it.
                default:
                    if (data.StartsWith("creator:redeem:", StringComparison.Ordinal))
                    {
                        // Example: "creator:redeem:abc" passes "abc" as the key of the item to
                        // redeem.
                        await HandleCreatorElixirRedeemAsync(botClient, callback, data.Substring("creator:redeem:".Length), cancellationToken);
                    }
                    else if (data.StartsWith("admin:creator:approve:", StringComparison.Ordinal))
                    {
                        // Example: "admin:creator:approve:42" gives Substring the prefix length
                        // and passes "42".
                        await ApproveCreatorApplicationAsync(botClient, callback, data.Substring("admin:creator:approve:".Length), cancellationToken);
                    }
                    else if (data.StartsWith("admin:creator:reject:", StringComparison.Ordinal))
                    {
                        await RejectCreatorApplicationAsync(botClient, callback, data.Substring("admin:creator:reject:".Length), cancellationToken);
                    }
                    else if (data.StartsWith("admin:creator:view:", StringComparison.Ordinal))
                    {
                        await ShowAdminCreatorProfileAsync(botClient, callback, data.Substring("admin:creator:view:".Length), cancellationToken);
                    }
                    else if (data.StartsWith("admin:creator:level:ordinary:", StringComparison.Ordinal))
                    {
                        // The ordinary and super level buttons share one handler and differ only
                        // in the CreatorTier value passed in.
                        await SetCreatorLevelAsync(botClient, callback, data.Substring("admin:creator:level:ordinary:".Length), CreatorTier.Ordinary, cancellationToken);
                    }
                    else if (data.StartsWith("admin:creator:level:super:", StringComparison.Ordinal))
                    {
                        await SetCreatorLevelAsync(botClient, callback, data.Substring("admin:creator:level:super:".Length), CreatorTier.SuperCreator, cancellationToken);
                    }
                    else if (data.StartsWith("admin:creator:elixir:", StringComparison.Ordinal))
                    {
                        // Opens a prompt for granting elixir to the creator whose id follows the
                        // prefix. The amount is not part of the payload.
                        await PromptCreatorElixirGrantAsync(botClient, callback, data.Substring("admin:creator:elixir:".Length), cancellationToken);
                    }
                    else if (data.StartsWith("admin:creator:kick:", StringComparison.Ordinal))
                    {
                        await KickCreatorAsync(botClient, callback, data.Substring("admin:creator:kick:".Length), cancellationToken);
                    }
                    else if (data.StartsWith("admin:reward:approve:", StringComparison.Ordinal))
                    {
                        await PromptRewardApprovalAsync(botClient, callback, data.Substring("admin:reward:approve:".Length), cancellationToken);
                    }
                    else if (data.StartsWith("admin:reward:view:", StringComparison.Ordinal))
                    {
                        await ShowAdminCreatorRewardRequestAsync(botClient, callback, data.Substring("admin:reward:view:".Length), cancellationToken);
                    }
                    else if (data.StartsWith("admin:reward:grant:", StringComparison.Ordinal))
                    {
                        await ApproveCreatorRewardRequestAsync(botClient, callback, data.Substring("admin:reward:grant:".Length), cancellationToken);
                    }
                    else if (data.StartsWith("admin:reward:reject:", StringComparison.Ordinal))
                    {
                        await RejectCreatorRewardRequestAsync(botClient, callback, data.Substring("admin:reward:reject:".Length), cancellationToken);
                    }
                    else if (data.StartsWith("admin:upgrade:approve:", StringComparison.Ordinal))
                    {
                        await ApproveCreatorUpgradeRequestAsync(botClient, callback, data.Substring("admin:upgrade:approve:".Length), cancellationToken);
                    }
                    else if (data.StartsWith("admin:upgrade:reject:", StringComparison.Ordinal))
                    {
                        await RejectCreatorUpgradeRequestAsync(botClient, callback, data.Substring("admin:upgrade:reject:".Length), cancellationToken);
                    }
                    else if (data.StartsWith("shop:buy:", StringComparison.Ordinal))
                    {
                        // Example: "shop:buy:X" passes "X" to the payment-method picker.
                        await ShowPaymentMethodsAsync(botClient, callback, data.Substring("shop:buy:".Length), cancellationToken);
                        // An explicit break, unlike the branches above. It leaves the outer switch
                        // so the closing empty answer is sent.
                        break;
                    }
                    else if (data.StartsWith("shop:method:", StringComparison.Ordinal))
                    {
                        // Splits on every colon. "shop:method:P:M" gives parts[0]="shop",
                        // parts[1]="method", parts[2]="P" and parts[3]="M". Any further
                        // colon-separated pieces land in parts[4] and beyond and are ignored.
                        string[] parts = data.Split(':');
                        // Guards the two indexes read below. "shop:method:P" has only three parts
                        // and takes the error path.
                        if (parts.Length >= 4)
                        {
                            // Breaks on success so the closing empty answer is sent after the
                            // payment is created.
                            await CreatePaymentAsync(botClient, callback, parts[2], parts[3], cancellationToken);
                            break;
                        }
                        else
                        {
                            // The alert answers the query. There is no break here, so control
                            // reaches the return at the end of default and the query is not
                            // answered twice.
                            await botClient.AnswerCallbackQuery(callback.Id, "Некорректные данные оплаты.", true, cancellationToken: cancellationToken);
                        }
                    }
                    else if (data.StartsWith("shop:check:", StringComparison.Ordinal))
                    {
                        // There is no break, so this branch also leaves through the return at the
                        // end of default.
                        await HandleCheckPaymentAsync(botClient, callback, data.Substring("shop:check:".Length), cancellationToken);
                    }
                    else
                    {
                        // Admin tools and voucher actions with fixed payloads. They live here
                        // because they are not outer cases, so they are reached only after every
                        // prefix test above has failed. A case that breaks reaches the break after
                        // this switch and then the closing answer. The inner default answers with
                        // its own text and returns.
                        switch (data)
                        {
                            case "admin:stats":
                                // The statistics text is built on the callback path before the
                                // message is edited, so the menu shows it only once it is ready.
                                string statsText = Telrarix.Laser.Server.Handler.AdminConsoleTools.BuildServerStatsForBot();
                                await EditMenuAsync(botClient, callback, statsText, BuildAdminMenuKeyboard(), cancellationToken);
                                break;
                            case "admin:top:players":
                                await EditMenuAsync(botClient, callback, BuildTopPlayersText(), BuildAdminMenuKeyboard(), cancellationToken);
                                break;
                            case "admin:top:alliances":
                                await EditMenuAsync(botClient, callback, BuildTopAlliancesText(), BuildAdminMenuKeyboard(), cancellationToken);
                                break;
                            case "admin:backup":
                                // Whatever text BackupDatabase returns is escaped and wrapped in a
                                // code block, because the message is sent with HTML tags.
                                string backupInfo = Telrarix.Laser.Server.Handler.AdminConsoleTools.BackupDatabase();
                                await EditMenuAsync(botClient, callback, $"💾 <b>Бэкап создан</b>\n\n<code>{Escape(backupInfo)}</code>", BuildAdminMenuKeyboard(), cancellationToken);
                                break;
                            case "admin:audit":
                                // The audit output is handed to SendAuditExportAsync instead of
                                // being placed into the menu message through EditMenuAsync.
                                string auditText = Telrarix.Laser.Server.Handler.AdminConsoleTools.ExportAudit(50, null, false);
                                await SendAuditExportAsync(botClient, callback, auditText, cancellationToken);
                                break;
                            case "admin:bindings":
                                await EditMenuAsync(botClient, callback, BuildBindingsText(), BuildAdminMenuKeyboard(), cancellationToken);
                                break;
                            case "admin:search:prompt":
                                await EditMenuAsync(botClient, callback,
                                    "🔍 <b>Поиск игрока</b>\n\nОтправь тег игрока в чат (например <code>#ABC123</code>) или числовой ID.\n\n<i>Следующее сообщение будет обработано как поиск.</i>",
                                    new InlineKeyboardMarkup(new[]
                                    {
                                        new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "admin:menu") }
                                    }),
                                    cancellationToken);
                                // The state is set only after the prompt has been shown. The
                                // prompt text tells the admin that their next message will be
                                // handled as a search, and "search" is stored against this admin's
                                // Telegram id.
                                SetAdminState(telegramId, "search");
                                break;
                            case "admin:give:prompt":
                                await EditMenuAsync(botClient, callback,
                                    "🎁 <b>Выдать валюту</b>\n\nФормат: <code>тег валюта количество</code>\n\nПример: <code>#ABC123 gems 100</code>\nВалюты: <code>gems</code>, <code>gold</code>, <code>starpoints</code>",
                                    new InlineKeyboardMarkup(new[]
                                    {
                                        new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "admin:menu") }
                                    }),
                                    cancellationToken);
                                // Stores "give" so the next message from this admin is read in the
                                // "tag currency amount" format shown in the prompt.
                                SetAdminState(telegramId, "give");
                                break;
                            case "admin:ban:prompt":
                                await EditMenuAsync(botClient, callback,
                                    "🔨 <b>Бан игрока</b>\n\nФормат: <code>тег</code>\n\nПример: <code>#ABC123</code>\n\nВыдаётся перманентный бан.",
                                    new InlineKeyboardMarkup(new[]
                                    {
                                        new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "admin:menu") }
                                    }),
                                    cancellationToken);
                                // Stores "ban". The prompt promises a permanent ban for the tag
                                // that is sent next.
                                SetAdminState(telegramId, "ban");
                                break;
                            case "admin:unban:prompt":
                                await EditMenuAsync(botClient, callback,
                                    "✅ <b>Разбан игрока</b>\n\nОтправь тег или ID игрока:",
                                    new InlineKeyboardMarkup(new[]
                                    {
                                        new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "admin:menu") }
                                    }),
                                    cancellationToken);
                                // Stores "unban". The prompt accepts either a tag or a numeric ID.
                                SetAdminState(telegramId, "unban");
                                break;
                            case "admin:voucher:prompt":
                                // Passes false where the reset case passes true. Opening the
                                // builder therefore goes through the non-reset path for this
                                // admin's draft.
                                EnsureVoucherDraft(telegramId, false);
                                await EditMenuAsync(botClient, callback, BuildVoucherBuilderText(telegramId), BuildVoucherBuilderKeyboard(), cancellationToken);
                                // Returning to the builder clears any pending admin state, such as
                                // "voucher" set by the manual-entry screen, whose back button
                                // leads here.
                                ClearAdminState(telegramId);
                                break;
                            case "admin:voucher:uuid":
                                // Replaces the draft's code with a newly generated one. Rewards
                                // already added are kept.
                                EnsureVoucherDraft(telegramId, false).Code = GenerateVoucherCode();
                                await EditMenuAsync(botClient, callback, BuildVoucherBuilderText(telegramId), BuildVoucherBuilderKeyboard(), cancellationToken);
                                break;
                            case "admin:voucher:reset":
                                // The only voucher action that passes true, which the reset label
                                // ties to starting the draft over.
                                EnsureVoucherDraft(telegramId, true);
                                await EditMenuAsync(botClient, callback, BuildVoucherBuilderText(telegramId), BuildVoucherBuilderKeyboard(), cancellationToken);
                                break;
                            case "admin:voucher:add:gems:100":
                                // The currency and amount are fixed by the exact callback string.
                                // Offering another preset amount means adding both a new button
                                // and a new case here.
                                UpsertVoucherReward(telegramId, "gems", 100);
                                await EditMenuAsync(botClient, callback, BuildVoucherBuilderText(telegramId), BuildVoucherBuilderKeyboard(), cancellationToken);
                                break;
                            case "admin:voucher:add:gold:1000":
                                UpsertVoucherReward(telegramId, "gold", 1000);
                                await EditMenuAsync(botClient, callback, BuildVoucherBuilderText(telegramId), BuildVoucherBuilderKeyboard(), cancellationToken);
                                break;
                            case "admin:voucher:add:gold:5000":
                                UpsertVoucherReward(telegramId, "gold", 5000);
                                await EditMenuAsync(botClient, callback, BuildVoucherBuilderText(telegramId), BuildVoucherBuilderKeyboard(), cancellationToken);
                                break;
                            case "admin:voucher:add:starpoints:1000":
                                UpsertVoucherReward(telegramId, "starpoints", 1000);
                                await EditMenuAsync(botClient, callback, BuildVoucherBuilderText(telegramId), BuildVoucherBuilderKeyboard(), cancellationToken);
                                break;
                            case "admin:voucher:manual":
                                await EditMenuAsync(botClient, callback,
                                    "🎟 <b>Ваучер: ручной ввод</b>\n\nОтправь в чат:\n<code>КОД gold=500 gems=100</code>\nили только награды:\n<code>gold=500 gems=100</code>\n\nТакже доступны: <code>brawler=ID</code>, <code>skin=ID</code>, <code>emote=ID</code>.",
                                    new InlineKeyboardMarkup(new[]
                                    {
                                        new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "admin:voucher:prompt") }
                                    }),
                                    cancellationToken);
                                // Stores "voucher" so a following message in the format shown in
                                // the prompt, with a code and reward pairs or reward pairs only,
                                // is taken as manual voucher input.
                                SetAdminState(telegramId, "voucher");
                                break;
                            case "admin:voucher:create":
                                // Reads the draft through the non-reset path of
                                // EnsureVoucherDraft.
                                VoucherDraft draft = EnsureVoucherDraft(telegramId, false);
                                // The code comes from EnsureVoucherCode and is used both for
                                // creation and for the activation link below.
                                string voucherCode = EnsureVoucherCode(draft);
                                // Copies the rewards into a list. Creation and the confirmation
                                // text then both use the same snapshot of the draft's rewards.
                                List<string> voucherRewards = draft.Rewards.ToList();
                                // An empty reward list never reaches CreateVoucher. The alert
                                // answers the query and the return skips the closing answer.
                                if (voucherRewards.Count == 0)
                                {
                                    await botClient.AnswerCallbackQuery(callback.Id, "Добавь хотя бы одну награду.", true, cancellationToken: cancellationToken);
                                    return;
                                }
                                // The voucher is created before the activation link is built and
                                // shown.
                                Telrarix.Laser.Server.Handler.AdminConsoleTools.CreateVoucher(voucherCode, voucherRewards);
                                string voucherLink = BuildVoucherActivationLink(voucherCode);
                                // The code, the space-joined rewards and the link are each escaped
                                // before they go into the HTML message. The builder keyboard stays
                                // in place so more vouchers can be made from the same draft.
                                await EditMenuAsync(botClient, callback,
                                    $"✅ <b>Ваучер создан</b>\n\n🏷 <b>Код:</b> <code>{Escape(voucherCode)}</code>\n🎁 <b>Награды:</b> <code>{Escape(string.Join(" ", voucherRewards))}</code>\n🔗 <b>Ссылка:</b> {Escape(voucherLink)}",
                                    BuildVoucherBuilderKeyboard(),
                                    cancellationToken);
                                break;
                            default:
                                // No text is matched anywhere, including an empty payload. Without
                                // the alert flag the reply shows as a short notice, and the return
                                // keeps it from being answered again.
                                await botClient.AnswerCallbackQuery(callback.Id, "Неизвестное действие.", cancellationToken: cancellationToken);
                                return;
                        }
                        // Leaves the outer switch after a handled inner case, so control reaches
                        // the closing empty answer.
                        break;
                    }
                    // Only reached by prefix branches that did not break themselves. It skips the
                    // closing answer for those handlers.
                    return;
                // Account binding flow: "bind:create" shows the confirmation, and its Continue
                // button sends "bind:confirm", which issues the link.
                case "bind:create":
                    await ShowBindConfirmationAsync(botClient, callback, cancellationToken);
                    break;
                case "bind:confirm":
                    await ShowBindLinkAsync(botClient, callback, cancellationToken);
                    break;
                case "bind:unlink:confirm":
                    await ShowUnbindConfirmationAsync(botClient, callback, cancellationToken);
                    break;
                case "bind:unlink:apply":
                    await UnbindTelegramAccountAsync(botClient, callback, cancellationToken);
                    break;
                case "login:create":
                    await ShowLoginLinkAsync(botClient, callback, cancellationToken);
                    break;
                case "binding:info":
                    await ShowBindingInfoAsync(botClient, callback, cancellationToken);
                    break;
                case "shop:menu":
                    await ShowShopMenuAsync(botClient, callback, cancellationToken);
                    break;
                case "shop:payments":
                    await ShowMyPaymentsAsync(botClient, callback, cancellationToken);
                    break;
            }

            // Sends an empty answer for every path that broke out of the switch. Telegram expects
            // each callback query to be answered, and the answer ends the loading state on the
            // pressed button.
            await botClient.AnswerCallbackQuery(callback.Id, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Issues a time-limited registration link tied to the sender's Telegram id and username
        /// and shows it as a URL button. The 15-minute lifetime passed to CreateRegisterLink is
        /// also written in the message text, so changing one means changing the other.
        /// </summary>
        private static async Task ShowBindLinkAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            string registerLink = CreateRegisterLink(callback.From.Id, callback.From.Username, TimeSpan.FromMinutes(15));
            await EditMenuAsync(
                botClient,
                callback,
                "🔗 <b>Привязка аккаунта</b>\n\nОткрой игру по кнопке ниже — Telegram привяжется автоматически.\n\nСсылка действует 15 минут.",
                new InlineKeyboardMarkup(new[]
                {
                    new[] { InlineKeyboardButton.WithUrl("🎮 Открыть игру", registerLink) },
                    new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "menu:main") }
                }),
                cancellationToken);
        }

        /// <summary>
        /// Shows the binding the sender already has, if any, before a new link is issued. When a
        /// binding exists the hint warns that the new one replaces it. Confirming sends
        /// "bind:confirm", which leads to ShowBindLinkAsync.
        /// </summary>
        private static async Task ShowBindConfirmationAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            TelegramBindingRecord? binding = GetBindingByTelegramId(callback.From.Id);
            string continueHint = binding == null
                ? "После подтверждения открой игру по кнопке ниже и зайди на тот аккаунт, который хочешь привязать."
                : "Сейчас Telegram уже привязан к аккаунту ниже. Новая привязка заменит текущую.";
            // The existing tag is passed through NormalizeAccountTag before display, and the
            // user-controlled nickname is escaped for the HTML message.
            string currentBinding = binding == null
                ? "🔓 <b>Текущая привязка:</b> отсутствует"
                : $"🔓 <b>Текущая привязка</b>\n👤 <b>Ник:</b> {Escape(binding.AccountName)}\n🏷 <b>Тег:</b> <code>{Escape(NormalizeAccountTag(binding.AccountTag))}</code>";

            await EditMenuAsync(
                botClient,
                callback,
                $"🔗 <b>Подтверждение привязки</b>\n\n{currentBinding}\n\n{continueHint}\n\nПродолжить?",
                new InlineKeyboardMarkup(new[]
                {
                    new[] { InlineKeyboardButton.WithCallbackData("✅ Продолжить", "bind:confirm") },
                    new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "account:menu") }
                }),
                cancellationToken);
        }

        /// <summary>
        /// A second step before removal: it shows the nickname and normalized tag of the current
        /// binding and offers "bind:unlink:apply". With no binding it only shows an alert and
        /// leaves the message unchanged.
        /// </summary>
        private static async Task ShowUnbindConfirmationAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            TelegramBindingRecord? binding = GetBindingByTelegramId(callback.From.Id);
            if (binding == null)
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Привязки нет.", true, cancellationToken: cancellationToken);
                return;
            }

            await EditMenuAsync(
                botClient,
                callback,
                $"🗑 <b>Отвязка аккаунта</b>\n\n👤 <b>Ник:</b> {Escape(binding.AccountName)}\n🏷 <b>Тег:</b> <code>{Escape(NormalizeAccountTag(binding.AccountTag))}</code>\n\nПосле отвязки быстрый вход и покупки через Telegram для этого аккаунта перестанут работать, пока ты не привяжешь его снова.",
                new InlineKeyboardMarkup(new[]
                {
                    new[] { InlineKeyboardButton.WithCallbackData("🗑 Да, отвязать", "bind:unlink:apply") },
                    new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "account:menu") }
                }),
                cancellationToken);
        }

        /// <summary>
        /// Performs the removal that the confirmation screen offered. The removed record comes back
        /// through the out parameter, so its tag can be shown after it is no longer stored.
        /// </summary>
        private static async Task UnbindTelegramAccountAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            // A false result means there was nothing to remove for this Telegram id. This covers a
            // repeated press after an earlier unbind.
            if (!TryUnbindTelegram(callback.From.Id, out TelegramBindingRecord? removedBinding))
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Привязка уже отсутствует.", true, cancellationToken: cancellationToken);
                return;
            }

            // The account keyboard is built only after TryUnbindTelegram has run, so it is
            // produced from the post-removal state.
            await EditMenuAsync(
                botClient,
                callback,
                $"✅ <b>Аккаунт отвязан</b>\n\nБыла удалена привязка: <code>{Escape(NormalizeAccountTag(removedBinding.AccountTag))}</code>\n\nПри необходимости можешь сразу привязать другой аккаунт.",
                BuildAccountMenuKeyboard(callback.From.Id),
                cancellationToken);
        }

        /// <summary>
        /// Login needs an existing binding, and TryCreateLoginLinkForTelegram decides that using
        /// the sender's id and a 15-minute lifetime. On failure it supplies the reason text shown
        /// to the user.
        /// </summary>
        private static async Task ShowLoginLinkAsync(ITelegramBotClient botClient, CallbackQuery callback, CancellationToken cancellationToken)
        {
            if (!TryCreateLoginLinkForTelegram(callback.From.Id, TimeSpan.FromMinutes(15), out string loginLink, out string errorText))
            {
                // The failure screen escapes the returned reason and offers "bind:create" as the
                // next step. The return keeps the success screen from overwriting it.
                await EditMenuAsync(
                    botClient,
                    callback,
                    $"⚠️ <b>Вход недоступен</b>\n\n{Escape(errorText)}\n\nСначала привяжи аккаунт через кнопку ниже.",
                    new InlineKeyboardMarkup(new[]
                    {
                        new[] { InlineKeyboardButton.WithCallbackData("🔗 Привязать аккаунт", "bind:create") },
                        new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "menu:main") }
                    }),
                    cancellationToken);
                return;
            }

            // On success the link is shown as a URL button. The 15 minutes in the text mirror the
            // TimeSpan passed above.
            await EditMenuAsync(
                botClient,
                callback,
                "🚪 <b>Вход в аккаунт</b>\n\nОткрой игру по кнопке ниже, чтобы войти в привязанный аккаунт.\n\nСсылка действует 15 минут.",
                new InlineKeyboardMarkup(new[]
                {
                    new[] { InlineKeyboardButton.WithUrl("🎮 Войти в игру", loginLink) },
                    new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "menu:main") }
                }),
                cancellationToken);
        }
    }
}
