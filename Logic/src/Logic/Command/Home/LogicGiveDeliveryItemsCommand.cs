/*
 * Applies every drop of every delivery unit, in list order, to the home mode's avatar and home;
 * each drop's Type picks one change, and types without a case are skipped.
 */
using Telrarix.Laser.Logic.Home;
using Telrarix.Laser.Logic.Home.Gatcha;

namespace Telrarix.Laser.Logic.Command.Home
{
    public class LogicGiveDeliveryItemsCommand : LogicCommand
    {
        public List<DeliveryUnit> DeliveryUnits = new();

        public void Execute(HomeMode homeMode)
        {
            var avatar = homeMode.Avatar;
            var home = homeMode.Home;

            // The units' own Type values play no part here.
            foreach (GatchaDrop drop in DeliveryUnits.SelectMany(unit => unit.Drops))
            {
                switch (drop.Type)
                {
                    case 1:
                        // Owned heroes and unlocks are not duplicated, so a repeated drop changes
                        // nothing.
                        if (!avatar.HasHero(drop.DataGlobalId))
                            avatar.Heroes.Add(drop.DataGlobalId);
                        break;
                    case 6:
                        // A hero with no entry starts from zero: a drop of 50 on a new id stores
                        // 50, and a second such drop makes 100.
                        avatar.PowerPoints[drop.DataGlobalId] = avatar.PowerPoints.GetValueOrDefault(drop.DataGlobalId) + drop.Count;
                        break;
                    case 7:
                        avatar.AddGold(drop.Count);
                        break;
                    case 8:
                        avatar.AddDiamonds(drop.Count);
                        break;
                    case 9:
                        // Skins are keyed by SkinGlobalId; every other case uses DataGlobalId or
                        // Count.
                        if (!home.UnlockedSkins.Contains(drop.SkinGlobalId))
                            home.UnlockedSkins.Add(drop.SkinGlobalId);
                        break;
                    case 10:
                        if (!home.UnlockedEmotes.Contains(drop.DataGlobalId))
                            home.UnlockedEmotes.Add(drop.DataGlobalId);
                        break;
                    case 12:
                        avatar.AddStarPoints(drop.Count);
                        break;
                }
            }
        }
    }
}
