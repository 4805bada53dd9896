/*
 * Exercises the bot's shop through Bot's simulated chat and through the payment callback endpoint
 * on local port 15000. A purchase walks button callbacks from the shop menu to a payment method,
 * which yields a payment id. A callback then confirms that id as its payload, and the tests read
 * the stored account to see what was delivered. Fields of the shared TestServer configuration
 * changed by a test are put back in finally blocks.
 */
using System.Net;
using System.Text;
using Telrarix.Laser.Server.Database.Models;

namespace Tests;

public class ShopTests
{
    private static readonly HttpClient Web = new() { BaseAddress = new Uri("http://127.0.0.1:15000") };


    /// <summary>
    /// Goes through the menus in order and picks the sbp method. The single shop:check: button
    /// carries the payment id after its prefix, so shop:check:abc gives abc.
    /// </summary>
    private static string Buy(long user, string product)
    {
        Bot.Send(user, "/start");
        Bot.Press(user, "shop:menu");
        Bot.Press(user, "shop:buy:" + product);
        string check = Bot.Buttons(Bot.Press(user, $"shop:method:{product}:sbp")).Single(b => b.StartsWith("shop:check:"));
        return check["shop:check:".Length..];
    }

    /// <summary>
    /// Posts the JSON with merchant and secret headers and returns only the status code. The
    /// passing cases rely on the default header values.
    /// </summary>
    private static HttpStatusCode Callback(string json, string merchant = "local-merchant", string secret = "local-secret")
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/payment/callback") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        request.Headers.Add("X-MerchantId", merchant);
        request.Headers.Add("X-Secret", secret);
        return Web.Send(request).StatusCode;
    }

    [Fact]
    public void ShopCreatesAPaymentAtPlategaAndReportsItUnpaid()
    {
        long user = Bot.NewUser();
        Bot.Send(user, "/start");
        // Without a bound account, the shop menu only asks the user to bind one first.
        Assert.Contains("Сначала привяжи аккаунт", Bot.Text(Bot.Press(user, "shop:menu")));

        Account account = Bot.Bind(user);
        Bot.Send(user, "/start");
        var shop = Bot.Press(user, "shop:menu");
        Assert.Contains("80 гемов — 50 ₽", Bot.Text(shop));
        Assert.Contains("shop:buy:vip_1m", Bot.Buttons(shop));
        var methods = Bot.Press(user, "shop:buy:gems_170");
        Assert.Contains("Способ оплаты", Bot.Text(methods));
        // Choosing a product offers sbp, then card, then a button back to the menu.
        Assert.Equal(new[] { "shop:method:gems_170:sbp", "shop:method:gems_170:card", "shop:menu" }, Bot.Buttons(methods));

        var created = Bot.Press(user, "shop:method:gems_170:card");
        Assert.Contains("Платёж создан", Bot.Text(created));
        // A created payment gives a pay link on port 18082 and a check button carrying its id.
        Assert.Contains(Bot.Buttons(created), b => b.StartsWith("http://127.0.0.1:18082/pay/"));
        string paymentId = Bot.Buttons(created).Single(b => b.StartsWith("shop:check:"))["shop:check:".Length..];

        var check = Bot.Press(user, "shop:check:" + paymentId);
        Assert.Contains("Платёж ещё не завершён", Bot.Text(check));
        Assert.Contains("ожидает оплаты", Bot.Text(check));
        // Checking an unpaid payment reports it as waiting and credits no gems.
        Assert.Equal(0, TestServer.Stored(account.AccountId).Avatar.Diamonds);

        // Pointing the payment service URL at a missing path makes the status lookup fail, and the
        // bot reports this in a later message. The shared config gets the old URL back even if the
        // wait fails.
        string platega = TestServer.Config.PlategaBaseUrl;
        TestServer.Config.PlategaBaseUrl = platega + "/missing";
        try
        {
            Bot.Press(user, "shop:check:" + paymentId);
            Bot.WaitForMessage(user, "Platega не дала статус платежа.");
        }
        finally
        {
            TestServer.Config.PlategaBaseUrl = platega;
        }

        Bot.Press(user, "shop:menu");
        string payments = Bot.Text(Bot.Press(user, "shop:payments"));
        // The payments list shows the first eight characters of the id and the product.
        Assert.Contains(paymentId[..8], payments);
        Assert.Contains("170 гемов", payments);
    }

    [Fact]
    public void PaymentCallbackChecksItsCaller()
    {
        var config = TestServer.Config;
        Bot.Chat(0);
        string merchant = config.PlategaMerchantId;
        // With an empty merchant id, the callback endpoint answers 503. The id is restored in
        // finally.
        config.PlategaMerchantId = "";
        try
        {
            Assert.Equal(HttpStatusCode.ServiceUnavailable, Callback("{}"));
        }
        finally
        {
            config.PlategaMerchantId = merchant;
        }
        // Once configured again, a wrong secret gets 401 and a body without a payload gets 400.
        Assert.Equal(HttpStatusCode.Unauthorized, Callback("{\"payload\":\"x\"}", secret: "wrong"));
        Assert.Equal(HttpStatusCode.BadRequest, Callback("{\"status\":\"CONFIRMED\"}"));
    }

    [Fact]
    public void ConfirmedPaymentsDeliverGemsAndVip()
    {
        long user = Bot.NewUser();
        Account account = Bot.Bind(user);
        string gems = Buy(user, "gems_80");
        string vip = Buy(user, "vip_1m");

        string confirmed = $"{{\"id\":\"t1\",\"status\":\"CONFIRMED\",\"payload\":\"{gems}\"}}";
        // Two identical confirmations race on one payment. Both get 200, but gems are credited
        // once, so diamonds stay at 80.
        Assert.All(Task.WhenAll(Task.Run(() => Callback(confirmed)), Task.Run(() => Callback(confirmed))).Result, s => Assert.Equal(HttpStatusCode.OK, s));
        Assert.Equal(80, TestServer.Stored(account.AccountId).Avatar.Diamonds);
        Bot.WaitForMessage(user, "Платёж подтверждён");

        Assert.Equal(HttpStatusCode.OK, Callback($"{{\"id\":\"t2\",\"status\":\"CONFIRMED\",\"payload\":\"{vip}\"}}"));
        Account stored = TestServer.Stored(account.AccountId);
        // The VIP pack also carries gems, giving 80 + 170 = 250. It also sets premium level 1,
        // ending about a month ahead, which is checked within 27 to 32 days.
        Assert.Equal(250, stored.Avatar.Diamonds);
        Assert.True(stored.Avatar.IsPremium);
        Assert.Equal(1, stored.Avatar.PremiumLevel);
        Assert.InRange(stored.Home.PremiumEndTime, DateTime.UtcNow.AddDays(27), DateTime.UtcNow.AddDays(32));
        Assert.Contains("VIP на 1 месяц", stored.Home.NotificationFactory.Notifications.Last().MessageEntry);

        Bot.Press(user, "shop:menu");
        // Once both payments are confirmed, the payments list is empty, unlike the pending payment
        // listed in the first test.
        Assert.Contains("История пока пустая", Bot.Text(Bot.Press(user, "shop:payments")));
    }
}
