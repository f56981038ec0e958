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
            if(GlobalSettings<Settings>.Instance.TroopsSelect.SelectedIndex != 0) return true;
            TroopRoster troopRoster = TroopRoster.CreateDummyTroopRoster();
            List<CharacterObject> sortedHeroes = roster.Select(s => s.Troop).OrderByDescending(o => o.Level).ToList();
            List<CharacterObject> list = sortedHeroes.OrderByDescending(o => o.Level).Where(w => w.IsHero).ToList();
            if(sortedHeroes.Any(x => x.IsPlayerCharacter))
            {
                sortedHeroes.Remove(CharacterObject.PlayerCharacter);
                list.Remove(CharacterObject.PlayerCharacter);
                if (includePlayer)
                {
                    troopRoster.AddToCounts(CharacterObject.PlayerCharacter, 1);
                    maxTroopCount--;
                }
            }
            int num = MathF.Min(list.Count(), maxTroopCount);
            for (int i = 0; i < num; i++)
            {
                troopRoster.AddToCounts(list[i], 1);
                sortedHeroes.Remove(list[i]);
            }
            int count = sortedHeroes.Count();
            for (int j = 0; j < maxTroopCount - num; j++)
            {
                if (j > count - 1) break;
                troopRoster.AddToCounts(sortedHeroes[j], 1);
            }
            __result = troopRoster;
            return false;
        }
    }
}
