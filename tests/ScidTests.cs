/*
 * Exercises the account HTTP service that SCIDStart runs in-process: sign-up and login by mailed
 * PIN, token login, settings, profiles and friends. Client starts the server once, waits for
 * /health and is shared by every test. Api posts JSON under /api/ and parses any reply as JSON, so
 * errors are checked through their "error" field. PINs are read from mail files on disk, while
 * NewAccount writes accounts straight into SCIDBase so tests not about mail can skip the PIN
 * steps.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Telrarix.Laser.Server.Database.Models;
using Telrarix.Laser.Server.SCID;

namespace Tests;

public class ScidTests
{
    /// <summary>
    /// Maildir "new" folder that Pin scans for the message sent to a given address.
    /// </summary>
    private const string MailDir = "/tmp/telrarix-mail/maildir/new";

    private static readonly Lazy<HttpClient> Client = new(() =>
    {
        // Reads TestServer.Config first so its setup has run before the account service starts.
        _ = TestServer.Config;
        SCIDStart.Start();
        var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:7787") };
        // Polls /health up to 100 times, 100 ms apart, for about ten seconds. A refused connection
        // surfaces from .Result as AggregateException and just means another try. The client is
        // returned even if the server never answers, and the first request then fails.
        for (int i = 0; i < 100; i++)
        {
            try { if (client.GetAsync("/health").Result.IsSuccessStatusCode) break; } catch (AggregateException) { }
            Thread.Sleep(100);
        }
        return client;
    });

    private static JsonElement Api(string path, object body, string bearer = null)
    {
        // The anonymous object is serialized as the JSON body, so the property names in each call
        // become the field names sent.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/" + path) { Content = JsonContent.Create(body) };
        if (bearer != null) request.Headers.Add("Authorization", "Bearer " + bearer);
        // The reply is parsed whatever its status code, because error answers carry the "error"
        // field the tests check.
        return JsonDocument.Parse(Client.Value.Send(request).Content.ReadAsStringAsync().Result).RootElement;
    }

    private static string Error(JsonElement answer) => answer.GetProperty("error").GetString();

    /// <summary>
    /// A unique address per call keeps the rate limit and existing-account checks from seeing mail
    /// or accounts from other tests.
    /// </summary>
    private static string NewEmail() => $"u{Guid.NewGuid():N}@example.com";

    /// <summary>The PIN in the newest mail to that address in the mail stand-in.</summary>
    private static string Pin(string email)
    {
        for (int i = 0; i < 100; i++)
        {
            // Takes the last file in listing order whose text contains the To header for this
            // address; a missing folder counts as no mail yet.
            string mail = Directory.Exists(MailDir) ? Directory.GetFiles(MailDir).Select(File.ReadAllText).LastOrDefault(m => m.Contains("To: " + email)) : null;
            if (mail != null)
            {
                // The body starts after the first blank line, and its lines are joined and
                // base64-decoded into the mail's HTML.
                string html = Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(mail[(mail.IndexOf("\n\n") + 2)..].Split('\n'))));
                // The PIN is the six digits in the element styled with letter-spacing: 10px.
                return Regex.Match(html, @"letter-spacing: 10px;[^>]*>(\d{6})<").Groups[1].Value;
            }
            Thread.Sleep(100);
        }
        // After about ten seconds without a matching mail, the test fails with a timeout.
        throw new TimeoutException("no mail to " + email);
    }

    private static SCIDAccount NewAccount(string name)
    {
        // Touching the client first makes sure TestServer.Config and the service are initialized
        // before SCIDBase is used.
        _ = Client.Value;
        // Random identity, scid and token keep each account separate, and ProfileName is what
        // profile lookups return as the verified name.
        var account = new SCIDAccount { Identity = "email:" + NewEmail(), Scid = "scid_" + Guid.NewGuid().ToString("N"), ScidToken = Guid.NewGuid().ToString("N"), ProfileName = name };
        SCIDBase.Create(account);
        return account;
    }

    [Fact]
    public void HealthAndAssetsAnswer()
    {
        Assert.True(JsonDocument.Parse(Client.Value.GetStringAsync("/health").Result).RootElement.GetProperty("status").GetBoolean());
        Assert.StartsWith("Name,Type,Disabled", Client.Value.GetStringAsync("/assets/csv_logic/characters.csv").Result);
    }

    [Fact]
    public void CreateSendsAPinByMailAndConfirmMakesTheAccount()
    {
        string email = NewEmail();
        Assert.True(Api("account/create", new { email }).GetProperty("status").GetBoolean());
        string pin = Pin(email);

        // The wrong PIN is picked to differ from the real one, so the refusal comes from the PIN
        // itself.
        Assert.Equal("invalid_pin", Error(Api("account/create.confirm", new { email, pin = pin == "000000" ? "111111" : "000000" })));
        // A sign-up PIN is not accepted for login validation.
        Assert.Equal("invalid_pin", Error(Api("account/login.validate", new { email, pin })));
        JsonElement data = Api("account/create.confirm", new { email, pin }).GetProperty("data");
        Assert.StartsWith("scid_", data.GetProperty("scid").GetString());
        SCIDAccount account = SCIDBase.LoadByToken(data.GetProperty("scidToken").GetString());
        Assert.Equal(data.GetProperty("scid").GetString(), account.Scid);
        // A fresh account is not yet tied to a game account, so GameAccountId is 0.
        Assert.Equal(0, account.GameAccountId);
        Assert.Equal(account.BindToken, data.GetProperty("bindToken").GetString());

        // A second create for the same address right away is refused as rate_limited.
        Assert.Equal("rate_limited", Error(Api("account/create", new { email })));
    }

    [Fact]
    public void CreateConfirmRefusesAnIdentityThatGotAnAccountMeanwhile()
    {
        string email = NewEmail();
        Api("account/create", new { email });
        string pin = Pin(email);
        // An account with the same identity appears between create and confirm, and confirm must
        // refuse rather than make a second one.
        SCIDBase.Create(new SCIDAccount { Identity = "email:" + email, Scid = "scid_x" + Guid.NewGuid().ToString("N"), ScidToken = Guid.NewGuid().ToString("N") });
        Assert.Equal("account_exists", Error(Api("account/create.confirm", new { email, pin })));
    }

    [Fact]
    public void LoginValidatesThePinThenConfirms()
    {
        string email = NewEmail();
        // Login starts for an address with no account made in this test, and the mailed PIN is
        // validated before confirm.
        Assert.True(Api("account/login", new { email }).GetProperty("status").GetBoolean());
        Assert.Equal("invalid_pin", Error(Api("account/login.validate", new { email, pin = "12345" })));
        Assert.True(Api("account/login.validate", new { email, pin = Pin(email) }).GetProperty("status").GetBoolean());
        // Confirm gets only the address after the successful validation and answers with an
        // account whose identity is this email.
        JsonElement data = Api("account/login.confirm", new { email }).GetProperty("data");
        Assert.Equal("email:" + email, SCIDBase.LoadByScid(data.GetProperty("scid").GetString()).Identity);
        // Without an email, login is refused as invalid_identity.
        Assert.Equal("invalid_identity", Error(Api("account/login", new { })));
    }

    [Fact]
    public void TokenLoginTakesTheTokenFromTheBodyOrTheBearerHeader()
    {
        SCIDAccount account = NewAccount("Token");
        // validate reads the token from the body, while confirm below gets an empty body and the
        // token only as a Bearer header.
        Assert.True(Api("account/tokenLogin.validate", new { scidToken = account.ScidToken }).GetProperty("status").GetBoolean());
        Assert.Equal(account.Scid, Api("account/tokenLogin.confirm", new { }, account.ScidToken).GetProperty("data").GetProperty("scid").GetString());
        Assert.Equal("invalid_token", Error(Api("account/tokenLogin.confirm", new { }, "nope")));
    }

    [Fact]
    public void AccountInfoAndSettingsFollowTheToken()
    {
        SCIDAccount account = NewAccount("Settings");
        string token = account.ScidToken;
        // A new account has no connected game accounts.
        Assert.Empty(Api("account/info.get", new { token }).GetProperty("data").GetProperty("connectedAccountsIds").EnumerateArray());

        // Setting values are sent as strings, and "true" comes back as a JSON boolean.
        Assert.True(Api("account/settings.set", new { token, accept_marketing = "true" }).GetProperty("data").GetProperty("accept_marketing").GetBoolean());
        // setConsent without marketing_scope is refused as invalid_scope.
        Assert.Equal("invalid_scope", Error(Api("account/settings.setConsent", new { token, marketing_scope_consent = "1" })));
        Assert.True(Api("account/settings.setConsent", new { token, marketing_scope = "news", marketing_scope_consent = "1" }).GetProperty("ok").GetBoolean());

        // settings.get with a Bearer header sees both the flag and the "news" consent stored
        // above.
        JsonElement settings = Api("account/settings.get", new { }, token).GetProperty("data");
        Assert.True(settings.GetProperty("accept_marketing").GetBoolean());
        Assert.Equal("news", settings.GetProperty("scopes")[0].GetProperty("scope").GetString());
        // A token in the body is checked too, and an unknown one gives invalid_token.
        Assert.Equal("invalid_token", Error(Api("account/settings.get", new { token = "nope" })));
    }

    [Fact]
    public void ProfilesAreReadAndSet()
    {
        SCIDAccount account = NewAccount("Profiled");
        // profile.set under the social/v1 prefix echoes the image back as avatarVerified.
        Assert.Equal("img1", Api("social/v1/profile.set", new { token = account.ScidToken, avatarImage = "img1" })
            .GetProperty("data").GetProperty("avatarImage").GetProperty("avatarVerified").GetString());
        // The bare profile.get path returns the name the account was created with as nameVerified.
        Assert.Equal("Profiled", Api("profile.get", new { scid = account.Scid }).GetProperty("data").GetProperty("name").GetProperty("nameVerified").GetString());
        Assert.Equal(account.Scid, Api("profile.info", new { }, account.ScidToken).GetProperty("data").GetProperty("scid").GetString());
        Assert.Equal("invalid_token", Error(Api("profile.info", new { })));

        SCIDAccount other = NewAccount("Listed");
        // scids go as one comma-separated string; the unknown scid_none is left out and the others
        // keep the requested order.
        JsonElement profiles = Api("profiles.list", new { scids = $"{account.Scid},{other.Scid},scid_none" }).GetProperty("data").GetProperty("profiles");
        Assert.Equal(new[] { account.Scid, other.Scid }, profiles.EnumerateArray().Select(p => p.GetProperty("scid").GetString()));
    }

    [Fact]
    public void FriendsRequestAcceptRemoveBlockAndUnblock()
    {
        SCIDAccount a = NewAccount("A"), b = NewAccount("B"), c = NewAccount("C");
        // Joins the scids of one friends list with commas, so an empty list compares as "".
        string Friends(SCIDAccount who, string list) => string.Join(",", Api("social/v2/friends.list", new { token = who.ScidToken })
            .GetProperty("data").GetProperty(list).EnumerateArray().Select(p => p.GetProperty("scid").GetString()));

        // Bare, social/v1 and social/v2 paths are mixed below, and the checks rely on all of them
        // reaching the same friends data.
        Assert.True(Api("friends.createRequest", new { token = a.ScidToken, scid = b.Scid }).GetProperty("ok").GetBoolean());
        Assert.Equal(a.Scid, Friends(b, "incomingFriendRequests"));
        Assert.Equal(b.Scid, Friends(a, "outgoingFriendRequests"));
        Api("social/v1/friends.acceptRequest", new { token = b.ScidToken, scid = a.Scid });
        Assert.Equal(b.Scid, Friends(a, "friends"));
        // Accepting again finds no request, since the first accept used it up.
        Assert.Equal("request_not_found", Error(Api("friends.acceptRequest", new { token = b.ScidToken, scid = a.Scid })));

        Api("friends.remove", new { token = a.ScidToken, scid = b.Scid });
        // Removal by one side clears the friendship for both.
        Assert.Equal("", Friends(b, "friends"));

        Api("friends.block", new { token = a.ScidToken, scid = b.Scid });
        Assert.Equal(b.Scid, Friends(a, "blocked"));
        // Once a blocks b, a request from b to a is refused as "blocked".
        Assert.Equal("blocked", Error(Api("friends.createRequest", new { token = b.ScidToken, scid = a.Scid })));
        Api("social/v1/friends.unblock", new { token = a.ScidToken, scid = b.Scid });
        // After unblocking, b can ask again; a then rejects, which leaves a's incoming list empty.
        Assert.True(Api("friends.createRequest", new { token = b.ScidToken, scid = a.Scid }).GetProperty("ok").GetBoolean());
        Api("friends.rejectRequest", new { token = a.ScidToken, scid = b.Scid });
        Assert.Equal("", Friends(a, "incomingFriendRequests"));

        // blockIncomingFriendRequests is a profile setting sent as a string, and while it is
        // "true" a request to c is refused.
        Api("profile.set", new { token = c.ScidToken, blockIncomingFriendRequests = "true" });
        Assert.Equal("friend_requests_blocked", Error(Api("friends.createRequest", new { token = a.ScidToken, scid = c.Scid })));
        Api("profile.set", new { token = c.ScidToken, blockIncomingFriendRequests = "false" });
        Api("social/v2/friends.createRequest", new { token = a.ScidToken, scid = c.Scid });
        // Cancelling by the sender removes the request from c's incoming list.
        Api("friends.cancelRequest", new { token = a.ScidToken, scid = c.Scid });
        Assert.Equal("", Friends(c, "incomingFriendRequests"));
        // A request to one's own scid is answered with profile_not_found.
        Assert.Equal("profile_not_found", Error(Api("friends.createRequest", new { token = a.ScidToken, scid = a.Scid })));
    }
}
