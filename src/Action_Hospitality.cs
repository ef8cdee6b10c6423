/*
 * Takes hunger off a character using an amulet and charges petrify to whoever does the feeding.
 * RunAction works on the character the action runs for. When that character is also the item's
 * true holder, it first calls FeederAction with itself in both roles, and only then subtracts
 * hunger. Both paths size the amount with HungerToRestore, so on own use the petrify is priced
 * from hunger as it was before removal.
 */
using BepInEx;
using HarmonyLib;
using PEAKLib.Core;
using PEAKLib.Items;
using Peak;
using Peak.Afflictions;
using UnityEngine;

namespace SevenAmulets
{
    // Scout's Hospitality. Amulet of the Bear, blue gem.
    //  - self: removes hunger equal to what you hold, capped
    //  - shared: the feeder gains petrify per point of hunger restored
    public class Action_Hospitality : ItemAction, IExtraFeedBehavior
    {
        private static float MaxRestore
        {
            // The config value is clamped into 0..1. A setting of 1.5 caps restore at 1, and a
            // negative one caps it at 0, which disables restoring.
            get { return Mathf.Clamp01(Plugin.HospitalityMaxRestore.Value); }
        }

        public override void RunAction()
        {
            Character caster = character;
            if (caster == null) return;

            // On own use the caster also pays the feeder's cost.
            if (item.trueHolderCharacter == caster)
                FeederAction(caster, caster);

            float hunger = HungerToRestore(caster);
            // This is zero when hunger is already zero or the cap is 0, and then nothing is
            // subtracted.
            if (hunger > 0f)
            {
                caster.refs.afflictions.SubtractStatus(
                    CharacterAfflictions.STATUSTYPE.Hunger, hunger);
            }
        }

        public void FeedeeAction(Character fedCharacter, Character feeder)
        {
        }

        // Shared feeding: what went into the other person turns back into punishment for the feeder.
        public void FeederAction(Character feeder, Character fedCharacter)
        {
            if (feeder == null || fedCharacter == null) return;

            float hunger = HungerToRestore(fedCharacter);
            // Example: hunger 0.3 at a rate of 100 gives 30, which is then clamped to the
            // configured min and max. A nonzero minimum still charges petrify when nothing was
            // restored.
            float petrify = hunger * Plugin.HospitalityPetrifyPerHunger.Value;
            petrify = Mathf.Clamp(
                petrify,
                Plugin.HospitalityMinPetrify.Value,
                Plugin.HospitalityMaxPetrify.Value);

            // The clamped figure is in hundredths, so 30 becomes 0.3 for AddStatus.
            feeder.refs.afflictions.AddStatus(
                CharacterAfflictions.STATUSTYPE.Petrify,
                petrify / 100f,
                snapToFull: false,
                playEffects: true,
                singleApplicationOnly: true);

            Plugin.Debug($"Hospitality: {fedCharacter.name} hunger -{hunger:0.00}, "
                + $"{feeder.name} petrify +{petrify:0}");
        }

        private static float HungerToRestore(Character c)
        {
            // Takes the smaller of current hunger and the cap. With a cap of 0.5, hunger 0.2
            // restores 0.2 and hunger 0.8 restores 0.5.
            return Mathf.Min(
                c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger),
                MaxRestore);
        }
    }
}
