/*
 * The True Final Ascent hook. TFA is a soft dependency, so it is never referenced: Init finds its
 * plug-in in BepInEx's list of loaded plug-ins, and its run state (whether a run is active, whether
 * its map is built, the run's seed) is read from the plug-in's type by reflection. Without TFA
 * nothing is built-ready, so the mod stays vanilla.
 */
using System.Reflection;
using BepInEx.Bootstrap;

namespace SevenAmulets;

internal static class Tfa
{
    internal const string Guid = "com.DortaTra.peak.truefinalascent";

    /// <summary>TFA's plug-in type; null when TFA is not loaded.</summary>
    private static System.Type _type;

    /// <summary>TFA's run-state fields, looked up once by Init; null when missing.</summary>
    private static FieldInfo _runActive, _mapBuilt, _seed;

    internal static bool Installed => _type != null;

    /// <summary>Looks TFA up among the loaded plug-ins.</summary>
    internal static void Init()
    {
        _type = Chainloader.PluginInfos.TryGetValue(Guid, out var info) && info.Instance != null
            ? info.Instance.GetType() : null;
        _runActive = Field("RunActive");
        _mapBuilt = Field("MapBuilt");
        _seed = Field("Seed");
    }

    private static FieldInfo Field(string name) =>
        _type?.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>A field's value, or the type's default when TFA or the field is missing.</summary>
    private static T Read<T>(FieldInfo f) => f != null && f.GetValue(null) is T v ? v : default;

    /// <summary>Whether a TFA run is active.</summary>
    internal static bool RunActive => Read<bool>(_runActive);

    /// <summary>True in an active TFA run, or in any run when OnlyInFinalAscent is off.</summary>
    internal static bool ModActive => RunActive || !Plugin.OnlyInFinalAscent.Value;

    /// <summary>Whether TFA has built the run's map.</summary>
    internal static bool BuildReady => Read<bool>(_mapBuilt);

    /// <summary>The run's seed.</summary>
    internal static int Seed => Read<int>(_seed);
}
