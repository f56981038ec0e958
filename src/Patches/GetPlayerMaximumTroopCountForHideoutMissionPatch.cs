/*
 * Replaces the game's maximum player troop count for hideout missions with the configured value,
 * capped at 90.
 */
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using System;
using TaleWorlds.CampaignSystem.GameComponents;
using MCM.Abstractions.Base.Global;

namespace HideoutPlus.Patches
{
    [HarmonyPatch(typeof(DefaultBanditDensityModel), nameof(DefaultBanditDensityModel.GetPlayerMaximumTroopCountForHideoutMission))]
    public class GetPlayerMaximumTroopCountForHideoutMissionPatch
    {        
        public static bool Prefix(ref int __result)
        {            
            // Returning false skips the original method, so the setting fully decides the result.
            // For example, 120 would become 90.
            __result = Math.Min(GlobalSettings<Settings>.Instance.HideoutBattleMaxTroopCount, 90);
            return false;
        }
    }
}
