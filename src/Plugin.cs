/*
 * Loads the mod: it binds every setting, runs each feature's setup, applies the Harmony patches
 * and creates one hidden persistent object for the per-frame components. Run decides once per seed
 * which amulets are in play and which statue spot holds each. It decides only after the found
 * spots have stayed unchanged over several checks. Runner drives Net.Hook and the effect ticks
 * each frame. Settings are static fields that the features read directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SevenAmulets;

/// <summary>
/// Seven Amulets.
///
/// In a True Final Ascent run that shows at least five amulet statue spots, a random
/// set of amulets is put in play and shuffled over the spots. Also adds new amulet
/// items, Cleansing Salt and Purifying Springs, with their settings.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.github.PEAKModding.PEAKLib.Items")]
[BepInDependency("com.DortaTra.peak.truefinalascent", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.valronia.peak.sevenamulets";
    public const string Name = "Seven Amulets";
    public const string Version = "0.4.7";

    internal static new ManualLogSource Log;
    internal static Plugin Instance;

    internal static ConfigEntry<bool> OnlyInFinalAscent;
    internal static ConfigEntry<float> AmbitionPetrify;
    internal static ConfigEntry<bool> AmbitionSpeed;
    internal static ConfigEntry<float> HospitalityMaxRestore;
    internal static ConfigEntry<float> HospitalityPetrifyPerHunger;
    internal static ConfigEntry<float> HospitalityMinPetrify;
    internal static ConfigEntry<float> HospitalityMaxPetrify;
    internal static ConfigEntry<bool> DebugLogging;

    internal static ConfigEntry<float> FellowshipPetrify, FellowshipRadius, FellowshipDuration;
    internal static ConfigEntry<string> DisciplineKey;
    internal static ConfigEntry<float> DisciplinePetrify, DisciplineDuration, DisciplineRestRadius,
                                       DisciplineRestRegen, DisciplineBelayRadius, DisciplineBelayPull,
                                       DisciplineGrabRadius;
    internal static ConfigEntry<bool> DisciplineLadder;
    internal static ConfigEntry<bool> SpringsEnabled, SaltInLuggage;
    internal static ConfigEntry<float> SpringPetrifyPerTick, SpringInterval, SpringScale;
    internal static ConfigEntry<float> SpringMinDistance, SpringMaxDistance;
    internal static ConfigEntry<float> SaltPetrify;

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        OnlyInFinalAscent = Config.Bind("General", "OnlyInFinalAscent", true,
            "Only change anything when a True Final Ascent run is active. Normal runs stay vanilla.");
        DebugLogging = Config.Bind("General", "DebugLogging", false, "Extra log lines for testing.");

        AmbitionPetrify = Config.Bind("Ambition", "PetrifyPerUse", 35f,
            "Petrify cost per use of Scout's Ambition during the mod (vanilla is 30).");
        AmbitionSpeed = Config.Bind("Ambition", "SpeedBoost", true,
            "Ambition's aura also gives the energy drink speed boost (walk + climb), with no drowsiness.");

        HospitalityMaxRestore = Config.Bind("Hospitality", "MaxHungerRestored", 0.6f,
            "Most hunger removed per use, as a fraction of the bar (0.6 = 60%).");
        HospitalityPetrifyPerHunger = Config.Bind("Hospitality", "PetrifyPerHunger", 40f,
            "Petrify added per full hunger bar restored (scales with how much it actually fills).");
        HospitalityMinPetrify = Config.Bind("Hospitality", "MinPetrify", 5f, "Minimum petrify per use.");
        HospitalityMaxPetrify = Config.Bind("Hospitality", "MaxPetrify", 24f, "Maximum petrify per use.");

        FellowshipPetrify = Config.Bind("Fellowship", "PetrifyPerUse", 20f, "Petrify cost per use.");
        FellowshipRadius = Config.Bind("Fellowship", "Radius", 8f, "Teammates within this many metres are drained.");
        FellowshipDuration = Config.Bind("Fellowship", "Duration", 20f, "Seconds the pooled stamina lasts.");

        DisciplineKey = Config.Bind("Discipline", "AnchorKey", "G",
            "Key to anchor / let go while Discipline is in your inventory (Unity Input System key name, e.g. G, V, B).");
        DisciplinePetrify = Config.Bind("Discipline", "PetrifyPerUse", 10f, "Petrify cost per anchor.");
        DisciplineDuration = Config.Bind("Discipline", "MaxSeconds", 30f, "Longest an anchor lasts.");
        DisciplineRestRadius = Config.Bind("Discipline", "RestRadius", 2.5f,
            "Teammates climbing this close to you rest.");
        DisciplineRestRegen = Config.Bind("Discipline", "RestRegenPerSecond", 0.1f,
            "Stamina regained per second while resting (1 = full bar).");
        DisciplineBelayRadius = Config.Bind("Discipline", "BelayRadius", 5f,
            "Falling teammates within this horizontal distance get caught.");
        DisciplineGrabRadius = Config.Bind("Discipline", "GrabRadius", 2.5f,
            "Falling teammates this close to an anchored scout's grip catch onto it automatically, like grabbing a piton.");
        DisciplineBelayPull = Config.Bind("Discipline", "BelayPull", 120f,
            "How hard caught teammates are pulled to you.");
        DisciplineLadder = Config.Bind("Discipline", "HumanLadder", true,
            "Put a small ledge above the anchored scout's head for teammates to stand on.");

        SpringsEnabled = Config.Bind("Purifying Springs", "Enabled", true,
            "Place Purifying Springs in Final Ascent runs.");
        SpringPetrifyPerTick = Config.Bind("Purifying Springs", "PetrifyRemoved", 5f,
            "Petrify removed each tick while standing in the water.");
        SpringInterval = Config.Bind("Purifying Springs", "SecondsPerTick", 3f, "Seconds between ticks.");
        SpringScale = Config.Bind("Purifying Springs", "Scale", 0.7f,
            "Size of the spring compared to the Alpine onsen.");
        SpringMinDistance = Config.Bind("Purifying Springs", "MinDistanceFromStatue", 25f,
            "Closest a spring is placed to its amulet statue (metres).");
        SpringMaxDistance = Config.Bind("Purifying Springs", "MaxDistanceFromStatue", 75f,
            "Farthest a spring is placed from its amulet statue (metres).");

        SaltInLuggage = Config.Bind("Cleansing Salt", "InAncientLuggage", true,
            "Cleansing Salt can be found in Ancient Luggage (Epic rarity) during Final Ascent runs.");
        SaltPetrify = Config.Bind("Cleansing Salt", "PetrifyRemoved", 30f,
            "Petrify removed by eating one (30 = 30% of the bar).");
        // Each feature starts in its own Step, so one that throws is logged and the later ones
        // still run. Patching comes last.
        Step("True Final Ascent hook", () => Tfa.Init());
        Step("Fellowship", () => Fellowship.Init());
        Step("Discipline", () => Discipline.Init());
        Step("New amulet items", () => AmuletCatalog.RegisterCustomItems(Info.Metadata));
        Step("Cleansing Salt", () => CleansingSalt.Register(Info.Metadata));

        Step("Harmony patches", () => new Harmony(Guid).PatchAll(typeof(Plugin).Assembly));

        // The host object is kept across scene loads and hidden, so the shuffler, the effect
        // runner and the springs run their Update loops in every scene.
        var runner = new GameObject("SevenAmulets.Runner");
        DontDestroyOnLoad(runner);
        runner.hideFlags = HideFlags.HideAndDontSave;
        runner.AddComponent<StatueShuffler>();
        runner.AddComponent<Runner>();
        runner.AddComponent<Springs>();

        Log.LogInfo($"{Name} {Version} loaded. True Final Ascent found: {Tfa.Installed}");
    }

    /// <summary>Run a startup step so one failure can't leave the rest of the mod unloaded.</summary>
    private static void Step(string what, Action a)
    {
        try { a(); }
        catch (Exception e) { Log.LogError($"Startup step '{what}' failed: {e}"); }
    }

    internal static void Debug(string msg)
    {
        // The null check allows calls before Awake has bound the setting.
        if (DebugLogging != null && DebugLogging.Value) Log.LogInfo(msg);
    }
}

/// <summary>
/// Decides once per run which amulets are in play and which statue spot gets which.
/// Only when a True Final Ascent run is on and at least five amulet statue spots exist.
/// </summary>
internal static class Run
{
    /// <summary>The map's statue spots, in build order.</summary>
    internal static readonly string[] Spots =
    {
        "Beach", "Tropics", "Roots", "Alpine", "Mesa", "Caldera", "Gloom",
    };

    /// <summary>Fewest statue spots for the shuffle to take part.</summary>
    internal const int MinSpots = 5;

    /// <summary>
    /// Holds int.MinValue until the first Reset.
    /// </summary>
    internal static int Seed { get; private set; } = int.MinValue;
    internal static bool Decided { get; private set; }

    /// <summary>Amulet indices in play this run.</summary>
    internal static HashSet<int> Included { get; private set; } = new();

    /// <summary>Whether amulets are shuffled this run. When not, nothing is changed.</summary>
    internal static bool On { get; private set; }
    internal static int SpotCount { get; private set; }

    /// <summary>
    /// Requires both the Tfa check and a decision that turned the shuffle on.
    /// </summary>
    internal static bool Active => Tfa.ModActive && On;

    /// <summary>
    /// Clears the decision and the settling counters, so TryDecide starts over for the new seed.
    /// </summary>
    internal static void Reset(int seed)
    {
        Seed = seed;
        Decided = false;
        On = false;
        SpotCount = 0;
        _lastCount = -1;
        _stable = 0;
        Included = new HashSet<int>();
        _typeForSpot.Clear();
    }

    /// <summary>Which Spots[] index a statue object is. -1 if it isn't one of them.</summary>
    internal static int SpotOf(string name)
    {
        // Matching uses Contains, so extra text around the spawner name still matches; the first
        // hit in Spots order wins.
        for (int i = 0; i < Spots.Length; i++)
            if (name.Contains("ScoutStatueSpawner_" + Spots[i])) return i;
        return -1;
    }

    /// <summary>This spot's amulet index, or -1 when none was chosen for it.</summary>
    internal static int TypeForSpot(int spot)
    {
        return _typeForSpot.TryGetValue(spot, out var t) ? t : -1;
    }

    /// <summary>True once decided (also when staying off), false while still waiting for the statues.</summary>
    internal static bool TryDecide()
    {
        if (Decided) return true;
        if (!Tfa.BuildReady) return false;

        // which spots actually hold an amulet statue
        var found = UnityEngine.Object.FindObjectsByType<Peak.PropSpawner_AmuletStatues>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        // A spawner counts only if it has children and one of them holds a FakeItem. A repeated
        // spot counts once, and sorting by Spots index makes placement independent of scene order.
        var spots = found
            .Where(s => s.transform.childCount > 0
                     && s.GetComponentInChildren<FakeItem>(true) != null)
            .Select(s => SpotOf(s.name))
            .Where(i => i >= 0)
            .Distinct()
            .OrderBy(i => i)
            .ToList();

        // wait until the world settles, then decide exactly once
        if (spots.Count == 0 || spots.Count != _lastCount)
        {
            _lastCount = spots.Count;
            _stable = 0;
            Plugin.Debug($"Waiting for statues: {spots.Count} spots so far");
            return false;
        }
        // A repeated nonzero count must then match three more times. Example: counts 4, 5, 5, 5, 5
        // decide on the fifth call, and any change resets _stable.
        if (++_stable < 3) return false;

        // From here the decision is final, even when it stays off, so later calls return true at
        // once.
        SpotCount = spots.Count;
        Decided = true;
        var pool = AmuletCatalog.AllIndices.OrderBy(i => i).ToList();
        // Stays off with fewer than MinSpots spots or a catalog of four amulets or fewer; Included
        // then stays empty and every spot gives -1.
        if (SpotCount < MinSpots || pool.Count <= 4)
        {
            On = false;
            Plugin.Log.LogInfo($"Seven Amulets: {SpotCount} amulet statue spots in this run (need {MinSpots}+) - staying off, plain TFA.");
            return true;
        }
        // The generator is seeded from Seed and a fixed constant, and the pool is sorted first, so
        // the same Seed and catalog always give the same choice and placement.
        var rng = new System.Random(Seed ^ 0x05A17A11);
        // Example: 6 spots and 9 amulets put 6 in play. 7 spots and 6 amulets leave the
        // highest-index spot without one.
        int amuletSpots = Mathf.Min(SpotCount, pool.Count);

        // which amulets are in play is random
        var shuffled = new List<int>(pool);
        // A Fisher–Yates shuffle of the whole pool; its first amuletSpots entries are the amulets
        // in play.
        for (int i = shuffled.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
        }
        var chosen = shuffled.Take(amuletSpots).ToList();
        // Included is fixed before the second shuffle, which only reorders the chosen amulets for
        // placement and draws further numbers from the same generator.
        Included = new HashSet<int>(chosen);

        // which amulet goes where
        for (int i = chosen.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (chosen[i], chosen[j]) = (chosen[j], chosen[i]);
        }

        // Spots are paired with the chosen amulets in ascending Spots index order.
        for (int i = 0; i < spots.Count && i < chosen.Count; i++) _typeForSpot[spots[i]] = chosen[i];
        On = true;

        string names = string.Join(", ", spots.Select(s => Spots[s] + "=" +
            AmuletCatalog.ItemFor(TypeForSpot(s))?.UIData.itemName));
        Plugin.Log.LogInfo($"Seven Amulets: {SpotCount} statue spots, Stone Scout needs {Included.Count}. {names}");
        return true;
    }

    /// <summary>
    /// Maps a spot index to an amulet index; cleared by Reset and filled only by TryDecide.
    /// </summary>
    private static readonly Dictionary<int, int> _typeForSpot = new();
    /// <summary>
    /// _stable counts repeats of the same spot count; _lastCount holds the previous count, and -1
    /// means no check has run yet.
    /// </summary>
    private static int _stable = 0;
    private static int _lastCount = -1;
}

/// <summary>
/// Does the per-frame work of the effects.
/// </summary>
internal class Runner : MonoBehaviour
{
    private void OnGUI()
    {
        // Exceptions from Discipline.OnGUI are discarded without a log line.
        try { Discipline.OnGUI(); } catch { }
    }

    private void Update()
    {
        // Each tick has its own try block, so a failure in one is logged and the other still runs.
        Net.Hook();
        try { Fellowship.Tick(); } catch (Exception e) { Plugin.Log.LogError("Fellowship: " + e); }
        try { Discipline.Tick(); } catch (Exception e) { Plugin.Log.LogError("Discipline: " + e); }
    }
}
