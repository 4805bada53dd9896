/*
 * Drives the bot end to end over HTTP: Send and Press post a user's text or button press to the
 * local Bot API server's /test endpoints, and each returns that chat's JSON state (messages,
 * answers, pressed_message_id), which Text, Buttons and LastAnswer read. The first helper that
 * touches Client starts the local servers, the web server and the bot once for the whole test run.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Telrarix.Laser.Logic.Home;
using Telrarix.Laser.Server.Database.Models;
using Telrarix.Laser.Server.Message;

namespace Tests;

/// <summary>
/// A Telegram user talking to the bot through the Telegram Bot API stand-in, with the bot started as Program starts it.
/// </summary>
public static class Bot
{
    /// <summary>
    /// BotTests expects this id, unlike those from NewUser, to see the admin menu.
    /// </summary>
    public const long Admin = 1001;

    private static readonly Lazy<HttpClient> Client = new(() =>
    {
        var config = TestServer.Config;
        // The URLs are overwritten before TelegramBot.Start so the bot talks to the servers
        // started here on ports 18081 and 18082.
        config.TelegramApiUrl = "http://127.0.0.1:18081";
        config.TelegramWebBaseUrl = "http://127.0.0.1:15000";
        config.PlategaBaseUrl = "http://127.0.0.1:18082";
        Stubs.Stand.Start("Telegram Bot API", 18081, new Stubs.TelegramBotApi(config.TelegramBotToken).Map);
        Stubs.Stand.Start("Platega", 18082, new Stubs.Platega(config.PlategaMerchantId, config.PlategaSecret).Map);
        TelegramWebServer.Start();
        TelegramBot.Start();
        return new HttpClient { BaseAddress = new Uri(config.TelegramApiUrl) };
    });

    /// <summary>
    /// The lower bound keeps new users clear of Admin; ids are random, so each test gets its own
    /// chat.
    /// </summary>
    public static long NewUser() => Random.Shared.NextInt64(100_000, 1_000_000_000);

    public static JsonObject Send(long user, string text) =>
        Post($"/test/send?user={user}&username=u{user}&text={Uri.EscapeDataString(text)}");

    public static JsonObject Press(long user, string data, long? messageId = null) =>
        Post($"/test/press?user={user}&username=u{user}&data={Uri.EscapeDataString(data)}" + (messageId == null ? "" : "&message_id=" + messageId));

    /// <summary>
    /// Tests pass this id to Press so the press lands on that exact message and Text then reads it.
    /// </summary>
    public static long LastMessageId(JsonObject chat) => chat["messages"]!.AsArray().Last()!["message_id"]!.GetValue<long>();

    public static JsonObject Chat(long user) => Client.Value.GetFromJsonAsync<JsonObject>($"/test/chat?chat={user}").Result;

    /// <summary>Waits for a message of the bot (sent on its own, not as an answer) that contains the text.</summary>
    public static void WaitForMessage(long user, string text)
    {
        // Polls up to 50 times at 100 ms, then asserts once more so a miss fails the test.
        for (int i = 0; i < 50 && !Chat(user)["messages"]!.AsArray().Any(m => m!["text"]?.GetValue<string>().Contains(text) == true); i++)
            Thread.Sleep(100);
        Assert.Contains(Chat(user)["messages"]!.AsArray(), m => m!["text"]?.GetValue<string>().Contains(text) == true);
    }

        public static string Text(JsonObject chat) => Message(chat)["text"]!.GetValue<string>();

    /// <summary>The pressed message after a press, else the newest message of the chat.</summary>
    private static JsonNode Message(JsonObject chat) => chat["pressed_message_id"] is JsonNode id
        ? chat["messages"]!.AsArray().Last(m => m!["message_id"]!.GetValue<long>() == id.GetValue<long>())!
        : chat["messages"]!.AsArray().Last()!;

    public static string LastAnswer(JsonObject chat) => chat["answers"]!.AsArray().Last()!["text"]?.GetValue<string>();

    /// <summary>
    /// Rows are flattened in order; each button yields its callback data, or its URL for a link
    /// button, and a message without a keyboard gives an empty array.
    /// </summary>
    public static string[] Buttons(JsonObject chat) =>
        Message(chat)["reply_markup"]?["inline_keyboard"]?.AsArray()
            .SelectMany(row => row!.AsArray()).Select(b => (b!["callback_data"] ?? b["url"])!.GetValue<string>()).ToArray() ?? [];

    /// <summary>Binds a new account to the user the way the game completes the bot's register link.</summary>
    public static Account Bind(long user, string name = "Bound")
    {
        Account account = TestServer.NewAccount(name);
        Send(user, "/start");
        Press(user, "account:menu");
        Press(user, "bind:create");
        // The register link's last path segment is the voucher the game would hand to
        // TryHandleBindingVoucher.
        string link = Buttons(Press(user, "bind:confirm")).First(b => b.Contains("/register/"));
        Assert.True(TelegramBot.TryHandleBindingVoucher(new HomeMode(account.Avatar, account.Home), link[(link.LastIndexOf('/') + 1)..]));
        return account;
    }

    private static JsonObject Post(string path)
    {
        HttpResponseMessage response = Client.Value.PostAsync(path, null).Result;
        // The failure message carries the path and the response body.
        Assert.True(response.IsSuccessStatusCode, path + ": " + response.Content.ReadAsStringAsync().Result);
        return response.Content.ReadFromJsonAsync<JsonObject>().Result;
    }
}
