/*
 * Registers this module's saveable types with the game's save system. These are the party
 * behaviour class and a dictionary from mobile parties to heroes.
 */
using HideoutPlus.CampaingBehaviors;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.SaveSystem;

namespace HideoutPlus
{
    public class SaveDefiner : SaveableTypeDefiner
    {
        /// <summary>
        /// The base id separates this module's definitions from others. It and the ids below must
        /// stay fixed, or older saves stop loading.
        /// </summary>
        public SaveDefiner() : base(92487514) { }

        protected override void DefineClassTypes()
        {
            AddClassDefinition(typeof(PartyBehavior), 1, null);
        }

        protected override void DefineContainerDefinitions()
        {
            ConstructContainerDefinition(typeof(Dictionary<MobileParty, Hero>));
        }
    }
}
