/*
 * Changes the infinite-stamina amulet through two Harmony hooks. A prefix and postfix pair around
 * Action_ModifyStatus.RunAction swaps in the configured petrify amount for that one call, keeping
 * the old value in Harmony's state slot so the postfix can restore it. A postfix on the aura's
 * networked update gives the local character a short speed effect while it is within the aura
 * radius. That effect uses speed values read once from the Energy Drink prefab, and each aura
 * instance refreshes it at most every half second.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using Peak;
using Peak.Afflictions;
using UnityEngine;

namespace SevenAmulets
{
    // The infinite stamina amulet.
    //  - its petrify cost to the user comes from the config.
    //  - Speed: the Energy Drink's speed effect on whoever is near, refreshed
    //    while they stay inside the aura.
    [HarmonyPatch]
    internal static class AmbitionPatches
    {
        // Swaps in the configured petrify cost while the action runs.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
        static void Cost_Prefix(Action_ModifyStatus __instance, out float __state)
        {
            // NaN marks "not changed", so the postfix leaves every other status action's amount
            // alone.
            __state = float.NaN;
            if (!Run.Active) return;
            if (__instance.statusType != CharacterAfflictions.STATUSTYPE.Petrify) return;
            Action_ApplyAffliction apply =
                __instance.GetComponent<Action_ApplyAffliction>();
            if (apply == null) return;
            // Only a status action that sits beside an Action_ApplyAffliction carrying the stamina
            // aura counts as the amulet's cost.
            if (!(apply.affliction is Affliction_RadiateInfiniteStam)) return;
            __state = __instance.changeAmount;
            // The config value is in hundredths, so 25 becomes 0.25.
            __instance.changeAmount = Plugin.AmbitionPetrify.Value / 100f;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
        static void Cost_Postfix(Action_ModifyStatus __instance, float __state)
        {
            if (!float.IsNaN(__state)) __instance.changeAmount = __state;
        }

        /// <summary>
        /// Each aura's timer is kept in a weakly keyed table, so an entry goes away with its
        /// affliction object instead of piling up.
        /// </summary>
        private static readonly ConditionalWeakTable<Affliction, Tick> Ticks =
            new ConditionalWeakTable<Affliction, Tick>();
        private class Tick
        {
            public float next;
        }

        // Energy Drink's speed values, read once from its prefab.
        private static float _move = float.NaN, _climb = float.NaN;

        private static void LoadEnergyDrink()
        {
            // The fallbacks also clear NaN, so a missing prefab is looked up only once.
            if (!float.IsNaN(_move)) return;

            // Fallbacks if the prefab is ever absent.
            _move = 1f;
            _climb = 1f;

            GameObject go = Resources.Load<GameObject>("0_Items/Energy Drink");
            Action_ApplyAffliction apply = go != null ? go.GetComponent<Action_ApplyAffliction>() : null;
            if (apply != null && apply.affliction is Affliction_FasterBoi fb)
            {
                _move = fb.moveSpeedMod;
                _climb = fb.climbSpeedMod;
            }
            Plugin.Debug($"Ambition speed uses energy drink values move={_move} climb={_climb}");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Affliction_RadiateInfiniteStam), "UpdateEffectNetworked")]
        static void Aura_Postfix(Affliction_RadiateInfiniteStam __instance)
        {
            if (!Run.Active || !Plugin.AmbitionSpeed.Value) return;

            Character local = Character.localCharacter;
            if (local == null || __instance.character == null) return;
            if (local.data.dead) return;

            Tick t = Ticks.GetOrCreateValue(__instance);
            // This allows one refresh per 0.5 s per aura. The effect lasts 1 s, which outlasts the
            // gap, so the boost stays on without a break while the character is in range.
            if (Time.time < t.next) return;
            t.next = Time.time + 0.5f;

            // The aura's own radius is compared with the distance between the two characters'
            // centres.
            if (Vector3.Distance(local.Center, __instance.character.Center)
                > __instance.radius) return;

            LoadEnergyDrink();

            // Only the local character is checked and boosted here.
            Discipline.Effects.Refresh(local, new Affliction_FasterBoi
            {
                totalTime = 1f,
                moveSpeedMod = _move,
                climbSpeedMod = _climb,
                drowsyOnEnd = 0f,
                climbDelay = 0f
            });
        }
    }
}
