/*
 * Global mod settings, shown in the options menu and stored as JSON in a settings folder. Each
 * value is read through GlobalSettings<Settings>.Instance wherever it is used. Every option is
 * marked as needing a restart. The behaviour reads its flags at session launch, and the submodule
 * reads PartyAttack at game start. The Harmony patches, however, read their values on every call.
 */
using MCM.Abstractions.Attributes;
using MCM.Abstractions.Attributes.v2;
using MCM.Abstractions.Base.Global;
using MCM.Common;

namespace HideoutPlus
{
    internal class Settings : AttributeGlobalSettings<Settings>
    {
        /// <summary>
        /// The Id keys the stored settings, so changing it loses the saved values.
        /// </summary>
        public override string Id => "HideoutPlusSettings";
        public override string DisplayName => "Hideout Plus";
        public override string FolderName => "HideoutPlus";
        public override string FormatType => "json";

        /// <summary>
        /// When enabled, HideoutBehavior overwrites the game's hideout attack-window bounds at
        /// session launch.
        /// </summary>
        [SettingPropertyBool("{=hp_j1rOADh0}Daytime Attack", Order = 0, RequireRestart = true, HintText = "{=hp_HT8dH3DT}Allow player to attack to hideouts at daytime.")]
        [SettingPropertyGroup("{=hp_0aFZv89N}General", GroupOrder = 1)]
        public bool DaytimeAttack { get; set; } = true;

        /// <summary>
        /// Controls whether the Send Troops menu option is added at all.
        /// </summary>
        [SettingPropertyBool("{=hp_GXKTmyMo}Send Troops", Order = 1, RequireRestart = true, HintText = "{=hp_IOLIE9OH}Allow player to send troops to hideouts.")]
        [SettingPropertyGroup("{=hp_0aFZv89N}General")]
        public bool SendTroops { get; set; } = true;

        /// <summary>
        /// Only matters when SendTroops is on. It picks the local menu condition over the game's
        /// own.
        /// </summary>
        [SettingPropertyBool("{=hp_7Yha9JhP}Send Troops when Wounded", Order = 2, RequireRestart = true, HintText = "{=hp_87jK9O9S}Allow player to send troops to hideouts even if player wounded.")]
        [SettingPropertyGroup("{=hp_0aFZv89N}General")]
        public bool SendTroopsWhenWounded { get; set; } = true;

        /// <summary>
        /// The menu allows 10 to 90. The patch applies a further cap of 90.
        /// </summary>
        [SettingPropertyInteger("{=hp_oKJ78UJ2}Hideout Battle Max Troop Count", 10, 90, "0", Order = 3, RequireRestart = true, HintText = "{=hp_Yhj88Hgf}Changes the maximum troop count inside hideout battles.")]
        [SettingPropertyGroup("{=hp_0aFZv89N}General")]
        public int HideoutBattleMaxTroopCount { get; set; } = 20;

        /// <summary>
        /// Same 10 to 90 range. It is used as the minimum bandit troop count in hideout missions.
        /// </summary>
        [SettingPropertyInteger("{=hp_BDwhMfkd}Min Troop Count in Hideout", 10, 90, "0", Order = 4, RequireRestart = true, HintText = "{=hp_RrpGY7ah}Changes the Minimum troop count inside hideout.")]
        [SettingPropertyGroup("{=hp_0aFZv89N}General")]
        public int MinTroopCountInHIdeout { get; set; } = 20;

        /// <summary>
        /// Index 0 ("First Heroes") turns on the troop-selection patch. Index 1 leaves the game's
        /// own selection in place. The property is get-only because the settings UI changes the
        /// dropdown's SelectedIndex rather than replacing the object.
        /// </summary>
        [SettingPropertyDropdown("{=hp_zVRUUIN1}Troops Select", Order = 5, RequireRestart = true, HintText = "{=hp_YKO0EryK}Choose which troops selected first in manage troops screen before hideout attack.")]
        [SettingPropertyGroup("{=hp_0aFZv89N}General")]
        public Dropdown<string> TroopsSelect { get; } = new Dropdown<string>(new string[] { "First Heroes", "Default" }, selectedIndex: 0);

        /// <summary>
        /// Read at game start to decide whether the party behaviour is added.
        /// </summary>
        [SettingPropertyBool("{=hp_XQneQBmL}Party Attack", Order = 6, RequireRestart = true, IsToggle = true, HintText = "{=hp_iuLjufaS}Allow parties to attack to hideouts.")]
        [SettingPropertyGroup("{=hp_0aFZv89N}General/{=hp_XQneQBmL}Party Attack")]
        public bool PartyAttack { get; set; } = true;

        /// <summary>
        /// Choices by index: 0 Clan, 1 Kingdom, 2 All. The default is Clan.
        /// </summary>
        [SettingPropertyDropdown("{=hp_3GAZnRXx}Attacking Parties", Order = 7, RequireRestart = true, HintText = "{=hp_wCVCBkVA}Select attacking parties which will attack to hideouts.")]
        [SettingPropertyGroup("{=hp_0aFZv89N}General/{=hp_XQneQBmL}Party Attack")]
        public Dropdown<string> PartyType { get; } = new Dropdown<string>(new string[] { "Clan", "Kingdom", "All" }, 0);

        /// <summary>
        /// Uses the same three choices as PartyType, also defaulting to Clan.
        /// </summary>
        [SettingPropertyDropdown("{=hp_UjYyarBc}Protection For Settlements", Order = 8, RequireRestart = true, HintText = "{=hp_vqRF3apD}Select settlements which attaking parties will attack to hideouts near.")]
        [SettingPropertyGroup("{=hp_0aFZv89N}General/{=hp_XQneQBmL}Party Attack")]
        public Dropdown<string> ProtectionType { get; } = new Dropdown<string>(new string[] { "Clan", "Kingdom", "All" }, 0);

        /// <summary>
        /// Allowed range is 10 to 50, default 30.
        /// </summary>
        [SettingPropertyInteger("{=hp_QXaZSn11}Max Hideout Distance To Settlement", 10, 50, "0", Order = 9, RequireRestart = true, HintText = "{=hp_4BZZtXj4}Maximum distance from hideout to settlement.")]
        [SettingPropertyGroup("{=hp_0aFZv89N}General/{=hp_XQneQBmL}Party Attack")]
        public int MaxHideoutDistanceToSettlement { get; set; } = 30;

        [SettingPropertyBool("{=hp_jHssU2tY}Parties Can Find Hideout", Order = 10, RequireRestart = true, HintText = "{=hp_8UhyHsql}Allow parties to find hideouts while move around map.")]
        [SettingPropertyGroup("{=hp_0aFZv89N}General/{=hp_XQneQBmL}Party Attack")]
        public bool FindHideout { get; set; } = true;
        
        /// <summary>
        /// Checked each time a first-chance exception from this module occurs, so turning it off
        /// stops further reports.
        /// </summary>
        [SettingPropertyBool("{=hp_iuShd27y}Send Crash Report", Order = 11, RequireRestart = true, HintText = "{=hp_74fKlnhw}Send crash report when game crashed because of mod.")]
        [SettingPropertyGroup("{=hp_qj4sm3ds}Misc", GroupOrder = 2)]
        public bool SendCrashReport { get; set; } = true;
    }
}
