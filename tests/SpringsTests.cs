/* Purifying Springs: in a run three springs are placed, one per tier, built from the onsen and
 * purify the local character standing in their water; a guest builds only from a room table with
 * its own seed; spot picking rejects steep, hazardous and near-fire ground and falls back to looser
 * ground; the springs go when the setting is off or the run ends. */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Peak;
using Photon.Pun;
using TrueFinalAscent;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SevenAmulets.Tests;

public class SpringsTests
{
    private static PurifyZone[] Zones() =>
        Object.FindObjectsByType<PurifyZone>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

    /// <summary>The built springs' places in plan, rounded to metres and sorted.</summary>
    private static (double, double)[] Places() =>
        Zones().Select(z => (Math.Round(z.transform.position.x), Math.Round(z.transform.position.z))).OrderBy(p => p).ToArray();

    private static GameObject Ground(string name, string layer, Vector3 at, Vector3 size)
    {
        var g = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        g.transform.position = at;
        g.transform.localScale = size;
        g.AddComponent<BoxCollider>();
        return g;
    }

    /// <summary>The job: about 10 s into a run, one spring per tier, each a copy of the onsen with snow
    /// monkeys, statue glow, beam, light and a PurifyZone; standing in one's water removes 5 petrify
    /// every 3 s, outside nothing.</summary>
    [Fact]
    public void ThreeSpringsAreBuiltAndPurify()
    {
        int from = World.Log.Length;
        Character scout = World.MapInRun(80);
        World.Wait(4);
        var placed = Regex.Matches(World.Log.Substring(from), @"Spring (\d)/3 placed near ScoutStatueSpawner_(\w+)");
        Assert.Equal(3, placed.Count);
        // Biomes 1-2 are tier 1, 3-4 tier 2, 5-6 tier 3.
        foreach (Match m in placed)
            Assert.Equal(int.Parse(m.Groups[1].Value), (Array.IndexOf(Game.Biomes, m.Groups[2].Value) + 1) / 2);
        PurifyZone[] zones = Zones();
        Assert.Equal(3, zones.Length);
        foreach (PurifyZone zone in zones)
        {
            var names = zone.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToList();
            Assert.Equal(2, names.Count(n => n == "SnowMonkey"));
            Assert.Equal(2, names.Count(n => n.StartsWith("SA_Glow_")));
            Assert.Contains("SA_SpringBeam", names);
            Assert.Contains("SA_SpringLight", names);
            Assert.DoesNotContain("Spine", names);
            Assert.Equal("Water", zone.Water.name);
        }

        Bounds water = zones[0].Water.bounds;
        scout.transform.position = new Vector3(water.center.x, 0, water.center.z);
        scout.data.SetPetrify(50);
        World.Wait(3.1f);
        Assert.Equal(45f, scout.data.petrifyAmount, 1);
        World.Wait(3);
        Assert.Equal(40f, scout.data.petrifyAmount, 1);
        scout.transform.position += Vector3.right * 10;
        World.Wait(3.1f);
        Assert.Equal(40f, scout.data.petrifyAmount, 1);
    }

    /// <summary>A guest in a room picks nothing itself: it ignores a table "SA_Springs" with another
    /// seed and builds from one with its own.</summary>
    [Fact]
    public void GuestBuildsFromTheRoomTableWithItsSeed()
    {
        World.Map(81);
        PhotonNetwork.JoinRoom(2, master: false);
        try
        {
            var props = PhotonNetwork.CurrentRoom.CustomProperties;
            float[] spots = { 10, 0, 10, 0, 30, 0, 10, 90, 50, 0, 10, 180 };
            props["SA_Springs"] = new object[] { 82, spots };
            World.Wait(8);
            Assert.True(Run.Active);
            Assert.Empty(Zones());
            props["SA_Springs"] = new object[] { 81, spots };
            World.Wait(1.1f);
            Assert.Equal(new[] { (10d, 10d), (30d, 10d), (50d, 10d) }, Places());
        }
        finally { PhotonNetwork.LeaveRoom(); }
    }

    /// <summary>TryPick takes flat ground 25 m or more from fires; with only near-fire ground it falls
    /// back to that, as its debug line says; hazard-named or steep ground alone gives no spot.</summary>
    [Fact]
    public void SpotPickingRejectsSteepHazardAndFireGround()
    {
        World.Map(82, new string[0]);
        var s = new Vector3(3000, 0, 3000);
        var statue = new GameObject("Statue").AddComponent<PropSpawner_AmuletStatues>();
        new GameObject("Centre").transform.SetParent(statue.transform, false);
        statue.transform.GetChild(0).position = s;
        // Every point of the near ground (x up to s.x+30) is within 25 m of a fire.
        GameObject near = Ground("GroundNear", "Terrain", s + new Vector3(-25, -0.5f, 0), new Vector3(110, 1, 160));
        GameObject far = Ground("GroundFar", "Map", s + new Vector3(55, -0.5f, 0), new Vector3(50, 1, 160));
        for (int x = -75; x <= 15; x += 30)
            for (int z = -75; z <= 75; z += 30)
                new GameObject("Campfire").AddComponent<Campfire>().transform.position = s + new Vector3(x, 0, z);
        object[] args = { statue, 5, null, null };
        bool Pick() => (bool)AccessTools.Method(typeof(Springs), "TryPick").Invoke(null, args);
        Plugin.DebugLogging.Value = true;
        try
        {
            int from = World.Log.Length;
            Assert.True(Pick());
            Assert.True(((Vector3)args[2]).x > s.x + 30);
            Assert.DoesNotContain("no ideal spot", World.Log.Substring(from));
            far.SetActive(false);
            Assert.True(Pick());
            Assert.True(((Vector3)args[2]).x <= s.x + 30);
            Assert.Contains("Statue: no ideal spot, using a looser one", World.Log.Substring(from));
        }
        finally { Plugin.DebugLogging.Value = false; }
        near.name = "LavaField";
        Assert.False(Pick());
        near.name = "GroundNear";
        near.transform.rotation = Quaternion.Euler(0, 0, 45);
        Assert.False(Pick());
    }

    /// <summary>The springs go when the setting is switched off, come back at the same places when it
    /// is on again, and go when the run ends.</summary>
    [Fact]
    public void SpringsAreTornDownWhenOffOrTheRunEnds()
    {
        World.MapInRun(83);
        World.Wait(2);
        var before = Places();
        Assert.Equal(3, before.Length);
        try
        {
            Plugin.SpringsEnabled.Value = false;
            World.Wait(1.1f);
            Assert.Empty(Zones());
        }
        finally { Plugin.SpringsEnabled.Value = true; }
        World.Wait(1.1f);
        Assert.Equal(before, Places());
        TrueFinalAscentPlugin.RunActive = false;
        World.Wait(1.1f);
        Assert.Empty(Zones());
    }
}
