/*
 * Drives the creator program end to end through the chat bot helpers and checks the results in
 * three places: bot replies, the stored account read through TestServer, and the raw text of the
 * creators file. Small helpers build each flow. StartApplication walks the code and platform
 * steps, Apply adds the note that submits, and Creator returns a user the admin has already
 * approved. Admin-side steps find their buttons by scanning the admin chat for the newest message
 * that mentions a code or some text. Each test therefore uses fresh users and fresh codes, so
 * messages from different flows do not get mixed up.
 */
using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Telrarix.Laser.Logic.Util;
using Telrarix.Laser.Server.Database.Models;

namespace Tests;

public class CreatorTests
{
    /// <summary>
    /// Builds an eight-character code: "C" plus seven upper-case hex digits from a new GUID. That
    /// length fits the 3–10 rule the application step enforces, and the code is distinct enough for
    /// AdminButton to find messages by it.
    /// </summary>
    private static string NewCode() => "C" + Guid.NewGuid().ToString("N")[..7].ToUpperInvariant();

    /// <summary>
    /// Tests assert on the raw file text rather than a parsed model, so checks such as "Code"
    /// followed by "Gems" depend on the file's formatting.
    /// </summary>
    private static string CreatorsFile() => File.ReadAllText(LogicHelperConfig.creatorPath);

    /// <summary>The callback data of the button starting with that prefix on the admin's newest message that mentions the text.</summary>
    private static string AdminButton(string mentioning, string prefix)
    {
        // Last picks the newest message whose text contains the marker. The null check skips
        // messages without text, and if nothing matches, LINQ throws and the test fails at this
        // step.
        JsonNode message = Bot.Chat(Bot.Admin)["messages"]!.AsArray().Last(m => m!["text"]?.GetValue<string>().Contains(mentioning) == true)!;
        // Flattens the keyboard row by row and takes the first callback whose data starts with the
        // prefix. The returned value is the whole callback data, id included, ready to pass to
        // Bot.Press.
        return message["reply_markup"]!["inline_keyboard"]!.AsArray().SelectMany(r => r!.AsArray())
            .Select(b => b!["callback_data"]?.GetValue<string>()).First(d => d?.StartsWith(prefix) == true)!;
    }

    /// <summary>
    /// Sends a text as that user and returns the text of the bot's reply, so a step and its check
    /// fit on one line.
    /// </summary>
    private static string Say(long user, string text) => Bot.Text(Bot.Send(user, text));

    /// <summary>A bound user applies with a new code and the admin approves it from the notification.</summary>
    private static (long User, Account Account, string Code) Creator()
    {
        long user = Bot.NewUser();
        Account account = Bot.Bind(user);
        string code = NewCode();
        // Apply must come after Bind, because unbound users are turned away at the apply button,
        // as the first test shows.
        Apply(user, code);
        // Approval happens here so every caller starts at creator level 1 with the code already in
        // the creators file.
        Bot.Press(Bot.Admin, AdminButton(code, "admin:creator:approve:"));
        return (user, account, code);
    }

    private static void Apply(long user, string code)
    {
        StartApplication(user, code);
        // The note is the last step, and the reply "Заявка отправлена" (application sent) confirms
        // the application went out.
        Assert.Contains("Заявка отправлена", Say(user, "Videos every week"));
    }

    /// <summary>Goes through the application's code and platform steps; the note that sends it is left to the caller.</summary>
    private static void StartApplication(long user, string code)
    {
        // Each flow reopens the menu from /start so it does not depend on which dialog the user
        // was left in.
        Bot.Send(user, "/start");
        Bot.Press(user, "creator:menu");
        Bot.Press(user, "creator:apply");
        Say(user, code);
        // A YouTube profile URL built from the code passes the profile check. Links on other hosts
        // can be refused, as the example.com link in the first test shows.
        Say(user, "https://www.youtube.com/@" + code);
    }

    [Fact]
    public void ApplicationsAreCheckedThenApprovedOrRejected()
    {
        long user = Bot.NewUser();
        Bot.Send(user, "/start");
        Bot.Press(user, "creator:menu");
        // Before binding, pressing apply only answers the button press (read through LastAnswer)
        // with a request to bind an account first; no dialog opens.
        Assert.Equal("Сначала привяжи аккаунт.", Bot.LastAnswer(Bot.Press(user, "creator:apply")));

        Account account = Bot.Bind(user);
        Bot.Send(user, "/start");
        Bot.Press(user, "creator:menu");
        Assert.Contains("Отправь желаемый код креатора", Bot.Text(Bot.Press(user, "creator:apply")));
        // "a!" is refused with the 3–10 character rule, and the dialog stays on the code step.
        Assert.Contains("3-10 символов", Say(user, "a!"));
        string code = NewCode();
        // The code is typed in lower case, yet the creators file is later checked for the
        // upper-case form, so the stored code is upper-cased.
        Assert.Contains("YouTube", Say(user, code.ToLowerInvariant()));
        // The example.com link is refused as not a valid profile, while the TikTok link below is
        // accepted and leads to the description prompt.
        Assert.Contains("валидный профиль", Say(user, "https://example.com/" + code));
        Assert.Contains("коротко опиши канал", Say(user, "https://www.tiktok.com/@" + code));
        Assert.Contains("Заявка отправлена", Say(user, "Shorts"));
        Assert.Contains("Заявка на креатора", Bot.Text(Bot.Chat(Bot.Admin)));

        // The approve button is kept so it can be pressed again after the application is gone.
        string approve = AdminButton(code, "admin:creator:approve:");
        Bot.Press(Bot.Admin, approve);
        Bot.WaitForMessage(user, "Заявка на креатора одобрена");
        // Approval sets CreatorLevel to 1 on the stored account and writes the code into the
        // creators file.
        Assert.Equal(1, TestServer.Stored(account.AccountId).Avatar.CreatorLevel);
        Assert.Contains($"\"Code\": \"{code}\"", CreatorsFile());
        ManageFromAdmin(user, "admin:creator:elixir:");
        Say(Bot.Admin, "40");
        // Pressing the old approve button on the admin's latest message answers "Заявка не
        // найдена." (application not found), so an approved application cannot be approved twice.
        Assert.Equal("Заявка не найдена.", Bot.LastAnswer(Bot.Press(Bot.Admin, approve, Bot.LastMessageId(Bot.Chat(Bot.Admin)))));
        ManageFromAdmin(user, "admin:creator:elixir:");
        // Typed amounts add to the balance rather than replace it: 40 from before plus 1 gives
        // "Теперь: 41".
        Assert.Contains("Теперь: <b>41</b>", Say(Bot.Admin, "1"));

        long other = Bot.NewUser();
        Bot.Bind(other);
        string rejected = NewCode();
        long late = Bot.NewUser();
        Bot.Bind(late);
        // late stops before the note, so its application is not yet sent while other submits the
        // same code in full.
        StartApplication(late, rejected);
        Apply(other, rejected);
        // When late finally sends the note, it is refused because other's pending application
        // already holds the code. Codes are therefore checked at submission, not only at the code
        // step.
        Assert.Contains("Такой код уже занят", Say(late, "Same code"));
        Bot.Send(Bot.Admin, "/start");
        Bot.Press(Bot.Admin, "admin:menu");
        // The creators menu reports an application count, and the applications list shows other's
        // pending application.
        Assert.Contains("Заявок:", Bot.Text(Bot.Press(Bot.Admin, "admin:creators:menu")));
        Assert.Contains("Заявка на креатора", Bot.Text(Bot.Press(Bot.Admin, "admin:creators:applications")));
        // Rejecting confirms to the admin and messages the applicant, and the code must stay out
        // of the creators file.
        Assert.Contains("Заявка отклонена", Bot.Text(Bot.Press(Bot.Admin, AdminButton(rejected, "admin:creator:reject:"))));
        Bot.WaitForMessage(other, "Заявка на креатора отклонена");
        Assert.DoesNotContain(rejected, CreatorsFile());
    }

    [Fact]
    public void VideoRewardsAreApprovedByTypedAmountOrButtonAndRejected()
    {
        // Starts from an approved creator; the account is not needed because every check goes
        // through the profile text.
        var (user, _, code) = Creator();
        // Each claim reopens the creator menu and checks that a Vimeo link gets a reply containing
        // "только по ссылке". It then sends a youtu.be link and a description to submit the claim.
        void SendVideo(string id)
        {
            Bot.Send(user, "/start");
            Bot.Press(user, "creator:menu");
            Bot.Press(user, "creator:reward:new");
            Assert.Contains("только по ссылке", Say(user, "https://vimeo.com/1"));
            Say(user, "https://youtu.be/" + id);
            Assert.Contains("Заявка на эликсиры отправлена", Say(user, "Review of " + id));
        }

        SendVideo("first");
        // First claim: the approve button makes the bot ask for an amount, and the typed "elixir
        // 100" grants 100 elixirs.
        Bot.Press(Bot.Admin, AdminButton("youtu.be/first", "admin:reward:approve:"));
        Assert.Contains("Награда выдана: Начислено 100 эликсиров", Say(Bot.Admin, "elixir 100"));

        SendVideo("second");
        // Second claim: the grant button pays 20 elixirs without any amount being typed, and
        // pressing it again finds no application.
        string grant = AdminButton("youtu.be/second", "admin:reward:grant:");
        Bot.Press(Bot.Admin, grant);
        Bot.WaitForMessage(user, "Начислено 20 эликсиров");
        Assert.Equal("Заявка не найдена.", Bot.LastAnswer(Bot.Press(Bot.Admin, grant, Bot.LastMessageId(Bot.Chat(Bot.Admin)))));

        SendVideo("third");
        // Third claim: rejection notifies the user and removes the claim, so a repeated reject
        // press also finds nothing.
        string reject = AdminButton("youtu.be/third", "admin:reward:reject:");
        Bot.Press(Bot.Admin, reject);
        Bot.WaitForMessage(user, "Заявка на эликсиры отклонена");
        Assert.Equal("Заявка не найдена.", Bot.LastAnswer(Bot.Press(Bot.Admin, reject, Bot.LastMessageId(Bot.Chat(Bot.Admin)))));

        Bot.Send(user, "/start");
        // The menu and profile texts are joined so each check can match text from either page.
        string profile = Bot.Text(Bot.Press(user, "creator:menu")) + Bot.Text(Bot.Press(user, "creator:profile"));
        // 100 from the typed amount plus 20 from the grant button make 120; two approvals and one
        // rejection match the three claims.
        Assert.Contains("Эликсиры:</b> 120", profile);
        Assert.Contains("Одобрений по видео:</b> 2", profile);
        Assert.Contains("Отклонений по видео:</b> 1", profile);
        Assert.Contains(code, profile);
    }

    [Fact]
    public void UpgradeRequestsAreRejectedOrApproved()
    {
        var (user, account, code) = Creator();
        // Each request first refuses "many" at a step that wants a number, then answers "12 000",
        // "3000", "50k", the reason and a note. The reason is what AdminButton searches for to
        // tell the two requests apart.
        void AskUpgrade(string reason)
        {
            Bot.Send(user, "/start");
            Bot.Press(user, "creator:menu");
            Bot.Press(user, "creator:upgrade:new");
            Assert.Contains("числом", Say(user, "many"));
            // The space-grouped "12 000" is read as 12000, as the admin's notification for the
            // second request shows.
            Say(user, "12 000");
            Say(user, "3000");
            Say(user, "50k");
            Say(user, reason);
            Assert.Contains("Заявка на повышение уровня отправлена", Say(user, "More videos"));
        }

        AskUpgrade("first try");
        // The first request is rejected and the user is told; a second request is then accepted.
        Bot.Press(Bot.Admin, AdminButton("first try", "admin:upgrade:reject:"));
        Bot.WaitForMessage(user, "Заявка на повышение уровня отклонена");

        AskUpgrade("second try");
        Assert.Contains("Подписчики:</b> 12000", Bot.Text(Bot.Chat(Bot.Admin)));
        // Opening the video-claim dialog while the upgrade is pending lets the test show that a
        // refused upgrade press leaves that dialog working.
        Bot.Press(user, "creator:reward:new");
        // Only one upgrade request may wait at a time, so this press is answered with "Заявка уже
        // ожидает проверки." (already awaiting review).
        Assert.Equal("Заявка уже ожидает проверки.", Bot.LastAnswer(Bot.Press(user, "creator:upgrade:new")));
        // The next text still goes to the video-claim dialog, which asks for a description.
        Assert.Contains("коротко опиши материал", Say(user, "https://youtu.be/meanwhile"));
        // The reject button is taken before approval so it can be pressed on a request that is
        // already settled.
        string reject = AdminButton("second try", "admin:upgrade:reject:");
        Bot.Press(Bot.Admin, AdminButton("second try", "admin:upgrade:approve:"));
        Bot.WaitForMessage(user, "Твой уровень повышен до <b>суперкреатора</b>");
        Assert.Equal("Заявка не найдена.", Bot.LastAnswer(Bot.Press(Bot.Admin, reject, Bot.LastMessageId(Bot.Chat(Bot.Admin)))));
        // Approval raises the stored CreatorLevel to 2.
        Assert.Equal(2, TestServer.Stored(account.AccountId).Avatar.CreatorLevel);
        // After approval the creator's file entry has "Gems": 50 right after "Code". Line endings
        // are normalized so the match holds whether the file uses \r\n or \n.
        Assert.Contains($"\"Code\": \"{code}\",\n    \"Gems\": 50", CreatorsFile().ReplaceLineEndings("\n"));
    }

    [Fact]
    public void CreatorsSpendElixirsOnShopItemsAndVipThenLeave()
    {
        var (user, account, code) = Creator();
        ManageFromAdmin(user, "admin:creator:elixir:");
        // From an empty balance, a typed 500 leaves exactly 500, which the shop then shows.
        Assert.Contains("Теперь: <b>500</b> эликсиров", Say(Bot.Admin, "500"));

        Bot.Send(user, "/start");
        Bot.Press(user, "creator:menu");
        var shop = Bot.Press(user, "creator:elixir:shop");
        Assert.Contains("Баланс:</b> 500 эликсиров", Bot.Text(shop));
        // Buys whatever the first redeem button offers; the test only needs some item the balance
        // covers.
        string item = Bot.Buttons(shop).First(b => b.StartsWith("creator:redeem:"));
        string bought = Bot.Text(Bot.Press(user, item));
        Assert.Contains("Покупка выполнена", bought);
        // The voucher code is the text between the first <code> and </code> tags of the purchase
        // reply.
        string voucher = bought.Split("<code>")[1].Split("</code>")[0];
        Assert.Contains("voucher.html?code=" + voucher, bought);
        // The voucher must also be in the vouchers file, read back as
        // VoucherManager.VoucherDefinition entries.
        Assert.Contains(JsonConvert.DeserializeObject<List<VoucherManager.VoucherDefinition>>(File.ReadAllText(LogicHelperConfig.vouchersPath)), v => v.Voucher == voucher);

        Assert.Contains("VIP активирован", Bot.Text(Bot.Press(user, "creator:vip:buy")));
        Account stored = TestServer.Stored(account.AccountId);
        Assert.True(stored.Avatar.IsPremium);
        // A premium end more than 27 days from now shows the VIP purchase moved it well ahead.
        Assert.True(stored.Home.PremiumEndTime > DateTime.UtcNow.AddDays(27));

        Bot.Press(user, "creator:menu");
        // Leaving takes a confirmation step first; only the next press actually leaves.
        Bot.Press(user, "creator:leave:confirm");
        Assert.Contains("Ты вышел из программы креаторов", Bot.Text(Bot.Press(user, "creator:leave")));
        // Leaving resets CreatorLevel to 0 and removes the code from the creators file.
        Assert.Equal(0, TestServer.Stored(account.AccountId).Avatar.CreatorLevel);
        Assert.DoesNotContain(code, CreatorsFile());
    }

    [Fact]
    public void AdminListsViewsLevelsAndKicksCreators()
    {
        var (user, account, code) = Creator();
        Bot.Send(Bot.Admin, "/start");
        Bot.Press(Bot.Admin, "admin:menu");
        Bot.Press(Bot.Admin, "admin:creators:menu");
        Assert.Contains("Креаторы (", Bot.Text(Bot.Press(Bot.Admin, "admin:creators:list")));

        // The level buttons are on the creator's admin card, and "super" raises the stored level
        // to 2.
        string view = ManageFromAdmin(user, "admin:creator:level:super:");
        Assert.Contains("суперкреатор", view);
        Assert.Equal(2, TestServer.Stored(account.AccountId).Avatar.CreatorLevel);
        // The ordinary button is pressed directly by its callback data, built from the user id,
        // and lowers the level back to 1.
        Assert.Contains("обычный", Bot.Text(Bot.Press(Bot.Admin, $"admin:creator:level:ordinary:{user}")));
        Assert.Equal(1, TestServer.Stored(account.AccountId).Avatar.CreatorLevel);

        Bot.Press(Bot.Admin, $"admin:creator:elixir:{user}");
        // The elixir prompt refuses text that is not a whole number and keeps waiting, so the 40
        // after it still applies.
        Assert.Contains("Введи целое число", Say(Bot.Admin, "many"));
        Assert.Contains("Теперь: <b>40</b>", Say(Bot.Admin, "40"));

        ManageFromAdmin(user, "admin:creator:kick:");
        // Kicking notifies the creator, resets the level to 0 and drops the code from the file.
        Bot.WaitForMessage(user, "Ты исключён из креаторской программы");
        Assert.Equal(0, TestServer.Stored(account.AccountId).Avatar.CreatorLevel);
        Assert.DoesNotContain(code, CreatorsFile());
    }

    /// <summary>Opens the creator's card from the admin's creators list and presses one of its buttons.</summary>
    private static string ManageFromAdmin(long creator, string action)
    {
        Bot.Send(Bot.Admin, "/start");
        Bot.Press(Bot.Admin, "admin:menu");
        Bot.Press(Bot.Admin, "admin:creators:menu");
        var list = Bot.Press(Bot.Admin, "admin:creators:list");
        // Card callbacks carry the bot user id, not the account id.
        string view = $"admin:creator:view:{creator}";
        // The list shows the first 20 creators; a later one is opened from the same message.
        Bot.Press(Bot.Admin, view, Bot.Buttons(list).Contains(view) ? null : list["pressed_message_id"]!.GetValue<long>());
        // The action prefix plus the user id forms the button's callback, and the text of the
        // resulting reply is returned for the caller to check.
        return Bot.Text(Bot.Press(Bot.Admin, action + creator));
    }
}
