/* The statue shuffle (issue 3): in a True Final Ascent run with five or more statue spots, Run
 * decides from the seed once the spots have settled and the shuffler makes every statue give and
 * show the chosen amulet; then the rules: a changing spot count restarts the settling, the
 * placement follows the seed, fewer spots or a normal run (OnlyInFinalAscent on) change nothing. */
using System.Linq;
using Peak;
using UnityEngine;
using Xunit;

namespace SevenAmulets.Tests;

public class ShuffleTests
{
    static PropSpawner_AmuletStatues[] Statues() =>
        Object.FindObjectsByType<PropSpawner_AmuletStatues>(FindObjectsInactive.Include, FindObjectsSortMode.None);
    static Item[] Shown() => Statues().Select(s => s.GetComponentInChildren<FakeItem>(true).item).ToArray();
    static int[] Placement() => Enumerable.Range(0, Run.Spots.Length).Select(Run.TypeForSpot).ToArray();

    /// <summary>Seven spots: a few seconds in, every statue gives and looks like the amulet Run chose, the three new ones among them.</summary>
    [Fact]
    public void EveryStatueGivesAndShowsTheChosenAmulet()
    {
        int logStart = World.Log.Length;
        World.MapInRun(301);
        string decision = World.Log[logStart..];
        Assert.Contains("Seven Amulets: 7 statue spots, Stone Scout needs 7.", decision);
        Assert.Equal(7, Statues().Length);
        foreach (var s in Statues())
        {
            Item chosen = AmuletCatalog.ItemFor(Run.TypeForSpot(Run.SpotOf(s.name)));
            FakeItem fake = s.GetComponentInChildren<FakeItem>(true);
            Assert.True(fake.gameObject.activeSelf);
            Assert.Same(chosen, fake.item);
            Assert.Contains(Run.Spots[Run.SpotOf(s.name)] + "=" + chosen.UIData.itemName, decision);
            MeshFilter from = Looks.FindMedallion(chosen.gameObject), to = Looks.FindMedallion(fake.gameObject);
            Assert.Same(from.sharedMesh, to.sharedMesh);
            Assert.Equal(from.GetComponent<MeshRenderer>().sharedMaterials, to.GetComponent<MeshRenderer>().sharedMaterials);
        }
        foreach (int i in new[] { 4, 5, 6 }) Assert.Contains(AmuletCatalog.ItemFor(i), Shown());
    }

    /// <summary>Counts 6, 6, 6 then 5 (a statue gone): the settling starts over and needs four checks; five spots are enough and the gone spot gets none.</summary>
    [Fact]
    public void ChangingSpotCountRestartsTheSettling()
    {
        World.Map(302, Game.Biomes.Take(6).ToArray());
        Run.Reset(302);
        for (int i = 0; i < 3; i++) Assert.False(Run.TryDecide());
        Object.DestroyImmediate(Statues().Single(s => s.name.EndsWith("Mesa")).gameObject);
        for (int i = 0; i < 3; i++) Assert.False(Run.TryDecide());
        Assert.True(Run.TryDecide());
        Assert.True(Run.On);
        Assert.Equal(5, Run.SpotCount);
        Assert.Equal(5, Run.Included.Count);
        Assert.Equal(-1, Run.TypeForSpot(4));
        Assert.Equal(Run.Included.OrderBy(i => i), Placement().Where(t => t >= 0).OrderBy(i => i));
    }

    /// <summary>The placement is a function of the seed: a new map with another seed decides again and differs; the first seed again gives the same.</summary>
    [Fact]
    public void PlacementFollowsTheSeed()
    {
        World.MapInRun(303);
        int[] first = Placement();
        World.MapInRun(304);
        Assert.Equal(304, Run.Seed);
        Assert.NotEqual(first, Placement());
        World.MapInRun(303);
        Assert.Equal(first, Placement());
    }

    /// <summary>Four spots: the decision is to stay off, Run is not active and the statues keep their amulets.</summary>
    [Fact]
    public void FewerThanFiveSpotsStaysOff()
    {
        World.Map(305, new[] { "Beach", "Tropics", "Alpine", "Caldera" });
        Item[] before = Shown();
        World.Wait(6);
        Assert.True(Run.Decided);
        Assert.False(Run.Active);
        Assert.Empty(Run.Included);
        Assert.Equal(before, Shown());
        Assert.Contains("4 amulet statue spots in this run (need 5+) - staying off", World.Log);
    }

    /// <summary>A normal run: with OnlyInFinalAscent on nothing is decided or changed; turned off, the same run is shuffled.</summary>
    [Fact]
    public void NormalRunFollowsOnlyInFinalAscent()
    {
        bool saved = Plugin.OnlyInFinalAscent.Value;
        try
        {
            Plugin.OnlyInFinalAscent.Value = true;
            World.Map(306, finalAscent: false);
            Item[] before = Shown();
            World.Wait(6);
            Assert.NotEqual(306, Run.Seed);
            Assert.False(Run.Active);
            Assert.Equal(before, Shown());
            Plugin.OnlyInFinalAscent.Value = false;
            World.Wait(6);
            Assert.Equal(306, Run.Seed);
            Assert.True(Run.Active);
            Assert.Contains(AmuletCatalog.ItemFor(5), Shown());
        }
        finally { Plugin.OnlyInFinalAscent.Value = saved; }
    }
}
