/*
 * Sets the module up when the game loads. It applies every Harmony patch in this assembly once the
 * initial screen is about to be set. On each campaign start, it adds the campaign behaviours and
 * installs a first-chance exception handler. That handler sends a crash report for exceptions
 * whose source is this module.
 */
using HarmonyLib;
using HideoutPlus.CampaingBehaviors;
using MCM.Abstractions.Base.Global;
using System;
using System.Reflection;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.MountAndBlade;

namespace HideoutPlus
{
    public class SubModule : MBSubModuleBase
    {
        private static EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs> _crashReportHandler;

        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            new Harmony("HideoutPlus.Harmony").PatchAll(Assembly.GetExecutingAssembly());
        }

        protected override void OnGameStart(Game game, IGameStarter gameStarter)
        {
            // Only campaign games get the behaviours and the crash handler.
            if (game.GameType is TaleWorlds.CampaignSystem.Campaign campaign && gameStarter is TaleWorlds.CampaignSystem.CampaignGameStarter campaignGameStarter)
            {
                campaignGameStarter.AddBehavior(new HideoutBehavior());
                if (GlobalSettings<Settings>.Instance.PartyAttack) campaignGameStarter.AddBehavior(new PartyBehavior());
                // The previous handler is removed first, so that after several game starts only
                // one handler is attached. The new handler holds the latest campaign.
                AppDomain.CurrentDomain.FirstChanceException -= _crashReportHandler;
                _crashReportHandler = (object source, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e) =>
                {
                    // First-chance events fire even for exceptions that are caught later. The
                    // Source filter limits reports to exceptions raised from this module's
                    // assembly.
                    if (e.Exception.Source == "HideoutPlus" && GlobalSettings<Settings>.Instance.SendCrashReport)
                    {
                        Helpers.SendCrashReport(campaign.UniqueGameId, campaign.NewGameVersion, Assembly.GetExecutingAssembly().GetName().Version.ToString(), string.Join(",", TaleWorlds.Engine.Utilities.GetModulesNames()), e.Exception.Message, e.Exception.StackTrace);
                    }
                };
                AppDomain.CurrentDomain.FirstChanceException += _crashReportHandler;
            }
        }
    }
}
