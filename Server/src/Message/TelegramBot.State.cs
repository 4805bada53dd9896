/*
 * Holds the Telegram bot's shared static state. It defines JSON file paths under a Json folder
 * beside the application, a shop catalog priced in rubles and a creator reward catalog priced in
 * elixirs. It also keeps in-memory dictionaries for payments, creator applications, profiles,
 * reward and upgrade requests, and per-user admin and creator conversation state. The nested types
 * give the shape of those entries: positional records for the fixed catalog rows, mutable classes
 * for everything that changes. Because every member is static, one copy of this state is shared by
 * all callers in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;

namespace Telrarix.Laser.Server.Message;

public static partial class TelegramBot
{
    /// <summary>
    /// Private readonly object with no data, the usual target for lock statements; because it is
    /// private, only code inside TelegramBot can lock on it.
    /// </summary>
    private static readonly object SyncRoot = new object();
    /// <summary>
    /// AppContext.BaseDirectory is the application's base folder, so the JSON files resolve beside
    /// the executable whatever the current working directory is.
    /// </summary>
    private static readonly string JsonDirectory = Path.Combine(AppContext.BaseDirectory, "Json");
    private static readonly string BindingsPath = Path.Combine(JsonDirectory, "telegram_bindings.json");
    private static readonly string PendingPath = Path.Combine(JsonDirectory, "telegram_pending_links.json");
    private static readonly string PaymentsPath = Path.Combine(JsonDirectory, "telegram_payments.json");
    private static readonly string CreatorApplicationsPath = Path.Combine(JsonDirectory, "creator_applications.json");
    private static readonly string CreatorProfilesPath = Path.Combine(JsonDirectory, "creator_profiles.json");
    private static readonly string CreatorRewardRequestsPath = Path.Combine(JsonDirectory, "creator_reward_requests.json");
    private static readonly string CreatorUpgradeRequestsPath = Path.Combine(JsonDirectory, "creator_upgrade_requests.json");
    /// <summary>
    /// Each string matches the key before "=" in the VoucherRewards entries below, as in "gems=30",
    /// "gold=300" and "starpoints=30"; the brawler_random, skin_random and box keys are not in this
    /// list.
    /// </summary>
    private static readonly string[] VoucherRewardOrder = { "gems", "gold", "starpoints" };
    /// <summary>
    /// One client serves every payment call instead of a new one per request; a request that runs
    /// past 30 seconds is cancelled with TaskCanceledException.
    /// </summary>
    private static readonly HttpClient PaymentHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Positional fields are Id, Type, Amount, PriceRub and Title; the m suffix makes prices exact
    /// decimals. For example, gems_80 grants 80 gems for 50 rubles (0.625 per gem), while gems_6000
    /// gives 6000 for 1000 (about 0.17 per gem); vip_1m uses Amount 1 with Type vip.
    /// </summary>
    private static readonly ShopProduct[] ShopProducts =
    {
        new ShopProduct("gems_80", "gems", 80, 50m, "80 гемов"),
        new ShopProduct("gems_170", "gems", 170, 80m, "170 гемов"),
        new ShopProduct("gems_360", "gems", 360, 130m, "360 гемов"),
        new ShopProduct("gems_950", "gems", 950, 250m, "950 гемов"),
        new ShopProduct("gems_2000", "gems", 2000, 400m, "2000 гемов"),
        new ShopProduct("gems_4000", "gems", 4000, 750m, "4000 гемов"),
        new ShopProduct("gems_6000", "gems", 6000, 1000m, "6000 гемов"),
        new ShopProduct("vip_1m", "vip", 1, 150m, "VIP"),
    };

    /// <summary>
    /// Positional fields are Id, Title, ElixirCost, VoucherRewards, Icon, Category and Tier. For
    /// example, gems_30 costs 15 elixirs and carries the single voucher entry "gems=30". Category
    /// groups rows and Tier numbers them from 1 within a group, and starpoint rows use Category
    /// "power" while their voucher key is "starpoints". Ids such as gems_80 also appear in
    /// ShopProducts, so a lookup must search the right array.
    /// </summary>
    private static readonly CreatorShopReward[] CreatorShopRewards =
    {
        new CreatorShopReward("gems_30", "30 гемов", 15, new[] { "gems=30" }, "💎", "gems", 1),
        new CreatorShopReward("gems_80", "80 гемов", 25, new[] { "gems=80" }, "💎", "gems", 2),
        new CreatorShopReward("gems_170", "170 гемов", 45, new[] { "gems=170" }, "💎", "gems", 3),
        new CreatorShopReward("gems_360", "360 гемов", 85, new[] { "gems=360" }, "💎", "gems", 4),
        new CreatorShopReward("gems_950", "950 гемов", 185, new[] { "gems=950" }, "💎", "gems", 5),
        new CreatorShopReward("gems_2000", "2000 гемов", 335, new[] { "gems=2000" }, "💎", "gems", 6),
        new CreatorShopReward("gold_300", "300 монет", 15, new[] { "gold=300" }, "🪙", "gold", 1),
        new CreatorShopReward("gold_880", "880 монет", 30, new[] { "gold=880" }, "🪙", "gold", 2),
        new CreatorShopReward("gold_2040", "2040 монет", 55, new[] { "gold=2040" }, "🪙", "gold", 3),
        new CreatorShopReward("gold_4680", "4680 монет", 105, new[] { "gold=4680" }, "🪙", "gold", 4),
        new CreatorShopReward("sp_30", "30 очков силы", 15, new[] { "starpoints=30" }, "⭐", "power", 1),
        new CreatorShopReward("sp_80", "80 очков силы", 25, new[] { "starpoints=80" }, "⭐", "power", 2),
        new CreatorShopReward("sp_170", "170 очков силы", 45, new[] { "starpoints=170" }, "⭐", "power", 3),
        new CreatorShopReward("sp_360", "360 очков силы", 85, new[] { "starpoints=360" }, "⭐", "power", 4),
        new CreatorShopReward("sp_950", "950 очков силы", 185, new[] { "starpoints=950" }, "⭐", "power", 5),
        new CreatorShopReward("sp_1410", "1410 очков силы", 245, new[] { "starpoints=1410" }, "⭐", "power", 6),
        new CreatorShopReward("brawler_rare", "Редкий боец", 20, new[] { "brawler_random=rare" }, "🥊", "brawler", 1),
        new CreatorShopReward("brawler_superrare", "Сверх-редкий боец", 35, new[] { "brawler_random=superrare" }, "🥊", "brawler", 2),
        new CreatorShopReward("brawler_epic", "Эпический боец", 60, new[] { "brawler_random=epic" }, "🥊", "brawler", 3),
        new CreatorShopReward("brawler_mythic", "Мифический боец", 110, new[] { "brawler_random=mythic" }, "🥊", "brawler", 4),
        new CreatorShopReward("brawler_legendary", "Легендарный боец", 220, new[] { "brawler_random=legendary" }, "🥊", "brawler", 5),
        new CreatorShopReward("skin_rare", "Редкий скин", 15, new[] { "skin_random=rare" }, "🎨", "skin", 1),
        new CreatorShopReward("skin_superrare", "Сверх-редкий скин", 30, new[] { "skin_random=superrare" }, "🎨", "skin", 2),
        new CreatorShopReward("skin_epic", "Эпический скин", 55, new[] { "skin_random=epic" }, "🎨", "skin", 3),
        new CreatorShopReward("skin_legendary", "Легендарный скин", 95, new[] { "skin_random=legendary" }, "🎨", "skin", 4),
        new CreatorShopReward("box_small_5", "5 маленьких ящиков", 20, new[] { "box_small=5" }, "📦", "box", 1),
        new CreatorShopReward("box_big_3", "3 больших ящика", 35, new[] { "box_big=3" }, "📦", "box", 2),
        new CreatorShopReward("box_mega_1", "1 мега ящик", 30, new[] { "box_mega=1" }, "📦", "box", 3),
    };

    /// <summary>
    /// OrdinalIgnoreCase makes keys that differ only in letter case share one entry.
    /// </summary>
    private static readonly Dictionary<string, PaymentState> PaymentStates = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<long, CreatorApplicationRecord> CreatorApplications = new();
    private static readonly Dictionary<long, CreatorProfile> CreatorProfiles = new();
    private static readonly Dictionary<long, CreatorRewardRequest> CreatorRewardRequests = new();
    private static readonly Dictionary<long, CreatorUpgradeRequest> CreatorUpgradeRequests = new();
    /// <summary>
    /// Counters for the next application, reward request and upgrade request ids; each starts at 1
    /// and none is readonly.
    /// </summary>
    private static long NextCreatorApplicationId = 1;
    private static long NextCreatorRewardRequestId = 1;
    private static long NextCreatorUpgradeRequestId = 1;
    /// <summary>
    /// Keyed by a long, so each key holds at most one in-progress admin input at a time.
    /// </summary>
    private static readonly Dictionary<long, AdminInputState> AdminStates = new();
    private static readonly Dictionary<long, CreatorConversationState> CreatorConversations = new();

    /// <summary>
    /// The only public nested type here, so it is visible outside TelegramBot; JsonProperty makes
    /// Newtonsoft.Json include each property even under opt-in member serialization.
    /// </summary>
    public sealed class TelegramBindingRecord
    {
        [JsonProperty] public long TelegramId { get; set; }
        [JsonProperty] public string? TelegramUsername { get; set; }
        [JsonProperty] public long AccountId { get; set; }
        [JsonProperty] public string AccountName { get; set; }
        [JsonProperty] public string AccountTag { get; set; }
        [JsonProperty] public DateTime BoundAtUtc { get; set; }
        /// <summary>
        /// Nullable, so a binding can exist with no login time recorded.
        /// </summary>
        [JsonProperty] public DateTime? LastLoginAtUtc { get; set; }
    }

    /// <summary>
    /// Carries both an expiry time and a Consumed flag, so a token can stop being usable either by
    /// time passing or by being marked used.
    /// </summary>
    private sealed class PendingLinkRecord
    {
        [JsonProperty] public string Token { get; set; }
        [JsonProperty] public string Mode { get; set; }
        [JsonProperty] public long TelegramId { get; set; }
        [JsonProperty] public string? TelegramUsername { get; set; }
        [JsonProperty] public long AccountId { get; set; }
        [JsonProperty] public string AccountTag { get; set; }
        [JsonProperty] public DateTime CreatedAtUtc { get; set; }
        [JsonProperty] public DateTime ExpiresAtUtc { get; set; }
        [JsonProperty] public bool Consumed { get; set; }
    }

    /// <summary>
    /// Both pending id properties default to 0 until assigned, and Voucher stays null unless a
    /// draft is attached.
    /// </summary>
    private sealed class AdminInputState
    {
        public string Mode { get; set; }
        public VoucherDraft? Voucher { get; set; }
        public long PendingCreatorUserId { get; set; }
        public long PendingRewardRequestId { get; set; }
    }

    /// <summary>
    /// Rewards is get-only and initialised, so it is never null and entries are added to the same
    /// list; Code stays null until set.
    /// </summary>
    private sealed class VoucherDraft
    {
        public string? Code { get; set; }
        public List<string> Rewards { get; } = new();
    }

    /// <summary>
    /// TransactionId, PaymentUrl and QrCodeUrl are nullable, so a payment can be held before any of
    /// them is known; Status is a free string.
    /// </summary>
    private sealed class PaymentState
    {
        public string PaymentId { get; set; }
        public long UserId { get; set; }
        public string Tag { get; set; }
        public string ProductType { get; set; }
        public int Amount { get; set; }
        public decimal PriceRub { get; set; }
        public string? TransactionId { get; set; }
        public string Status { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public string? PaymentUrl { get; set; }
        public string? QrCodeUrl { get; set; }
    }

    /// <summary>
    /// Holds at most one draft of each kind, application, reward or upgrade, per conversation.
    /// </summary>
    private sealed class CreatorConversationState
    {
        public string Mode { get; set; }
        public CreatorApplicationRecord? DraftApplication { get; set; }
        public CreatorRewardRequest? DraftReward { get; set; }
        public CreatorUpgradeRequest? DraftUpgrade { get; set; }
    }

    private sealed class CreatorApplicationRecord
    {
        public long ApplicationId { get; set; }
        public long UserId { get; set; }
        public string? TelegramUsername { get; set; }
        public long AccountId { get; set; }
        public string AccountTag { get; set; }
        public string AccountName { get; set; }
        public string CreatorCode { get; set; }
        public string PlatformName { get; set; }
        public string PlatformUrl { get; set; }
        public string? Note { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? ReviewedAtUtc { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// Tier is explicitly initialised to Ordinary, which is also the enum's zero value;
    /// RewardApprovals and RewardRejections are plain int counters.
    /// </summary>
    private sealed class CreatorProfile
    {
        public long UserId { get; set; }
        public long AccountId { get; set; }
        public string AccountTag { get; set; }
        public string AccountName { get; set; }
        public string CreatorCode { get; set; }
        public string PlatformName { get; set; }
        public string PlatformUrl { get; set; }
        public CreatorTier Tier { get; set; } = CreatorTier.Ordinary;
        public int Elixirs { get; set; }
        public DateTime JoinedAtUtc { get; set; }
        public bool IsActive { get; set; }
        public int RewardApprovals { get; set; }
        public int RewardRejections { get; set; }
    }

    /// <summary>
    /// ReviewedByTelegramId is a non-nullable long that stays 0 until assigned, while ReviewedAtUtc
    /// uses null for the same unreviewed state.
    /// </summary>
    private sealed class CreatorRewardRequest
    {
        public long RequestId { get; set; }
        public long UserId { get; set; }
        public string CreatorCode { get; set; }
        public string AccountTag { get; set; }
        public string PlatformName { get; set; }
        public string VideoUrl { get; set; }
        public string? Comment { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? ReviewedAtUtc { get; set; }
        public long ReviewedByTelegramId { get; set; }
        public string Status { get; set; }
        public string Decision { get; set; }
    }

    /// <summary>
    /// CurrentTier holds a CreatorTier alongside the view and subscriber counts, which are ints
    /// with no range enforced by the type.
    /// </summary>
    private sealed class CreatorUpgradeRequest
    {
        public long RequestId { get; set; }
        public long UserId { get; set; }
        public string CreatorCode { get; set; }
        public string AccountTag { get; set; }
        public CreatorTier CurrentTier { get; set; }
        public int SubscribersCount { get; set; }
        public int AverageViews { get; set; }
        public int BestViews { get; set; }
        public string Reason { get; set; }
        public string AdditionalInfo { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? ReviewedAtUtc { get; set; }
        public long ReviewedByTelegramId { get; set; }
        public string Status { get; set; }
        public string Decision { get; set; }
    }

    /// <summary>
    /// Positional records give value equality and init-only properties, so catalog rows cannot be
    /// altered after construction.
    /// </summary>
    private sealed record ShopProduct(
        string Id,
        string Type,
        int Amount,
        decimal PriceRub,
        string Title);

    private sealed record CreatorShopReward(
        string Id,
        string Title,
        int ElixirCost,
        IReadOnlyList<string> VoucherRewards,
        string Icon,
        string Category,
        int Tier);

    /// <summary>
    /// Ordinary is 0 and SuperCreator is 1; if these are written as numbers, as Newtonsoft.Json
    /// does by default, reordering the members changes what stored values mean.
    /// </summary>
    private enum CreatorTier
    {
        Ordinary,
        SuperCreator,
    }

    /// <summary>
    /// Shared lower-case status strings; Status on the record classes is a plain string, so the
    /// type does not reject a value outside these three.
    /// </summary>
    private static class CreatorRecordStatus
    {
        public const string Pending = "pending";
        public const string Approved = "approved";
        public const string Rejected = "rejected";
    }
}
