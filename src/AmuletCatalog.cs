/*
 * Keeps a map from amulet index to item prefab, covering the four vanilla amulets loaded from
 * resources and the custom ones. RegisterCustomItems clones the Healing amulet for each custom
 * entry under an inactive, persistent holder, swaps in its action, relabels and reskins it,
 * registers it, and then clears the map. Every lookup first calls EnsureVanilla, which refills the
 * map from the vanilla prefabs and whichever customs built successfully. Because of this, lookups
 * made before registration hold only vanilla entries until the clear.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using PEAKLib.Core;
using PEAKLib.Items;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace SevenAmulets
{
    // Vanilla amulets and our own, looked up by amulet index.
    internal static class AmuletCatalog
    {
        /// <summary>
        /// The clones are parented under this inactive object, so they stay dormant and survive
        /// scene loads.
        /// </summary>
        private static GameObject _shelf;

        // Vanilla amulets; ours take indices 4-6.
        internal static readonly string[] VanillaPrefabs =
        {
            "0_Items/Amulet_Healing",
            "0_Items/Amulet_InfiniteStamina",
            "0_Items/Amulet_SuperJump",
            "0_Items/Amulet_Clone",
        };

        /// <summary>
        /// Each Index must differ from the vanilla amulets' own indices and from every other entry.
        /// A duplicate overwrites the earlier item in the map.
        /// </summary>
        internal static readonly List<Custom> Customs = new List<Custom>
        {
            new Custom
            {
                Key = "Hospitality_Bear",
                Display = "Scout's Hospitality",
                Index = 4,
                Gem = new Color(0.25f, 0.45f, 1f),
                Action = typeof(Action_Hospitality),
                UseOnFriend = true
            },
            new Custom
            {
                Key = "Fellowship_Wolf",
                Display = "Scout's Fellowship",
                Index = 5,
                Gem = new Color(1f, 0.55f, 0.12f),
                Action = typeof(Action_Fellowship)
            },
            new Custom
            {
                Key = "Discipline_Gecko",
                Display = "Scout's Discipline",
                Index = 6,
                Gem = new Color(0.72f, 0.3f, 1f),
                Action = typeof(Action_Discipline)
            },
        };

        private static readonly Dictionary<int, Item> _byIndex =
            new Dictionary<int, Item>();

        /// <summary>
        /// Item stays null until Build succeeds, and is reset to null on failure. CustomFor and
        /// EnsureVanilla use that null to skip the entry.
        /// </summary>
        internal sealed class Custom
        {
            public string Key;
            public string Display;
            public int Index;
            public Color Gem;
            public Type Action;
            public bool UseOnFriend;
            public Item Item;
        }

        // Number of known amulet indices.
        internal static int TypeCount { get { EnsureVanilla(); return _byIndex.Count; } }
        /// <summary>
        /// Both getters refill the map first, so they reflect whichever vanilla prefabs loaded plus
        /// the custom entries that built.
        /// </summary>
        internal static IEnumerable<int> AllIndices
        {
            get { EnsureVanilla(); return _byIndex.Keys; }
        }

        internal static Item ItemFor(int index)
        {
            EnsureVanilla();
            Item item;
            // An unknown index, or one whose prefab was missing or failed to build, gives null.
            return _byIndex.TryGetValue(index, out item) ? item : null;
        }

        private static void EnsureVanilla()
        {
            // A count of four or more counts as filled. If a vanilla prefab is missing, the count
            // can stay below four and the prefabs are reloaded on every call.
            if (_byIndex.Count >= 4) return;
            foreach (string path in VanillaPrefabs)
            {
                GameObject go = Resources.Load<GameObject>(path);
                if (go == null) { Plugin.Log.LogWarning("Missing vanilla amulet " + path); continue; }
                AmuletBase b = go.GetComponent<AmuletBase>();
                Item item = go.GetComponent<Item>();
                // The key is the prefab's own amuletIndex, not its position in VanillaPrefabs.
                if (b != null && item != null) _byIndex[b.amuletIndex] = item;
            }
            foreach (Custom c in Customs)
                if (c.Item != null) _byIndex[c.Index] = c.Item;
        }

        internal static void RegisterCustomItems(BepInPlugin owner)
        {
            GameObject template = Resources.Load<GameObject>("0_Items/Amulet_Healing");
            if (template == null)
            {
                Plugin.Log.LogError("Could not find Amulet_Healing to build new amulets from.");
                return;
            }

            // The holder is deactivated before any clone is made, so the clones never start
            // active.
            _shelf = new GameObject("SevenAmulets.Shelf");
            _shelf.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_shelf);

            foreach (Custom c in Customs)
            {
                // One bad build must not leave the pool with nothing registered.
                try
                {
                    // If Build or Register throws, this entry is left unbuilt and the loop carries
                    // on with the rest.
                    c.Item = Build(template, c);
                    new ItemContent(c.Item).Register(ModDefinition.GetOrCreate(owner));
                    Plugin.Log.LogInfo($"Registered {c.Display} (amulet index {c.Index}).");
                }
                catch (Exception ex)
                {
                    c.Item = null; // left out of the index map
                    Plugin.Log.LogError($"Failed to build {c.Display}: {ex}");
                }
            }

            // Index map is rebuilt lazily now the customs exist.
            _byIndex.Clear();
        }

        private static Item Build(GameObject template, Custom c)
        {
            GameObject go = UnityEngine.Object.Instantiate(template, _shelf.transform);
            // Uses the part of the key before the first underscore, so "Hospitality_Bear" gives
            // "SA_Amulet_Hospitality".
            go.name = "SA_Amulet_" + c.Key.Split('_')[0];

            // The custom action replaces the healing gem's. Copy its settings.
            Action_HealingGem healing = go.GetComponent<Action_HealingGem>();
            // The component is added by type, so each Custom.Action must derive from ItemAction.
            // Otherwise the cast throws and the caller's catch logs it.
            ItemAction action = (ItemAction)go.AddComponent(c.Action);
            if (healing != null)
            {
                // Copying the trigger flags makes the new action fire on the same inputs as the
                // healing gem did.
                action.OnPressed = healing.OnPressed;
                action.OnHeld = healing.OnHeld;
                action.OnReleased = healing.OnReleased;
                action.OnCastFinished = healing.OnCastFinished;
                action.OnCancelled = healing.OnCancelled;
                action.OnSecondaryCastFinished = healing.OnSecondaryCastFinished;
                action.OnSecondaryPressed = healing.OnSecondaryPressed;
                action.OnSecondaryHeld = healing.OnSecondaryHeld;
                action.OnSecondaryCancelled = healing.OnSecondaryCancelled;
                action.OnConsumed = healing.OnConsumed;
                // The healing action is removed at once, so the clone never runs it alongside the
                // new one.
                UnityEngine.Object.DestroyImmediate(healing);
            }
            else
            {
                // With no template flags to copy, the action fires only when a cast finishes.
                action.OnCastFinished = true;
            }

            Item item = go.GetComponent<Item>();
            item.UIData.itemName = c.Display;
            item.canUseOnFriend = c.UseOnFriend;
            // Without friend use there is no second interaction.
            if (!c.UseOnFriend) item.UIData.hasSecondInteract = false;

            Texture2D icon = Assets.Icon(c.Key);
            if (icon != null) item.UIData.icon = icon;
            item.UIData.hasAltIcon = false;
            item.UIData.hasColorBlindIcon = false;

            AmuletBase amulet = go.GetComponent<AmuletBase>();
            // ItemFor and CustomFor match on this index.
            amulet.amuletIndex = c.Index;

            // Gem colour for the amulet UI.
            amulet.UIColor = c.Gem;

            // Kept out of map spawns; the model gets our medallion.
            LootData loot = go.GetComponent<LootData>();
            // SpawnPool.None keeps the clone out of every map spawn pool.
            if (loot != null) loot.spawnLocations = SpawnPool.None;
            Looks.Apply(go, c.Key, c.Gem);

            return item;
        }

        internal static Custom CustomFor(int index)
        {
            // Only entries that built successfully are returned, so an entry that failed to build
            // looks the same as an unknown index.
            return Customs.Find(x => x.Index == index && x.Item != null);
        }
    }
}
