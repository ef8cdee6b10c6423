/* Stand-in for the game's items: an item's actions run on use, and on feeding after the
 * IExtraFeedBehavior hooks; status and affliction actions; amulets; the item list with ids; loot
 * tables with rarity weights that luggage rolls draw from. */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using UnityEngine;

/// <summary>An item: its id, its UI data, who holds it and how often it can be used.</summary>
public class Item : MonoBehaviour
{
    [Flags] public enum ItemTags { None = 0, AllowRuminate = 1 }
    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public bool canUseOnFriend;
    /// <summary>Uses left; -1 never runs out.</summary>
    public int totalUses = -1;
    public ItemTags itemTags;
    public Character holderCharacter, trueHolderCharacter;
    internal ItemSlot slot;

    /// <summary>The holder uses the item: its actions run for the holder.</summary>
    public void Use() => Run(holderCharacter);

    /// <summary>The holder feeds the item to a friend: the feed hooks, then the actions for the friend.</summary>
    public void Feed(Character fed)
    {
        foreach (var f in GetComponents<IExtraFeedBehavior>()) f.FeederAction(holderCharacter, fed);
        foreach (var f in GetComponents<IExtraFeedBehavior>()) f.FeedeeAction(fed, holderCharacter);
        Run(fed);
    }

    void Run(Character c)
    {
        foreach (ItemAction a in GetComponents<ItemAction>().Where(a => a.OnCastFinished))
        {
            a.character = c;
            a.RunAction();
        }
        if (totalUses > 0 && --totalUses == 0)
        {
            if (slot != null) slot.prefab = null;
            if (holderCharacter && holderCharacter.data.currentItem == this) holderCharacter.data.currentItem = null;
            Destroy(gameObject);
        }
    }
}

/// <summary>What the UI shows of an item.</summary>
[Serializable]
public class ItemUIData
{
    public string itemName;
    public Texture2D icon;
    public bool hasAltIcon, hasColorBlindIcon, hasSecondInteract;
}

/// <summary>Something an item does, and on which inputs.</summary>
public abstract class ItemAction : MonoBehaviour
{
    public bool OnPressed, OnHeld, OnReleased, OnCastFinished, OnCancelled, OnConsumed,
        OnSecondaryPressed, OnSecondaryHeld, OnSecondaryCastFinished, OnSecondaryCancelled;
    public Item item => GetComponent<Item>();
    /// <summary>The character the action runs for.</summary>
    public Character character { get; internal set; }
    public abstract void RunAction();
}

/// <summary>Extra work when an item is fed to a friend.</summary>
public interface IExtraFeedBehavior
{
    void FeedeeAction(Character fedCharacter, Character feeder);
    void FeederAction(Character feeder, Character fedCharacter);
}

/// <summary>Changes one status of the character by an amount.</summary>
public class Action_ModifyStatus : ItemAction
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction() => character.refs.afflictions.AddStatus(statusType, changeAmount);
}

/// <summary>Gives the character a copy of an affliction.</summary>
public class Action_ApplyAffliction : ItemAction
{
    public Affliction affliction;
    public override void RunAction() => character.refs.afflictions.AddAffliction(affliction.Copy());
}

// Cure-All's own behaviours, which Cleansing Salt strips.
public class Action_AddOrRemoveThorns : MonoBehaviour { }
public class Breakable : MonoBehaviour { }
public class ItemCooking : MonoBehaviour { }

/// <summary>The game's item list.</summary>
public static class ItemDatabase
{
    public static readonly Dictionary<ushort, Item> Items = new Dictionary<ushort, Item>();

    /// <summary>Gives the item the lowest free id.</summary>
    public static ushort Add(Item item)
    {
        ushort id = 0;
        while (Items.ContainsKey(id)) id++;
        Items[id] = item;
        return item.itemID = id;
    }
}

[Flags] public enum SpawnPool { None = 0, ShelfAndLuggage = 1, Statue = 2 }
public enum Rarity { Common, Uncommon, Rare, Epic }

/// <summary>Where an item spawns and how rare it is; the spawn tables built from every item.</summary>
public class LootData : MonoBehaviour
{
    public SpawnPool spawnLocations;
    public Rarity Rarity;
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData;
    public static readonly Dictionary<Rarity, int> RarityWeights = new Dictionary<Rarity, int>
    {
        { Rarity.Common, 60 }, { Rarity.Uncommon, 30 }, { Rarity.Rare, 10 }, { Rarity.Epic, 4 },
    };
    static readonly System.Random Rng = new System.Random(1);

    /// <summary>Builds a weight table per pool from the items' loot data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PopulateLootData()
    {
        AllSpawnWeightData = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        foreach (SpawnPool pool in new[] { SpawnPool.ShelfAndLuggage, SpawnPool.Statue })
            AllSpawnWeightData[pool] = ItemDatabase.Items
                .Select(kv => (id: kv.Key, loot: kv.Value.GetComponent<LootData>()))
                .Where(x => x.loot != null && (x.loot.spawnLocations & pool) != 0)
                .ToDictionary(x => x.id, x => RarityWeights[x.loot.Rarity]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Item> GetRandomItems(SpawnPool pool, int count) =>
        Enumerable.Range(0, count).Select(_ => GetRandomItem(pool)).Where(i => i != null).ToList();

    /// <summary>One item drawn by weight from the pool's table.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Item GetRandomItem(SpawnPool pool)
    {
        var table = AllSpawnWeightData[pool];
        int roll = Rng.Next(table.Values.Sum());
        foreach (var kv in table)
            if ((roll -= kv.Value) < 0) return ItemDatabase.Items[kv.Key];
        return null;
    }
}

namespace Peak
{
    /// <summary>An amulet: its index and gem colour.</summary>
    public class AmuletBase : MonoBehaviour
    {
        public int amuletIndex;
        public Color UIColor;
    }

    /// <summary>The healing amulet's action: it heals injury.</summary>
    public class Action_HealingGem : ItemAction
    {
        public override void RunAction() => character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.5f);
    }
}

namespace Peak.Afflictions
{
    /// <summary>A timed effect on a character.</summary>
    [Serializable]
    public abstract class Affliction
    {
        public enum AfflictionType { InfiniteStamina, FasterBoi, RadiateInfiniteStam }
        public float totalTime, timeElapsed;
        [NonSerialized] public Character character;
        public abstract AfflictionType GetAfflictionType();
        /// <summary>Runs every frame while the affliction lasts.</summary>
        public virtual void UpdateEffectNetworked() { }
        public Affliction Copy() => (Affliction)MemberwiseClone();
    }

    /// <summary>Stamina does not run out.</summary>
    [Serializable]
    public class Affliction_InfiniteStamina : Affliction
    {
        public Affliction_InfiniteStamina(float totalTime) => this.totalTime = totalTime;
        public override AfflictionType GetAfflictionType() => AfflictionType.InfiniteStamina;
    }

    /// <summary>Faster walking and climbing.</summary>
    [Serializable]
    public class Affliction_FasterBoi : Affliction
    {
        public float moveSpeedMod, climbSpeedMod, drowsyOnEnd, climbDelay;
        public override AfflictionType GetAfflictionType() => AfflictionType.FasterBoi;
    }

    /// <summary>An aura of infinite stamina around its character.</summary>
    [Serializable]
    public class Affliction_RadiateInfiniteStam : Affliction
    {
        public float radius;
        public override AfflictionType GetAfflictionType() => AfflictionType.RadiateInfiniteStam;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateEffectNetworked()
        {
            foreach (Character c in Character.AllCharacters)
                if (c && c != character && Vector3.Distance(c.Center, character.Center) <= radius && !c.infiniteStam)
                    c.refs.afflictions.AddAffliction(new Affliction_InfiniteStamina(1f));
        }
    }
}
