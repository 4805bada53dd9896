/*
 * Tests the server's web pages and the binding links the bot hands out, on the same local port as
 * the shop tests. Register and login links end in a token that the page shows and that
 * TryHandleBindingVoucher consumes from inside the game. A page answers 200 for a live token, 404
 * for a used or unknown one, 410 for an expired one and 400 for a malformed path.
 */
using System.Net;
using Telrarix.Laser.Logic.Home;
using Telrarix.Laser.Server.Database.Models;
using Telrarix.Laser.Server.Message;

namespace Tests;

public class WebTests
{
    private static readonly HttpClient Web = new() { BaseAddress = new Uri("http://127.0.0.1:15000") };

    private static (HttpStatusCode, string) Get(string path)
    {
        Bot.Chat(0); // starts the stand-in, the web server and the bot once
        // Blocks on the async calls so the tests stay synchronous, and returns the status and
        // body.
        HttpResponseMessage response = Web.GetAsync(path).Result;
        return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
    }

    /// <summary>
    /// Takes the text after the last '/', so a link ending in /register/abc gives abc.
    /// </summary>
    private static string Token(string link) => link[(link.LastIndexOf('/') + 1)..];


    [Fact]
    public void StaticPagesAndTheNotFoundPageAnswer()
    {
        Assert.Equal(HttpStatusCode.OK, Get("/").Item1);
        Assert.Contains("Приватный сервер", Get("/index.html").Item2);
        Assert.Contains("Скоро открытие", Get("/indexc.html").Item2);
        var (status, voucher) = Get("/voucher.html?code=ABC");
        Assert.Equal(HttpStatusCode.OK, status);
        // The voucher page embeds the app scheme and package for its script.
        Assert.Contains("var scheme = 'shiny', pkg = 'com.telrarix.shiny';", voucher);

        var (missing, page) = Get("/nowhere");
        Assert.Equal(HttpStatusCode.NotFound, missing);
        Assert.Contains("<h1>Страница не найдена</h1>", page);
    }

    [Fact]
    public void LinkPagesAnswerByTheTokensState()
    {
        long user = Bot.NewUser();
        Bot.Send(user, "/start");
        Bot.Press(user, "account:menu");
        Bot.Press(user, "bind:create");
        // The confirm step offers a button whose link contains /register/, and its last segment is
        // the token.
        string register = Token(Bot.Buttons(Bot.Press(user, "bind:confirm")).First(b => b.Contains("/register/")));

        var (status, page) = Get("/register/" + register);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("<h1>Привязка аккаунта</h1>", page);
        Assert.Contains($"mode = 'register', token = '{register}'", page);
        // The register page names the Telegram side as TG: followed by the user id.
        Assert.Contains("TG:" + user, page);
        // The same token also opens the voucher page, in voucher mode.
        Assert.Contains("mode = 'voucher'", Get("/voucher/" + register).Item2);

        Account account = TestServer.NewAccount("Web");
        Assert.True(TelegramBot.TryHandleBindingVoucher(new HomeMode(account.Avatar, account.Home), register));
        // Redeeming the token in game uses it up, so the register page now answers 404.
        Assert.Equal(HttpStatusCode.NotFound, Get("/register/" + register).Item1);
        Assert.True(TelegramBot.TryCreateLoginLinkForTelegram(user, TimeSpan.FromMinutes(15), out string login, out _));
        Assert.Contains("<h1>Восстановление аккаунта</h1>", Get("/login/" + Token(login)).Item2);

        // An extra path segment gives 400, and an unknown token gives 404.
        Assert.Equal(HttpStatusCode.BadRequest, Get("/login/a/b").Item1);
        Assert.Equal(HttpStatusCode.NotFound, Get("/login/unknown").Item1);
        // A 1 ms lifetime plus a 20 ms sleep makes sure the link has expired, so the page answers
        // 410.
        string expired = Token(TelegramBot.CreateRegisterLink(Bot.NewUser(), null, TimeSpan.FromMilliseconds(1)));
        Thread.Sleep(20);
        var (gone, goneText) = Get("/register/" + expired);
        Assert.Equal(HttpStatusCode.Gone, gone);
        Assert.Contains("Срок ссылки истёк", goneText);
    }

    [Fact]
    public void RegisterLinkBindsTheHomesAccountAndTellsBothSides()
    {
        long user = Bot.NewUser();
        Account account = Bot.Bind(user, "Game side");
        // Binding tells the game side through a notification and the Telegram side through a bot
        // message. The binding can then be found by the Telegram id.
        Assert.Contains("Telegram успешно привязан к аккаунту Game side", account.Home.NotificationFactory.Notifications.Last().MessageEntry);
        Assert.Equal(account.AccountId, TelegramBot.GetBindingByTelegramId(user).AccountId);
        Bot.WaitForMessage(user, "Аккаунт привязан");
    }

    [Fact]
    public void LoginLinkRedirectsAnotherAccountToTheBoundOne()
    {
        long user = Bot.NewUser();
        Account bound = Bot.Bind(user);
        Account other = TestServer.NewAccount("Other device");
        Assert.True(TelegramBot.TryCreateLoginLinkForTelegram(user, TimeSpan.FromMinutes(15), out string login, out _));

        // Using a login link on another account stores the bound account's id as that account's
        // redirect. The same link then fails a second time.
        Assert.True(TelegramBot.TryHandleBindingVoucher(new HomeMode(other.Avatar, other.Home), Token(login)));
        Assert.Equal(bound.AccountId, TestServer.Stored(other.AccountId).Avatar.AccountIdRedirect);
        Assert.False(TelegramBot.TryHandleBindingVoucher(new HomeMode(other.Avatar, other.Home), Token(login)));
    }

    [Fact]
    public void LoginLinkWithoutABindingAndExpiredLinksOnlyNotify()
    {
        long user = Bot.NewUser();
        Account bound = Bot.Bind(user);
        Assert.True(TelegramBot.TryCreateLoginLinkForTelegram(user, TimeSpan.FromMinutes(15), out string login, out _));
        // Binding the account to a new Telegram user leaves the first user without a binding,
        // though their login link already exists.
        TelegramBot.BindTelegramToAccount(bound.AccountId, Bot.NewUser(), null);

        Account other = TestServer.NewAccount("Other");
        var home = new HomeMode(other.Avatar, other.Home);
        // The link is still accepted, but it only sends a notification and stores no redirect.
        Assert.True(TelegramBot.TryHandleBindingVoucher(home, Token(login)));
        Assert.Contains("нет привязанного аккаунта", other.Home.NotificationFactory.Notifications.Last().MessageEntry);
        Assert.Equal(0, TestServer.Stored(other.AccountId).Avatar.AccountIdRedirect);

        string expired = Token(TelegramBot.CreateRegisterLink(Bot.NewUser(), null, TimeSpan.FromMilliseconds(1)));
        Thread.Sleep(20);
        // An expired link is also accepted and answered with a notification instead of a binding.
        Assert.True(TelegramBot.TryHandleBindingVoucher(home, expired));
        Assert.Contains("Срок действия ссылки истёк", other.Home.NotificationFactory.Notifications.Last().MessageEntry);
    }
}
