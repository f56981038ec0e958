// Stand-in for the game Mount & Blade II: Bannerlord: the campaign (TaleWorlds.CampaignSystem) as plain objects, with the
// host-side steps the game takes: start or load a session, let hours pass, save.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem;

namespace TaleWorlds.CampaignSystem
{
    public class Campaign : GameType
    {
        public Campaign(float startHour)
        {
            Current = this;
            CampaignTime.Now = CampaignTime.Hours(startHour);
            Settlement.All.Clear();
            MobileParty.All.Clear();
            PlayerEncounter.Battle = null;
            CampaignEvents.Reset();
        }

        public static Campaign Current { get; private set; }

        public static float CurrentTime => (float)CampaignTime.Now.ToHours;

        public GameModels Models { get; } = new GameModels();

        public string UniqueGameId { get; } = Guid.NewGuid().ToString();

        public string NewGameVersion { get; } = "v1.2.12";

        public CampaignGameStarter GameStarter { get; private set; }

        public T GetCampaignBehavior<T>() where T : CampaignBehaviorBase => GameStarter.CampaignBehaviors.OfType<T>().FirstOrDefault();

        // Starts a session: a new game, or the load of a save whose data each behaviour's SyncData reads back.
        public void Start(DataStore save = null)
        {
            CampaignEvents.Reset();
            GameStarter = new CampaignGameStarter();
            GameStarter.AddBehavior(new HideoutCampaignBehavior());
            foreach (MBSubModuleBase subModule in Module.SubModules)
            {
                subModule.OnGameStart(new Game { GameType = this }, GameStarter);
            }
            foreach (CampaignBehaviorBase behavior in GameStarter.CampaignBehaviors)
            {
                if (save != null) behavior.SyncData(save);
                behavior.RegisterEvents();
            }
            CampaignEvents.OnSessionLaunchedEvent.Invoke(launched => launched(GameStarter));
        }

        public DataStore Save()
        {
            DataStore save = new DataStore { IsSaving = true };
            GameStarter.CampaignBehaviors.ForEach(behavior => behavior.SyncData(save));
            save.IsSaving = false;
            return save;
        }

        public void PassHours(int hours)
        {
            for (int i = 0; i < hours; i++)
            {
                CampaignTime.Now = CampaignTime.Hours(CurrentTime + 1);
                MobileParty.All.ToList().ForEach(party => CampaignEvents.HourlyTickPartyEvent.Invoke(tick => tick(party)));
                if (CampaignTime.Now.CurrentHourInDay == 0) CampaignEvents.DailyTickEvent.Invoke(tick => tick());
            }
        }
    }

    public readonly record struct CampaignTime(double ToHours)
    {
        public static CampaignTime Now { get; internal set; }

        public static CampaignTime Hours(float valueInHours) => new CampaignTime(valueInHours);

        public int CurrentHourInDay => (int)(ToHours % 24);

        public bool IsPast => ToHours < Now.ToHours;
    }

    public class MbEvent<TAction> where TAction : Delegate
    {
        private readonly List<TAction> _listeners = new List<TAction>();

        /// <summary>
        /// The owner is ignored in this stub, whereas the game's MbEvent keeps it, so
        /// ClearListeners(owner) can remove that owner's listeners.
        /// </summary>
        public void AddNonSerializedListener(object owner, TAction action) => _listeners.Add(action);

        internal void Invoke(Action<TAction> call) => _listeners.ToList().ForEach(call);
    }

    public static class CampaignEvents
    {
        public static MbEvent<Action<CampaignGameStarter>> OnSessionLaunchedEvent { get; private set; }

        public static MbEvent<Action<MobileParty>> HourlyTickPartyEvent { get; private set; }

        public static MbEvent<Action> DailyTickEvent { get; private set; }

        public static MbEvent<Action<MobileParty, Settlement, Hero>> AfterSettlementEntered { get; private set; }

        public static MbEvent<Action<PartyBase>> OnPartyRemovedEvent { get; private set; }

        internal static void Reset()
        {
            OnSessionLaunchedEvent = new MbEvent<Action<CampaignGameStarter>>();
            HourlyTickPartyEvent = new MbEvent<Action<MobileParty>>();
            DailyTickEvent = new MbEvent<Action>();
            AfterSettlementEntered = new MbEvent<Action<MobileParty, Settlement, Hero>>();
            OnPartyRemovedEvent = new MbEvent<Action<PartyBase>>();
        }
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();

        public abstract void SyncData(IDataStore dataStore);
    }

    public class CampaignGameStarter : IGameStarter
    {
        public List<CampaignBehaviorBase> CampaignBehaviors { get; } = new List<CampaignBehaviorBase>();

        // The menus' options by menu id, where the game finds and runs them.
        public Dictionary<string, List<GameMenuOption>> GameMenuOptions { get; } = new Dictionary<string, List<GameMenuOption>>();

        public void AddBehavior(CampaignBehaviorBase campaignBehavior) => CampaignBehaviors.Add(campaignBehavior);

        public void AddGameMenuOption(string menuId, string optionId, string optionText, GameMenuOption.OnConditionDelegate condition, GameMenuOption.OnConsequenceDelegate consequence, bool isLeave = false, int index = -1)
        {
            if (!GameMenuOptions.TryGetValue(menuId, out List<GameMenuOption> options)) GameMenuOptions[menuId] = options = new List<GameMenuOption>();
            // isLeave is dropped here, whereas the game stores it on the option to mark it as a
            // leave option.
            options.Insert(index < 0 ? options.Count : Math.Min(index, options.Count), new GameMenuOption(optionId, optionText, condition, consequence));
        }
    }

    public interface IDataStore
    {
        bool SyncData<T>(string key, ref T data);
    }

    public class DataStore : IDataStore
    {
        private readonly Dictionary<string, object> _data = new Dictionary<string, object>();

        public bool IsSaving { get; set; }

        public bool SyncData<T>(string key, ref T data)
        {
            if (IsSaving)
            {
                if (data is IDictionary && !SaveableTypeDefiner.DefinedTypes.ContainsKey(typeof(T))) throw new InvalidOperationException(typeof(T) + " is not a defined container type");
                _data[key] = data;
            }
            else if (_data.TryGetValue(key, out object value))
            {
                data = (T)value;
            }
            return true;
        }
    }

    public class GameModels
    {
        public MapDistanceModel MapDistanceModel { get; } = new MapDistanceModel();

        public MapVisibilityModel MapVisibilityModel { get; } = new MapVisibilityModel();

        /// <summary>
        /// This is always the default model in this stub, whereas in the game the models come from
        /// those added to the game starter, so a module's AddModel can replace this one.
        /// </summary>
        public BanditDensityModel BanditDensityModel { get; } = new DefaultBanditDensityModel();
    }

    public interface IMapPoint
    {
        Vec2 Position2D { get; }
    }

    public interface IFaction { }

    public class Kingdom : IFaction { }

    public class Clan : IFaction
    {
        public Hero Leader { get; set; }

        public Kingdom Kingdom { get; set; }

        public PartyTemplateObject DefaultPartyTemplate { get; set; }

        public IFaction MapFaction => (IFaction)Kingdom ?? this;
    }

    public class Army { }

    public class Hero
    {
        private readonly Dictionary<Hero, int> _relations = new Dictionary<Hero, int>();

        public Hero()
        {
            CharacterObject = new CharacterObject { HeroObject = this };
        }

        public static Hero MainHero { get; set; }

        public string Name { get; set; }

        public CharacterObject CharacterObject { get; }

        public Clan Clan { get; set; }

        public MobileParty PartyBelongedTo { get; set; }

        public bool IsWounded { get; set; }

        public List<PerkObject> Perks { get; } = new List<PerkObject>();

        public bool GetPerkValue(PerkObject perk) => Perks.Contains(perk);

        public int GetRelation(Hero otherHero) => _relations.GetValueOrDefault(otherHero);

        public void SetPersonalRelation(Hero otherHero, int value) => _relations[otherHero] = otherHero._relations[this] = value;

        public override string ToString() => Name;
    }

    public class CultureObject
    {
        public CharacterObject BanditBoss { get; set; }
    }

    public class CharacterObject
    {
        public static CharacterObject PlayerCharacter => Hero.MainHero.CharacterObject;

        public string Name { get; set; }

        public int Level { get; set; }

        public Hero HeroObject { get; set; }

        public bool IsHero => HeroObject != null;

        public bool IsPlayerCharacter => this == PlayerCharacter;

        public CultureObject Culture { get; set; }

        public override string ToString() => HeroObject?.Name ?? Name;
    }
}

namespace TaleWorlds.CampaignSystem.CharacterDevelopment
{
    public class PerkObject
    {
        public float PrimaryBonus { get; set; }
    }

    public class DefaultPerks
    {
        public static class Charm
        {
            public static PerkObject EffortForThePeople { get; } = new PerkObject { PrimaryBonus = 1f };
        }
    }
}

namespace TaleWorlds.CampaignSystem.ComponentInterfaces
{
    public class MapDistanceModel
    {
        public float GetDistance(IMapPoint from, IMapPoint to) => (float)Math.Sqrt(from.Position2D.DistanceSquared(to.Position2D));
    }

    public class MapVisibilityModel
    {
        public float GetHideoutSpottingDistance() => 5f;
    }

    public abstract class BanditDensityModel
    {
        public abstract int NumberOfMinimumBanditTroopsInHideoutMission { get; }

        public abstract int NumberOfMaximumTroopCountForFirstFightInHideout { get; }

        public abstract int NumberOfMaximumTroopCountForBossFightInHideout { get; }

        public abstract int GetPlayerMaximumTroopCountForHideoutMission(MobileParty party);
    }
}

namespace TaleWorlds.CampaignSystem.GameComponents
{
    public class DefaultBanditDensityModel : BanditDensityModel
    {
        public override int NumberOfMinimumBanditTroopsInHideoutMission => 10;

        public override int NumberOfMaximumTroopCountForFirstFightInHideout => 25;

        public override int NumberOfMaximumTroopCountForBossFightInHideout => 10;

        /// <summary>
        /// This returns 10 whatever the party, unlike the game's default model, which adds perk
        /// bonuses of the party to its base of 10.
        /// </summary>
        public override int GetPlayerMaximumTroopCountForHideoutMission(MobileParty party) => 10;
    }
}
