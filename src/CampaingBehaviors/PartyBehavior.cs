/*
 * Makes AI lord parties find, attack and clear nearby bandit hideouts, and rewards the leader who
 * clears one. Each hourly party tick may reveal a hidden hideout by chance. It then sends an
 * eligible lord party toward a spotted, infested hideout near a town or castle it may protect, and
 * claims that hideout in _encounteringHideouts with the current time. When that party enters the
 * claimed hideout, the bandit garrisons are resized and merged into one held party, the lord is
 * ordered to engage it, and the pair is kept in _encounteredParties. When that bandit party is
 * removed, nearby notables gain relation with the lord. Claims older than 24 time units are
 * dropped daily, and both dictionaries are saved with the campaign.
 */
using Helpers;
using static HideoutPlus.Helpers;
using MCM.Abstractions.Base.Global;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Core.Extensions;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace HideoutPlus.CampaingBehaviors
{
    internal class PartyBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Non-serialized listeners are not stored in the save, so anything that must outlive a
        /// reload goes through SyncData instead.
        /// </summary>
        public override void RegisterEvents()
        {
            CampaignEvents.HourlyTickPartyEvent.AddNonSerializedListener(this, new Action<MobileParty>(HourlyTickParty));
            CampaignEvents.AfterSettlementEntered.AddNonSerializedListener(this, new Action<MobileParty, Settlement, Hero>(AfterSettlementEntered));
            CampaignEvents.OnPartyRemovedEvent.AddNonSerializedListener(this, new Action<PartyBase>(OnPartyRemoved));
            CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, new Action(DailyTick));
        }

        /// <summary>
        /// Hideouts a lord has been sent toward, each mapped to Campaign.CurrentTime at dispatch. A
        /// hideout appears at most once, so only one lord is sent per hideout. Its claim ends on
        /// arrival, when the player targets it, or in DailyTick.
        /// </summary>
        private Dictionary<Settlement, float> _encounteringHideouts = new Dictionary<Settlement, float>();

        /// <summary>
        /// Maps each merged bandit party made in AfterSettlementEntered to the leader of the lord
        /// party sent against it. OnPartyRemoved reads the entry to reward that hero and then
        /// deletes it.
        /// </summary>
        private Dictionary<MobileParty, Hero> _encounteredParties = new Dictionary<MobileParty, Hero>();

        public override void SyncData(IDataStore dataStore)
        {
            dataStore.SyncData("_hideoutPlusEncounteringHideouts", ref _encounteringHideouts);
            // These strings key the data in the save file, including the trailing space in the
            // second one. Changing either string would leave existing saves' state unloaded.
            dataStore.SyncData("_hideoutPlusEncounteredParties ", ref _encounteredParties);
        }

        private void DailyTick()
        {
            // Keeps only claims younger than 24. For example, a hideout stamped at 100 is kept at
            // CurrentTime 123.5 and dropped at 124, so it can be targeted again.
            _encounteringHideouts = _encounteringHideouts.Where(w => Campaign.CurrentTime - w.Value < 24f).ToDictionary(t => t.Key, t => t.Value);
        }

        private void HourlyTickParty(MobileParty mobileParty)
        {
            // Only free-moving AI lord parties are handled: not the player's party, not one in an
            // army, and not one inside a settlement.
            if (mobileParty is null || mobileParty.IsMainParty || !mobileParty.IsLordParty || mobileParty.Army != null || mobileParty.CurrentSettlement != null)
            {
                return;
            }

            // A ready party whose last visited settlement was a hideout is set to patrol where it
            // stands and regains its own decision making. It is then skipped for this tick, so it
            // is not dispatched again straight away.
            if (mobileParty.LastVisitedSettlement != null && mobileParty.LastVisitedSettlement.IsHideout && mobileParty.IsReady)
            {
                mobileParty.Ai.SetMovePatrolAroundPoint(mobileParty.Position2D);
                mobileParty.Ai.SetDoNotMakeNewDecisions(false);
                return;
            }

            // Spotting runs before the eligibility checks, so a lord party that may not attack can
            // still reveal a hideout.
            if (Settings.Instance?.FindHideout == true)
            {
                CheckHideoutCanSpoted(mobileParty);
            }

            if (!IsPartyApproved(mobileParty) || !CanPartyAttack(mobileParty))
            {
                return;
            }

            // A candidate must be spotted, infested and within map distance 30 of this party.
            var nearestHideout = SettlementHelper.FindNearestSettlement(x => x.IsHideout && x.Hideout.IsSpotted && x.Hideout.IsInfested && Campaign.Current.Models.MapDistanceModel.GetDistance(mobileParty, x) <= 30f);
            if (nearestHideout != null)
            {
                // If Settings.Instance is null, the lifted comparison with a null float is false.
                // No settlement qualifies and nothing is dispatched.
                var nearestSettlement = SettlementHelper.FindNearestSettlement(x => (x.IsTown || x.IsCastle) && Campaign.Current.Models.MapDistanceModel.GetDistance(nearestHideout, x) <= Settings.Instance?.MaxHideoutDistanceToSettlement);

                if (nearestSettlement != null && CanPartyProtectSettlement(mobileParty, nearestSettlement))
                {
                    // If the player is already heading to this hideout, the lord patrols the
                    // protected settlement instead and the claim is removed, leaving the hideout
                    // to the player.
                    if (MobileParty.MainParty.TargetSettlement != nearestHideout)
                    {
                        // This check also keeps the Add below from throwing on a hideout that is
                        // already claimed.
                        if (!_encounteringHideouts.Any(a => a.Key == nearestHideout))
                        {
                            mobileParty.Ai.SetMoveGoToSettlement(nearestHideout);
                            _encounteringHideouts.Add(nearestHideout, Campaign.CurrentTime);
                        }
                    }
                    else
                    {
                        mobileParty.Ai.SetMovePatrolAroundSettlement(nearestSettlement);
                        _encounteringHideouts = _encounteringHideouts.Where(w => w.Key != nearestHideout).ToDictionary(t => t.Key, t => t.Value);
                    }
                }
            }
        }

        private void AfterSettlementEntered(MobileParty mobileParty, Settlement settlement, Hero hero)
        {
            if (mobileParty is null || settlement is null || hero is null)
            {
                return;
            }

            if (settlement.IsHideout && !mobileParty.IsMainParty && mobileParty.IsLordParty)
            {
                // The lord leaves at once, so it never stays inside. This happens for any AI lord
                // party entering a hideout, dispatched or not.
                LeaveSettlementAction.ApplyForParty(mobileParty);
                if (!_encounteringHideouts.Any(a => a.Key == settlement))
                {
                    return;
                }

                if (settlement.Parties.Count > 0)
                {
                    // Totals are clamped before merging, so the merged party starts within the
                    // model's troop range.
                    ArrangeHideoutTroopCounts(settlement);

                    // The new party belongs to the hideout's owner clan and is placed at the
                    // hideout gate.
                    var banditParty = BanditPartyComponent.CreateBanditParty("tempBandits", settlement.OwnerClan, settlement.Hideout, false);
                    banditParty.InitializeMobilePartyAtPosition(settlement.OwnerClan.DefaultPartyTemplate, settlement.GatePosition);

                    // The loop iterates over a copy because RemoveParty changes settlement.Parties
                    // during the loop. Each party's members and items are copied before it is
                    // removed.
                    foreach (var hideoutPartyMember in new List<MobileParty>(settlement.Parties))
                    {
                        banditParty.Party.AddMembers(hideoutPartyMember.Party.MemberRoster.CloneRosterData());
                        banditParty.Party.ItemRoster.Add(hideoutPartyMember.Party.ItemRoster);
                        hideoutPartyMember.RemoveParty();
                    }

                    _encounteredParties.Add(banditParty, mobileParty.LeaderHero);
                    // With its AI disabled and set to hold, the merged party stays at the gate
                    // while the lord engages it.
                    banditParty.Ai.DisableAi();
                    banditParty.Ai.SetMoveModeHold();
                    mobileParty.Ai.SetMoveEngageParty(banditParty);
                }

                // The claim is cleared even when the hideout held no parties.
                _encounteringHideouts = _encounteringHideouts.Where(w => w.Key != settlement).ToDictionary(t => t.Key, t => t.Value);
            }
        }

        private void OnPartyRemoved(PartyBase party)
        {
            // Only bandit parties created in AfterSettlementEntered are in the dictionary. Every
            // other removed party is ignored.
            if (!_encounteredParties.Any(a => a.Key == party.MobileParty))
            {
                return;
            }

            var encounteredParty = _encounteredParties.First(f => f.Key == party.MobileParty);
            // The message is shown only when the lord's clan is led by the player.
            if (encounteredParty.Value.Clan.Leader == Hero.MainHero)
            {
                InformationManager.DisplayMessage(new InformationMessage($"{encounteredParty.Value.PartyBelongedTo.Name}{new TextObject("{=hp_7Yhj5rt5} cleaned hideout!")}", Color.FromUint(33023u)));
            }

            SetCleanHideoutRelations(party.MobileParty.HomeSettlement, encounteredParty.Value);
            _encounteredParties.Remove(encounteredParty.Key);
        }

        private void SetCleanHideoutRelations(Settlement hideout, Hero hero)
        {
            // A squared distance of 1600 or less means within 40 map units of the hideout. Each
            // such settlement that has notables gives one random notable +2 relation.
            Settlement.All.Where(w => w.Position2D.DistanceSquared(hideout.Position2D) <= 1600f).ToList().ForEach(settlement =>
            {
                if (settlement.Notables.Count > 0)
                {
                    if (hero == Hero.MainHero)
                    {
                        ChangeRelationAction.ApplyPlayerRelation(settlement.Notables.GetRandomElement(), 2, showQuickNotification: false);
                    }
                    else
                    {
                        ChangeRelationAction.ApplyEmissaryRelation(hero, settlement.Notables.GetRandomElement(), 2, showQuickNotification: false);
                    }
                }
            });

            // The Effort for the People perk adds one more reward, chosen by who owns the town
            // nearest the hideout.
            if (hero.GetPerkValue(DefaultPerks.Charm.EffortForThePeople))
            {
                Town town = SettlementHelper.FindNearestTown(null, hideout).Town;

                // The owner of that town gets +1 loyalty there instead of a relation change.
                if (town.OwnerClan.Leader == hero)
                {
                    town.Loyalty += 1f;
                }
                else if (hero == Hero.MainHero)
                {
                    // The perk's float primary bonus is cast to int, which truncates it, so 2.7
                    // becomes 2.
                    ChangeRelationAction.ApplyPlayerRelation(hero, (int)DefaultPerks.Charm.EffortForThePeople.PrimaryBonus);
                }
                else
                {
                    ChangeRelationAction.ApplyPlayerRelation(hero, (int)DefaultPerks.Charm.EffortForThePeople.PrimaryBonus, showQuickNotification: false);
                }
            }

            // The message hard-codes 2, matching the per-notable change above, and names only the
            // nearest town.
            if (hero == Hero.MainHero)
            {
                MBTextManager.SetTextVariable("RELATION_VALUE", 2);
                MBInformationManager.AddQuickInformation(new TextObject("Your relation increased by {RELATION_VALUE} with " + SettlementHelper.FindNearestTown(null, hideout).Town.Name + " notables."));
            }
        }

        /// <summary>
        /// PartyType index 2 accepts any party, 1 accepts the player's kingdom, and 0 accepts the
        /// player's clan. Any other index, or null settings, returns false.
        /// </summary>
        private bool IsPartyApproved(MobileParty mobileParty)
        {
            if (Settings.Instance?.PartyType.SelectedIndex == 2)
            {
                return true;
            }

            // A kingdomless clan matches while the player also has no kingdom, because both sides
            // are null.
            if (Settings.Instance?.PartyType.SelectedIndex == 1 && mobileParty.ActualClan.Kingdom == Hero.MainHero.Clan.Kingdom)
            {
                return true;
            }

            if (Settings.Instance?.PartyType.SelectedIndex == 0 && mobileParty.ActualClan == Hero.MainHero.Clan)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only these three default/short-term behavior pairs count as free to be redirected. Any
        /// other combination, such as engaging a party, returns false.
        /// </summary>
        private bool CanPartyAttack(MobileParty mobileParty)
        {
            if (mobileParty.DefaultBehavior == AiBehavior.GoToSettlement && mobileParty.ShortTermBehavior == AiBehavior.GoToSettlement)
            {
                return true;
            }

            if (mobileParty.DefaultBehavior == AiBehavior.PatrolAroundPoint && mobileParty.ShortTermBehavior == AiBehavior.GoToPoint)
            {
                return true;
            }

            if (mobileParty.DefaultBehavior == AiBehavior.Hold && mobileParty.ShortTermBehavior == AiBehavior.Hold)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Works like IsPartyApproved, but compares the party with the settlement's owner clan
        /// instead of the player.
        /// </summary>
        private bool CanPartyProtectSettlement(MobileParty mobileParty, Settlement settlement)
        {
            if (Settings.Instance?.ProtectionType.SelectedIndex == 2)
            {
                return true;
            }

            if (Settings.Instance?.ProtectionType.SelectedIndex == 1 && mobileParty.ActualClan.Kingdom == settlement.OwnerClan.Kingdom)
            {
                return true;
            }

            if (Settings.Instance?.ProtectionType.SelectedIndex == 0 && mobileParty.ActualClan == settlement.OwnerClan)
            {
                return true;
            }

            return false;
        }

        private void CheckHideoutCanSpoted(MobileParty mobileParty)
        {
            var hideout = SettlementHelper.FindNearestHideout(null, mobileParty);
            if (hideout.Hideout.IsInfested && !hideout.Hideout.IsSpotted)
            {
                var spottingDistance = Campaign.Current.Models.MapVisibilityModel.GetHideoutSpottingDistance();
                var distance = mobileParty.Position2D.DistanceSquared(hideout.Position2D);
                // The chance falls linearly with squared distance. With a spotting distance of 10,
                // a party 5 away gets 1 − 25/100 = 0.75. At 10 or beyond the chance is 0 or less
                // and no roll happens.
                var probability = 1f - distance / (spottingDistance * spottingDistance);
                if (probability > 0f && hideout.Parties.Count > 0 && MBRandom.RandomFloat < probability && !hideout.Hideout.IsSpotted)
                {
                    hideout.Hideout.IsSpotted = true;
                    hideout.IsVisible = true;
                }
            }
        }

        private void ArrangeHideoutTroopCounts(Settlement settlement)
        {
            int numberOfMinimumBanditTroopsInHideoutMission = Campaign.Current.Models.BanditDensityModel.NumberOfMinimumBanditTroopsInHideoutMission;
            // The upper bound is the first-fight maximum plus the boss-fight maximum.
            int maximumTroopCount = Campaign.Current.Models.BanditDensityModel.NumberOfMaximumTroopCountForFirstFightInHideout + Campaign.Current.Models.BanditDensityModel.NumberOfMaximumTroopCountForBossFightInHideout;

            List<MobileParty> banditParties = settlement.Parties.Where((MobileParty x) => x.IsBandit || x.IsBanditBossParty).ToList();
            int totalTroopCount = banditParties.Sum((MobileParty x) => x.MemberRoster.TotalHealthyCount);
            if (totalTroopCount > maximumTroopCount)
            {
                int troopsToRemove = totalTroopCount - maximumTroopCount;
                // Boss parties and single-troop parties are never trimmed. If the candidates run
                // out, the method returns with the total still above the maximum. For example, a
                // total of 30 against a maximum of 24 removes 6 troops.
                banditParties.RemoveAll((MobileParty x) => x.IsBanditBossParty || x.MemberRoster.TotalHealthyCount == 1);
                while (troopsToRemove > 0)
                {
                    if (banditParties.Count <= 0)
                    {
                        return;
                    }

                    MobileParty banditParty = banditParties.GetRandomElement();
                    MBList<TroopRosterElement> troopRoster = banditParty.MemberRoster.GetTroopRoster();
                    List<(TroopRosterElement, float)> weightedTroops = new List<(TroopRosterElement, float)>();
                    foreach (TroopRosterElement item in troopRoster)
                    {
                        // Troops are weighted by healthy count, so elements with only wounded
                        // troops are never picked.
                        weightedTroops.Add((item, item.Number - item.WoundedNumber));
                    }

                    TroopRosterElement troopRosterElement = MBRandom.ChooseWeighted(weightedTroops);
                    banditParty.MemberRoster.AddToCounts(troopRosterElement.Character, -1);
                    troopsToRemove--;
                    // A party stops being trimmed once it has one healthy troop left.
                    if (banditParty.MemberRoster.TotalHealthyCount == 1)
                    {
                        banditParties.Remove(banditParty);
                    }
                }
            }
            else if (totalTroopCount < numberOfMinimumBanditTroopsInHideoutMission)
            {
                int troopsToAdd = numberOfMinimumBanditTroopsInHideoutMission - totalTroopCount;
                // Parties whose entries are all empty, bosses or heroes are dropped, since every
                // one of their weights would be zero.
                banditParties.RemoveAll((MobileParty x) => (from y in x.MemberRoster.GetTroopRoster()
                                                            select y.Number == 0 || y.Character.Culture.BanditBoss == y.Character || y.Character.IsHero).All((bool y) => y));
                while (troopsToAdd > 0 && banditParties.Count > 0)
                {
                    MobileParty banditParty = banditParties.GetRandomElement();
                    MBList<TroopRosterElement> troopRoster = banditParty.MemberRoster.GetTroopRoster();
                    List<(TroopRosterElement, float)> weightedTroops = new List<(TroopRosterElement, float)>();
                    foreach (TroopRosterElement item in troopRoster)
                    {
                        // Bosses and heroes get zero weight, so only regular bandits are copied.
                        // For example, a minimum of 10 against a total of 7 adds 3 troops, one per
                        // pass.
                        weightedTroops.Add((item, item.Number * ((item.Character.Culture.BanditBoss == item.Character || item.Character.IsHero) ? 0 : 1)));
                    }

                    TroopRosterElement troopRosterElement = MBRandom.ChooseWeighted(weightedTroops);
                    banditParty.MemberRoster.AddToCounts(troopRosterElement.Character, 1);
                    troopsToAdd--;
                }
            }
        }
    }
}
