/*
 * Replaces the game's minimum bandit troop count in hideout missions with the configured value,
 * capped at 90.
 */
using HarmonyLib;
using MCM.Abstractions.Base.Global;
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameComponents;

namespace HideoutPlus.Patches
{
    [HarmonyPatch(typeof(DefaultBanditDensityModel), nameof(DefaultBanditDensityModel.NumberOfMinimumBanditTroopsInHideoutMission), MethodType.Getter)]
    public class NumberOfMinimumBanditTroopsInHideoutMissionPatch
    {        
        public static bool Prefix(ref int __result)
        {
            // Skipping the original getter makes the setting the only source of this value.
            __result = Math.Min(GlobalSettings<Settings>.Instance.MinTroopCountInHIdeout, 90);
            return false;
        }
    }
}
