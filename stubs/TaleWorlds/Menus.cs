// Stand-in for the game Mount & Blade II: Bannerlord: game menus, the player's encounter and battle, the game's own
// HideoutCampaignBehavior and the game's helpers (TaleWorlds.CampaignSystem.GameMenus, Encounters, MapEvents,
// CampaignBehaviors and Helpers).
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.GameMenus
{
    public class MenuCallbackArgs
    {
        /// <summary>
        /// The game's MenuCallbackArgs also carries IsEnabled, Tooltip and the MenuContext, which
        /// this stub lacks, so a condition here can only return true or false.
        /// </summary>
        public GameMenuOption.LeaveType optionLeaveType;
    }

    public record GameMenuOption(string Id, string Text, GameMenuOption.OnConditionDelegate OnCondition, GameMenuOption.OnConsequenceDelegate OnConsequence)
    {
        public delegate bool OnConditionDelegate(MenuCallbackArgs args);

        public delegate void OnConsequenceDelegate(MenuCallbackArgs args);

        public enum LeaveType
        {
            Default,
            HostileAction
        }

        public override string ToString() => new TextObject(Text).ToString();
    }
}

namespace TaleWorlds.CampaignSystem.MapEvents
{
    public class MapEvent
    {
        public MBList<MobileParty> DefenderParties { get; set; }

        public bool IsPlayerSimulation { get; set; }
    }
}

namespace TaleWorlds.CampaignSystem.Encounters
{
    public static class PlayerEncounter
    {
        public static MapEvent Battle { get; internal set; }

        public static void Init() => Battle = MobileParty.MainParty.MapEvent;

        // A battle of the main party against the parties of the settlement it is in.
        public static void StartBattle() => Battle = MobileParty.MainParty.MapEvent = new MapEvent { DefenderParties = new MBList<MobileParty>(Settlement.CurrentSettlement.Parties.Where(party => !party.IsMainParty)) };

        /// <summary>
        /// This does nothing in this stub, whereas in the game it moves the player's encounter on
        /// to its next state.
        /// </summary>
        public static void Update() { }
    }
}

namespace TaleWorlds.CampaignSystem.CampaignBehaviors
{
    public class HideoutCampaignBehavior : CampaignBehaviorBase
    {
        private int CanAttackHideoutStart = 23;

        private int CanAttackHideoutEnd = 2;

        public override void RegisterEvents()
        {
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, starter => starter.AddGameMenuOption("hideout_place", "attack", "Attack", game_menu_attack_hideout_parties_on_condition, args => PlayerEncounter.StartBattle()));
        }

        public override void SyncData(IDataStore dataStore) { }

        private bool IsHideoutAttackableNow()
        {
            int hour = CampaignTime.Now.CurrentHourInDay;
            return CanAttackHideoutStart < CanAttackHideoutEnd ? hour >= CanAttackHideoutStart && hour < CanAttackHideoutEnd : hour >= CanAttackHideoutStart || hour < CanAttackHideoutEnd;
        }

        private bool game_menu_attack_hideout_parties_on_condition(MenuCallbackArgs args)
        {
            args.optionLeaveType = GameMenuOption.LeaveType.HostileAction;
            Settlement settlement = Settlement.CurrentSettlement;
            return settlement.MapFaction != PartyBase.MainParty.MapFaction && settlement.Parties.Any(party => party.IsBandit) && settlement.Hideout.NextPossibleAttackTime.IsPast && IsHideoutAttackableNow() && !Hero.MainHero.IsWounded;
        }

        private void SetCleanHideoutRelations(Settlement hideout)
        {
            foreach (Hero notable in Settlement.All.Where(settlement => settlement.Position2D.DistanceSquared(hideout.Position2D) <= 1600f).SelectMany(settlement => settlement.Notables))
            {
                ChangeRelationAction.ApplyPlayerRelation(notable, 2);
            }
        }
    }
}

namespace Helpers
{
    public static class MobilePartyHelper
    {
        // The game's own choice: the player first when included, then the strongest by level.
        public static TroopRoster GetStrongestAndPriorTroops(FlattenedTroopRoster roster, int maxTroopCount, bool includePlayer)
        {
            TroopRoster troopRoster = TroopRoster.CreateDummyTroopRoster();
            List<CharacterObject> troops = roster.Select(element => element.Troop).OrderByDescending(troop => troop.Level).ToList();
            if (troops.Remove(CharacterObject.PlayerCharacter) && includePlayer)
            {
                troopRoster.AddToCounts(CharacterObject.PlayerCharacter, 1);
                maxTroopCount--;
            }
            troops.Take(maxTroopCount).ToList().ForEach(troop => troopRoster.AddToCounts(troop, 1));
            return troopRoster;
        }
    }

    public static class SettlementHelper
    {
        // Nearest to the given point, or to the main party when none is given.
        public static Settlement FindNearestSettlement(System.Func<Settlement, bool> condition, IMapPoint toMapPoint = null)
        {
            return Settlement.All.Where(condition).OrderBy(settlement => settlement.Position2D.DistanceSquared((toMapPoint ?? MobileParty.MainParty).Position2D)).FirstOrDefault();
        }

        public static Settlement FindNearestTown(System.Func<Settlement, bool> condition = null, IMapPoint toMapPoint = null) => FindNearestSettlement(settlement => settlement.IsTown && (condition == null || condition(settlement)), toMapPoint);

        public static Settlement FindNearestHideout(System.Func<Settlement, bool> condition = null, IMapPoint toMapPoint = null) => FindNearestSettlement(settlement => settlement.IsHideout && (condition == null || condition(settlement)), toMapPoint);
    }

    public static class MenuHelper
    {
        // The player orders the attack: the troops are sent and the player stays out of it.
        public static void EncounterOrderAttackConsequence(MenuCallbackArgs args) => PlayerEncounter.Battle.IsPlayerSimulation = true;
    }
}
