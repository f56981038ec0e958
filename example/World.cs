// The game's part of the example: a small campaign world as the game would hold it.
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;

namespace HideoutPlus.Example
{
    public class World
    {
        public readonly Campaign Campaign;
        public readonly Kingdom Kingdom = new Kingdom();
        public readonly Clan Clan;
        /// <summary>
        /// This clan has no Kingdom, so its MapFaction is the clan itself, unlike the player's
        /// clan, whose MapFaction is Kingdom.
        /// </summary>
        public readonly Clan BanditClan = new Clan { DefaultPartyTemplate = new PartyTemplateObject() };
        public readonly CultureObject BanditCulture = new CultureObject();
        public readonly Hero Player;
        public readonly MobileParty MainParty;
        public readonly Settlement Town;
        public readonly Settlement Hideout;
        public readonly MobileParty Lord;

        public World(float startHour = 12)
        {
            // The campaign is made first because its constructor clears the static party and
            // settlement lists and the events, which would undo anything registered before it.
            Campaign = new Campaign(startHour);
            Clan = new Clan { Kingdom = Kingdom };
            // CharacterObject.PlayerCharacter reads Hero.MainHero, so this assignment must precede
            // any IsPlayerCharacter test.
            Player = Hero.MainHero = Clan.Leader = AddHero("Player", Clan, 20);
            MainParty = MobileParty.MainParty = AddParty("Player's Party", Clan, new Vec2(0, 0), Player);
            // Counting the leader that AddParty adds, the main roster ends with 25 members: 3
            // heroes, plus 10 + 8 + 4 troops.
            MainParty.MemberRoster.AddToCounts(AddHero("Ira", Clan, 18).CharacterObject, 1);
            MainParty.MemberRoster.AddToCounts(AddHero("Bram", Clan, 9).CharacterObject, 1);
            MainParty.MemberRoster.AddToCounts(new CharacterObject { Name = "Recruit", Level = 1 }, 10);
            MainParty.MemberRoster.AddToCounts(new CharacterObject { Name = "Footman", Level = 11 }, 8);
            MainParty.MemberRoster.AddToCounts(new CharacterObject { Name = "Knight", Level = 26 }, 4);
            // The town lies 15 units from the hideout, a squared distance of 225, inside the 1600
            // that SetCleanHideoutRelations compares against.
            Town = AddSettlement("Pen Cannoc", Clan, new Vec2(5, 0), "Ulgar", "Elin");
            Town.Town = new Town { Settlement = Town, Loyalty = 50 };
            Hideout = AddSettlement("Forest Hideout", BanditClan, new Vec2(20, 0));
            Hideout.Hideout = new Hideout { Settlement = Hideout, IsSpotted = true };
            BanditCulture.BanditBoss = new CharacterObject { Name = "Bandit Chief", Level = 16, Culture = BanditCulture };
            // This runs after Hideout is assigned, because AddBandits reads that field for the
            // position and the settlement to enter.
            AddBandits("Looters", "Looter", 1, 6).Party.ItemRoster.Add(new ItemRosterElement("Hatchet", 3));
            AddBandits("Forest Bandits", "Forest Bandit", 6, 4).Party.ItemRoster.Add(new ItemRosterElement("Hunting Bow", 2));
            // This is about 7.1 units from the hideout: sqrt(5² + 5²).
            Lord = AddParty("Aldric's Party", Clan, new Vec2(25, 5), AddHero("Aldric", Clan, 22));
            // Nothing here sets TargetSettlement, so a target seen in Program's hourly loop was
            // set during the campaign.
            Lord.Ai.SetMoveModeHold();
        }

        public Hero AddHero(string name, Clan clan, int level)
        {
            Hero hero = new Hero { Name = name, Clan = clan };
            hero.CharacterObject.Level = level;
            return hero;
        }

        /// <summary>
        /// The leader is linked both ways and counted once in the roster, and every party made here
        /// is marked a lord party, the main party too.
        /// </summary>
        public MobileParty AddParty(string name, Clan clan, Vec2 position, Hero leader)
        {
            MobileParty party = new MobileParty { Name = name, ActualClan = clan, Position2D = position, LeaderHero = leader, IsLordParty = true };
            leader.PartyBelongedTo = party;
            party.MemberRoster.AddToCounts(leader.CharacterObject, 1);
            return party;
        }

        public Settlement AddSettlement(string name, Clan owner, Vec2 position, params string[] notables)
        {
            Settlement settlement = new Settlement { Name = name, OwnerClan = owner, Position2D = position };
            foreach (string notable in notables) settlement.Notables.Add(AddHero(notable, null, 10));
            return settlement;
        }

        public MobileParty AddBandits(string name, string troop, int level, int count)
        {
            // The party is placed on the hideout and its troop gets BanditCulture, through which
            // the troop's culture leads to BanditBoss.
            MobileParty party = new MobileParty { Name = name, ActualClan = BanditClan, Position2D = Hideout.Position2D, IsBandit = true };
            party.MemberRoster.AddToCounts(new CharacterObject { Name = troop, Level = level, Culture = BanditCulture }, count);
            EnterSettlementAction.ApplyForParty(party, Hideout);
            return party;
        }
    }
}
