/* Stand-in for the game itself: at Boot it makes the item prefabs the plug-in loads
 * (0_Items/Amulet_Healing, _InfiniteStamina, _SuperJump, _Clone, Cure-All, Energy Drink) and puts
 * them in the item list; BuildMap loads a new scene with terrain, cliffs, lava and campfires, an
 * onsen with capybaras, an amulet statue spawner per biome, the player Scout, two teammates and a
 * bot, and then sets True Final Ascent's run state. Art is plain boxes. */
using System.Collections.Generic;
using Peak;
using Peak.Afflictions;
using Photon.Pun;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>A statue's amulet: shows an item and gives it.</summary>
public class FakeItem : MonoBehaviour, IInteractible
{
    public Item item;
    public void Interact(Character interactor) { if (item) interactor.GiveItem(item); }
}

public class Campfire : MonoBehaviour { }
public class Capybara : MonoBehaviour { }
public class BerryBush : MonoBehaviour { }
public class SingleItemSpawner : MonoBehaviour { }

namespace Peak
{
    /// <summary>Spawns the amulet statue of a biome.</summary>
    public class PropSpawner_AmuletStatues : MonoBehaviour { }
}

/// <summary>The game: its prefabs and its maps.</summary>
public static class Game
{
    public static readonly string[] Biomes = { "Beach", "Tropics", "Roots", "Alpine", "Mesa", "Caldera", "Gloom" };
    static readonly Shader Lit = new Shader("Game/Lit", ("_BaseColor", ShaderPropertyType.Color), ("_BaseTexture", ShaderPropertyType.Texture));
    static readonly Shader Crystal = new Shader("Game/Crystal", ("_BaseColor", ShaderPropertyType.Color), ("_EmissionColor", ShaderPropertyType.Color));
    static readonly Shader WaterShader = new Shader("Game/Water", ("_WaterColor", ShaderPropertyType.Color),
        ("_WaterColorShallow", ShaderPropertyType.Color), ("_FoamTint", ShaderPropertyType.Color), ("_EmissionColor", ShaderPropertyType.Color));
    static readonly Shader Particle = new Shader("Game/Particle", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
    static readonly Mesh Box = Cube("Box");
    static readonly string[] Amulets = { "Amulet_Healing", "Amulet_InfiniteStamina", "Amulet_SuperJump", "Amulet_Clone" };
    static bool _booted;

    /// <summary>Registers the prefabs and starts the offline client (once).</summary>
    public static void Boot()
    {
        if (_booted) return;
        _booted = true;
        PhotonNetwork.OfflineMode = true;
        Loop.EndOfFrame += () =>
        {
            foreach (Character c in Character.AllCharacters)
                if (c) c.input.jumpWasPressed = c.input.useSecondaryWasPressed = false;
        };
        string[] names = { "Healing Amulet", "Scout's Ambition", "Super Jump Amulet", "Clone Amulet" };
        for (int i = 0; i < 4; i++)
        {
            GameObject a = Prefab(Amulets[i], names[i], SpawnPool.Statue, Rarity.Rare, out Item item);
            var amulet = a.AddComponent<AmuletBase>();
            amulet.amuletIndex = i;
            amulet.UIColor = new Color(0.2f * i, 1f, 0.5f);
            item.UIData.hasSecondInteract = true;
            if (i == 0) a.AddComponent<Action_HealingGem>().OnCastFinished = true;
            else Status(a, CharacterAfflictions.STATUSTYPE.Petrify, 0.3f);
            if (i == 1) Afflict(a, new Affliction_RadiateInfiniteStam { radius = 10f, totalTime = 15f });
            Material frame = Mat("M_AmuletGold", Lit, new Color(1f, 0.8f, 0.3f));
            Material crystal = Mat("M_AmuletCrystal", Crystal, new Color(0.9f, 0.2f, 0.2f, 0.8f));
            crystal.SetColor("_EmissionColor", new Color(0.6f, 0.1f, 0.1f));
            Medallion(a.transform, Amulets[i], frame, crystal).AddComponent<MeshCollider>().sharedMesh = Box;
            var glow = Part("AmuletGlow", a.transform, Vector3.zero).AddComponent<ParticleSystem>();
            var main = glow.main;
            main.startColor = new Color(1f, 1f, 1f, 0.6f);
        }
        GameObject cure = Prefab("Cure-All", "Cure-All", SpawnPool.ShelfAndLuggage, Rarity.Rare, out Item cureItem);
        cureItem.totalUses = 1;
        cureItem.canUseOnFriend = true;
        Status(cure, CharacterAfflictions.STATUSTYPE.Injury, -1f);
        Status(cure, CharacterAfflictions.STATUSTYPE.Poison, -1f);
        cure.AddComponent<Action_AddOrRemoveThorns>();
        cure.AddComponent<Breakable>();
        cure.AddComponent<ItemCooking>();
        Solid(Part("Mesh", cure.transform, Vector3.zero), Mat("M_CureAll", Lit, Color.white)).AddComponent<MeshCollider>().sharedMesh = Box;
        Solid(Part("Jug", cure.transform, Vector3.up * 0.3f), Mat("M_Jug", Lit, Color.white));
        GameObject drink = Prefab("Energy Drink", "Energy Drink", SpawnPool.ShelfAndLuggage, Rarity.Common, out Item drinkItem);
        drinkItem.totalUses = 1;
        Afflict(drink, new Affliction_FasterBoi { totalTime = 15f, moveSpeedMod = 1.4f, climbSpeedMod = 1.25f, drowsyOnEnd = 0.3f, climbDelay = 1f });
    }

    /// <summary>Loads a new map. finalAscent: a True Final Ascent run is on.</summary>
    public static void BuildMap(int seed, IEnumerable<string> spots, bool finalAscent)
    {
        TrueFinalAscentPlugin.MapBuilt = false;
        // The old scene's objects are already gone when this call returns, because the stub's
        // LoadScene unloads at once. In Unity a Single-mode load finishes in the next frame, so
        // objects built below in the same frame would be destroyed along with the old scene.
        SceneManager.LoadScene("Level_" + seed);
        Character.AllCharacters.Clear();
        GameObject terrain = Solid(Part("Terrain", null, new Vector3(0, -0.5f, 250), new Vector3(900, 1, 900)), Mat("M_GroundGrass", Lit, Color.white));
        terrain.layer = LayerMask.NameToLayer("Terrain");
        terrain.AddComponent<BoxCollider>();
        Part("Campfire", null, new Vector3(12, 0, -12)).AddComponent<Campfire>();
        Onsen(new Vector3(60, 0, -30));
        int n = 0;
        foreach (string biome in spots)
        {
            int i = System.Array.IndexOf(Biomes, biome);
            var at = new Vector3(i % 2 == 0 ? -150 : 150, 0, 60 + i * 75);
            Statue(biome, at, ItemDatabase.Items[(ushort)(n++ % 4)]);
            Part("Campfire", null, at + new Vector3(30, 0, 0)).AddComponent<Campfire>();
            Ground("LavaPool", at + new Vector3(0, 0, -45), new Vector3(30, 1, 30), Mat("M_Lava", Lit, Color.white));
            Ground("CliffRock", at + new Vector3(-45, 0, 0), new Vector3(30, 30, 30), Mat("M_CliffRock", Lit, Color.white)).transform.rotation = Quaternion.Euler(0, 0, 50);
        }
        Character.localCharacter = Character.Spawn("Scout", Vector3.zero);
        Character.Spawn("Teammate1", new Vector3(1.5f, 0, 0));
        Character.Spawn("Teammate2", new Vector3(-1.5f, 0, 1));
        Character.Spawn("Bot", new Vector3(0, 0, 2.5f), bot: true);
        LootData.PopulateLootData();
        TrueFinalAscentPlugin.Seed = seed;
        TrueFinalAscentPlugin.RunActive = finalAscent;
        TrueFinalAscentPlugin.MapBuilt = true;
    }

    static GameObject Prefab(string name, string shown, SpawnPool pool, Rarity rarity, out Item item)
    {
        var go = new GameObject(name);
        Resources.Add("0_Items/" + name, go);
        item = go.AddComponent<Item>();
        item.UIData.itemName = shown;
        var loot = go.AddComponent<LootData>();
        loot.spawnLocations = pool;
        loot.Rarity = rarity;
        ItemDatabase.Add(item);
        return go;
    }

    static void Status(GameObject go, CharacterAfflictions.STATUSTYPE type, float amount)
    {
        var a = go.AddComponent<Action_ModifyStatus>();
        a.statusType = type;
        a.changeAmount = amount;
        a.OnCastFinished = true;
    }

    static void Afflict(GameObject go, Affliction affliction)
    {
        var a = go.AddComponent<Action_ApplyAffliction>();
        a.affliction = affliction;
        a.OnCastFinished = true;
    }

    static GameObject Medallion(Transform parent, string kind, Material frame, Material crystal)
    {
        GameObject m = Solid(Part("Medallion", parent, Vector3.zero, new Vector3(0.3f, 0.3f, 0.05f)), frame);
        Mesh mesh = Cube("Medallion_" + kind);
        mesh.subMeshCount = 2;
        m.GetComponent<MeshFilter>().sharedMesh = mesh;
        m.GetComponent<MeshRenderer>().sharedMaterials = new[] { frame, crystal };
        return m;
    }

    static void Statue(string biome, Vector3 at, Item amulet)
    {
        GameObject spawner = Part("ScoutStatueSpawner_" + biome, null, at);
        spawner.AddComponent<PropSpawner_AmuletStatues>();
        GameObject statue = Solid(Part("AmuletStatue", spawner.transform, at, new Vector3(1, 3, 1)), Mat("M_StatueStone", Lit, Color.white));
        statue.layer = LayerMask.NameToLayer("Map");
        statue.AddComponent<BoxCollider>();
        foreach (float y in new[] { 0.5f, 2f })
        {
            var ps = Part(y > 1 ? "Particle System (1)" : "Particle System", statue.transform, at + Vector3.up * y).AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startColor = new Color(0.6f, 0.8f, 1f, 0.5f);
            var over = ps.colorOverLifetime;
            over.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(new Color(0.3f, 0.5f, 1f), 1) }, new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) });
            over.color = new ParticleSystem.MinMaxGradient(g);
            ps.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = Mat("M_StatueGlow", Particle, Color.white);
        }
        GameObject fake = Part("FakeAmulet", statue.transform, at + Vector3.up * 1.6f);
        fake.AddComponent<FakeItem>().item = amulet;
        Medallion(fake.transform, "Statue", Mat("M_AmuletGold", Lit, Color.white), Mat("M_AmuletCrystal", Crystal, Color.white));
    }

    static void Onsen(Vector3 at)
    {
        GameObject onsen = Part("Onsen_Hot", null, at);
        onsen.AddComponent<LODGroup>();
        Solid(Part("OnsenBasin", onsen.transform, at + Vector3.up * 0.3f, new Vector3(8, 1.2f, 8)), Mat("M_OnsenStone", Lit, Color.white));
        Material water = Mat("M_OnsenWater", WaterShader, new Color(0.2f, 0.4f, 0.6f, 0.7f));
        water.SetColor("_WaterColor", new Color(0.2f, 0.4f, 0.6f, 0.7f));
        water.SetColor("_FoamTint", new Color(1, 1, 1, 0.5f));
        GameObject w = Solid(Part("Water", onsen.transform, at + Vector3.up * 0.7f, new Vector3(7, 0.4f, 7)), water);
        w.AddComponent<BoxCollider>();
        w.AddComponent<BoxCollider>().isTrigger = true;
        for (int i = 0; i < 2; i++)
        {
            GameObject cap = Part("Capybara", onsen.transform, at + new Vector3(i * 2 - 1, 0.6f, 1));
            cap.AddComponent<Capybara>();
            Solid(Part("CapybaraBody", cap.transform, at + new Vector3(i * 2 - 1, 0.9f, 1), new Vector3(0.6f, 0.9f, 1.1f)), Mat("M_Capybara", Lit, Color.white));
        }
        var steam = Part("Steam", onsen.transform, at + Vector3.up).AddComponent<ParticleSystem>();
        steam.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = Mat("M_Steam", Particle, Color.white);
        Part("BerryBush", onsen.transform, at + new Vector3(5, 0, 0)).AddComponent<BerryBush>();
        Part("ItemSpawner", onsen.transform, at + new Vector3(-5, 0, 0)).AddComponent<SingleItemSpawner>();
        Part("Spine", onsen.transform, at);
    }

    static GameObject Ground(string name, Vector3 at, Vector3 size, Material m)
    {
        GameObject g = Solid(Part(name, null, at, size), m);
        g.layer = LayerMask.NameToLayer("Map");
        g.AddComponent<BoxCollider>();
        return g;
    }

    static GameObject Part(string name, Transform parent, Vector3 at, Vector3? scale = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = at;
        go.transform.localScale = scale ?? Vector3.one;
        return go;
    }

    static GameObject Solid(GameObject go, Material m)
    {
        go.AddComponent<MeshFilter>().sharedMesh = Box;
        go.AddComponent<MeshRenderer>().sharedMaterial = m;
        return go;
    }

    static Material Mat(string name, Shader shader, Color c)
    {
        var m = new Material(shader) { name = name };
        m.SetColor(shader.GetPropertyName(0), c);
        return m;
    }

    /// <summary>A unit cube.</summary>
    static Mesh Cube(string name)
    {
        var m = new Mesh { name = name };
        var v = new List<Vector3>();
        for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f));
        m.SetVertices(v);
        m.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
        m.RecalculateBounds();
        return m;
    }
}
