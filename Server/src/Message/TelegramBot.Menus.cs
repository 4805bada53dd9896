/*
 * Renders the bot's inline-button menus (account binding, donation shop, payment history, creator
 * cabinet, information) by building HTML text and keyboards from the binding, creator, shop and
 * payment data. Show* handlers look up the caller's Telegram binding first: without one they show
 * a prompt to bind or an alert, and with one they build the menu. Every Show* handler that edits a
 * menu ends in EditMenuAsync, which rewrites the message that carried the pressed button, so
 * navigation stays in one message. Payment history is read under SyncRoot, while the Build*
 * helpers are plain string and keyboard builders that the handlers and other menu code combine.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using Spectre.Console;
using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Networking.Session;
using Telrarix.Laser.Server.Settings;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using Telrarix.Laser.Server.Networking;

namespace Telrarix.Laser.Server.Message
{
    /// <summary>
    /// Telegram bot with inline-button navigation.
    /// </summary>
    public static partial class TelegramBot
    {
        /// <summary>
        /// Shows the caller's binding, or the lack of one, with buttons that fit that state: bind
        /// when unbound, and log in or unlink when bound. Both variants offer a way back to the
        /// account menu.
        /// </summary>
        private static async Task ShowBindingInfoAsync(
            ITelegramBotClient botClient,
            CallbackQuery callback,
            CancellationToken cancellationToken)
        {
            // The binding is keyed by the Telegram user who pressed the button, not by the chat,
            // so each user sees only their own profile.
            TelegramBindingRecord? binding = GetBindingByTelegramId(callback.From.Id);
            string text;
            InlineKeyboardMarkup keyboard;

            if (binding == null)
            {
                text =
@"📋 <b>Моя привязка</b>

❌ Аккаунт не привязан.

Нажми <b>«Привязать аккаунт»</b>, чтобы связать свой Telegram с игровым профилем.";

                keyboard = new InlineKeyboardMarkup(new[]
                {
                    new[] { InlineKeyboardButton.WithCallbackData("🔗 Привязать аккаунт", "bind:create") },
                    new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "account:menu") }
                });
            }
            else
            {
                // Account name and tag are passed through Escape because the message is sent with
                // HTML parse mode, where a stray '<' or '&' would break the markup.
                text =
@"📋 <b>Моя привязка</b>

👤 <b>Ник:</b> " + Escape(binding.AccountName) + @"
🏷 <b>Тег:</b> <code>" + Escape(NormalizeAccountTag(binding.AccountTag)!) + @"</code>

Аккаунт успешно привязан. Можно входить в игру одной кнопкой.";

                // Callback data strings such as "login:create" are what Telegram sends back when
                // the button is pressed, so renaming one means renaming the value its handler
                // matches on.
                keyboard = new InlineKeyboardMarkup(new[]
                {
                    new[] { InlineKeyboardButton.WithCallbackData("🚪 Войти в аккаунт", "login:create") },
                    new[] { InlineKeyboardButton.WithCallbackData("🗑 Отвязать", "bind:unlink:confirm") },
                    new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "account:menu") }
                });
            }

            await EditMenuAsync(botClient, callback, text, keyboard, cancellationToken);
        }

        private static async Task ShowShopMenuAsync(
            ITelegramBotClient botClient,
            CallbackQuery callback,
            CancellationToken cancellationToken)
        {
            // Purchases go to the bound profile, so an unbound user gets a bind prompt and the
            // method returns before any shop text is built.
            TelegramBindingRecord? binding = GetBindingByTelegramId(callback.From.Id);
            if (binding == null)
            {
                await EditMenuAsync(
                    botClient,
                    callback,
                    "💳 <b>Донат</b>\n\nСначала привяжи аккаунт. Покупки зачисляются только на привязанный профиль.",
                    new InlineKeyboardMarkup(new[]
                    {
                        new[] { InlineKeyboardButton.WithCallbackData("🔗 Привязать аккаунт", "bind:create") },
                        new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "menu:main") }
                    }),
                    cancellationToken);
                return;
            }

            await EditMenuAsync(
                botClient,
                callback,
                BuildShopMenuText(binding),
                BuildShopMenuKeyboard(),
                cancellationToken);
        }

        private static async Task ShowMyPaymentsAsync(
            ITelegramBotClient botClient,
            CallbackQuery callback,
            CancellationToken cancellationToken)
        {
            // Filled inside the lock and read outside it, so the summaries are formatted from a
            // finished array rather than from the live dictionary.
            PaymentState[] payments;
            // ToArray runs before the lock is released, so the whole query is evaluated while
            // PaymentStates is guarded; without it, enumeration would happen after the lock is
            // gone.
            lock (SyncRoot)
            {
                // Keeps only the caller's payments, newest first, capped at ten; with 15 stored
                // payments the 10 most recent are shown and the 5 oldest are omitted.
                payments = PaymentStates.Values
                    .Where(x => x.UserId == callback.From.Id)
                    .OrderByDescending(x => x.CreatedAtUtc)
                    .Take(10)
                    .ToArray();
            }

            // An empty result gets an explicit placeholder instead of a bare heading.
            string text = payments.Length == 0
                ? "🧾 <b>Мои платежи</b>\n\n<i>История пока пустая.</i>"
                : "🧾 <b>Мои платежи</b>\n\n" + string.Join("\n\n", payments.Select(BuildPaymentSummary));

            await EditMenuAsync(
                botClient,
                callback,
                text,
                new InlineKeyboardMarkup(new[]
                {
                    new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "shop:menu") }
                }),
                cancellationToken);
        }

        private static async Task ShowPaymentMethodsAsync(
            ITelegramBotClient botClient,
            CallbackQuery callback,
            string productId,
            CancellationToken cancellationToken)
        {
            TelegramBindingRecord? binding = GetBindingByTelegramId(callback.From.Id);
            if (binding == null)
            {
                // The third argument makes these notices pop-up alerts, and the message is left
                // unchanged because the method returns without editing it.
                await botClient.AnswerCallbackQuery(callback.Id, "Сначала привяжи аккаунт.", true, cancellationToken: cancellationToken);
                return;
            }

            // The product id comes from the pressed button; an id that GetShopProduct can't
            // resolve is reported as an item that was not found.
            ShopProduct? product = GetShopProduct(productId);
            if (product == null)
            {
                await botClient.AnswerCallbackQuery(callback.Id, "Товар не найден.", true, cancellationToken: cancellationToken);
                return;
            }

            // Prefers the stored tag after normalization; if that yields null, a tag is built from
            // the numeric account id so the confirmation always names a target account.
            string accountTag = NormalizeAccountTag(binding.AccountTag) ?? BuildAccountTag(binding.AccountId);

            await EditMenuAsync(
                botClient,
                callback,
                "💳 <b>Способ оплаты</b>\n\n" +
                "📦 <b>Товар:</b> " + Escape(product.Title) + "\n" +
                "💰 <b>Цена:</b> " + FormatShopPrice(product) + "\n" +
                "🏷 <b>Аккаунт:</b> <code>" + Escape(accountTag) + "</code>\n\n" +
                "Выбери способ оплаты.",
                new InlineKeyboardMarkup(new[]
                {
                    new[] { InlineKeyboardButton.WithCallbackData("🏦 СБП", "shop:method:" + product.Id + ":sbp") },
                    new[] { InlineKeyboardButton.WithCallbackData("💳 Банковская карта", "shop:method:" + product.Id + ":card") },
                    new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "shop:menu") }
                }),
                cancellationToken);
        }

        /// <summary>
        /// Replaces text and keyboard of the message whose button was pressed, so menus navigate in
        /// place instead of posting new messages.
        /// </summary>
        private static async Task EditMenuAsync(
            ITelegramBotClient botClient,
            CallbackQuery callback,
            string text,
            InlineKeyboardMarkup keyboard,
            CancellationToken cancellationToken)
        {
            try
            {
                // Assumes the callback came from a message the bot can edit; text is trimmed by
                // TrimTelegram first, and link previews are off so links in menus don't expand.
                await botClient.EditMessageText(
                    chatId: callback.Message!.Chat.Id,
                    messageId: callback.Message.MessageId,
                    text: TrimTelegram(text),
                    parseMode: ParseMode.Html,
                    linkPreviewOptions: LinkPreviewOptions.Disabled,
                    replyMarkup: keyboard,
                    cancellationToken: cancellationToken);
            }
            catch (ApiRequestException ex) when (
                !string.IsNullOrWhiteSpace(ex.Message) &&
                ex.Message.IndexOf("message is not modified", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Some messages keep the same content, for example opening the same menu twice.
                // Editing an unchanged message is not an error for the user.
            }
        }

        /// <summary>
        /// Builds the greeting for the main menu; a null user or blank first name falls back to a
        /// generic name, and both lookups are skipped when there is no user.
        /// </summary>
        private static string BuildMainMenuText(User? user)
        {
            string name = string.IsNullOrWhiteSpace(user?.FirstName) ? "игрок" : user!.FirstName!;
            TelegramBindingRecord? binding = user != null ? GetBindingByTelegramId(user.Id) : null;
            CreatorProfile? creator = user != null ? GetCreatorProfile(user.Id) : null;

            string account = binding == null
                ? "🔐 Аккаунт: <i>не привязан</i>"
                : "🔐 Аккаунт: <b>" + Escape(binding.AccountName) + "</b>";

            // A creator profile that exists but is inactive is shown as "not chosen", the same as
            // having no profile.
            string creatorStatus = creator != null && creator.IsActive
                ? "🎬 Креатор: <b>" + Escape(creator.CreatorCode) + "</b> · " + Escape(GetCreatorTierLabel(creator.Tier))
                : "🎬 Креатор: <i>не выбран</i>";

            return
                "Привет, <b>" + Escape(name) + @"</b>.

" +
                account + "\n" +
                creatorStatus + "\n\n" +
                "Выбери нужный раздел.";
        }

        private static string BuildAccountMenuText(User? user)
        {
            TelegramBindingRecord? binding = user != null ? GetBindingByTelegramId(user.Id) : null;
            string status = binding == null
                ? "Аккаунт пока не привязан."
                : $"👤 <b>{Escape(binding.AccountName)}</b>\n🏷 <code>{Escape(NormalizeAccountTag(binding.AccountTag)!)}</code>";

            return
                "🔐 <b>Аккаунт</b>\n\n" +
                status + "\n\n" +
                "Здесь можно привязать аккаунт и быстро входить в игру.";
        }

        /// <summary>
        /// Inactive or missing profiles get the application screen, which changes wording when a
        /// pending application exists; active creators get the cabinet summary.
        /// </summary>
        private static string BuildCreatorMenuText(long telegramId)
        {
            CreatorProfile? profile = GetCreatorProfile(telegramId);
            if (profile == null || !profile.IsActive)
            {
                // Status is compared to CreatorRecordStatus.Pending ignoring case, so "pending"
                // and "PENDING" both count.
                bool hasPending = CreatorApplications.Values.Any(x => x.UserId == telegramId && string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase));
                return
                    "🎬 <b>Креаторская программа</b>\n\n" +
                    (hasPending
                        ? "Твоя заявка уже отправлена и ждёт проверки."
                        : "Подай заявку, чтобы вступить в программу креаторов. Нужен активный TikTok или YouTube.") + "\n\n" +
                    "После одобрения откроются кабинет креатора, эликсиры и заявки на повышение уровня.";
            }

            bool hasPendingReward = CreatorRewardRequests.Values.Any(x => x.UserId == telegramId && string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase));
            bool hasPendingUpgrade = CreatorUpgradeRequests.Values.Any(x => x.UserId == telegramId && string.Equals(x.Status, CreatorRecordStatus.Pending, StringComparison.OrdinalIgnoreCase));
            // Shows only the Hours and Minutes components of the span, so seconds are dropped: 9h
            // 5m 59s left reads as 9ч 5м.
            TimeSpan refreshIn = GetNextCreatorShopRefreshUtc(DateTime.UtcNow) - DateTime.UtcNow;

            return
                "🎬 <b>Кабинет креатора</b>\n\n" +
                "🔑 <b>Код:</b> <code>" + Escape(profile.CreatorCode) + "</code>\n" +
                "⭐ <b>Уровень:</b> " + Escape(GetCreatorTierLabel(profile.Tier)) + "\n" +
                $"🧪 <b>Баланс:</b> {profile.Elixirs} эликсиров\n" +
                "📱 <b>Платформа:</b> " + Escape(profile.PlatformName) + "\n\n" +
                "📌 <b>Статус</b>\n" +
                "• Видео на эликсиры: <b>" + (hasPendingReward ? "на проверке" : "можно отправить") + "</b>\n" +
                "• Повышение: <b>" + (profile.Tier == CreatorTier.SuperCreator ? "максимальный уровень" : hasPendingUpgrade ? "на проверке" : "можно подать") + "</b>\n" +
                $"• Магазин обновится через: <b>{refreshIn.Hours}ч {refreshIn.Minutes}м</b>\n\n" +
                "Выбери действие ниже.";
        }

        /// <summary>
        /// Longer creator profile card with link, account tag, join date and video approval counts;
        /// an inactive profile is treated as not found.
        /// </summary>
        private static string BuildCreatorProfileText(long telegramId)
        {
            CreatorProfile? profile = GetCreatorProfile(telegramId);
            if (profile == null || !profile.IsActive)
            {
                return "🎬 <b>Креатор</b>\n\n<i>Профиль не найден.</i>";
            }

            return
                "🎬 <b>Кабинет креатора</b>\n\n" +
                "🔑 <b>Код:</b> <code>" + Escape(profile.CreatorCode) + "</code>\n" +
                "⭐ <b>Уровень:</b> " + Escape(GetCreatorTierLabel(profile.Tier)) + "\n" +
                $"🧪 <b>Эликсиры:</b> {profile.Elixirs}\n" +
                "📱 <b>Платформа:</b> " + Escape(profile.PlatformName) + "\n" +
                "🔗 <b>Ссылка:</b> " + Escape(profile.PlatformUrl) + "\n" +
                "🏷 <b>Аккаунт:</b> <code>" + Escape(profile.AccountTag) + "</code>\n" +
                $"📅 <b>В программе с:</b> {profile.JoinedAtUtc:dd.MM.yyyy}\n" +
                $"✅ <b>Одобрений по видео:</b> {profile.RewardApprovals}\n" +
                $"❌ <b>Отклонений по видео:</b> {profile.RewardRejections}";
        }

        /// <summary>
        /// Creator-only storefront: balance, how many current rewards are affordable, time to the
        /// next rotation and the reward list.
        /// </summary>
        private static string BuildCreatorElixirShopText(long telegramId)
        {
            CreatorProfile? creator = GetCreatorProfile(telegramId);
            if (creator == null || !creator.IsActive)
            {
                return "🧪 <b>Эликсиры</b>\n\n<i>Раздел доступен только креаторам.</i>";
            }

            CreatorShopReward[] rewards = GetCurrentCreatorShopRewards();
            // Counts rewards whose cost is at or below the balance; with 50 elixirs and costs 30,
            // 50 and 60 the count is 2.
            int affordable = rewards.Count(x => creator.Elixirs >= x.ElixirCost);
            DateTime nextRefreshUtc = GetNextCreatorShopRefreshUtc(DateTime.UtcNow);
            TimeSpan refreshIn = nextRefreshUtc - DateTime.UtcNow;
            return
                "🧪 <b>Магазин креатора</b>\n\n" +
                $"💠 <b>Баланс:</b> {creator.Elixirs} эликсиров\n" +
                "🛍 <b>В витрине:</b> 9 наград\n" +
                $"✅ <b>Доступно к покупке:</b> {affordable}\n" +
                $"⏳ <b>Обновление через:</b> {refreshIn.Hours}ч {refreshIn.Minutes}м\n" +
                $"🕒 <b>Следующая ротация:</b> {nextRefreshUtc:dd.MM HH:mm} UTC\n\n" +
                "Витрина обновляется каждые 10 часов.\n" +
                $"Постоянная услуга: 👑 <b>VIP на 1 месяц</b> за <b>{CreatorVipMonthElixirCost}</b> эликсиров.\n\n" +
                "Награды в этой ротации:\n" +
                string.Join("\n", rewards.Select(x => $"• {x.Icon} {Escape(x.Title)} — <b>{x.ElixirCost}</b> эликсира"));
        }

        private static string BuildInfoMenuText()
        {
            return
                "📄 <b>Информация</b>\n\n" +
                "Поддержка: <b>" + Escape(SupportUsername) + "</b>\n" +
                "Ниже доступны основные документы и связь с поддержкой.";
        }

        /// <summary>
        /// Capitalizes the first character of the name for the heading, so documentName must be
        /// non-empty or indexing [0] throws; "terms" becomes "Terms".
        /// </summary>
        private static string BuildDocumentPlaceholderText(string documentName)
        {
            return
                "📄 <b>" + char.ToUpper(documentName[0]) + documentName.Substring(1) + "</b>\n\n" +
                "Сейчас документ временно недоступен. Напиши в поддержку, если он нужен прямо сейчас.";
        }

        /// <summary>
        /// Accepts a null binding: the tag then comes from BuildAccountTag(0) and pending payments
        /// are counted for id 0.
        /// </summary>
        private static string BuildShopMenuText(TelegramBindingRecord? binding)
        {
            string accountTag = NormalizeAccountTag(binding?.AccountTag) ?? BuildAccountTag(binding?.AccountId ?? 0);
            int pendingPayments = GetPendingPaymentsCount(binding?.TelegramId ?? 0);

            return
                "💳 <b>Донат</b>\n\n" +
                "🏷 <b>Аккаунт для зачисления:</b> <code>" + Escape(accountTag) + "</code>\n\n" +
                "Доступные товары:\n" +
                string.Join("\n", ShopProducts.Select(product => "• " + Escape(product.Title) + " — " + FormatShopPrice(product))) + "\n\n" +
                $"🧾 <b>Платежей в ожидании:</b> {pendingPayments}\n" +
                "🏦 Способы оплаты: СБП и банковская карта\n\n" +
                "\n👑 <b>VIP</b> включает:\n• градиент ники\n• ежедневный Big Box\n• 170💎 бонусом" ;
        }

        /// <summary>
        /// Fixed layout of two buy buttons per row; the part after "shop:buy:" is the product id
        /// that the purchase flow resolves, so it has to match an id in the shop catalogue.
        /// </summary>
        private static InlineKeyboardMarkup BuildShopMenuKeyboard()
        {
            return new InlineKeyboardMarkup(new[]
            {
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("80💎", "shop:buy:gems_80"),
                    InlineKeyboardButton.WithCallbackData("170💎", "shop:buy:gems_170")
                },
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("360💎", "shop:buy:gems_360"),
                    InlineKeyboardButton.WithCallbackData("950💎", "shop:buy:gems_950")
                },
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("2000💎", "shop:buy:gems_2000"),
                    InlineKeyboardButton.WithCallbackData("4000💎", "shop:buy:gems_4000")
                },
                new[]
                {
                    InlineKeyboardButton.WithCallbackData("6000💎", "shop:buy:gems_6000"),
                    InlineKeyboardButton.WithCallbackData("VIP👑", "shop:buy:vip_1m")
                },
                new[] { InlineKeyboardButton.WithCallbackData("🧾 Мои платежи", "shop:payments") },
                new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "menu:main") }
            });
        }

        /// <summary>
        /// Each document button opens its configured URL directly when one exists; otherwise it
        /// sends a callback so the bot can show a placeholder instead.
        /// </summary>
        private static InlineKeyboardMarkup BuildInfoMenuKeyboard()
        {
            return new InlineKeyboardMarkup(new[]
            {
                new[]
                {
                    HasPrivacyPolicyUrl()
                        ? InlineKeyboardButton.WithUrl("🔒 Политика", GetPrivacyPolicyUrl())
                        : InlineKeyboardButton.WithCallbackData("🔒 Политика", "info:privacy"),
                    HasTermsOfServiceUrl()
                        ? InlineKeyboardButton.WithUrl("📘 Соглашение", GetTermsOfServiceUrl())
                        : InlineKeyboardButton.WithCallbackData("📘 Соглашение", "info:terms")
                },
                new[] { InlineKeyboardButton.WithUrl("💬 Поддержка", "https://t.me/" + SupportUsername.TrimStart('@')) },
                new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "menu:main") }
            });
        }

        /// <summary>
        /// Built as a list so the admin row can be added after the four standard sections; it
        /// appears only when IsAdmin accepts the caller.
        /// </summary>
        private static InlineKeyboardMarkup BuildMainMenuKeyboard(long telegramId)
        {
            var rows = new List<InlineKeyboardButton[]>
            {
                new[] { InlineKeyboardButton.WithCallbackData("🔐 Аккаунт", "account:menu") },
                new[] { InlineKeyboardButton.WithCallbackData("🎬 Креаторы", "creator:menu") },
                new[] { InlineKeyboardButton.WithCallbackData("💳 Донат", "shop:menu") },
                new[] { InlineKeyboardButton.WithCallbackData("📄 Информация", "info:menu") }
            };

            if (IsAdmin(telegramId))
            {
                rows.Add(new[] { InlineKeyboardButton.WithCallbackData("🛠 Панель администратора", "admin:menu") });
            }

            return new InlineKeyboardMarkup(rows);
        }

        /// <summary>
        /// The binding is looked up once and drives both the first button's label (rebind or bind,
        /// both sending "bind:create") and whether the unlink row appears.
        /// </summary>
        private static InlineKeyboardMarkup BuildAccountMenuKeyboard(long telegramId)
        {
            bool isBound = GetBindingByTelegramId(telegramId) != null;
            var rows = new List<InlineKeyboardButton[]>
            {
                new[]
                {
                    InlineKeyboardButton.WithCallbackData(isBound ? "🔄 Перепривязать" : "🔗 Привязать аккаунт", "bind:create"),
                    InlineKeyboardButton.WithCallbackData("📋 Моя привязка", "binding:info")
                },
                new[] { InlineKeyboardButton.WithCallbackData("🚪 Войти", "login:create") }
            };

            if (isBound)
            {
                rows.Add(new[] { InlineKeyboardButton.WithCallbackData("🗑 Отвязать аккаунт", "bind:unlink:confirm") });
            }

            // The back button is added last so it stays at the bottom whether or not the unlink
            // row was inserted.
            rows.Add(new[] { InlineKeyboardButton.WithCallbackData("◀️ Назад", "menu:main") });
            return new InlineKeyboardMarkup(rows);
        }
    }
}
