/*
 * Replaces troop preselection for hideout missions when the "First Heroes" option is chosen. It
 * picks the player first, then heroes by level, then other troops by level.
 */
using HarmonyLib;
using Helpers;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Library;
using MCM.Abstractions.Base.Global;

namespace HideoutPlus.Patches
{    
    [HarmonyPatch(typeof(MobilePartyHelper), nameof(MobilePartyHelper.GetStrongestAndPriorTroops), new[] { typeof(FlattenedTroopRoster), typeof(int), typeof(bool) })]
    public class GetStrongestAndPriorTroopsPatch
    {        
        public static bool Prefix(FlattenedTroopRoster roster, int maxTroopCount, bool includePlayer, ref TroopRoster __result)
        {
            // Any index other than 0 ("First Heroes") lets the original method run.
            if(GlobalSettings<Settings>.Instance.TroopsSelect.SelectedIndex != 0) return true;
            TroopRoster troopRoster = TroopRoster.CreateDummyTroopRoster();
            // One entry per flattened roster element, ordered by level from highest down.
            List<CharacterObject> sortedTroops = roster.Select(s => s.Troop).OrderByDescending(o => o.Level).ToList();
            List<CharacterObject> sortedHeroes = sortedTroops.OrderByDescending(o => o.Level).Where(w => w.IsHero).ToList();
            // The player is removed from both lists so they are never counted twice. The player
            // only takes a slot when includePlayer is set.
            if(sortedTroops.Any(x => x.IsPlayerCharacter))
            {
                sortedTroops.Remove(CharacterObject.PlayerCharacter);
                sortedHeroes.Remove(CharacterObject.PlayerCharacter);
                if (includePlayer)
                {
                    troopRoster.AddToCounts(CharacterObject.PlayerCharacter, 1);
                    maxTroopCount--;
                }
            }
            // Example: max 5 with the player included leaves 4 slots. With 3 heroes, all 3 are
            // added, and then 1 slot is left. That slot goes to the highest-level remaining troop.
            int heroCount = MathF.Min(sortedHeroes.Count(), maxTroopCount);
            for (int i = 0; i < heroCount; i++)
            {
                troopRoster.AddToCounts(sortedHeroes[i], 1);
                // Heroes are removed from the troop list so the second loop cannot pick them
                // again.
                sortedTroops.Remove(sortedHeroes[i]);
            }
            int count = sortedTroops.Count();
            for (int j = 0; j < maxTroopCount - heroCount; j++)
            {
                // Stops early when fewer troops remain than free slots.
                if (j > count - 1) break;
                troopRoster.AddToCounts(sortedTroops[j], 1);
            }
            __result = troopRoster;
            return false;
        }
    }
}
