// The mod started as the example does: loaded from its SubModule.xml, its settings file written, a campaign started, then
// the game's events driven. The game's state is global, so the tests run one at a time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Helpers;
using HideoutPlus.Example;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HideoutPlus.Tests
{
    /// <summary>
    /// Every test calls Start, which rewrites the settings file and builds a new World, so no
    /// campaign state carries over from one test to the next; the module itself is loaded only
    /// once.
    /// </summary>
    public class ModTests
    {
        /// <summary>
        /// The path is relative, so it resolves against the process's current directory and not
        /// against AppContext.BaseDirectory.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine("Configs", "ModSettings", "Global", "HideoutPlus", "HideoutPlusSettings.json");

        /// <summary>
        /// Runs once, before the first test touches the class; every World built later uses this
        /// single load of SubModule.xml.
        /// </summary>
        static ModTests() => Module.Load(Path.Combine(AppContext.BaseDirectory, "SubModule.xml"));

        // Writes the settings file (none for null), builds the example's world and starts the campaign.
        private static World Start(object settings, float startHour = 12)
        {
            // File.Delete throws when the folder is missing, and WriteAllText needs the folder
            // too, so the folder is created first; this does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // Deleting the file makes the mod use its defaults, such as 20 and 20 and all three
            // behaviours in the first test. An anonymous object serializes only the properties it
            // names, so new { } writes "{}" and leaves every other setting at its default.
            if (settings == null) File.Delete(SettingsFile);
            else File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings));
            World world = new World(startHour);
            // The file is written before the campaign starts, and the tests then read values that
            // came from it.
            world.Campaign.Start();
            return world;
        }

        /// <summary>
        /// Returns null when the mod did not add the option to the "hideout_place" menu; the
        /// send-troops test relies on that to check that the option is absent.
        /// </summary>
        private static GameMenuOption Option(World world, string id) => world.Campaign.GameStarter.GameMenuOptions["hideout_place"].FirstOrDefault(option => option.Id == id);

        // The game brings the lord, sent in the first hour, into the hideout; the mod merges the bandits it engages.
        private static MobileParty EnterHideout(World world)
        {
            // One hour lets the mod's hourly logic send the lord. The assert stops the helper
            // early if the lord was never sent, so a later failure points at the merge and not at
            // the dispatch.
            world.Campaign.PassHours(1);
            Assert.Equal(world.Hideout, world.Lord.TargetSettlement);
            // The lord is put into the hideout directly, without travel; the party it then targets
            // is the merged bandit party.
            EnterSettlementAction.ApplyForParty(world.Lord, world.Hideout);
            return world.Lord.TargetParty;
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter while the action runs, then puts the console back
        /// and returns everything written, such as the mod's message when a merged party is
        /// removed.
        /// </summary>
        private static string Output(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            action();
            Console.SetOut(console);
            return output.ToString();
        }

        [Fact]
        public void Loading_the_module_patches_the_model_and_adds_behaviours_from_the_settings_file()
        {
            // Property names serialize exactly as written, so each key must match the mod's
            // setting name as it stands. The second case writes 95 but expects 90 from the model.
            // PartyAttack = false drops PartyBehavior, and the join also checks the order of the
            // behaviours.
            foreach ((object settings, int maxTroops, int minBandits, string behaviors) in new[] { (null, 20, 20, "HideoutCampaignBehavior,HideoutBehavior,PartyBehavior"), ((object)new { HideoutBattleMaxTroopCount = 95, MinTroopCountInHIdeout = 15, PartyAttack = false }, 90, 15, "HideoutCampaignBehavior,HideoutBehavior") })
            {
                World world = Start(settings);
                Assert.Equal(maxTroops, world.Campaign.Models.BanditDensityModel.GetPlayerMaximumTroopCountForHideoutMission(world.MainParty));
                Assert.Equal(minBandits, world.Campaign.Models.BanditDensityModel.NumberOfMinimumBanditTroopsInHideoutMission);
                Assert.Equal(behaviors, string.Join(",", world.Campaign.GameStarter.CampaignBehaviors.Select(behavior => behavior.GetType().Name)));
            }
        }

        /// <summary>
        /// Nine slots are filled each time. In mode 0 the player, Ira and Bram come first, then
        /// Knight x4 and Footman x2 (1+1+1+4+2 = 9); without the player a third Footman takes the
        /// free slot. In mode 1 Bram is left out: Player, Knight x4, Ira and Footman x3 also make
        /// 9.
        /// </summary>
        [Theory]
        [InlineData(0, true, "Player x1, Ira x1, Bram x1, Knight x4, Footman x2")]
        [InlineData(0, false, "Ira x1, Bram x1, Knight x4, Footman x3")]
        [InlineData(1, true, "Player x1, Knight x4, Ira x1, Footman x3")]
        public void Troops_select_puts_the_player_and_heroes_first_or_leaves_the_games_choice(int troopsSelect, bool includePlayer, string troops)
        {
            World world = Start(new { TroopsSelect = troopsSelect });
            Assert.Equal(troops, MobilePartyHelper.GetStrongestAndPriorTroops(world.MainParty.MemberRoster.ToFlattenedRoster(), 9, includePlayer).ToString());
        }

        /// <summary>
        /// Noon is attackable only with daytime attack on, while hour 1 is attackable with it off.
        /// The send-troops option exists exactly when SendTroops is true.
        /// </summary>
        [Theory]
        [InlineData(true, true, 12, true)]
        [InlineData(false, false, 12, false)]
        [InlineData(false, true, 1, true)]
        public void Daytime_attack_opens_hideouts_at_noon_and_send_troops_adds_its_option(bool daytimeAttack, bool sendTroops, float hour, bool attackable)
        {
            World world = Start(new { DaytimeAttack = daytimeAttack, SendTroops = sendTroops }, hour);
            // The player is put into the hideout so that the menu conditions are checked as if the
            // player were there.
            EnterSettlementAction.ApplyForParty(world.MainParty, world.Hideout);
            Assert.Equal(attackable, Option(world, "attack").OnCondition(new MenuCallbackArgs()));
            Assert.Equal(sendTroops, Option(world, "str_order_attack") != null);
        }

        /// <summary>
        /// The player is wounded in every case. The setting alone decides the first two cases, and
        /// each of the last three states blocks the option even when wounded players are allowed.
        /// </summary>
        [Theory]
        [InlineData(true, "wounded", true)]
        [InlineData(false, "wounded", false)]
        [InlineData(true, "own hideout", false)]
        [InlineData(true, "no bandits", false)]
        [InlineData(true, "attacked lately", false)]
        public void Send_troops_condition_follows_the_wounded_setting_and_the_hideout(bool whenWounded, string state, bool available)
        {
            World world = Start(new { SendTroopsWhenWounded = whenWounded });
            world.Player.IsWounded = true;
            if (state == "own hideout") world.Hideout.OwnerClan = world.Clan;
            // ToList takes a copy first, so the loop does not walk the collection that RemoveParty
            // may change.
            if (state == "no bandits") world.Hideout.Parties.ToList().ForEach(party => party.RemoveParty());
            // The campaign starts at hour 12, so an attack time at hour 13 is still ahead.
            if (state == "attacked lately") world.Hideout.Hideout.NextPossibleAttackTime = CampaignTime.Hours(13);
            EnterSettlementAction.ApplyForParty(world.MainParty, world.Hideout);
            Assert.Equal(available, Option(world, "str_order_attack").OnCondition(new MenuCallbackArgs()));
        }

        [Fact]
        public void Send_troops_starts_a_battle_of_the_troops_alone_and_raises_relations_near_the_hideout()
        {
            World world = Start(new { });
            EnterSettlementAction.ApplyForParty(world.MainParty, world.Hideout);
            Option(world, "str_order_attack").OnConsequence(new MenuCallbackArgs());
            // The defenders must be exactly the bandit parties in the hideout, in the same order.
            Assert.Equal(world.Hideout.Parties.Where(party => party.IsBandit), PlayerEncounter.Battle.DefenderParties);
            Assert.True(PlayerEncounter.Battle.IsPlayerSimulation);
            // Each of the town's two notables ends with a relation of 2 to the player.
            Assert.Equal(new[] { 2, 2 }, world.Town.Notables.Select(world.Player.GetRelation));
        }

        [Fact]
        public void Reflection_reaches_private_members_and_names_what_it_cannot()
        {
            // Sending is turned off so that the exceptions this test causes are not posted as
            // crash reports; the last test shows such exceptions are reported while sending is on.
            World world = Start(new { SendCrashReport = false });
            HideoutCampaignBehavior behavior = world.Campaign.GetCampaignBehavior<HideoutCampaignBehavior>();
            Reflection.SetField(behavior, "CanAttackHideoutEnd", 11);
            Assert.Equal(11, Reflection.GetField<int>(behavior, "CanAttackHideoutEnd"));
            // With the end hour set to 11 and the campaign at its default start hour of 12, the
            // private method returns false; null passes no arguments.
            Assert.False(Reflection.Method<bool>(behavior, "IsHideoutAttackableNow", null));
            // A missing member is reported by its name followed by " not found!".
            Assert.Equal("Missing not found!", Assert.Throws<Exception>(() => Reflection.GetField<int>(behavior, "Missing")).Message);
            // A long given for an int field is rejected instead of being converted.
            Assert.Equal("wrong value type!", Assert.Throws<Exception>(() => Reflection.SetField(behavior, "CanAttackHideoutEnd", 11L)).Message);
            Assert.Equal("Missing not found!", Assert.Throws<Exception>(() => Reflection.Method<bool>(behavior, "Missing", null)).Message);
        }

        [Fact]
        public void A_lord_goes_to_a_nearby_hideout_merges_its_bandits_and_cleans_it()
        {
            // The hideout holds 6 Looters and 4 Forest Bandits, exactly this minimum of 10, so the
            // merged party gets no padding.
            World world = Start(new { MinTroopCountInHIdeout = 10 });
            // A village at x 70 whose notable Orla must end at relation 0, which shows that
            // relations rise only near the hideout.
            Settlement far = world.AddSettlement("Far Village", world.Clan, new Vec2(70, 0), "Orla");
            // The bandit parties are copied before the merge so that their removal can be checked
            // afterwards.
            List<MobileParty> bandits = world.Hideout.Parties.ToList();
            MobileParty merged = EnterHideout(world);
            Assert.Equal(("tempBandits", AiBehavior.Hold, "Looter x6, Forest Bandit x4"), (merged.Name, merged.DefaultBehavior, merged.MemberRoster.ToString()));
            Assert.Equal(new[] { "Hatchet", "Hunting Bow" }, merged.Party.ItemRoster.Select(item => item.Item));
            Assert.Empty(MobileParty.All.Intersect(bandits));
            Assert.Equal(AiBehavior.EngageParty, world.Lord.DefaultBehavior);
            // Removing the merged party is the cleaning step, and the lord's party announces it on
            // the console.
            Assert.Contains("Aldric's Party cleaned hideout!", Output(merged.RemoveParty));
            // Across the town's notables the lord gains 2 relation in total.
            Assert.Equal(2, world.Town.Notables.Sum(world.Lord.LeaderHero.GetRelation));
            Assert.Equal(0, world.Lord.LeaderHero.GetRelation(far.Notables[0]));
        }

        [Theory]
        [InlineData("PartyType", 0, true, false)]
        [InlineData("PartyType", 1, true, true)]
        [InlineData("PartyType", 1, false, false)]
        [InlineData("PartyType", 2, false, true)]
        [InlineData("ProtectionType", 0, true, false)]
        [InlineData("ProtectionType", 1, true, true)]
        [InlineData("ProtectionType", 1, false, false)]
        [InlineData("ProtectionType", 2, false, true)]
        public void Lords_of_another_clan_follow_attacking_parties_and_protection(string setting, int index, bool sameKingdom, bool sent)
        {
            // A dictionary is used because the key is only known at run time; the [setting] entry
            // comes last, so it overrides the default of 2 for that setting.
            World world = Start(new Dictionary<string, int> { ["PartyType"] = 2, ["ProtectionType"] = 2, [setting] = index });
            // The lord always gets a new clan, which is either in the player's kingdom or in a new
            // one. Index 0 never sends it, 1 sends it only within the same kingdom, and 2 sends it
            // in both cases.
            world.Lord.ActualClan = new Clan { Kingdom = sameKingdom ? world.Kingdom : new Kingdom() };
            world.Campaign.PassHours(1);
            Assert.Equal(sent, world.Lord.TargetSettlement == world.Hideout);
        }

        [Theory]
        [InlineData(30, false, AiBehavior.GoToSettlement)]
        [InlineData(10, false, AiBehavior.Hold)]
        [InlineData(30, true, AiBehavior.PatrolAroundPoint)]
        public void Lords_go_only_to_hideouts_near_a_settlement_and_patrol_when_the_player_targets_it(int maxDistance, bool playerTargets, AiBehavior behavior)
        {
            World world = Start(new { MaxHideoutDistanceToSettlement = maxDistance });
            // When the player's own party is heading for the hideout, the lord patrols instead of
            // going there.
            if (playerTargets) world.MainParty.Ai.SetMoveGoToSettlement(world.Hideout);
            world.Campaign.PassHours(1);
            Assert.Equal(behavior, world.Lord.DefaultBehavior);
        }

        [Fact]
        public void A_claimed_hideout_is_left_to_its_lord_for_a_day()
        {
            World world = Start(new { });
            MobileParty second = world.AddParty("Bera's Party", world.Clan, new Vec2(22, 2), world.AddHero("Bera", world.Clan, 15));
            // Holding first means the second lord's default behaviour shows whether the mod has
            // sent it.
            second.Ai.SetMoveModeHold();
            world.Campaign.PassHours(1);
            world.Lord.Army = new Army();
            // After 31 hours in total the second lord is still holding, and by hour 38 it has been
            // sent to the hideout.
            world.Campaign.PassHours(30);
            Assert.Equal(AiBehavior.Hold, second.DefaultBehavior);
            world.Campaign.PassHours(7);
            Assert.Equal(world.Hideout, second.TargetSettlement);
        }

        [Theory]
        [InlineData(0, 20)]
        [InlineData(30, 35)]
        public void Bandits_are_padded_to_the_minimum_and_trimmed_to_the_maximum(int raiders, int troops)
        {
            World world = Start(new { });
            if (raiders > 0) world.AddBandits("Raiders", "Raider", 3, raiders);
            // With no extra party the bandits are padded to the default minimum of 20. Adding the
            // Raiders party gives 35 men.
            Assert.Equal(troops, EnterHideout(world).MemberRoster.TotalManCount);
        }

        [Theory]
        [InlineData(true, 51f, 0)]
        [InlineData(false, 50f, 1)]
        public void Effort_for_the_people_adds_loyalty_to_the_lords_town_or_the_players_relation(bool lordLeadsClan, float loyalty, int relation)
        {
            World world = Start(new { });
            Hero lord = world.Lord.LeaderHero;
            lord.Perks.Add(DefaultPerks.Charm.EffortForThePeople);
            if (lordLeadsClan) world.Clan.Leader = lord;
            EnterHideout(world).RemoveParty();
            // The case where the lord does not lead the clan shows loyalty staying at 50, so the
            // clan leader adds one point; otherwise the player's relation with the lord rises by 1
            // instead.
            Assert.Equal(loyalty, world.Town.Town.Loyalty);
            Assert.Equal(relation, world.Player.GetRelation(lord));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Lords_beside_an_unspotted_hideout_find_it_while_the_player_is_far(bool findHideout)
        {
            World world = Start(new { FindHideout = findHideout });
            world.Hideout.Hideout.IsSpotted = false;
            // Only the lord stands on the hideout; the player stays at the starting position.
            world.Lord.Position2D = world.Hideout.Position2D;
            world.Campaign.PassHours(1);
            Assert.Equal(findHideout, world.Hideout.Hideout.IsSpotted);
        }

        [Fact]
        public void A_claim_and_a_merged_party_survive_a_save_and_a_load()
        {
            World world = Start(new { });
            world.Campaign.PassHours(1);
            // Save and then Start with that save reloads the campaign, so the lord's claim from
            // the first hour has to survive the reload.
            world.Campaign.Start(world.Campaign.Save());
            EnterSettlementAction.ApplyForParty(world.Lord, world.Hideout);
            MobileParty merged = world.Lord.TargetParty;
            Assert.Equal("tempBandits", merged.Name);
            // The party object taken before this second reload must still print its cleaning
            // message afterwards.
            world.Campaign.Start(world.Campaign.Save());
            Assert.Contains("Aldric's Party cleaned hideout!", Output(merged.RemoveParty));
        }

        [Fact]
        public void Crash_reports_reach_the_report_server_only_while_sending_is_on()
        {
            // Binding to port 0 lets the system choose a free port, which is then released for the
            // report server.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string address = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            using Process server = Process.Start(new ProcessStartInfo("dotnet", "CrashReports.dll " + address) { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory });
            // Reads the "Listening on" line, so the server is ready before any report is sent.
            server.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("HIDEOUTPLUS_CRASH_REPORT_URL", address);
            Start(new { SendCrashReport = false });
            // A missing field on the Process object throws, which triggers the mod's report path
            // with sending off.
            Assert.Throws<Exception>(() => Reflection.GetField<int>(server, "Off"));
            Start(new { });
            // With sending at its default setting, this failure is the one report the server
            // should print.
            Assert.Throws<Exception>(() => Reflection.GetField<int>(server, "On"));
            Environment.SetEnvironmentVariable("HIDEOUTPLUS_CRASH_REPORT_URL", null);
            // With the variable cleared, this report does not reach the test's server.
            Assert.Throws<Exception>(() => Reflection.GetField<int>(server, "Unreachable"));
            // Killing the server ends its output, so ReadToEnd returns instead of waiting.
            server.Kill();
            string reports = server.StandardOutput.ReadToEnd();
            // Skip(1) drops the text before the first header, which leaves one entry for each
            // report.
            Assert.Single(reports.Split("Crash report:").Skip(1));
            // The server prints each query field as "key: value" on its own line, in order, and
            // exMessage carries the message "On not found!".
            Assert.Contains("modVersion: 1.0.0.0\nmodules: HideoutPlus\nexMessage: On not found!\nexStackTrace:", reports);
        }
    }
}
