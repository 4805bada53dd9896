/*
 * End-to-end xUnit tests of the bot's menus, all going through Bot, so they share one running bot,
 * database and vouchers file. Each test takes a fresh user from NewUser or a fresh account from
 * TestServer.NewAccount, so no test relies on another's data, while admin tests share the single
 * Admin chat and each opens it with /start and admin:menu first.
 */
using Newtonsoft.Json;
using Telrarix.Laser.Logic.Util;
using Telrarix.Laser.Server.Database.Models;
using Telrarix.Laser.Server.Message;

namespace Tests;

public class BotTests
{
    [Fact]
    public void StartOpensTheMainMenuAndOtherTextPointsToStart()
    {
        long user = Bot.NewUser();
        var chat = Bot.Send(user, "/start");
        Assert.Contains("Выбери нужный раздел.", Bot.Text(chat));
        // A non-admin sees exactly these four buttons in this order; the admin's menu also holds
        // admin:menu.
        Assert.Equal(new[] { "account:menu", "creator:menu", "shop:menu", "info:menu" }, Bot.Buttons(chat));

        // Plain text with no prompt pending is answered with the hint to press /start.
        Assert.Equal("Нажми /start, чтобы открыть меню.", Bot.Text(Bot.Send(user, "hello")));
        Assert.Contains("admin:menu", Bot.Buttons(Bot.Send(Bot.Admin, "/start")));
    }

    [Fact]
    public void BindingLinkBindsTheAccountThatOpensIt()
    {
        long user = Bot.NewUser();
        Bot.Send(user, "/start");
        Bot.Press(user, "account:menu");
        Assert.Contains("Аккаунт не привязан", Bot.Text(Bot.Press(user, "binding:info")));

        Account account = Bot.Bind(user, "Linked");
        // The confirmation comes as a message of the bot's own after the game-side bind, not as a
        // reply to a press, so it is awaited.
        Bot.WaitForMessage(user, "Аккаунт привязан");
        // Each check reopens the path main menu, account menu, then the page, as a user would.
        Bot.Press(user, "menu:main");
        Bot.Press(user, "account:menu");
        var info = Bot.Press(user, "binding:info");
        Assert.Contains("Linked", Bot.Text(info));
        Assert.Contains(TestServer.Tag(account), Bot.Text(info));
    }

    [Fact]
    public void LoginLinkNeedsABinding()
    {
        long user = Bot.NewUser();
        Bot.Send(user, "/start");
        Bot.Press(user, "account:menu");
        var refused = Bot.Press(user, "login:create");
        Assert.Contains("Вход недоступен", Bot.Text(refused));
        Assert.Contains("Сначала привяжи аккаунт.", Bot.Text(refused));

        Bot.Bind(user);
        Bot.Press(user, "menu:main");
        Bot.Press(user, "account:menu");
        var login = Bot.Press(user, "login:create");
        Assert.Contains("Вход в аккаунт", Bot.Text(login));
        // Once bound, the same button gives a link button to the login page.
        Assert.Contains(Bot.Buttons(login), b => b.StartsWith("https://brawlhub.example/login/"));
    }

    [Fact]
    public void UnbindRemovesTheBinding()
    {
        long user = Bot.NewUser();
        Account account = Bot.Bind(user);
        Bot.Press(user, "menu:main");
        Bot.Press(user, "account:menu");
        // Unbinding takes two presses, confirm then apply; afterwards the reply names the unbound
        // tag and no longer offers the unlink button.
        Assert.Contains("Отвязка аккаунта", Bot.Text(Bot.Press(user, "bind:unlink:confirm")));
        var done = Bot.Press(user, "bind:unlink:apply");
        Assert.Contains("Аккаунт отвязан", Bot.Text(done));
        Assert.Contains(TestServer.Tag(account), Bot.Text(done));
        Assert.DoesNotContain("bind:unlink:confirm", Bot.Buttons(done));
    }

    [Fact]
    public void InfoPagesOpen()
    {
        long user = Bot.NewUser();
        Bot.Send(user, "/start");
        var menu = Bot.Press(user, "info:menu");
        // The support contact must appear both in the text and as a link button.
        Assert.Contains("@support_desk", Bot.Text(menu));
        Assert.Contains("https://t.me/support_desk", Bot.Buttons(menu));
        Assert.Contains("Политика конфиденциальности", Bot.Text(Bot.Press(user, "info:privacy")));
        Assert.Contains("Пользовательское соглашение", Bot.Text(Bot.Press(user, "info:terms")));
    }

    [Fact]
    public void AdminMenuIsRefusedToOthers()
    {
        long user = Bot.NewUser();
        var start = Bot.Send(user, "/start");
        Assert.DoesNotContain("admin:menu", Bot.Buttons(start));
        // Pressing admin:menu on the start message sends a callback the user was never offered:
        // the bot answers it with a refusal and the message does not become the admin panel.
        var refused = Bot.Press(user, "admin:menu", Bot.LastMessageId(start));
        Assert.Equal("Нет доступа.", Bot.LastAnswer(refused));
        Assert.DoesNotContain("Панель администратора", Bot.Text(refused));

        foreach (string action in new[] { "admin:backup", "admin:stats", "admin:audit", "admin:voucher:add:gems:100", "admin:voucher:create" })
        {
            // Every admin action pressed on the same message is refused the same way, and the
            // message still shows the main menu, so nothing was edited.
            refused = Bot.Press(user, action, Bot.LastMessageId(start));
            Assert.Equal("Нет доступа.", Bot.LastAnswer(refused));
            Assert.Contains("Выбери нужный раздел.", Bot.Text(refused));
        }
    }

    [Fact]
    public void AdminReportsStatsTopsBackupAuditAndBindings()
    {
        long user = Bot.NewUser();
        Account bound = Bot.Bind(user, "Listed");
        Bot.Send(Bot.Admin, "/start");
        Bot.Press(Bot.Admin, "admin:menu");

        Assert.Contains("Состояние сервера", Bot.Text(Bot.Press(Bot.Admin, "admin:stats")));
        Assert.Contains("Топ игроков", Bot.Text(Bot.Press(Bot.Admin, "admin:top:players")));
        Assert.Contains("Топ клубов", Bot.Text(Bot.Press(Bot.Admin, "admin:top:alliances")));
        string backup = Bot.Text(Bot.Press(Bot.Admin, "admin:backup"));
        Assert.Contains("Бэкап создан", backup);
        // The backup folder is taken from the code-formatted part of the reply and must hold
        // accounts.json.
        Assert.True(File.Exists(Path.Combine(backup.Split("<code>")[1].Split("</code>")[0], "accounts.json")));

        var audit = Bot.Press(Bot.Admin, "admin:audit");
        // The audit log arrives as a document, the newest message of the chat, checked by its file
        // name prefix and caption.
        var document = audit["messages"]!.AsArray().Last()!;
        Assert.Contains("Аудит-лог подготовлен", Bot.Text(audit));
        Assert.StartsWith("audit_extract_", document["document"]!["file_name"]!.GetValue<string>());
        Assert.Equal("📁 Аудит-лог", document["caption"]!.GetValue<string>());

        string bindings = Bot.Text(Bot.Press(Bot.Admin, "admin:bindings"));
        // The count in the header must match the snapshot length, and the snapshot must hold this
        // user's binding.
        Assert.Contains($"Привязки ({TelegramBot.GetBindingsSnapshot().Length})", bindings);
        Assert.Contains(TelegramBot.GetBindingsSnapshot(), b => b.AccountId == bound.AccountId && b.TelegramId == user);
    }

    [Fact]
    public void AdminSearchFindsPlayersByTag()
    {
        // The 321 passed to NewAccount must show up in the search result.
        Account account = TestServer.NewAccount("Searched", 321);
        Bot.Send(Bot.Admin, "/start");
        Bot.Press(Bot.Admin, "admin:menu");
        // Each search is preceded by its prompt; the admin's next text is then read as a tag.
        Bot.Press(Bot.Admin, "admin:search:prompt");
        string found = Bot.Text(Bot.Send(Bot.Admin, TestServer.Tag(account)));
        Assert.Contains("Игрок найден", found);
        Assert.Contains("Searched", found);
        Assert.Contains("321", found);

        Bot.Press(Bot.Admin, "admin:search:prompt");
        Assert.Contains("не найден", Bot.Text(Bot.Send(Bot.Admin, "#QQQQQQQQ")));
    }

    [Fact]
    public void AdminGivesCurrencyAndExplainsMistakes()
    {
        Account account = TestServer.NewAccount("Given");
        Bot.Send(Bot.Admin, "/start");
        Bot.Press(Bot.Admin, "admin:menu");
        Bot.Press(Bot.Admin, "admin:give:prompt");
        // All three texts follow one prompt, so a wrong format or an unknown currency leaves the
        // prompt open; only the third gives, and gems land in Avatar.Diamonds.
        Assert.Contains("Формат", Bot.Text(Bot.Send(Bot.Admin, TestServer.Tag(account) + " gems")));
        Assert.Contains("Неизвестная валюта", Bot.Text(Bot.Send(Bot.Admin, TestServer.Tag(account) + " tokens 5")));
        Assert.Contains("Выдано <b>150 gems</b>", Bot.Text(Bot.Send(Bot.Admin, TestServer.Tag(account) + " gems 150")));
        Assert.Equal(150, TestServer.Stored(account.AccountId).Avatar.Diamonds);
    }

    [Fact]
    public void AdminBansAndUnbansThroughTheConsoleCommands()
    {
        Account account = TestServer.NewAccount("Rule breaker");
        Bot.Send(Bot.Admin, "/start");
        Bot.Press(Bot.Admin, "admin:menu");
        Bot.Press(Bot.Admin, "admin:ban:prompt");
        // Banning sets Avatar.Banned on the stored account and unbanning clears it.
        Assert.Contains("заблокирован", Bot.Text(Bot.Send(Bot.Admin, TestServer.Tag(account))));
        Assert.True(TestServer.Stored(account.AccountId).Avatar.Banned);

        Bot.Press(Bot.Admin, "admin:unban:prompt");
        Assert.Contains("разблокирован", Bot.Text(Bot.Send(Bot.Admin, TestServer.Tag(account))));
        Assert.False(TestServer.Stored(account.AccountId).Avatar.Banned);
    }

    [Fact]
    public void VoucherBuilderCreatesVouchers()
    {
        Bot.Send(Bot.Admin, "/start");
        Bot.Press(Bot.Admin, "admin:menu");
        Bot.Press(Bot.Admin, "admin:voucher:prompt");
        Bot.Press(Bot.Admin, "admin:voucher:reset");
        // The reset leaves the draft empty, so creating it must fail with the reply asking for at
        // least one reward.
        Assert.Equal("Добавь хотя бы одну награду.", Bot.LastAnswer(Bot.Press(Bot.Admin, "admin:voucher:create")));

        Bot.Press(Bot.Admin, "admin:voucher:uuid");
        Bot.Press(Bot.Admin, "admin:voucher:add:gold:1000");
        // Adding gold again replaces 1000 with 5000 rather than adding to it.
        Bot.Press(Bot.Admin, "admin:voucher:add:gold:5000");
        Bot.Press(Bot.Admin, "admin:voucher:add:gems:100");
        // The summary shows gems, gold, starpoints, while the saved items keep the order they were
        // first added in: gold 5000, gems 100, starpoints 1000.
        Assert.Contains("gems=100 gold=5000 starpoints=1000", Bot.Text(Bot.Press(Bot.Admin, "admin:voucher:add:starpoints:1000")));
        string created = Bot.Text(Bot.Press(Bot.Admin, "admin:voucher:create"));
        // The generated code is read from the reply and looked up in the vouchers file.
        string code = created.Split("<code>")[1].Split("</code>")[0];
        Assert.Contains(Vouchers(), v => v.Voucher == code && v.Items.Select(i => i.Multiplier).SequenceEqual(new[] { 5000, 100, 1000 }));

        Bot.Press(Bot.Admin, "admin:voucher:manual");
        // A random suffix keeps the manual code from matching a voucher saved by an earlier run.
        string manual = "M" + Guid.NewGuid().ToString("N")[..8];
        // A manual voucher is one text: the code, then key=value rewards; two pairs give two
        // items.
        Assert.Contains("Ваучер <code>" + manual + "</code> создан", Bot.Text(Bot.Send(Bot.Admin, manual + " gold=500 gems=100")));
        Assert.Contains(Vouchers(), v => v.Voucher == manual && v.Items.Count == 2);
    }

    /// <summary>
    /// Reads the saved vouchers straight from the file at LogicHelperConfig.vouchersPath, bypassing
    /// the bot.
    /// </summary>
    private static List<VoucherManager.VoucherDefinition> Vouchers() =>
        JsonConvert.DeserializeObject<List<VoucherManager.VoucherDefinition>>(File.ReadAllText(LogicHelperConfig.vouchersPath));
}
