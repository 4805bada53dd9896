/*
 * Redeems voucher codes stored in a JSON file. A code is matched without regard to case, each
 * account may use it once, and its items become delivery units on a LogicGiveDeliveryItemsCommand
 * that is executed against the player's home. Items use either a numeric ID table or a RewardType
 * keyword for boxes, random brawlers or random skins. Every skin grant passes one chain of
 * eligibility checks and may queue the skin's brawler first. The whole load, check, execute and
 * save sequence runs under one lock.
 */
using Newtonsoft.Json;
using Telrarix.Laser.Logic.Command.Home;
using Telrarix.Laser.Logic.Home;
using Telrarix.Laser.Logic.Home.Gatcha;
using Telrarix.Laser.Logic.Data;
using Telrarix.Laser.Logic.Data.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telrarix.Laser.Logic.Util
{
    public static class VoucherManager
    {
        /// <summary>
        /// Guards the read-modify-write of the voucher file, so two redemptions in this process
        /// cannot both load the same WhoUsed list and overwrite each other's save.
        /// </summary>
        private static readonly object SyncRoot = new();

        /// <summary>
        /// One entry of the vouchers file; WhoUsed holds the account ids that have redeemed the
        /// code and grows with each successful redemption.
        /// </summary>
        public sealed class VoucherDefinition
        {
            [JsonProperty] public string Voucher { get; set; }
            [JsonProperty] public List<VoucherItemDefinition> Items { get; set; } = new();
            [JsonProperty] public List<long> WhoUsed { get; set; } = new();
        }

        /// <summary>
        /// One reward line. A non-blank RewardType selects the keyword path and ID is then ignored;
        /// BrawlerID and SkinID default to -1 and are read only by the numeric IDs that need them.
        /// </summary>
        public sealed class VoucherItemDefinition
        {
            [JsonProperty] public int ID { get; set; }
            [JsonProperty] public string RewardType { get; set; }
            [JsonProperty] public string RewardData { get; set; }
            [JsonProperty] public int Multiplier { get; set; } = 1;
            [JsonProperty] public int BrawlerID { get; set; } = -1;
            [JsonProperty] public int SkinID { get; set; } = -1;
        }

        /// <summary>
        /// Returns true only after the command has run and the use has been saved. On false, reason
        /// holds a short code and nothing is executed or written, though command may already hold
        /// units when the voucher is reported empty.
        /// </summary>
        public static bool TryRedeemVoucher(HomeMode homeMode, string voucherCode, out LogicGiveDeliveryItemsCommand command, out string reason)
        {
            command = null;
            reason = null;

            if (homeMode?.Avatar == null)
            {
                reason = "home-mode-missing";
                return false;
            }

            lock (SyncRoot)
            {
                var vouchers = LoadVouchers();
                var voucher = vouchers.FirstOrDefault(v => string.Equals(v.Voucher, voucherCode, StringComparison.OrdinalIgnoreCase));
                if (voucher == null)
                {
                    reason = "voucher-not-found";
                    return false;
                }

                // Use is tracked per account id, so accounts that have not used the code can still
                // redeem it.
                if (voucher.WhoUsed.Contains(homeMode.Avatar.AccountId))
                {
                    reason = "voucher-already-used";
                    return false;
                }

                command = new LogicGiveDeliveryItemsCommand();

                // An item whose reward cannot be built returns false and is skipped silently; the
                // voucher fails as a whole only when no item produced any unit.
                foreach (var item in voucher.Items ?? Enumerable.Empty<VoucherItemDefinition>())
                {
                    TryAppendVoucherReward(homeMode, command, item);
                }

                if (command.DeliveryUnits.Count == 0)
                {
                    reason = "voucher-empty";
                    return false;
                }

                // Executed before the use is recorded: if execution throws, WhoUsed is not updated
                // and the file is not rewritten.
                command.Execute(homeMode);

                voucher.WhoUsed.Add(homeMode.Avatar.AccountId);
                // The marker uses the lowercased code, so any casing of one code maps to a single
                // OffersClaimed entry, which is added only once.
                var claimedEntry = "voucher:" + voucherCode.ToLowerInvariant();
                if (!homeMode.Home.OffersClaimed.Contains(claimedEntry))
                {
                    homeMode.Home.OffersClaimed.Add(claimedEntry);
                }

                SaveVouchers(vouchers);
                return true;
            }
        }

        /// <summary>
        /// Reports whether the item was recognised and filled; an unknown ID falls to default and
        /// adds nothing.
        /// </summary>
        private static bool TryAppendVoucherReward(HomeMode homeMode, LogicGiveDeliveryItemsCommand command, VoucherItemDefinition item)
        {
            if (!string.IsNullOrWhiteSpace(item.RewardType))
            {
                return TryAppendCustomVoucherReward(homeMode, command, item);
            }

            // Zero or negative multipliers become 1, so every recognised item gets at least one
            // attempt.
            var multiplier = Math.Max(1, item.Multiplier);
            switch (item.ID)
            {
                case 0:
                case 6:
                case 10:
                case 14:
                {
                    // IDs 0 and 6 give box type 10, ID 10 gives 11 and ID 14 gives 12. For
                    // example, ID 10 with Multiplier 3 adds three type-11 units, each filled by
                    // SimulateGatcha.
                    var gatchaType = item.ID == 0 || item.ID == 6 ? 10 : (item.ID == 10 ? 11 : 12);
                    for (var i = 0; i < multiplier; i++)
                    {
                        var boxUnit = new DeliveryUnit(gatchaType);
                        homeMode.SimulateGatcha(boxUnit);
                        command.DeliveryUnits.Add(boxUnit);
                    }
                    return true;
                }

                case 1:
                {
                    return AddDrop(command, 100, new GatchaDrop(7)
                    {
                        Count = multiplier
                    });
                }

                // Multiplier is ignored here; BrawlerID becomes a character global id, and that
                // hero is granted only if the player lacks it.
                case 3:
                {
                    var brawlerGlobalId = GlobalId.CreateGlobalId(16, item.BrawlerID);
                    return TryAddSpecificBrawler(homeMode, command, brawlerGlobalId);
                }

                case 4:
                case 24:
                {
                    return TryAddSpecificSkin(homeMode, command, item.SkinID, multiplier);
                }

                case 8:
                {
                    return AddDrop(command, 100, new GatchaDrop(6)
                    {
                        Count = multiplier,
                        DataGlobalId = GlobalId.CreateGlobalId(16, item.BrawlerID)
                    });
                }

                case 16:
                {
                    return AddDrop(command, 100, new GatchaDrop(8)
                    {
                        Count = multiplier
                    });
                }

                case 17:
                {
                    return AddDrop(command, 100, new GatchaDrop(12)
                    {
                        Count = multiplier
                    });
                }

                case 19:
                {
                    return AddDrop(command, 100, new GatchaDrop(10)
                    {
                        Count = multiplier,
                        DataGlobalId = GlobalId.CreateGlobalId(52, item.SkinID)
                    });
                }

                default:
                    return false;
            }
        }

        /// <summary>
        /// Extended voucher rewards. RewardType selector:
        /// "box_small" / "box_big" / "box_mega"       -> gacha boxes of type 10/11/12
        /// "brawler_random"                            -> random un-owned brawler filtered by rarity (RewardData)
        /// "skin_random"                               -> random un-owned skin filtered by rarity (RewardData),
        ///                                                preferring brawlers the player owns
        /// </summary>
        private static bool TryAppendCustomVoucherReward(HomeMode homeMode, LogicGiveDeliveryItemsCommand command, VoucherItemDefinition item)
        {
            // Same clamping as the numeric path, but only the box keywords use it; the random
            // brawler and skin keywords grant one reward each.
            var multiplier = Math.Max(1, item.Multiplier);

            // Keywords are trimmed and lowercased, so " Box_Big " selects the type-11 box, and an
            // unknown keyword returns false.
            switch (item.RewardType.Trim().ToLowerInvariant())
            {
                case "box_small":
                    return AddBoxRewards(homeMode, command, 10, multiplier);
                case "box_big":
                    return AddBoxRewards(homeMode, command, 11, multiplier);
                case "box_mega":
                    return AddBoxRewards(homeMode, command, 12, multiplier);

                case "brawler_random":
                    return TryAddRandomBrawler(homeMode, command, item.RewardData);

                case "skin_random":
                    return TryAddRandomSkin(homeMode, command, item.RewardData);

                default:
                    return false;
            }
        }

        private static bool AddBoxRewards(HomeMode homeMode, LogicGiveDeliveryItemsCommand command, int gatchaType, int count)
        {
            for (var i = 0; i < count; i++)
            {
                var boxUnit = new DeliveryUnit(gatchaType);
                homeMode.SimulateGatcha(boxUnit);
                command.DeliveryUnits.Add(boxUnit);
            }
            return true;
        }

        private static bool TryAddRandomBrawler(HomeMode homeMode, LogicGiveDeliveryItemsCommand command, string rarityRaw)
        {
            var rarity = NormalizeRarity(rarityRaw);

            // Build pool: all heroes with unlock card matching rarity, that player doesn't own.
            var candidates = DataTables.Get(DataType.Character).GetDatas()
                .OfType<CharacterData>()
                .Where(x => x.IsHero() && !x.Disabled)
                .Where(x => !homeMode.Avatar.HasHero(x.GetGlobalId()))
                .Where(x =>
                {
                    var card = DataTables.Get(DataType.Card).GetData<CardData>(x.Name + "_unlock");
                    // Both the card's rarity and the request go through NormalizeRarity, so an
                    // alias in RewardData compares equal to the card's value.
                    return card != null && string.Equals(NormalizeRarity(card.Rarity), rarity, StringComparison.Ordinal);
                })
                .ToList();

            if (candidates.Count == 0)
                return false;

            var chosen = candidates[Random.Shared.Next(candidates.Count)];
            return TryAddSpecificBrawler(homeMode, command, chosen.GetGlobalId());
        }

        private static bool TryAddRandomSkin(HomeMode homeMode, LogicGiveDeliveryItemsCommand command, string rarityRaw)
        {
            // MapSkinRarity never yields "mythic", so a mythic request finds no candidates and
            // returns false.
            var rarity = NormalizeRarity(rarityRaw);

            // Prefer skins whose base brawler is already owned; otherwise allow any unowned skin of that rarity
            // (the brawler is then added alongside the skin).
            var candidates = DataTables.Get(DataType.Skin).GetDatas()
                .OfType<SkinData>()
                .Where(x => IsVoucherSkinCandidate(homeMode, x, requireOwnedHero: false))
                .Where(x => string.Equals(MapSkinRarity(x), rarity, StringComparison.Ordinal))
                .ToList();

            if (candidates.Count == 0)
                return false;

            var ownedHeroCandidates = candidates
                .Where(x => TryGetSkinCharacter(x, out var character) && homeMode.Avatar.HasHero(character.GetGlobalId()))
                .ToList();

            var pool = ownedHeroCandidates.Count > 0 ? ownedHeroCandidates : candidates;
            var chosen = pool[Random.Shared.Next(pool.Count)];
            return TryAddSkinReward(homeMode, command, chosen);
        }

        /// <summary>
        /// Grants one unlock drop of type 1 for an enabled hero the player lacks. An owned hero, or
        /// one without an _unlock card, returns false.
        /// </summary>
        private static bool TryAddSpecificBrawler(HomeMode homeMode, LogicGiveDeliveryItemsCommand command, int characterGlobalId)
        {
            var character = DataTables.Get(DataType.Character).GetDataByGlobalId<CharacterData>(characterGlobalId);
            if (character == null || !character.IsHero() || character.Disabled)
                return false;

            if (homeMode.Avatar.HasHero(character.GetGlobalId()))
                return false;

            var card = DataTables.Get(DataType.Card).GetData<CardData>(character.Name + "_unlock");
            if (card == null)
                return false;

            return AddDrop(command, 100, new GatchaDrop(1)
            {
                Count = 1,
                DataGlobalId = character.GetGlobalId()
            });
        }

        private static bool TryAddSpecificSkin(HomeMode homeMode, LogicGiveDeliveryItemsCommand command, int skinId, int count)
        {
            var skin = DataTables.Get(DataType.Skin).GetDataByGlobalId<SkinData>(skinId);
            if (skin == null)
            {
                // Fallback: treat skinId as a local id within the skin table (29).
                skin = DataTables.Get(DataType.Skin).GetDataByGlobalId<SkinData>(GlobalId.CreateGlobalId(29, skinId));
            }

            if (skin == null)
                return false;

            // After the first skin drop, the next call finds the same skin already in the command
            // and fails, so this loop adds at most one drop whatever count is.
            var added = false;
            for (var i = 0; i < count; i++)
            {
                if (!TryAddSkinReward(homeMode, command, skin))
                    break;

                added = true;
            }

            return added;
        }

        /// <summary>
        /// Checks run in order: eligibility, a resolvable hero, no identical skin already in this
        /// command, then the hero itself.
        /// </summary>
        private static bool TryAddSkinReward(HomeMode homeMode, LogicGiveDeliveryItemsCommand command, SkinData skin)
        {
            if (!IsVoucherSkinCandidate(homeMode, skin, requireOwnedHero: false))
                return false;

            if (!TryGetSkinCharacter(skin, out var skinCharacter))
                return false;

            if (command.DeliveryUnits.Any(u => u.Drops.Any(d => d.SkinGlobalId == skin.GetGlobalId())))
                return false;

            // If the player lacks the hero, its unlock drop is queued before the skin drop; if the
            // hero cannot be granted, the skin is refused too.
            if (!homeMode.Avatar.HasHero(skinCharacter.GetGlobalId()) && !TryAddSpecificBrawler(homeMode, command, skinCharacter.GetGlobalId()))
                return false;

            return AddDrop(command, 100, new GatchaDrop(9)
            {
                Count = 1,
                SkinGlobalId = skin.GetGlobalId()
            });
        }

        /// <summary>
        /// Rejects skins that are unnamed, default, Silver or Gold variants, three named skins,
        /// free skins, skins the home already unlocked, or skins without a resolvable hero.
        /// </summary>
        private static bool IsVoucherSkinCandidate(HomeMode homeMode, SkinData skin, bool requireOwnedHero)
        {
            if (skin == null || string.IsNullOrWhiteSpace(skin.Name))
                return false;

            if (skin.Name.EndsWith("Default", StringComparison.OrdinalIgnoreCase))
                return false;

            if (skin.Name.EndsWith("Silver", StringComparison.OrdinalIgnoreCase) ||
                skin.Name.EndsWith("Gold", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (skin.Name == "RocketGirlRanger" || skin.Name == "PowerLevelerKnight" || skin.Name == "BlowerTrader")
                return false;

            // A skin counts as free when it costs no gems and at most one legendary trophy;
            // CostGems 0 with CostLegendaryTrophies 1 is excluded, but CostLegendaryTrophies 2
            // passes.
            if (skin.CostGems <= 0 && skin.CostLegendaryTrophies <= 1)
                return false;

            if (homeMode.Home.UnlockedSkins.Contains(skin.GetGlobalId()))
                return false;

            if (!TryGetSkinCharacter(skin, out var character))
                return false;

            return !requireOwnedHero || homeMode.Avatar.HasHero(character.GetGlobalId());
        }

        /// <summary>
        /// Follows skin.Conf to its SkinConf row, then that row's Character name to the character
        /// table. The out value is set whenever a character row is found, but true is returned only
        /// for an enabled hero.
        /// </summary>
        private static bool TryGetSkinCharacter(SkinData skin, out CharacterData character)
        {
            character = null;
            if (skin == null || string.IsNullOrWhiteSpace(skin.Conf))
                return false;

            var skinConf = DataTables.Get(DataType.SkinConf).GetData<SkinConfData>(skin.Conf);
            if (skinConf == null || string.IsNullOrWhiteSpace(skinConf.Character))
                return false;

            character = DataTables.Get(DataType.Character).GetData<CharacterData>(skinConf.Character);
            return character != null && character.IsHero() && !character.Disabled;
        }

        /// <summary>
        /// Normalize common rarity aliases to the canonical DataTable names:
        /// rare, superrare, epic, mythic, legendary.
        /// </summary>
        private static string NormalizeRarity(string value)
        {
            // Lowercases and removes hyphens, underscores and spaces, so "Super-Rare" and "super
            // rare" both become superrare. Null becomes empty, and unmatched keys pass through in
            // this stripped form.
            var key = (value ?? string.Empty).Trim().ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
            return key switch
            {
                "rare" or "редкий" => "rare",
                "superrare" or "superraree" or "сверхредкий" => "superrare",
                "epic" or "эпический" => "epic",
                "mythic" or "мифический" => "mythic",
                "legendary" or "легендарный" => "legendary",
                _ => key,
            };
        }

        /// <summary>
        /// Map SkinData gem cost to rarity names.
        /// </summary>
        private static string MapSkinRarity(SkinData skin)
        {
            // Thresholds are checked from the highest down: 149 gems is epic and 148 superrare,
            // and anything below 79 is rare.
            var gems = skin.CostGems;
            if (gems >= 299) return "legendary";
            if (gems >= 149) return "epic";
            if (gems >= 79) return "superrare";
            return "rare";
        }

        /// <summary>
        /// Wraps each drop in its own DeliveryUnit.
        /// </summary>
        private static bool AddDrop(LogicGiveDeliveryItemsCommand command, int deliveryType, GatchaDrop drop)
        {
            // Always returns true, so a true result from its callers just means a unit was queued.
            var unit = new DeliveryUnit(deliveryType);
            unit.AddDrop(drop);
            command.DeliveryUnits.Add(unit);
            return true;
        }

        /// <summary>
        /// A missing file, or one holding JSON null, gives an empty list, so every code is then
        /// reported voucher-not-found.
        /// </summary>
        private static List<VoucherDefinition> LoadVouchers()
        {
            var path = LogicHelperConfig.vouchersPath;
            if (!File.Exists(path))
                return new List<VoucherDefinition>();

            var json = File.ReadAllText(path);
            return JsonConvert.DeserializeObject<List<VoucherDefinition>>(json) ?? new List<VoucherDefinition>();
        }

        private static void SaveVouchers(List<VoucherDefinition> vouchers)
        {
            var path = LogicHelperConfig.vouchersPath;
            // Creates the parent directory when the path has one, then replaces the whole file
            // with indented JSON of the full list.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(path, JsonConvert.SerializeObject(vouchers, Formatting.Indented));
        }
    }
}
