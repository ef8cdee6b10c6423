/* The load job: the plug-in loads through the chainloader, every startup step runs and the runner
 * object has its components. */
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace SevenAmulets.Tests;

public class LoadTests
{
    [Fact]
    public void LoadsEveryStepAndWritesTheConfig()
    {
        World.Map(1);
        Assert.True(Chainloader.PluginInfos.ContainsKey(Plugin.Guid));
        Assert.Contains("Seven Amulets 0.4.7 loaded. True Final Ascent found: True", World.Log);
        Assert.DoesNotContain("Startup step", World.Log);
        // The config file sits in that temporary root's config folder, named after the plug-in
        // GUID.
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
        foreach (string section in new[] { "General", "Ambition", "Hospitality", "Fellowship", "Discipline", "Purifying Springs", "Cleansing Salt" })
            Assert.Contains($"[{section}]", cfg);
        Assert.Contains("OnlyInFinalAscent = true", cfg);
        // Indices 4 to 6 are the three new amulets; a nonzero item ID shows each was registered.
        foreach (int index in new[] { 4, 5, 6 }) Assert.NotEqual(0, AmuletCatalog.CustomFor(index).Item.itemID);
        Assert.True(ItemDatabase.Items[CleansingSalt.Item.itemID] == CleansingSalt.Item);
        // Inactive objects are included, so an inactive runner still counts and a duplicate would
        // fail Assert.Single.
        var runner = Object.FindObjectsByType<Runner>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        Assert.Single(runner);
        Assert.NotNull(runner[0].GetComponent<StatueShuffler>());
        Assert.NotNull(runner[0].GetComponent<Springs>());
    }
}
