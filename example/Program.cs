// The start: does the game's part (load the module from its SubModule.xml, build a small world, start a campaign at
// noon, let time pass) and prints what the game would show.
using System;
using System.IO;
using System.Linq;
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.MountAndBlade;

namespace HideoutPlus.Example
{
    public static class Program
    {
        public static void Main()
        {
            // Must come before Start, because Start calls OnGameStart only on the submodules
            // already loaded into Module.SubModules.
            Module.Load(Path.Combine(AppContext.BaseDirectory, "SubModule.xml"));
            World world = new World();
            world.Campaign.Start();
            Console.WriteLine($"Behaviours: {string.Join(", ", world.Campaign.GameStarter.CampaignBehaviors.Select(behavior => behavior.GetType().Name))}");

            var model = world.Campaign.Models.BanditDensityModel;
            int maxTroopCount = model.GetPlayerMaximumTroopCountForHideoutMission(world.MainParty);
            Console.WriteLine($"Hideout mission: at most {maxTroopCount} troops of the player, at least {model.NumberOfMinimumBanditTroopsInHideoutMission} bandits");
            // The player takes one place and the highest levels fill the rest: with a limit of 10
            // that is the player, the 4 Knights, Ira and 4 Footmen.
            Console.WriteLine($"Troops chosen: {MobilePartyHelper.GetStrongestAndPriorTroops(world.MainParty.MemberRoster.ToFlattenedRoster(), maxTroopCount, true)}");

            // The menu conditions and StartBattle read Settlement.CurrentSettlement, so the party
            // enters the hideout before any option is tested or run.
            EnterSettlementAction.ApplyForParty(world.MainParty, world.Hideout);
            Console.WriteLine($"At {world.Hideout} at {CampaignTime.Now.CurrentHourInDay}:00, menu hideout_place:");
            foreach (GameMenuOption option in world.Campaign.GameStarter.GameMenuOptions["hideout_place"])
            {
                // At 12:00 the game's own attack option shows disabled, because its window is hour
                // >= 23 || hour < 2.
                Console.WriteLine($"  {option.Id} \"{option}\": {(option.OnCondition(new MenuCallbackArgs()) ? "available" : "disabled")}");
            }
            // Single throws unless exactly one option has this id, and its consequence must set
            // PlayerEncounter.Battle, which the next line reads.
            world.Campaign.GameStarter.GameMenuOptions["hideout_place"].Single(option => option.Id == "str_order_attack").OnConsequence(new MenuCallbackArgs());
            Console.WriteLine($"Battle: {world.MainParty} against {string.Join(", ", PlayerEncounter.Battle.DefenderParties)}, troops sent without the player: {PlayerEncounter.Battle.IsPlayerSimulation}");
            PrintRelations(world, world.Player);
            LeaveSettlementAction.ApplyForParty(world.MainParty);

            // Starting from 12:00, the step for hour 12 reaches 24:00, where CurrentHourInDay is 0
            // and the daily tick fires once.
            for (int hour = 1; hour <= 24; hour++)
            {
                world.Campaign.PassHours(1);
                // World holds the lord in place, so this waits until something points
                // TargetSettlement at the hideout; a lord already in a settlement is skipped.
                if (world.Lord.TargetSettlement != world.Hideout || world.Lord.CurrentSettlement != null) continue;
                Console.WriteLine($"Hour {hour}: {world.Lord} heads for {world.Hideout}");
                EnterSettlementAction.ApplyForParty(world.Lord, world.Hideout);
                MobileParty bandits = world.Lord.TargetParty;
                Console.WriteLine($"{world.Lord} engages {bandits}: {bandits.MemberRoster}; items: {string.Join(", ", bandits.Party.ItemRoster.Select(item => $"{item.Item} x{item.Amount}"))}");
                Console.WriteLine($"Parties left in {world.Hideout}: {world.Hideout.Parties.Count}");
                // No fight is run: the engaged party is simply removed.
                bandits.RemoveParty();
                PrintRelations(world, world.Lord.LeaderHero);
            }
        }

        /// <summary>
        /// GetRelation gives 0 for a hero whose relation was never set.
        /// </summary>
        private static void PrintRelations(World world, Hero hero)
        {
            Console.WriteLine($"Relations of {hero}: {string.Join(", ", world.Town.Notables.Select(notable => $"{notable} {hero.GetRelation(notable)}"))}");
        }
    }
}
