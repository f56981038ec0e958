// Stand-in for the game Mount & Blade II: Bannerlord: parties, rosters, settlements and the actions on them
// (TaleWorlds.CampaignSystem.Party, Roster, Settlements, Actions) as plain objects.
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;

namespace TaleWorlds.CampaignSystem.Party
{
    public enum AiBehavior
    {
        None,
        Hold,
        GoToSettlement,
        GoToPoint,
        PatrolAroundPoint,
        EngageParty
    }

    public class PartyTemplateObject { }

    public class MobileParty : IMapPoint
    {
        public MobileParty()
        {
            Party = new PartyBase { MobileParty = this };
            Ai = new MobilePartyAi(this);
            All.Add(this);
        }

        public static MBList<MobileParty> All { get; } = new MBList<MobileParty>();

        public static MobileParty MainParty { get; set; }

        public bool IsMainParty => this == MainParty;

        public string Name { get; set; }

        public PartyBase Party { get; }

        public MobilePartyAi Ai { get; }

        public TroopRoster MemberRoster => Party.MemberRoster;

        public Clan ActualClan { get; set; }

        public Hero LeaderHero { get; set; }

        public bool IsLordParty { get; set; }

        public bool IsBandit { get; set; }

        public bool IsBanditBossParty { get; set; }

        public bool IsReady { get; set; } = true;

        public Army Army { get; set; }

        public MapEvent MapEvent { get; set; }

        public Vec2 Position2D { get; set; }

        public Settlement CurrentSettlement { get; set; }

        public Settlement LastVisitedSettlement { get; set; }

        public Settlement HomeSettlement { get; set; }

        public Settlement TargetSettlement { get; set; }

        public MobileParty TargetParty { get; set; }

        public AiBehavior DefaultBehavior { get; set; }

        public AiBehavior ShortTermBehavior { get; set; }

        /// <summary>
        /// Only the position is stored here and the template is ignored, whereas the game also
        /// builds the party's troops from the template.
        /// </summary>
        public void InitializeMobilePartyAtPosition(PartyTemplateObject pt, Vec2 position) => Position2D = position;

        public void RemoveParty()
        {
            CurrentSettlement?.Parties.Remove(this);
            All.Remove(this);
            CampaignEvents.OnPartyRemovedEvent.Invoke(removed => removed(Party));
        }

        public override string ToString() => Name;
    }

    public class PartyBase
    {
        public static PartyBase MainParty => MobileParty.MainParty.Party;

        public MobileParty MobileParty { get; set; }

        public TroopRoster MemberRoster { get; } = new TroopRoster();

        public ItemRoster ItemRoster { get; } = new ItemRoster();

        public IFaction MapFaction => MobileParty.ActualClan.MapFaction;

        public void AddMembers(TroopRoster roster) => MemberRoster.Add(roster);
    }

    public class MobilePartyAi
    {
        private readonly MobileParty _party;

        public MobilePartyAi(MobileParty party)
        {
            _party = party;
        }

        public void SetMoveGoToSettlement(Settlement settlement) => SetMove(AiBehavior.GoToSettlement, AiBehavior.GoToSettlement, settlement);

        public void SetMovePatrolAroundSettlement(Settlement settlement) => SetMove(AiBehavior.PatrolAroundPoint, AiBehavior.GoToPoint, settlement);

        /// <summary>
        /// The point is ignored and no target position is kept, unlike the game, which sends the
        /// party to patrol around that point.
        /// </summary>
        public void SetMovePatrolAroundPoint(Vec2 point) => SetMove(AiBehavior.PatrolAroundPoint, AiBehavior.GoToPoint);

        public void SetMoveEngageParty(MobileParty party) => SetMove(AiBehavior.EngageParty, AiBehavior.EngageParty, null, party);

        public void SetMoveModeHold() => SetMove(AiBehavior.Hold, AiBehavior.Hold);

        /// <summary>
        /// Empty in this stub, whereas the game turns off the party's AI so it stops choosing its
        /// own moves.
        /// </summary>
        public void DisableAi() { }

        /// <summary>
        /// Empty in this stub, so the flag has no effect, unlike the game, where it stops the AI
        /// from taking new decisions.
        /// </summary>
        public void SetDoNotMakeNewDecisions(bool doNotMakeNewDecisions) { }

        private void SetMove(AiBehavior defaultBehavior, AiBehavior shortTermBehavior, Settlement settlement = null, MobileParty party = null)
        {
            _party.DefaultBehavior = defaultBehavior;
            _party.ShortTermBehavior = shortTermBehavior;
            _party.TargetSettlement = settlement;
            _party.TargetParty = party;
        }
    }
}

namespace TaleWorlds.CampaignSystem.Party.PartyComponents
{
    public static class BanditPartyComponent
    {
        public static MobileParty CreateBanditParty(string stringId, Clan clan, Hideout hideout, bool isBossParty)
        {
            return new MobileParty { Name = stringId, ActualClan = clan, HomeSettlement = hideout.Settlement, IsBandit = true, IsBanditBossParty = isBossParty };
        }
    }
}

namespace TaleWorlds.CampaignSystem.Roster
{
    public struct TroopRosterElement
    {
        public CharacterObject Character { get; set; }

        public int Number { get; set; }

        public int WoundedNumber { get; set; }
    }

    public record FlattenedTroopRosterElement(CharacterObject Troop);

    public class FlattenedTroopRoster : List<FlattenedTroopRosterElement> { }

    public class TroopRoster
    {
        private readonly MBList<TroopRosterElement> _troops = new MBList<TroopRosterElement>();

        public static TroopRoster CreateDummyTroopRoster() => new TroopRoster();

        public int TotalManCount => _troops.Sum(troop => troop.Number);

        public int TotalHealthyCount => _troops.Sum(troop => troop.Number - troop.WoundedNumber);

        public MBList<TroopRosterElement> GetTroopRoster() => new MBList<TroopRosterElement>(_troops);

        public void AddToCounts(CharacterObject character, int count)
        {
            int index = _troops.FindIndex(troop => troop.Character == character);
            TroopRosterElement element = index < 0 ? new TroopRosterElement { Character = character } : _troops[index];
            element.Number += count;
            if (index < 0) _troops.Add(element);
            else if (element.Number > 0) _troops[index] = element;
            else _troops.RemoveAt(index);
        }

        public void Add(TroopRoster roster) => roster._troops.ForEach(troop => AddToCounts(troop.Character, troop.Number));

        public TroopRoster CloneRosterData()
        {
            TroopRoster clone = new TroopRoster();
            clone.Add(this);
            return clone;
        }

        public FlattenedTroopRoster ToFlattenedRoster()
        {
            FlattenedTroopRoster flattened = new FlattenedTroopRoster();
            flattened.AddRange(_troops.SelectMany(troop => Enumerable.Repeat(new FlattenedTroopRosterElement(troop.Character), troop.Number)));
            return flattened;
        }

        public override string ToString() => string.Join(", ", _troops.Select(troop => troop.Character + " x" + troop.Number));
    }

    public record ItemRosterElement(string Item, int Amount);

    public class ItemRoster : List<ItemRosterElement>
    {
        public void Add(IEnumerable<ItemRosterElement> rosterElementList) => AddRange(rosterElementList);
    }
}

namespace TaleWorlds.CampaignSystem.Settlements
{
    public class Settlement : IMapPoint
    {
        public Settlement()
        {
            All.Add(this);
        }

        public static MBList<Settlement> All { get; } = new MBList<Settlement>();

        public static Settlement CurrentSettlement => MobileParty.MainParty.CurrentSettlement;

        public string Name { get; set; }

        public Clan OwnerClan { get; set; }

        public IFaction MapFaction => OwnerClan.MapFaction;

        public Vec2 Position2D { get; set; }

        /// <summary>
        /// Here the gate is the settlement's own position, whereas in the game a settlement's gate
        /// has a separate position.
        /// </summary>
        public Vec2 GatePosition => Position2D;

        public Town Town { get; set; }

        public Hideout Hideout { get; set; }

        public bool IsTown => Town?.IsCastle == false;

        public bool IsCastle => Town?.IsCastle == true;

        public bool IsHideout => Hideout != null;

        public bool IsVisible { get; set; }

        public MBList<MobileParty> Parties { get; } = new MBList<MobileParty>();

        public MBList<Hero> Notables { get; } = new MBList<Hero>();

        public override string ToString() => Name;
    }

    public class Town
    {
        public Settlement Settlement { get; set; }

        public bool IsCastle { get; set; }

        public float Loyalty { get; set; }

        public Clan OwnerClan => Settlement.OwnerClan;

        public string Name => Settlement.Name;
    }

    public class Hideout
    {
        public Settlement Settlement { get; set; }

        public bool IsSpotted { get; set; }

        public bool IsInfested => Settlement.Parties.Any(party => party.IsBandit);

        public CampaignTime NextPossibleAttackTime { get; set; }
    }
}

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class EnterSettlementAction
    {
        public static void ApplyForParty(MobileParty mobileParty, Settlement settlement)
        {
            settlement.Parties.Add(mobileParty);
            mobileParty.CurrentSettlement = mobileParty.LastVisitedSettlement = settlement;
            CampaignEvents.AfterSettlementEntered.Invoke(entered => entered(mobileParty, settlement, mobileParty.LeaderHero));
        }
    }

    public static class LeaveSettlementAction
    {
        /// <summary>
        /// No campaign event is raised here, unlike the game, which fires a settlement-left event
        /// when a party leaves.
        /// </summary>
        public static void ApplyForParty(MobileParty mobileParty)
        {
            mobileParty.CurrentSettlement.Parties.Remove(mobileParty);
            mobileParty.CurrentSettlement = null;
        }
    }

    public static class ChangeRelationAction
    {
        /// <summary>
        /// affectRelatives and showQuickNotification are ignored here, whereas the game can also
        /// change relations with the hero's relatives and shows a notification.
        /// </summary>
        public static void ApplyPlayerRelation(Hero gainedRelationWith, int relation, bool affectRelatives = true, bool showQuickNotification = true) => ApplyEmissaryRelation(Hero.MainHero, gainedRelationWith, relation);

        public static void ApplyEmissaryRelation(Hero emissary, Hero gainedRelationWith, int relationChange, bool showQuickNotification = true)
        {
            emissary.SetPersonalRelation(gainedRelationWith, emissary.GetRelation(gainedRelationWith) + relationChange);
        }
    }
}
