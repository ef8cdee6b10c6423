/* Cleansing Salt (issue 9): built from Cure-All, a use removes petrify and uses it up, and it turns
 * up in luggage rolls during a run; then the rules: what Register strips and keeps, and the
 * luggage table entry following the run and the setting. */
using System.Linq;
using TrueFinalAscent;
using UnityEngine;
using Xunit;

namespace SevenAmulets.Tests;

public class SaltTests
{
    /// <summary>A use removes the rounded configured petrify, never below 0, and is used up; in a run luggage rolls give it.</summary>
    [Fact]
    public void RemovesPetrifyAndTurnsUpInLuggage()
    {
        Character scout = World.MapInRun(91);
        Item salt = World.Item("Cleansing Salt");
        scout.data.SetPetrify(50f);
        scout.GiveItem(salt).Use();
        Assert.Equal(20f, scout.data.petrifyAmount, 3);
        Assert.Null(scout.data.currentItem);
        Assert.All(scout.player.itemSlots, s => Assert.True(s.IsEmpty()));

        scout.data.SetPetrify(10f);
        scout.GiveItem(salt).Use();
        Assert.Equal(0f, scout.data.petrifyAmount, 3);

        Plugin.SaltPetrify.Value = 12.6f;
        try
        {
            scout.data.SetPetrify(50f);
            scout.GiveItem(salt).Use();
            Assert.Equal(37f, scout.data.petrifyAmount, 3);
        }
        finally { Plugin.SaltPetrify.Value = 30f; }

        Assert.Contains(salt, LootData.GetRandomItems(SpawnPool.ShelfAndLuggage, 200));
    }

    /// <summary>Register strips Cure-All's status actions, thorns, breaking, cooking and jug, keeps its trigger and mesh child, and leaves Cure-All whole.</summary>
    [Fact]
    public void RegisterStripsCureAllAndKeepsTheRest()
    {
        World.Map(92);
        GameObject salt = World.Item("Cleansing Salt").gameObject, cure = World.Item("Cure-All").gameObject;
        Assert.Empty(salt.GetComponents<Action_ModifyStatus>());
        Assert.Null(salt.GetComponent<Action_AddOrRemoveThorns>());
        Assert.Null(salt.GetComponent<Breakable>());
        Assert.Null(salt.GetComponent<ItemCooking>());
        Assert.Null(salt.transform.Find("Jug"));
        var action = Assert.IsType<Action_CleansingSalt>(Assert.Single(salt.GetComponents<ItemAction>()));
        Assert.True(action.OnCastFinished);

        Item item = salt.GetComponent<Item>();
        Assert.Equal(1, item.totalUses);
        Assert.True(item.canUseOnFriend && item.itemTags.HasFlag(Item.ItemTags.AllowRuminate));
        Assert.Equal(SpawnPool.None, salt.GetComponent<LootData>().spawnLocations);
        Assert.Equal(Rarity.Uncommon, salt.GetComponent<LootData>().Rarity);
        Transform mesh = salt.transform.Find("Mesh");
        Assert.NotSame(cure.transform.Find("Mesh").GetComponent<MeshFilter>().sharedMesh, mesh.GetComponent<MeshFilter>().sharedMesh);
        Assert.Same(mesh.GetComponent<MeshFilter>().sharedMesh, mesh.GetComponent<MeshCollider>().sharedMesh);
        Assert.EndsWith("_SA_Salt", Assert.Single(mesh.GetComponent<MeshRenderer>().sharedMaterials).name);

        Assert.Equal(2, cure.GetComponents<Action_ModifyStatus>().Length);
        Assert.NotNull(cure.GetComponent<Breakable>());
        Assert.NotNull(cure.transform.Find("Jug"));
    }

    /// <summary>The luggage entry is added once at the Uncommon weight and removed when the setting is off or the run ends.</summary>
    [Fact]
    public void LuggageEntryFollowsRunAndSetting()
    {
        World.MapInRun(93);
        ushort id = CleansingSalt.Item.itemID;
        var table = LootData.AllSpawnWeightData[SpawnPool.ShelfAndLuggage];
        Plugin.SaltInLuggage.Value = false;
        try
        {
            LootData.GetRandomItem(SpawnPool.ShelfAndLuggage);
            Assert.False(table.ContainsKey(id));
        }
        finally { Plugin.SaltInLuggage.Value = true; }

        int without = table.Count;
        LootData.GetRandomItem(SpawnPool.ShelfAndLuggage);
        LootData.GetRandomItems(SpawnPool.ShelfAndLuggage, 3);
        Assert.Equal(without + 1, table.Count);
        Assert.Equal(LootData.RarityWeights[Rarity.Uncommon], table[id]);
        TrueFinalAscentPlugin.RunActive = false;
        try
        {
            LootData.GetRandomItems(SpawnPool.ShelfAndLuggage, 1);
            Assert.False(table.ContainsKey(id));
        }
        finally { TrueFinalAscentPlugin.RunActive = true; }
    }
}
