/*
 * Drives the server's admin console commands, account lookup, currency grants, voucher writing,
 * audit and suspicious-activity logs, ban registry, account store, leaderboards and backups
 * against the shared server that TestServer starts. Each test makes its own accounts, its own
 * random club id or its own GUID marker. Checks on shared logs and tables therefore look only at
 * rows that test wrote. Log checks read today's UTC-dated files under the logs folder beside the
 * test binaries.
 */
using Newtonsoft.Json;
using Telrarix.Laser.Logic.Util;
using Telrarix.Laser.Server;
using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Database.Models;
using Telrarix.Laser.Server.Handler;
using Telrarix.Laser.Server.Logic;

namespace Tests;

public class ServerTests
{
    /// <summary>
    /// Builds the path as logs/&lt;prefix&gt;_&lt;UTC date in yyyy-MM-dd&gt;.log, so prefix "audit"
    /// reads today's audit file. The whole file is returned, so callers filter it by account id or
    /// marker.
    /// </summary>
    private static string TodayLog(string prefix) =>
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "logs", $"{prefix}_{DateTime.UtcNow:yyyy-MM-dd}.log"));

    [Fact]
    public void ConsoleBanAndUnbanChangeTheStoredAccountAndTheAuditLog()
    {
        Account account = TestServer.NewAccount("Banned");

        // Bans the account by its tag through the console. The check reads the database row, not
        // the cached Account, so it proves the change was saved.
        CmdHandler.Execute($"/ban {TestServer.Tag(account)} 1 1 99");
        Assert.True(TestServer.Stored(account.AccountId).Avatar.Banned);
        // The pattern expects a pipe-separated audit line: the action name padded with spaces,
        // then the account id after a '#'.
        Assert.Matches($@"\| BAN +\| #{account.AccountId} ", TodayLog("audit"));

        CmdHandler.Execute($"/unban {TestServer.Tag(account)}");
        Assert.False(TestServer.Stored(account.AccountId).Avatar.Banned);
        Assert.Matches($@"\| UNBAN +\| #{account.AccountId} ", TodayLog("audit"));
    }

    [Fact]
    public void ConsoleReportsUnknownTagsAndCommands()
    {
        // Captures what the commands print, since failures show up as console output rather than
        // exceptions. An unknown tag, a missing argument and an unknown command each give their
        // own message.
        string output = TestServer.Console(() =>
        {
            CmdHandler.Execute("/ban #QQQQQQQQ");
            CmdHandler.Execute("/unban");
            CmdHandler.Execute("/restart");
        });
        Assert.Contains("#QQQQQQQQ not found", output);
        Assert.Contains("missing", output);
        Assert.Contains("Unknown command: /restart", output);
    }

    [Fact]
    public void AccountsAreResolvedByTagOrIdOnly()
    {
        Account account = TestServer.NewAccount("Resolve");
        // A tag resolves to the same cached instance and to its id. A plain number resolves as an
        // id and hands back the matching tag.
        Assert.True(AdminConsoleTools.TryResolveAccount(TestServer.Tag(account), out Account byTag, out long id, out _));
        Assert.Same(account, byTag);
        Assert.Equal(account.AccountId, id);

        Assert.True(AdminConsoleTools.TryResolveAccount(account.AccountId.ToString(), out _, out _, out string tag));
        Assert.Equal(TestServer.Tag(account), tag);

        // "9" + int.MaxValue gives 92147483647. That is a valid number above every id NewAccount
        // can make, so nothing is found. A player name does not resolve either.
        Assert.False(AdminConsoleTools.TryResolveAccount("9" + int.MaxValue, out _, out _, out _));
        Assert.False(AdminConsoleTools.TryResolveAccount("player", out _, out _, out _));
    }

    [Fact]
    public void GrantCurrencySavesEachCurrencyAndRefusesOthers()
    {
        Account account = TestServer.NewAccount("Grant");
        // Currency names match regardless of case, as "GOLD" shows, and "gems" lands in Diamonds.
        // The stored row then holds 10, 20 and 30 for diamonds, gold and star points.
        AdminConsoleTools.GrantCurrency(account, "gems", 10, "test");
        AdminConsoleTools.GrantCurrency(account, "GOLD", 20, "test");
        AdminConsoleTools.GrantCurrency(account, "starpoints", 30, "test");

        Account stored = TestServer.Stored(account.AccountId);
        Assert.Equal((10, 20, 30), (stored.Avatar.Diamonds, stored.Avatar.Gold, stored.Avatar.StarPoints));
        // An unknown currency name throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => AdminConsoleTools.GrantCurrency(account, "tokens", 5, "test"));
    }

    [Fact]
    public void CreateVoucherWritesEveryRewardKindAndRefusesBadInput()
    {
        // A random code keeps this voucher apart from others in the shared vouchers file.
        string code = "C" + Guid.NewGuid().ToString("N")[..8];
        string path = AdminConsoleTools.CreateVoucher(code, new[] { "coins=1", "gems=2", "sp=3", "brawler=4", "skin=5", "emote=6",
            "box_small=7", "box_big=8", "box_mega=9", "brawler_random=epic", "skin_random=rare" });

        // CreateVoucher returns the path of the JSON file it wrote. The file holds a list of
        // vouchers, so the one with this code is picked out.
        var voucher = JsonConvert.DeserializeObject<List<VoucherManager.VoucherDefinition>>(File.ReadAllText(path)).Single(v => v.Voucher == code);
        // Each of the first six rewards maps to an item ID, with its value in Multiplier,
        // BrawlerID or SkinID. For example, gems=2 becomes 16:2, brawler=4 becomes ID 3 with
        // BrawlerID 4, and emote=6 becomes ID 19 with its id kept in SkinID.
        Assert.Equal(new[] { "1:1", "16:2", "17:3", "3:b4", "4:s5", "19:s6" },
            voucher.Items.Take(6).Select(i => i.ID + ":" + (i.BrawlerID > 0 ? "b" + i.BrawlerID : i.SkinID > 0 ? "s" + i.SkinID : i.Multiplier.ToString())));
        // Boxes and random rewards keep their kind in RewardType. A box count stays in Multiplier,
        // while a rarity such as epic goes into RewardData.
        Assert.Equal(new[] { "box_small7", "box_big8", "box_mega9", "brawler_randomepic", "skin_randomrare" },
            voucher.Items.Skip(6).Select(i => i.RewardType + (i.RewardData ?? i.Multiplier.ToString())));

        // Each of these is refused with InvalidOperationException: a reward without '=', a
        // negative amount, an unknown kind, an empty list and a blank code.
        Assert.Throws<InvalidOperationException>(() => AdminConsoleTools.CreateVoucher(code, new[] { "gems" }));
        Assert.Throws<InvalidOperationException>(() => AdminConsoleTools.CreateVoucher(code, new[] { "gems=-5" }));
        Assert.Throws<InvalidOperationException>(() => AdminConsoleTools.CreateVoucher(code, new[] { "tokens=5" }));
        Assert.Throws<InvalidOperationException>(() => AdminConsoleTools.CreateVoucher(code, Array.Empty<string>()));
        Assert.Throws<InvalidOperationException>(() => AdminConsoleTools.CreateVoucher(" ", new[] { "gems=1" }));
    }

    [Fact]
    public void ExportAuditTakesTheNewestMatchingLines()
    {
        string marker = Guid.NewGuid().ToString("N");
        // Three events share the marker. ExportAudit with a limit of 2 keeps the newest two in log
        // order, so "one" drops out.
        AuditLogger.GemGain(1, marker, 5, "one", 0, 5);
        AuditLogger.GemGain(1, marker, 5000, "two", 5, 5005);
        AuditLogger.GemSpend(1, marker, 5, "three", 5005, 5000);

        string[] lines = File.ReadAllLines(AdminConsoleTools.ExportAudit(2, marker, false));
        Assert.Equal(2, lines.Length);
        Assert.Contains("reason=two", lines[0]);
        Assert.Contains("reason=three", lines[1]);

        // With the suspicious flag set, only the 5000-gem gain remains, even with a limit of 50.
        string[] suspicious = File.ReadAllLines(AdminConsoleTools.ExportAudit(50, marker, true));
        Assert.Equal("reason=two", Assert.Single(suspicious).Split(' ').Single(x => x.StartsWith("reason=")));
    }

    [Fact]
    public void AuditLoggerFlagsLargeGemSpendsAndGains()
    {
        string marker = Guid.NewGuid().ToString("N");
        // Each pair straddles a limit. A 500-gem spend and a 1000-gem gain sit at the limit and
        // are not flagged, while 501 and 1001 are.
        AuditLogger.GemSpend(2, marker, 500, "limit", 1000, 500);
        AuditLogger.GemSpend(2, marker, 501, "spend", 1000, 499);
        AuditLogger.GemGain(2, marker, 1000, "limit", 0, 1000);
        AuditLogger.GemGain(2, marker, 1001, "gain", 0, 1001);

        string[] audit = TodayLog("audit").Split('\n').Where(l => l.Contains(marker)).ToArray();
        string[] suspicious = TodayLog("suspicious").Split('\n').Where(l => l.Contains(marker)).ToArray();
        // Four events give six marked audit lines, so each of the two flagged events adds one more
        // audit line besides its own. The suspicious log gets one line per flagged event, in call
        // order.
        Assert.Equal(6, audit.Length);
        Assert.Equal(2, suspicious.Length);
        Assert.Contains("GEM_SPEND_LARGE", suspicious[0]);
        Assert.Contains("GEM_GAIN_LARGE", suspicious[1]);
    }

    [Fact]
    public void BansByIpAndCountryExpireAndSurviveARestart()
    {
        // Init loads the stored bans. It is called again after each change to prove the bans were
        // persisted and reloaded.
        BanRegistry.Init();
        BanRegistry.BanIp(" 10.1.2.3 ", reason: "cheat");
        BanRegistry.BanCountry("zz", DateTime.UtcNow.AddHours(1));
        BanRegistry.BanIp("10.9.9.9", DateTime.UtcNow.AddSeconds(-1));

        BanRegistry.Init();
        Assert.True(BanRegistry.TryGetIpBan("10.1.2.3", out BanEntry ip));
        Assert.True(ip.IsPermanent);
        Assert.Equal("cheat", ip.Reason);
        Assert.True(BanRegistry.TryGetCountryBan("ZZ", out BanEntry country));
        Assert.False(country.IsPermanent);
        Assert.False(BanRegistry.TryGetIpBan("10.9.9.9", out _));

        // Unbans must persist too, so after one more reload neither entry is found.
        BanRegistry.UnbanIp("10.1.2.3");
        BanRegistry.UnbanCountry("zz");
        BanRegistry.Init();
        Assert.False(BanRegistry.TryGetIpBan("10.1.2.3", out _));
        Assert.False(BanRegistry.TryGetCountryBan("ZZ", out _));
    }

    [Fact]
    public void AccountStoreSavesLoadsCountsAndExports()
    {
        // Counts are compared with the starting count because other tests add accounts to the same
        // database.
        int before = Accounts.GetTotalCount();
        Account account = TestServer.NewAccount("Stored", 77);
        Assert.Equal(before + 1, Accounts.GetTotalCount());
        Assert.Equal(77, TestServer.Stored(account.AccountId).Avatar.Trophies);
        // Load returns the very instance that was saved, while Stored reads a fresh copy from the
        // row. A negative id yields null.
        Assert.Same(account, Accounts.Load(account.AccountId));
        Assert.Null(Accounts.Load(-5));

        string path = Path.GetTempFileName();
        // ExportAll writes a JSON array of accounts, which must include the new one with its name.
        Accounts.ExportAll(path);
        Assert.Contains(JsonConvert.DeserializeObject<Account[]>(File.ReadAllText(path)), a => a.AccountId == account.AccountId && a.Avatar.Name == "Stored");
    }

    [Fact]
    public void BackupAndReportsCoverAccountsAndClubs()
    {
        // The current Unix time as trophies ranks this account above the low-trophy accounts other
        // tests create, so it heads a players board of size 1. The club below gets the same value.
        int trophies = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        TestServer.NewAccount("Top", trophies);
        long club = Random.Shared.NextInt64(1, int.MaxValue);
        // The club row goes straight into the alliances table as JSON with Id, Name and Trophies.
        DatabaseManager.Execute("INSERT INTO alliances VALUES (@id, @data)", club, $"{{\"Id\":{club},\"Name\":\"Best Club\",\"Trophies\":{trophies}}}");

        Assert.StartsWith($"1. Top | trophies={trophies} | tag=#", AdminConsoleTools.BuildLeaderboardReport("players", 1));
        Assert.Equal($"1. Best Club | trophies={trophies} | id={club}", AdminConsoleTools.BuildLeaderboardReport("clubs", 1));

        // BackupDatabase returns a folder holding alliances.json, accounts.json and meta.json. The
        // TotalAccounts in meta must equal the live count.
        string backup = AdminConsoleTools.BackupDatabase();
        Assert.Contains("Best Club", File.ReadAllText(Path.Combine(backup, "alliances.json")));
        Assert.Contains("\"Top\"", File.ReadAllText(Path.Combine(backup, "accounts.json")));
        Assert.Equal(Accounts.GetTotalCount(), JsonConvert.DeserializeAnonymousType(File.ReadAllText(Path.Combine(backup, "meta.json")), new { TotalAccounts = 0 }).TotalAccounts);

        // Stats come back as a JSON object. Every alliance counted must also appear on the
        // leaderboard.
        var stats = JsonConvert.DeserializeAnonymousType(AdminConsoleTools.BuildServerStats(), new { TotalAccounts = 0, TotalAlliances = 0, LeaderboardAlliances = 0 });
        Assert.Equal(Alliances.GetTotalCount(), stats.TotalAlliances);
        Assert.Equal(stats.TotalAlliances, stats.LeaderboardAlliances);
    }
}
