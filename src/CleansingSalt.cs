/*
 * Defines a single-use item that lowers its user's petrify, built at startup by cloning the
 * Cure-All prefab. Register strips Cure-All's status actions and several of its own behaviours,
 * adds Action_CleansingSalt with copied trigger flags, and swaps the jug for an embedded gem mesh.
 * The gem uses the healing amulet's second material tinted pink, and the item is then registered.
 * SyncLoot adds the item to the shelf-and-luggage spawn table or removes it, and three LootData
 * patches call it so that table follows the config and run state whenever loot is built or rolled.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using PEAKLib.Core;
using PEAKLib.Items;
using Peak;
using UnityEngine;

namespace SevenAmulets
{
    // Cleansing Salt: removes a configured amount of petrify from its user.
    public class Action_CleansingSalt : ItemAction, IExtraFeedBehavior
    {
        public override void RunAction()
        {
            Character c = character;
            if (c == null || !c.IsLocal) return; // status changes are per client

            // The config is rounded to whole points, so 12.6 removes 13, and a current petrify of
            // 10 then drops to 0 rather than below.
            int remove = Mathf.RoundToInt(Plugin.SaltPetrify.Value);
            c.data.SetPetrify(Mathf.Max(0, c.data.petrifyAmount - remove));
            Plugin.Debug($"Cleansing Salt: petrify -{remove} -> {c.data.petrifyAmount}");
        }

        /// <summary>
        /// Both feed hooks are empty, so feeding adds nothing beyond what RunAction does.
        /// </summary>
        public void FeedeeAction(Character fedCharacter, Character feeder) { }
        public void FeederAction(Character feeder, Character fedCharacter) { }
    }

    // Built from Cure-All: the jug comes off and the mesh becomes a gem,
    // tinted pink.
    [HarmonyPatch]
    internal static class CleansingSalt
    {
        /// <summary>
        /// This stays null until Register reaches the end. SyncLoot does nothing while it is null.
        /// </summary>
        internal static Item Item;
        private static readonly Color Pink = new Color(1f, 0.86f, 0.9f);

        internal static void Register(BepInPlugin owner)
        {
            GameObject template = Resources.Load<GameObject>("0_Items/Cure-All");
            // The amulet is used only for its medallion material. If it is missing, the salt keeps
            // Cure-All's own material.
            GameObject amulet = Resources.Load<GameObject>("0_Items/Amulet_Healing");
            if (template == null) { Plugin.Log.LogError("Cleansing Salt: Cure-All not found."); return; }

            GameObject shelf = new GameObject("SevenAmulets.SaltShelf");
            shelf.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(shelf);
            GameObject go = UnityEngine.Object.Instantiate(template, shelf.transform);
            go.name = "SA_CleansingSalt";

            // Only the first status action is kept, to copy its settings from.
            ItemAction action = null;
            // The first status action is kept as the settings source and every later one is
            // destroyed at once. The first is destroyed too, after its flags are copied.
            foreach (Action_ModifyStatus m in go.GetComponents<Action_ModifyStatus>())
            {
                if (action == null) action = m;
                if (m != action) UnityEngine.Object.DestroyImmediate(m);
            }
            Action_CleansingSalt cs = go.AddComponent<Action_CleansingSalt>();
            if (action != null)
            {
                cs.OnPressed = action.OnPressed; cs.OnHeld = action.OnHeld;
                cs.OnReleased = action.OnReleased; cs.OnCastFinished = action.OnCastFinished;
                cs.OnCancelled = action.OnCancelled;
                cs.OnSecondaryCastFinished = action.OnSecondaryCastFinished;
                cs.OnConsumed = action.OnConsumed;
                UnityEngine.Object.DestroyImmediate(action);
            }
            else cs.OnCastFinished = true;

            // Cure-All's thorns, breaking and cooking are its own.
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            {
                // Components are matched by type name, so these three are removed without
                // referencing their types. A null entry reads as an empty name and is skipped.
                string n = mb != null ? mb.GetType().Name : "";
                if (n == "Action_AddOrRemoveThorns" || n == "Breakable" || n == "ItemCooking")
                    UnityEngine.Object.DestroyImmediate(mb);
            }

            Item item = go.GetComponent<Item>();
            // Single use.
            item.totalUses = 1;
            item.UIData.itemName = "Cleansing Salt";
            Texture2D icon = Assets.Icon("CleansingSalt");
            if (icon != null) item.UIData.icon = icon;
            item.UIData.hasAltIcon = false; item.UIData.hasColorBlindIcon = false;
            item.canUseOnFriend = true;
            // The tag is added with a bitwise OR, so Cure-All's existing tags stay.
            item.itemTags |= Item.ItemTags.AllowRuminate;

            LootData loot = go.GetComponent<LootData>();
            if (loot != null)
            {
                // Not in vanilla map spawns.
                loot.spawnLocations = SpawnPool.None;
                // Uncommon here matches the weight SyncLoot later puts into the luggage table.
                loot.Rarity = Rarity.Uncommon;
            }

            // The jug comes off; the amulet's gem material takes the mesh,
            // tinted pink.
            Mesh gem = Assets.Obj("CleansingSalt.obj", singleSubmesh: true);
            // Mesh and Jug are child names looked up on the Cure-All clone. If either is absent,
            // its step is skipped.
            Transform mesh = go.transform.Find("Mesh");
            Transform jug = go.transform.Find("Jug");
            if (jug) UnityEngine.Object.DestroyImmediate(jug.gameObject);
            Material tinted = null;
            var medallion = amulet ? Looks.FindMedallion(amulet) : null;
            var ams = medallion ? medallion.GetComponent<MeshRenderer>().sharedMaterials : null;
            // The gem takes the medallion's second material. With fewer than two materials, the
            // tinted material stays null and the renderer keeps its original one.
            if (ams != null && ams.Length > 1) tinted = Looks.Tinted(ams[1], Pink, "_SA_Salt");
            if (mesh && gem)
            {
                mesh.GetComponent<MeshFilter>().sharedMesh = gem;
                MeshRenderer mr = mesh.GetComponent<MeshRenderer>();
                if (tinted != null) mr.sharedMaterials = new[] { tinted };
                MeshCollider mc = mesh.GetComponent<MeshCollider>();
                // The collider is given the same gem mesh, so the physical shape matches the new
                // look.
                if (mc) mc.sharedMesh = gem;
            }

            Item = item;
            new ItemContent(item).Register(ModDefinition.GetOrCreate(owner));
            Plugin.Log.LogInfo("Registered Cleansing Salt.");
        }

        // ---------- in the luggage's loot pool (config + run gated) ----------
        internal static void SyncLoot()
        {
            // Before the spawn tables exist this returns without doing anything. Populate_Postfix
            // calls it again once they are built.
            if (Item == null || LootData.AllSpawnWeightData == null) return;
            Dictionary<ushort, int> luggage;
            if (!LootData.AllSpawnWeightData.TryGetValue(SpawnPool.ShelfAndLuggage, out luggage)) return;
            // The state is written only when the wanted and current states differ. Repeated calls
            // change nothing, and leaving a run or turning the option off removes the entry again.
            bool want = Run.Active && Plugin.SaltInLuggage.Value;
            bool have = luggage.ContainsKey(Item.itemID);
            // The entry gets the same weight any Uncommon item has in the table.
            if (want && !have) luggage[Item.itemID] = LootData.RarityWeights[Rarity.Uncommon];
            else if (!want && have) luggage.Remove(Item.itemID);
        }

        /// <summary>
        /// Populate runs once the tables are rebuilt, and the two pick hooks run just before each
        /// roll. A config or run change therefore takes effect at the next roll.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(LootData), "PopulateLootData")]
        private static void Populate_Postfix() { SyncLoot(); }
        [HarmonyPrefix, HarmonyPatch(typeof(LootData), "GetRandomItems")]
        private static void GetItems_Prefix() { SyncLoot(); }
        [HarmonyPrefix, HarmonyPatch(typeof(LootData), "GetRandomItem")]
        private static void GetItem_Prefix() { SyncLoot(); }
    }
}
