/*
 * Changes the game's hideout behaviour at session launch, depending on the settings. It can widen
 * the hideout attack window by writing two private fields of the game's hideout behaviour. It can
 * also add a "Send Troops" option to the hideout menu. That option's condition and consequence
 * reuse the game behaviour's private methods, called by name through reflection. Settings are read
 * once, when the session launches.
 */
using HarmonyLib;
using Helpers;
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using MCM.Abstractions.Base.Global;

namespace HideoutPlus.CampaingBehaviors
{
    internal class HideoutBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Field references to the game behaviour's private attack-window bounds. These are
        /// resolved once per type load, and written to in AllTimeHideoutAttackEnable.
        /// </summary>
        private readonly static AccessTools.FieldRef<HideoutCampaignBehavior, int> _attackHideoutStartField = AccessTools.FieldRefAccess<HideoutCampaignBehavior, int>("CanAttackHideoutStart");
        private readonly static AccessTools.FieldRef<HideoutCampaignBehavior, int> _attackHideoutEndField = AccessTools.FieldRefAccess<HideoutCampaignBehavior, int>("CanAttackHideoutEnd");
        /// <summary>
        /// Values written into those bounds: start 0, end 24.
        /// </summary>
        private int _attackHideoutStartFieldValue = 0;
        private int _attackHideoutEndFieldValue = 24;
        
        /// <summary>
        /// Looked up from Campaign.Current on every access, so it needs a running campaign.
        /// </summary>
        private HideoutCampaignBehavior _hideoutCampaignBehavior
        {
            get
            {
                return Campaign.Current.GetCampaignBehavior<HideoutCampaignBehavior>();
            }
        }

        /// <summary>
        /// Wraps a private bool method of the game behaviour, found by name, as a menu condition.
        /// Reflection.Method throws when the name is not found.
        /// </summary>
        private GameMenuOption.OnConditionDelegate ConditionOf(string name)
        {
            return delegate (MenuCallbackArgs args)
            {
                return Reflection.Method<bool>(_hideoutCampaignBehavior, name, new object[] { args });
            };
        }

        private GameMenuOption.OnConsequenceDelegate ConsequenceOf(string name)
        {
            return delegate (MenuCallbackArgs args)
            {
                Reflection.Method<object>(_hideoutCampaignBehavior, name, new object[] { args });
            };
        }

        /// <summary>
        /// The listener is non-serialized, so it is registered again on every load rather than
        /// saved.
        /// </summary>
        public override void RegisterEvents()
        {
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, new Action<CampaignGameStarter>(OnSessionLaunchedEvent));
        }

        /// <summary>
        /// Nothing is persisted, and the attack-window values are reapplied on each session launch.
        /// </summary>
        public override void SyncData(IDataStore dataStore) { }

        private void OnSessionLaunchedEvent(CampaignGameStarter campaignGameStarter)
        {
            if(GlobalSettings<Settings>.Instance.DaytimeAttack) AllTimeHideoutAttackEnable();
            if(GlobalSettings<Settings>.Instance.SendTroops) AddGameMenus(campaignGameStarter);
        }

        private void AddGameMenus(CampaignGameStarter campaignGameStarter)
        {
            // The condition is chosen once, here. When SendTroopsWhenWounded is set, the local
            // variant is used. Otherwise the game's own private hideout-party condition is used.
            // The option goes into the "hideout_place" menu at index 2.
            campaignGameStarter.AddGameMenuOption("hideout_place", "str_order_attack", "{=TtGJqRI5}Send Troops", GlobalSettings<Settings>.Instance.SendTroopsWhenWounded ? new GameMenuOption.OnConditionDelegate(game_menu_attack_hideout_parties_on_condition_when_wounded) : ConditionOf("game_menu_attack_hideout_parties_on_condition"), game_menu_attack_hideout_send_troops_on_consequence, false, 2);
        }

        private void AllTimeHideoutAttackEnable()
        {
            _attackHideoutStartField(_hideoutCampaignBehavior) = _attackHideoutStartFieldValue;
            _attackHideoutEndField(_hideoutCampaignBehavior) = _attackHideoutEndFieldValue;
        }

        /// <summary>
        /// Order matters: an encounter battle must exist before Update and the attack order run.
        /// The hideout relations are then cleaned for the settlement involved.
        /// </summary>
        private void game_menu_attack_hideout_send_troops_on_consequence(MenuCallbackArgs args)
        {
            if (PlayerEncounter.Battle == null)
            {
                // If the main party is already in a map event, the encounter is initialised around
                // it. Otherwise a new battle is started.
                if (MobileParty.MainParty.MapEvent != null)
                {
                    PlayerEncounter.Init();
                }
                else
                {
                    PlayerEncounter.StartBattle();
                }
            }
            PlayerEncounter.Update();
            MenuHelper.EncounterOrderAttackConsequence(args);
            // The current settlement is preferred. When it is null, the main party's last visited
            // settlement is used instead.
            if (Settlement.CurrentSettlement != null)
            {
                AccessTools.Method(_hideoutCampaignBehavior.GetType(), "SetCleanHideoutRelations").Invoke(_hideoutCampaignBehavior, new object[] { Settlement.CurrentSettlement });
                return;
            }
            AccessTools.Method(_hideoutCampaignBehavior.GetType(), "SetCleanHideoutRelations").Invoke(_hideoutCampaignBehavior, new object[] { MobileParty.MainParty.LastVisitedSettlement });
        }

        /// <summary>
        /// Assumes Settlement.CurrentSettlement is non-null. No check on the player's health is
        /// made, so the option can appear while the player is wounded.
        /// </summary>
        private bool game_menu_attack_hideout_parties_on_condition_when_wounded(MenuCallbackArgs args)
        {
            args.optionLeaveType = GameMenuOption.LeaveType.HostileAction;
            Hideout hideout = Settlement.CurrentSettlement.Hideout;
            // All four checks must pass: different faction, at least one bandit party present,
            // attack cooldown elapsed, and the game's own IsHideoutAttackableNow.
            if (Settlement.CurrentSettlement.MapFaction != PartyBase.MainParty.MapFaction)
            {
                if (Settlement.CurrentSettlement.Parties.Any((MobileParty x) => x.IsBandit))
                {
                    if (hideout.NextPossibleAttackTime.IsPast)
                    {
                        return (bool)AccessTools.Method(_hideoutCampaignBehavior.GetType(), "IsHideoutAttackableNow").Invoke(_hideoutCampaignBehavior, null);
                    }
                }
            }
            return false;
        }
    }
}
