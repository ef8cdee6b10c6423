/* Test helper: loads the game stand-in and the plug-in once per process, as the start does
 * (True Final Ascent, then the plug-in, through the chainloader), builds maps, runs frames and
 * keeps what the log printed. Tests run one at a time, since the plug-in's state is static. */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TrueFinalAscent;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SevenAmulets.Tests;

internal static class World
{
    private static readonly StringWriter Out = new StringWriter();

    /// <summary>Everything printed since the plug-in loaded.</summary>
    internal static string Log => Out.ToString();

    static World()
    {
        Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "sevenamulets-tests-" + Environment.ProcessId);
        Console.SetOut(Out);
        Game.Boot();
        Chainloader.Load(typeof(TrueFinalAscentPlugin), typeof(Plugin));
    }

    /// <summary>Builds a new map (every biome unless named) and returns the local character.</summary>
    internal static Character Map(int seed, string[] spots = null, bool finalAscent = true)
    {
        Game.BuildMap(seed, spots ?? Game.Biomes, finalAscent);
        Wait(0);
        return Character.localCharacter;
    }

    /// <summary>Builds a map of a True Final Ascent run and waits until the shuffle is decided and on.</summary>
    internal static Character MapInRun(int seed)
    {
        Character scout = Map(seed);
        Wait(6);
        Assert.True(Run.Active);
        return scout;
    }

    /// <summary>Runs frames at 30 a second (at least one).</summary>
    internal static void Wait(float seconds)
    {
        for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds * 30)); i++) Loop.Step();
    }

    internal static Character Who(string name) => Character.AllCharacters.First(c => c && c.characterName == name);

    /// <summary>The registered item with this prefab or shown name.</summary>
    internal static Item Item(string name) => ItemDatabase.Items.Values.First(i => i.name == name || i.UIData.itemName == name);
}
