/*
 * Processes one text reply that an admin sends while a prompt is open. It branches on the prompt
 * state: player search, currency grant, ban, unban, voucher creation, creator elixir adjustment or
 * creator reward approval. Each branch checks the input, then acts through AdminConsoleTools,
 * CmdHandler or the creator records, and builds an HTML reply in which user-supplied text is
 * passed through Escape. Branches that set keepPromptState hand the state to
 * RestoreAdminInputState. The keyboard is chosen only after the branch has run, so it reflects any
 * pending creator or reward that the branch cleared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;

using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Database.Models;
using Telrarix.Laser.Server.Handler;
using Telrarix.Laser.Server.Networking.Session;

namespace Telrarix.Laser.Server.Message;

public static partial class TelegramBot
{
    /// <summary>
    /// The state is the prompt key that selects the branch, and input is the admin's raw text. An
    /// unknown key gets a fallback reply and the admin menu.
    /// </summary>
    private static async Task HandleAdminInputAsync(ITelegramBotClient botClient, global::Telegram.Bot.Types.Message message, string state,
                                                    string input, CancellationToken cancellationToken)
    {
        // Only set on format or lookup failures where retrying makes sense. The search,
        // missing-creator and missing-request failures leave it false.
        bool keepPromptState = false;

        // Every branch, including default, assigns this before breaking, so the send at the end
        // always has text.
        string reply;

        switch (state)
        {
            case "search":
            {
                // Only the first word is used, so "#ABC123 extra" looks up "#ABC123". Splitting an
                // empty string still yields one empty element, so index 0 exists.
                string tag = input.Split(' ')[0];
                if (!AdminConsoleTools.TryResolveAccount(tag, out Account account, out _, out string resolvedTag))
                {
                    reply = "❌ Игрок <code>" + Escape(tag) + "</code> не найден.";
                    break;
                }

                // The online flag comes from the live session registry by AccountId, not from the
                // stored account.
                bool online = Sessions.IsSessionActive(account.AccountId);
                reply = $"🔍 <b>Игрок найден</b>\n\n" +
                        $"👤 <b>Ник:</b> {Escape(account.Avatar.Name)}\n" +
                        $"🏷 <b>Тег:</b> <code>{Escape(resolvedTag)}</code>\n" +
                        $"🏆 <b>Кубки:</b> {account.Avatar.Trophies}\n" +
                        $"💎 <b>Гемы:</b> {account.Avatar.Diamonds}\n" +
                        $"🪙 <b>Монеты:</b> {account.Avatar.Gold}\n" +
                        $"🌐 <b>Статус:</b> {(online ? "🟢 онлайн" : "⚫ офлайн")}\n" +
                        $"🔨 <b>Бан:</b> {(account.Avatar.Banned ? "да" : "нет")}";
                break;
            }
            case "give":
            {
                // With a limit of 3, the last part keeps the rest of the line. For "#A gems 100
                // x", parts[2] is "100 x", which fails TryParse and shows the format hint.
                string[] parts = input.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                // Zero, negative and out-of-range amounts are all rejected here, before the
                // currency or player is checked.
                if (parts.Length < 3 || !int.TryParse(parts[2], out int amount) || amount <= 0)
                {
                    keepPromptState = true;
                    reply = "❌ Формат: <code>тег валюта количество</code>\nПример: <code>#ABC123 gems 100</code>\nВалюты: <code>gems</code>, <code>gold</code>, <code>starpoints</code>";
                    break;
                }

                // Lowercasing accepts "GEMS" or "Gold", while the reply echoes parts[1] as typed.
                string currency = parts[1].ToLower();
                if (currency != "gems" && currency != "gold" && currency != "starpoints")
                {
                    keepPromptState = true;
                    reply = "❌ Неизвестная валюта <code>" + Escape(parts[1]) + "</code>.\nДоступно: <code>gems</code>, <code>gold</code>, <code>starpoints</code>";
                    break;
                }

                // The player is looked up only after the format and currency checks pass, so
                // format errors are reported first.
                if (!AdminConsoleTools.TryResolveAccount(parts[0], out Account account, out _, out string resolvedTag))
                {
                    keepPromptState = true;
                    reply = "❌ Игрок <code>" + Escape(parts[0]) + "</code> не найден.";
                    break;
                }

                // "telegram-admin" is passed as the source label for this grant.
                AdminConsoleTools.GrantCurrency(account, currency, amount, "telegram-admin");
                reply = $"✅ Выдано <b>{amount} {Escape(parts[1])}</b> игроку {Escape(account.Avatar.Name)} <code>{Escape(resolvedTag)}</code>.";
                break;
            }
            case "ban":
            {
                // A limit of 2 keeps anything after the tag as one ignored part.
                string[] parts = input.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (!AdminConsoleTools.TryResolveAccount(parts[0], out Account account, out _, out string resolvedTag))
                {
                    keepPromptState = true;
                    reply = "❌ Игрок <code>" + Escape(parts[0]) + "</code> не найден.";
                    break;
                }

                // The ban goes through the console command path using the tag as typed, not
                // resolvedTag, with fixed trailing arguments.
                CmdHandler.Execute("/ban " + parts[0] + " 1 1 99");
                reply = $"🔨 Игрок {Escape(account.Avatar.Name)} <code>{Escape(resolvedTag)}</code> заблокирован.";
                break;
            }
            case "unban":
            {
                // Trimming first stops leading spaces from turning the tag into an empty string.
                string tag = input.Trim().Split(' ')[0];
                if (!AdminConsoleTools.TryResolveAccount(tag, out Account account, out _, out string resolvedTag))
                {
                    keepPromptState = true;
                    reply = "❌ Игрок <code>" + Escape(tag) + "</code> не найден.";
                    break;
                }

                // As with ban, the unban command receives the raw tag that was typed.
                CmdHandler.Execute("/unban " + tag);
                reply = $"✅ Игрок {Escape(account.Avatar.Name)} <code>{Escape(resolvedTag)}</code> разблокирован.";
                break;
            }
            case "voucher":
            {
                // Two forms are accepted: "CODE gold=500 gems=100" with an explicit code, or only
                // "key=value" rewards.
                string[] parts = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    keepPromptState = true;
                    reply = "❌ Формат: <code>КОД gold=500 gems=100</code> или <code>gold=500 gems=100</code>.";
                    break;
                }

                // The draft is keyed by the sender's Telegram id, which falls back to 0 when From
                // is null.
                VoucherDraft draft = GetOrCreateVoucherDraft(message.From?.Id ?? 0);
                List<string> rewards;
                string code;
                // If the first token contains '=', no code was given. All tokens are then rewards
                // and the code comes from the draft.
                if (parts[0].Contains('='))
                {
                    rewards = parts.ToList();
                    code = EnsureVoucherCode(draft);
                }
                else
                {
                    // A code with no reward after it is rejected and the prompt is kept.
                    if (parts.Length < 2)
                    {
                        keepPromptState = true;
                        reply = "❌ Укажи хотя бы одну награду: <code>gold=500</code>, <code>gems=50</code>, <code>starpoints=250</code>.";
                        break;
                    }

                    code = parts[0];
                    // The typed code is recorded on the draft, replacing any earlier one.
                    draft.Code = code;
                    rewards = parts.Skip(1).ToList();
                }

                // The voucher is created first; then the draft's rewards are replaced and the
                // activation link is built from the same code.
                AdminConsoleTools.CreateVoucher(code, rewards);
                ReplaceVoucherRewards(draft, rewards);
                string link = BuildVoucherActivationLink(code);
                reply = $"✅ Ваучер <code>{Escape(code)}</code> создан.\n" +
                        $"🎁 Награды: <code>{Escape(string.Join(" ", rewards))}</code>\n" +
                        $"🔗 Ссылка: {Escape(link)}";
                break;
            }
            case "creator_elixir_grant":
            {
                // Negative values deduct, so "-50" is accepted.
                if (!long.TryParse(input.Trim(), out long delta))
                {
                    keepPromptState = true;
                    reply = "❌ Введи целое число. Можно отрицательное.";
                    break;
                }

                // Without a pending creator there is nothing to retry, so the prompt is not kept.
                if (!TryGetAdminPendingCreator(message.From?.Id ?? 0, out CreatorProfile creator))
                {
                    reply = "❌ Креатор не найден.";
                    break;
                }

                // The balance is clamped at zero, so 30 plus -50 gives 0 instead of -20.
                creator.Elixirs = Math.Max(0, creator.Elixirs + (int)delta);
                SaveCreatorProfiles();
                // The pending creator is cleared after saving. The keyboard lookup below then
                // finds none and falls back to the admin menu.
                ClearAdminPendingCreator(message.From?.Id ?? 0);
                reply = $"✅ Баланс {Escape(creator.CreatorCode)} обновлён. Теперь: <b>{creator.Elixirs}</b> эликсиров.";
                break;
            }
            case "creator_reward_approve":
            {
                if (!TryGetAdminPendingReward(message.From?.Id ?? 0, out CreatorRewardRequest request))
                {
                    reply = "❌ Заявка не найдена.";
                    break;
                }

                // On a parse failure the request stays untouched and pending, so the admin can
                // resend, for example "elixir 100".
                if (!TryApplyCreatorRewardInput(request, input.Trim(), out string rewardResult))
                {
                    keepPromptState = true;
                    reply = "❌ Формат неверный.\nИспользуй: <code>elixir 100</code>.";
                    break;
                }

                // The request is stamped approved with the decision text, the UTC review time and
                // the reviewer id, persisted, and only then taken off the admin's pending slot.
                request.Status = CreatorRecordStatus.Approved;
                request.Decision = rewardResult;
                request.ReviewedAtUtc = DateTime.UtcNow;
                request.ReviewedByTelegramId = message.From?.Id ?? 0;
                SaveCreatorRewardRequests();
                ClearAdminPendingReward(message.From?.Id ?? 0);

                // The approval counter is bumped only when a profile exists for the requester.
                CreatorProfile creator = GetCreatorProfile(request.UserId);
                if (creator != null)
                {
                    creator.RewardApprovals++;
                    SaveCreatorProfiles();
                }

                // The creator is notified in the private chat given by UserId. Any send failure is
                // swallowed, so the admin still receives the confirmation below.
                try
                {
                    await botClient.SendMessage(
                        chatId: request.UserId,
                        text: "✅ <b>Заявка на эликсиры одобрена</b>\n\n" + Escape(rewardResult),
                        parseMode: ParseMode.Html,
                        replyMarkup: BuildCreatorMenuKeyboard(request.UserId),
                        cancellationToken: cancellationToken
                    );
                }
                catch
                {
                }

                reply = "✅ Награда выдана: " + Escape(rewardResult);
                break;
            }
            default:
                reply = "❓ Неизвестное действие.";
                break;
        }

        if (keepPromptState)
        {
            RestoreAdminInputState(message.From?.Id ?? 0, state);
        }

        // The pending lookups run again here, after a branch may have cleared them. A successful
        // creator action therefore shows the admin menu, while a format retry keeps the prompt
        // keyboard.
        ReplyMarkup markup = state switch
        {
            "voucher" => BuildVoucherBuilderKeyboard(),
            "creator_elixir_grant" => TryGetAdminPendingCreator(message.From?.Id ?? 0, out CreatorProfile pendingCreator)
                                      ? BuildAdminCreatorElixirPromptKeyboard(pendingCreator)
                                      : BuildAdminMenuKeyboard(),
            "creator_reward_approve" => TryGetAdminPendingReward(message.From?.Id ?? 0, out CreatorRewardRequest pendingReward)
                                      ? BuildAdminCreatorRewardPromptKeyboard(pendingReward.RequestId, true)
                                      : BuildAdminMenuKeyboard(),
            "search" or "give" or "ban" or "unban" => keepPromptState ? BuildAdminInputPromptKeyboard(state) : BuildAdminMenuKeyboard(),
            _ => BuildAdminMenuKeyboard()
        };

        // The reply always goes to the chat the admin wrote from, as HTML, which is why every
        // interpolated user value above is escaped.
        await botClient.SendMessage(
            chatId: message.Chat.Id,
            text: TrimTelegram(reply),
            parseMode: ParseMode.Html,
            replyMarkup: markup,
            cancellationToken: cancellationToken
        );
    }

}
