/* The new amulets (issue 4): at load Scout's Hospitality, Fellowship and Discipline are cloned from
 * Amulet_Healing with their own action, name, icon, gem colour and medallion, kept out of map
 * spawns and registered with an id; then the rules: a clone whose build throws is left out while
 * the others register, the OBJ reader's mirroring, winding and groups, and the crystal tint. */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Peak;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SevenAmulets.Tests;

public class AmuletTests
{
    static bool[] Flags(ItemAction a) => new[] { a.OnPressed, a.OnHeld, a.OnReleased, a.OnCastFinished, a.OnCancelled,
        a.OnConsumed, a.OnSecondaryPressed, a.OnSecondaryHeld, a.OnSecondaryCastFinished, a.OnSecondaryCancelled };

    /// <summary>The three clones: ids, own action with the healing gem's flags, names, friend use, spawn pool, icon, medallion and tinted crystal; the prefab keeps its own.</summary>
    [Fact]
    public void ThreeAmuletsAreClonedFromHealingAndRegistered()
    {
        World.Map(401);
        GameObject prefab = Resources.Load<GameObject>("0_Items/Amulet_Healing");
        var heal = prefab.GetComponent<Action_HealingGem>();
        Assert.Equal(Enumerable.Range(0, 7), AmuletCatalog.AllIndices.OrderBy(i => i));
        foreach (var c in AmuletCatalog.Customs)
        {
            Item item = World.Item(c.Display);
            Assert.Same(item, AmuletCatalog.ItemFor(c.Index));
            Assert.Same(item, ItemDatabase.Items[item.itemID]);
            ItemAction action = Assert.Single(item.GetComponents<ItemAction>());
            Assert.IsType(c.Action, action);
            Assert.Equal(Flags(heal), Flags(action));
            Assert.Equal(c.UseOnFriend, item.canUseOnFriend);
            Assert.Equal(c.UseOnFriend, item.UIData.hasSecondInteract);
            Assert.Equal(SpawnPool.None, item.GetComponent<LootData>().spawnLocations);
            Assert.DoesNotContain(item.itemID, LootData.AllSpawnWeightData[SpawnPool.Statue].Keys);
            Assert.NotNull(item.UIData.icon);
            Assert.Same(Assets.Icon(c.Key), item.UIData.icon);
            Assert.Equal(c.Gem, item.GetComponent<AmuletBase>().UIColor);
            MeshFilter mf = Looks.FindMedallion(item.gameObject);
            Assert.Same(Assets.Medallion(c.Key), mf.sharedMesh);
            Material crystal = mf.GetComponent<MeshRenderer>().sharedMaterials[1];
            Assert.Equal("M_AmuletCrystal_SA", crystal.name);
            Color.RGBToHSV(crystal.GetColor("_BaseColor"), out float h, out _, out _);
            Color.RGBToHSV(c.Gem, out float gemHue, out _, out _);
            Assert.Equal(gemHue, h, 3);
        }
        Assert.Equal("Healing Amulet", prefab.GetComponent<Item>().UIData.itemName);
        Assert.Single(prefab.GetComponents<ItemAction>());
        Assert.Equal(SpawnPool.Statue, prefab.GetComponent<LootData>().spawnLocations);
        MeshFilter own = Looks.FindMedallion(prefab);
        Assert.Equal("Medallion_Amulet_Healing", own.sharedMesh.name);
        Material ownCrystal = own.GetComponent<MeshRenderer>().sharedMaterials[1];
        Assert.Equal("M_AmuletCrystal", ownCrystal.name);
        Assert.Equal(new Color(0.9f, 0.2f, 0.2f, 0.8f), ownCrystal.GetColor("_BaseColor"));
    }

    /// <summary>A clone whose action is no ItemAction fails to build and is left out of the index map; the others, after it, register anew.</summary>
    [Fact]
    public void AFailedCloneIsLeftOutAndTheOthersRegister()
    {
        World.Map(402);
        var customs = AmuletCatalog.Customs;
        Item[] saved = customs.Select(c => c.Item).ToArray();
        Assert.Same(saved[0], AmuletCatalog.ItemFor(customs[0].Index));
        var bad = new AmuletCatalog.Custom { Key = "Bad_Gem", Display = "Bad Amulet", Index = 7, Action = typeof(Item),
            Item = World.Item("Healing Amulet") }; // as if left from an earlier build
        customs.Insert(0, bad);
        try
        {
            AmuletCatalog.RegisterCustomItems(Plugin.Instance.Info.Metadata);
            Assert.Contains("Failed to build Bad Amulet", World.Log);
            Assert.Null(AmuletCatalog.ItemFor(7));
            Assert.Null(AmuletCatalog.CustomFor(7));
            Assert.Equal(Enumerable.Range(0, 7), AmuletCatalog.AllIndices.OrderBy(i => i));
            for (int i = 0; i < 3; i++)
            {
                Item rebuilt = customs[i + 1].Item;
                Assert.NotSame(saved[i], rebuilt);
                Assert.Same(rebuilt, AmuletCatalog.ItemFor(customs[i + 1].Index));
                Assert.Same(rebuilt, ItemDatabase.Items[rebuilt.itemID]);
            }
        }
        finally
        {
            customs.Remove(bad);
            Item[] rebuilt = customs.Select(c => c.Item).Where((x, i) => x && x != saved[i]).ToArray();
            foreach (Item x in rebuilt) ItemDatabase.Items.Remove(x.itemID);
            if (rebuilt.Length > 0) Object.DestroyImmediate(rebuilt[0].transform.parent.gameObject);
            for (int i = 0; i < 3; i++) customs[i].Item = saved[i];
            ((Dictionary<int, Item>)AccessTools.Field(typeof(AmuletCatalog), "_byIndex").GetValue(null)).Clear();
        }
    }

    /// <summary>The OBJ reader on a placeholder medallion: X negated, each triangle's winding flipped, gold and crystal groups in sub-meshes 0 and 1.</summary>
    [Fact]
    public void ObjReaderMirrorsFlipsAndGroups()
    {
        World.Map(403);
        // v 0 0 0, 1 0 0, 1 1 0, 0 1 0, .5 .5 .1; g gold: f 1 2 3, f 1 3 4; g crystal: f 1 2 5
        Mesh m = Assets.Obj("Medallion_Fellowship_Wolf.obj", false);
        Assert.Equal(2, m.subMeshCount);
        Assert.Equal(new[] { 0, 2, 1, 3, 5, 4 }, m.GetTriangles(0));
        Assert.Equal(new[] { 6, 8, 7 }, m.GetTriangles(1));
        Assert.Equal(new[] { 0f, -1f, -1f, 0f, -1f, 0f, 0f, -1f, -0.5f }, m.vertices.Select(v => v.x));
        Assert.Equal(new Vector3(-0.5f, 0.5f, 0.1f), m.vertices[8]);
    }

    /// <summary>The tinted crystal is a copy whose colours keep their brightness (at least 0.05, above 1 for HDR) and alpha and take the gem's hue, saturation at least 0.6.</summary>
    [Fact]
    public void TintKeepsBrightnessAndAlphaAndTakesTheGemHue()
    {
        World.Map(404);
        var shader = new Shader("Test/Crystal", ("_BaseColor", ShaderPropertyType.Color),
            ("_EmissionColor", ShaderPropertyType.Color), ("_Tint", ShaderPropertyType.Color));
        var original = new Material(shader) { name = "Gem" };
        original.SetColor("_BaseColor", new Color(0.8f, 0.8f, 0.8f, 0.5f));
        original.SetColor("_EmissionColor", new Color(2f, 1f, 1f, 1f));
        original.SetColor("_Tint", new Color(0f, 0f, 0f, 0.25f));
        // the gem's hue is 7/12 (sky blue), its saturation 0.5
        Material m = Looks.TintedCrystal(original, new Color(0.5f, 0.75f, 1f));
        Assert.Equal("Gem_SA", m.name);
        Assert.Equal(new Color(0.8f, 0.8f, 0.8f, 0.5f).ToString(), original.GetColor("_BaseColor").ToString());
        Assert.Equal(new Color(0.32f, 0.56f, 0.8f, 0.5f).ToString(), m.GetColor("_BaseColor").ToString());
        Assert.Equal(new Color(0.8f, 1.4f, 2f, 1f).ToString(), m.GetColor("_EmissionColor").ToString());
        Assert.Equal(new Color(0.02f, 0.035f, 0.05f, 0.25f).ToString(), m.GetColor("_Tint").ToString());
    }
}
