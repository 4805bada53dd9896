/*
 * Takes payment callbacks from Platega and keeps the bot's JSON stores on disk. A callback must
 * carry the configured merchant id and secret as headers. The payload field of its JSON body picks
 * a stored payment state, whose status and transaction id are updated, and a confirmed payment is
 * credited to the game account named by its tag, dropped from the store and announced to the buyer
 * over Telegram. The keyed stores are loaded whole into memory and rewritten whole, under one
 * shared lock.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;
using Spectre.Console;
using Telrarix.Laser.Logic.Message;
using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Database.Models;
using Telrarix.Laser.Server.Handler;
using Telrarix.Laser.Server.Logic.Game;
using Telrarix.Laser.Server.Networking.Session;
using Telrarix.Laser.Server.Settings;
using Telegram.Bot;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;
using System.Runtime.CompilerServices;
using Telrarix.Laser.Logic.Command.Home;
using Telrarix.Laser.Logic.Home;
using Telrarix.Laser.Logic.Message.Home;
using Telrarix.Laser.Logic.Util;
using Telrarix.Laser.Titan.DataStream;
using Telrarix.Laser.Logic.Home.Items;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Telrarix.Laser.Server.Message
{
    public static partial class TelegramBot
    {
        /// <summary>
        /// Answers 503 when payments are not configured, 401 on wrong headers, 400 without a
        /// payload, 500 on any exception, and 200 otherwise, including for a payload that matches
        /// no stored payment, which changes nothing.
        /// </summary>
        public static async Task HandlePlategaCallbackAsync(System.Net.HttpListenerContext context)
        {
            try
            {
                if (!IsPaymentConfigured())
                {
                    context.Response.StatusCode = 503;
                    await RespondPlainAsync(context.Response, "Platega is not configured.");
                    return;
                }

                string? merchantId = context.Request.Headers["X-MerchantId"];
                string? secret = context.Request.Headers["X-Secret"];

                // Both headers must equal the configured values exactly, letter case included; a
                // missing header reads as null and fails.
                if (!string.Equals(merchantId, Configuration.Instance.PlategaMerchantId, StringComparison.Ordinal) ||
                    !string.Equals(secret, Configuration.Instance.PlategaSecret, StringComparison.Ordinal))
                {
                    context.Response.StatusCode = 401;
                    await RespondPlainAsync(context.Response, "Unauthorized");
                    return;
                }

                using StreamReader reader = new(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8);
                string body = await reader.ReadToEndAsync();
                // A body that is not valid JSON throws here and is answered with 500 by the catch
                // below.
                JsonElement root = JsonSerializer.Deserialize<JsonElement>(body);

                string? payload = root.TryGetProperty("payload", out var payloadProp) ? payloadProp.GetString() : null;
                string? status = root.TryGetProperty("status", out var statusProp) ? statusProp.GetString() : null;
                // GetString throws if a field holds a number or an object rather than a string, so
                // a numeric id also ends in 500.
                string? transactionId = root.TryGetProperty("id", out var transactionProp) ? transactionProp.GetString() : null;

                if (string.IsNullOrWhiteSpace(payload))
                {
                    context.Response.StatusCode = 400;
                    await RespondPlainAsync(context.Response, "Missing payload");
                    return;
                }

                PaymentState? paymentState;
                // CONFIRMED matches in any letter case; every other status only updates the stored
                // state.
                bool confirmed = string.Equals(status, "CONFIRMED", StringComparison.OrdinalIgnoreCase);
                lock (SyncRoot)
                {
                    PaymentStates.TryGetValue(payload, out paymentState);
                    if (paymentState != null)
                    {
                        // A field missing from the body keeps its stored value instead of clearing
                        // it.
                        paymentState.Status = status ?? paymentState.Status;
                        paymentState.TransactionId = transactionId ?? paymentState.TransactionId;
                        // A confirmed payment leaves the list before its delivery, so a second confirmation finds nothing to deliver.
                        if (confirmed) PaymentStates.Remove(payload);
                    }
                }

                if (paymentState != null)
                {
                    // Delivery runs outside the lock and can touch the database and a live
                    // session; a false result sends control to the else branch.
                    if (confirmed && DeliverProduct(paymentState))
                    {
                        lock (SyncRoot)
                        {
                            PaymentStates.Remove(payload);
                            // Saving writes the list without this payment, so a restart does not
                            // reload it.
                            SavePaymentStates();
                        }

                        // The buyer is told only when a bot client exists; the product name and
                        // tag pass through Escape because the message uses HTML parse mode.
                        if (BotClient != null)
                            await BotClient.SendMessage(paymentState.UserId,
                                $"✅ <b>Платёж подтверждён</b>\n\n" +
                                $"Товар <b>{(Escape(GetProductName(paymentState.ProductType, paymentState.Amount)))}</b> зачислен на <code>{(Escape(paymentState.Tag))}</code>.",
                                parseMode: Telegram.Bot.Types.Enums.ParseMode.Html);
                    }
                    else
                    {
                        lock (SyncRoot)
                        {
                            // A confirmed payment whose delivery failed goes back in, so a
                            // repeated confirmation can retry it; an unconfirmed one never left
                            // and is saved with its new status.
                            if (confirmed) PaymentStates[payload] = paymentState;
                            SavePaymentStates();
                        }
                    }
                }

                context.Response.StatusCode = 200;
                await RespondPlainAsync(context.Response, "OK");
            }
            catch (Exception ex)
            {
                // Any failure, from parsing through delivery and the Telegram send, is logged with
                // its exception and answered with 500.
                Logger.Exception("Platega callback failed", ex);
                context.Response.StatusCode = 500;
                await RespondPlainAsync(context.Response, "Error");
            }
        }

        /// <summary>
        /// Sends UTF-8 plain text with its exact byte length and closes the output stream, which
        /// completes the HTTP response.
        /// </summary>
        private static async Task RespondPlainAsync(System.Net.HttpListenerResponse response, string text)
        {
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(text);
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
            response.OutputStream.Close();
        }

        /// <summary>
        /// Credits one payment to the account its tag names and reports whether it did. A tag with
        /// a character outside the code alphabet becomes id -1; with no account under the id,
        /// nothing is credited. Product types other than gems, vip and premium are refused without
        /// changes.
        /// </summary>
        private static bool DeliverProduct(PaymentState paymentState)
        {
            Account? account = Accounts.Load(LogicLongCodeGenerator.ToId(paymentState.Tag));
            if (account == null)
            {
                Logger.Warning($"Platega delivery skipped: account {paymentState.Tag} not found.");
                return false;
            }

            switch (paymentState.ProductType)
            {
                case "gems":
                    // Gems are granted through the console helper with the source label platega.
                    AdminConsoleTools.GrantCurrency(account, "gems", paymentState.Amount, "platega");
                    break;
                case "vip":
                case "premium":
                    // Amount counts months: an end date three days ahead with Amount 1 moves to a
                    // month and three days ahead, while an end already past restarts from now.
                    if (account.Home.PremiumEndTime < DateTime.UtcNow)
                        account.Home.PremiumEndTime = DateTime.UtcNow.AddMonths(paymentState.Amount);
                    else
                        account.Home.PremiumEndTime = account.Home.PremiumEndTime.AddMonths(paymentState.Amount);
                    account.Avatar.IsPremium = true;
                    // Each vip or premium delivery, renewals included, sets level 1 and adds 170
                    // diamonds.
                    account.Avatar.PremiumLevel = 1;
                    account.Avatar.AddDiamonds(170);
                    Accounts.Save(account);
                    AdminConsoleTools.RefreshOnlineAccount(account.AccountId, "platega-vip");
                    break;
                default:
                    Logger.Warning($"Unsupported Platega product type: {paymentState.ProductType}");
                    return false;
            }

            // Reached only by a supported product; PushNotification uses the same id 81 and color
            // tag.
            Notification notification = new Notification
            {
                Id = 81,
                MessageEntry = $"<c6>Покупка {GetProductName(paymentState.ProductType, paymentState.Amount)} успешно зачислена. Спасибо за поддержку!</c>"
            };

            // A null factory is replaced before the add, so the add cannot hit null.
            account.Home.NotificationFactory ??= new NotificationFactory();
            account.Home.NotificationFactory.Add(notification);
            Accounts.Save(account);

            // Only an online session is sent the command; offline players keep the notification in
            // the saved home.
            if (Sessions.IsSessionActive(account.AccountId))
            {
                Sessions.GetSession(account.AccountId)?.GameListener?.SendTCPMessage(new AvailableServerCommandMessage
                {
                    Command = new LogicAddNotificationCommand
                    {
                        Notification = notification
                    }
                });
            }

            Logger.Success($"Platega delivered {paymentState.ProductType}:{paymentState.Amount} to {paymentState.Tag}");
            return true;
        }

        private static string Escape(string? value)
        {
            // Ampersands are replaced first so the entities made for the angle brackets are not
            // escaped a second time; null or empty shows as a dash.
            return string.IsNullOrEmpty(value) ? "-" : value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        private static ShopProduct? GetShopProduct(string productId)
        {
            // Ids match in any letter case; the result is null when no product matches.
            return ShopProducts.FirstOrDefault(x => string.Equals(x.Id, productId, StringComparison.OrdinalIgnoreCase));
        }

        private static string BuildPaymentSummary(PaymentState state)
        {
            // The product is found by type and amount, not by id; without a match, the stored
            // ruble price is shown with a different symbol.
            ShopProduct? product = ShopProducts.FirstOrDefault(x => x.Type == state.ProductType && x.Amount == state.Amount);
            // The payment id is cut to its first eight characters, or kept whole if shorter; 0.##
            // drops trailing zeros, so 199.50 shows as 199.5.
            return
                $"🆔 <code>{Escape(state.PaymentId[..Math.Min(8, state.PaymentId.Length)])}</code>\n" +
                $"📦 {Escape(GetProductName(state.ProductType, state.Amount))}\n" +
                $"🏷 <code>{Escape(state.Tag)}</code>\n" +
                $"💰 {(product != null ? FormatShopPrice(product) : $"{state.PriceRub:0.##} 💸")}\n" +
                $"📍 {Escape(GetPaymentStatusLabel(state.Status))}\n" +
                $"🕒 {state.CreatedAtUtc:dd.MM.yyyy HH:mm} UTC";
        }

        private static string GetPaymentStatusLabel(string? status)
        {
            // Known statuses match after trimming and upper-casing, so pending and PENDING both
            // map; an unknown status is shown as given, and null or blank reads as unknown.
            return (status ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "CREATED" => "создан",
                "PENDING" => "ожидает оплаты",
                "WAITING" => "ожидает подтверждения",
                "CONFIRMED" => "подтверждён",
                "FAILED" => "ошибка",
                "CANCELED" => "отменён",
                "" => "неизвестно",
                _ => string.IsNullOrWhiteSpace(status) ? "неизвестно" : status
            };
        }

        private static string GetProductName(string productType, int amount)
        {
            // vip uses a singular wording for exactly one month; an unknown type shows its own
            // name.
            return productType switch
            {
                "gems" => $"{amount} гемов",
                "vip" => amount == 1 ? "VIP на 1 месяц" : $"VIP на {amount} мес.",
                "premium" => $"Premium на {amount} мес.",
                _ => productType
            };
        }

        private static string FormatShopPrice(ShopProduct product)
        {
            return $"{product.PriceRub:0.##} ₽";
        }

        private static bool IsPaymentConfigured()
        {
            // A null configuration counts as not configured, as does a blank merchant id or
            // secret.
            return !string.IsNullOrWhiteSpace(Configuration.Instance?.PlategaMerchantId) &&
                   !string.IsNullOrWhiteSpace(Configuration.Instance?.PlategaSecret);
        }

        private static string GetPlategaBaseUrl()
        {
            string? baseUrl = Configuration.Instance?.PlategaBaseUrl;
            // The result ends with exactly one slash, so a configured base with one or several
            // trailing slashes gives the same result; a blank value uses the built-in default.
            return string.IsNullOrWhiteSpace(baseUrl) ? "https://app.platega.io/" : baseUrl.TrimEnd('/') + "/";
        }

        /// <summary>
        /// Replaces the in-memory payment states with the file's contents. A missing file, a file
        /// that fails to parse, or one holding JSON null all leave the states empty.
        /// </summary>
        private static void LoadPaymentStates()
        {
            lock (SyncRoot)
            {
                if (!System.IO.File.Exists(PaymentsPath))
                {
                    PaymentStates.Clear();
                    return;
                }

                try
                {
                    string jsonData = System.IO.File.ReadAllText(PaymentsPath);
                    Dictionary<string, PaymentState>? states = JsonSerializer.Deserialize<Dictionary<string, PaymentState>>(jsonData);

                    if (states == null)
                    {
                        states = new Dictionary<string, PaymentState>(StringComparer.OrdinalIgnoreCase);
                    }

                    // The shared dictionary is cleared and refilled rather than replaced, so every
                    // holder of it sees the load and its key comparer stays as it was.
                    PaymentStates.Clear();
                    foreach (KeyValuePair<string, PaymentState> item in states)
                        PaymentStates[item.Key] = item.Value;
                }
                catch (Exception ex)
                {
                    Logger.Exception("Failed to load Telegram payment states", ex);
                    PaymentStates.Clear();
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file as indented JSON; the lock is reentrant, so callers already
        /// holding it, as the callback does, can call this.
        /// </summary>
        private static void SavePaymentStates()
        {
            lock (SyncRoot)
            {
                string jsonData = JsonSerializer.Serialize(PaymentStates, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                System.IO.File.WriteAllText(PaymentsPath, jsonData);
            }
        }

        /// <summary>
        /// Loads creator applications the same way and resets the next id to one past the highest
        /// stored key: keys 3 and 7 give 8, and no keys give 1.
        /// </summary>
        private static void LoadCreatorApplications()
        {
            lock (SyncRoot)
            {
                if (!System.IO.File.Exists(CreatorApplicationsPath))
                {
                    CreatorApplications.Clear();
                    NextCreatorApplicationId = 1;
                    return;
                }

                try
                {
                    string jsonData = System.IO.File.ReadAllText(CreatorApplicationsPath);
                    Dictionary<long, CreatorApplicationRecord>? applications = JsonSerializer.Deserialize<Dictionary<long, CreatorApplicationRecord>>(jsonData);
                    if (applications == null)
                        applications = [];

                    CreatorApplications.Clear();
                    foreach (KeyValuePair<long, CreatorApplicationRecord> item in applications)
                        CreatorApplications[item.Key] = item.Value;

                    NextCreatorApplicationId = CreatorApplications.Count == 0 ? 1 : CreatorApplications.Keys.Max() + 1;
                }
                catch (Exception ex)
                {
                    Logger.Exception("Failed to load creator applications", ex);
                    CreatorApplications.Clear();
                    NextCreatorApplicationId = 1;
                }
            }
        }

        /// <summary>
        /// Rewrites the whole applications file as indented JSON under the shared lock.
        /// </summary>
        private static void SaveCreatorApplications()
        {
            lock (SyncRoot)
            {
                string jsonData = JsonSerializer.Serialize(CreatorApplications, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                System.IO.File.WriteAllText(CreatorApplicationsPath, jsonData);
            }
        }

        /// <summary>
        /// Loads creator profiles the same way; profiles have no id counter to reset.
        /// </summary>
        private static void LoadCreatorProfiles()
        {
            lock (SyncRoot)
            {
                if (!System.IO.File.Exists(CreatorProfilesPath))
                {
                    CreatorProfiles.Clear();
                    return;
                }

                try
                {
                    string jsonData = System.IO.File.ReadAllText(CreatorProfilesPath);
                    Dictionary<long, CreatorProfile>? profiles = JsonSerializer.Deserialize<Dictionary<long, CreatorProfile>>(jsonData);
                    if (profiles == null)
                        profiles = [];

                    CreatorProfiles.Clear();
                    foreach (KeyValuePair<long, CreatorProfile> item in profiles)
                        CreatorProfiles[item.Key] = item.Value;
                }
                catch (Exception ex)
                {
                    Logger.Exception("Failed to load creator profiles", ex);
                    CreatorProfiles.Clear();
                }
            }
        }

        /// <summary>
        /// Rewrites the whole profiles file as indented JSON under the shared lock.
        /// </summary>
        private static void SaveCreatorProfiles()
        {
            lock (SyncRoot)
            {
                string jsonData = JsonSerializer.Serialize(CreatorProfiles, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                System.IO.File.WriteAllText(CreatorProfilesPath, jsonData);
            }
        }

        /// <summary>
        /// Loads reward requests and sets their next id as applications do; a failed parse clears
        /// them and restarts ids at 1.
        /// </summary>
        private static void LoadCreatorRewardRequests()
        {
            lock (SyncRoot)
            {
                if (!System.IO.File.Exists(CreatorRewardRequestsPath))
                {
                    CreatorRewardRequests.Clear();
                    NextCreatorRewardRequestId = 1;
                    return;
                }

                try
                {
                    string jsonData = System.IO.File.ReadAllText(CreatorRewardRequestsPath);
                    Dictionary<long, CreatorRewardRequest>? requests = JsonSerializer.Deserialize<Dictionary<long, CreatorRewardRequest>>(jsonData);
                    if (requests == null)
                        requests = [];

                    CreatorRewardRequests.Clear();
                    foreach (KeyValuePair<long, CreatorRewardRequest> item in requests)
                        CreatorRewardRequests[item.Key] = item.Value;

                    NextCreatorRewardRequestId = CreatorRewardRequests.Count == 0 ? 1 : CreatorRewardRequests.Keys.Max() + 1;
                }
                catch (Exception ex)
                {
                    Logger.Exception("Failed to load creator reward requests", ex);
                    CreatorRewardRequests.Clear();
                    NextCreatorRewardRequestId = 1;
                }
            }
        }

        /// <summary>
        /// Rewrites the whole reward requests file as indented JSON under the shared lock.
        /// </summary>
        private static void SaveCreatorRewardRequests()
        {
            lock (SyncRoot)
            {
                string jsonData = JsonSerializer.Serialize(CreatorRewardRequests, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                System.IO.File.WriteAllText(CreatorRewardRequestsPath, jsonData);
            }
        }

        /// <summary>
        /// Loads upgrade requests with the same rules and resets their own id counter.
        /// </summary>
        private static void LoadCreatorUpgradeRequests()
        {
            lock (SyncRoot)
            {
                if (!System.IO.File.Exists(CreatorUpgradeRequestsPath))
                {
                    CreatorUpgradeRequests.Clear();
                    NextCreatorUpgradeRequestId = 1;
                    return;
                }

                try
                {
                    string jsonData = System.IO.File.ReadAllText(CreatorUpgradeRequestsPath);
                    Dictionary<long, CreatorUpgradeRequest>? requests = JsonSerializer.Deserialize<Dictionary<long, CreatorUpgradeRequest>>(jsonData);
                    if (requests == null)
                        requests = [];

                    CreatorUpgradeRequests.Clear();
                    foreach (KeyValuePair<long, CreatorUpgradeRequest> item in requests)
                        CreatorUpgradeRequests[item.Key] = item.Value;

                    NextCreatorUpgradeRequestId = CreatorUpgradeRequests.Count == 0 ? 1 : CreatorUpgradeRequests.Keys.Max() + 1;
                }
                catch (Exception ex)
                {
                    Logger.Exception("Failed to load creator upgrade requests", ex);
                    CreatorUpgradeRequests.Clear();
                    NextCreatorUpgradeRequestId = 1;
                }
            }
        }

        /// <summary>
        /// Rewrites the whole upgrade requests file as indented JSON under the shared lock.
        /// </summary>
        private static void SaveCreatorUpgradeRequests()
        {
            lock (SyncRoot)
            {
                string jsonData = JsonSerializer.Serialize(CreatorUpgradeRequests, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                System.IO.File.WriteAllText(CreatorUpgradeRequestsPath, jsonData);
            }
        }

        /// <summary>
        /// Adds a notification to a live home mode and, if the mode has a listener, sends it to the
        /// client as a server command; the message is wrapped in the same color tag and id 81 as
        /// purchase notices.
        /// </summary>
        private static void PushNotification(HomeMode homeMode, string message)
        {
            Notification notification = new()
            {
                Id = 81,
                MessageEntry = $"<c6>{message}</c>"
            };

            homeMode.Home.NotificationFactory.Add(notification);
            homeMode.GameListener?.SendTCPMessage(new AvailableServerCommandMessage
            {
                Command = new LogicAddNotificationCommand
                {
                    Notification = notification
                }
            });
        }

        /// <summary>
        /// Creates the JSON directory and any missing store file: the list stores start as [] and
        /// the keyed stores as {}; files already present are kept.
        /// </summary>
        private static void EnsureStorage()
        {
            Directory.CreateDirectory(JsonDirectory);
            EnsureFile(BindingsPath);
            EnsureFile(PendingPath);
            EnsureFile(PaymentsPath, "{}");
            EnsureFile(CreatorApplicationsPath, "{}");
            EnsureFile(CreatorProfilesPath, "{}");
            EnsureFile(CreatorRewardRequestsPath, "{}");
            EnsureFile(CreatorUpgradeRequestsPath, "{}");
        }

        private static void EnsureFile(string path, string defaultContent = "[]")
        {
            // Only an absent file gets the default; an existing file, even an empty one, is left
            // untouched.
            if (!System.IO.File.Exists(path))
                System.IO.File.WriteAllText(path, defaultContent);
        }

        /// <summary>
        /// Every call makes sure the storage exists, then reads the whole bindings file with
        /// Newtonsoft.Json; JSON null gives an empty list.
        /// </summary>
        private static List<TelegramBindingRecord> LoadBindings()
        {
            EnsureStorage();
            return JsonConvert.DeserializeObject<List<TelegramBindingRecord>>(System.IO.File.ReadAllText(BindingsPath)) ?? [];
        }

        private static void SaveBindings(List<TelegramBindingRecord> bindings)
        {
            EnsureStorage();
            // The file is replaced whole with the given list as indented JSON.
            System.IO.File.WriteAllText(BindingsPath, JsonConvert.SerializeObject(bindings, Formatting.Indented));
        }

        /// <summary>
        /// Pending links follow the same whole-file read; JSON null gives an empty list.
        /// </summary>
        private static List<PendingLinkRecord> LoadPendingLinks()
        {
            EnsureStorage();
            return JsonConvert.DeserializeObject<List<PendingLinkRecord>>(System.IO.File.ReadAllText(PendingPath)) ?? [];
        }

        private static void SavePendingLinks(List<PendingLinkRecord> links)
        {
            EnsureStorage();
            // Replaces the pending links file whole with the given list.
            System.IO.File.WriteAllText(PendingPath, JsonConvert.SerializeObject(links, Formatting.Indented));
        }
    }
}
