/*
 * Checks voucher redemption and the delivery of gatcha drops on a HomeMode built over a fresh
 * account. Vouchers are written by AdminConsoleTools.CreateVoucher under random codes and redeemed
 * through VoucherManager. Redemption changes the account directly and returns a delivery command.
 * The GiveDeliveryItems test builds such a command by hand and executes it.
 */
using Newtonsoft.Json;
using Telrarix.Laser.Logic.Command.Home;
using Telrarix.Laser.Logic.Data.Helper;
using Telrarix.Laser.Logic.Home;
using Telrarix.Laser.Logic.Home.Gatcha;
using Telrarix.Laser.Logic.Util;
using Telrarix.Laser.Server.Database.Models;
using Telrarix.Laser.Server.Handler;

namespace Tests;

public class VoucherTests
{
    /// <summary>
    /// Global ids used in the assertions, built with CreateGlobalId from a class and an index.
    /// </summary>
    private static readonly int Shelly = GlobalId.CreateGlobalId(16, 0), Colt = GlobalId.CreateGlobalId(16, 1),
        Bull = GlobalId.CreateGlobalId(16, 2), Spike = GlobalId.CreateGlobalId(16, 5);
    private static readonly int ShellyBandita = GlobalId.CreateGlobalId(29, 1), BullViking = GlobalId.CreateGlobalId(29, 4);

    /// <summary>
    /// Each call makes a new account, so a test can start over with nothing owned.
    /// </summary>
    private static (HomeMode, Account) Home()
    {
        Account account = TestServer.NewAccount("Voucher");
        return (new HomeMode(account.Avatar, account.Home), account);
    }

    private static string NewVoucher(params string[] rewards)
    {
        string code = "T" + Guid.NewGuid().ToString("N")[..10];
        AdminConsoleTools.CreateVoucher(code, rewards);
        return code;
    }

    [Fact]
    public void RedeemingAppliesEveryRewardKindAndMarksTheVoucherUsed()
    {
        var (home, account) = Home();
        string code = NewVoucher("gold=500", "gems=100", "starpoints=50", "brawler=1", "skin=4", "emote=3",
            "box_mega=1", "brawler_random=legendary", "skin_random=superrare");

        // The refusal reason doubles as the assertion message.
        Assert.True(VoucherManager.TryRedeemVoucher(home, code, out LogicGiveDeliveryItemsCommand command, out string reason), reason);

        // Gold is checked as a range because the mega box adds a random amount on top of the 500
        // granted.
        Assert.InRange(account.Avatar.Gold, 700, 900);
        Assert.Equal(100, account.Avatar.Diamonds);
        Assert.Equal(50, account.Avatar.StarPoints);
        // Order() makes the checks independent of the order in which rewards were applied.
        Assert.Equal(new[] { Shelly, Colt, Bull, Spike }.Order(), account.Avatar.Heroes.Order());
        Assert.Equal(new[] { ShellyBandita, BullViking }.Order(), account.Home.UnlockedSkins.Order());
        Assert.Contains(GlobalId.CreateGlobalId(52, 3), account.Home.UnlockedEmotes);
        // Redemption is recorded in OffersClaimed under the lower-cased code, which is what makes
        // the second attempt fail.
        Assert.Contains("voucher:" + code.ToLowerInvariant(), account.Home.OffersClaimed);
        // Nine reward lines yield 11 delivery units.
        Assert.Equal(11, command.DeliveryUnits.Count);

        Assert.False(VoucherManager.TryRedeemVoucher(home, code, out _, out reason));
        Assert.Equal("voucher-already-used", reason);

        (home, account) = Home();
        code = NewVoucher("skin=4");
        // The stored voucher is edited on disk so its skin item has a multiplier of 3. Redeeming
        // it then yields 2 delivery units.
        var vouchers = JsonConvert.DeserializeObject<List<VoucherManager.VoucherDefinition>>(File.ReadAllText(LogicHelperConfig.vouchersPath));
        vouchers.Single(v => v.Voucher == code).Items[0].Multiplier = 3;
        File.WriteAllText(LogicHelperConfig.vouchersPath, JsonConvert.SerializeObject(vouchers));
        Assert.True(VoucherManager.TryRedeemVoucher(home, code, out command, out reason), reason);
        Assert.Equal(2, command.DeliveryUnits.Count);
    }

    [Fact]
    public void RedeemingRefusesUnknownAndEmptyVouchers()
    {
        var (home, _) = Home();
        Assert.False(VoucherManager.TryRedeemVoucher(home, "NO-SUCH-CODE", out _, out string reason));
        Assert.Equal("voucher-not-found", reason);

        home.Avatar.Heroes.Add(Colt);
        // With Colt already owned, brawler=1 gives nothing and the random mythic skin gives
        // nothing either, so the voucher is refused as empty.
        Assert.False(VoucherManager.TryRedeemVoucher(home, NewVoucher("brawler=1", "skin_random=mythic"), out _, out reason));
        Assert.Equal("voucher-empty", reason);
    }

    [Fact]
    public void GiveDeliveryItemsAppliesEachDropType()
    {
        var (home, account) = Home();
        var command = new LogicGiveDeliveryItemsCommand();
        // Each drop type gives one kind of reward: 1 a brawler, 6 power points for a brawler, 7
        // gold, 8 gems, 9 a skin, 10 an emote and 12 star points.
        var unit = new DeliveryUnit(100);
        unit.AddDrop(new GatchaDrop(1) { DataGlobalId = Colt });
        unit.AddDrop(new GatchaDrop(6) { DataGlobalId = Colt, Count = 25 });
        unit.AddDrop(new GatchaDrop(7) { Count = 30 });
        unit.AddDrop(new GatchaDrop(8) { Count = 40 });
        unit.AddDrop(new GatchaDrop(9) { SkinGlobalId = BullViking });
        unit.AddDrop(new GatchaDrop(10) { DataGlobalId = 52000001 });
        unit.AddDrop(new GatchaDrop(12) { Count = 60 });
        command.DeliveryUnits.Add(unit);
        var box = new DeliveryUnit(10);
        // The simulated box adds a random amount of gold, so together with the 30 from drop 7 gold
        // ends between 50 and 70.
        home.SimulateGatcha(box);
        command.DeliveryUnits.Add(box);

        command.Execute(home);

        // The exact arrays show that a fresh account starts with no brawlers, skins or emotes.
        Assert.Equal(new[] { Colt }, account.Avatar.Heroes);
        Assert.Equal(25, account.Avatar.PowerPoints[Colt]);
        Assert.InRange(account.Avatar.Gold, 50, 70);
        Assert.Equal(40, account.Avatar.Diamonds);
        Assert.Equal(new[] { BullViking }, account.Home.UnlockedSkins);
        Assert.Equal(new[] { 52000001 }, account.Home.UnlockedEmotes);
        Assert.Equal(60, account.Avatar.StarPoints);
    }
}
