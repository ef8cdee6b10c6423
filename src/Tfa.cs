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

    internal static bool Installed => _type != null;

    /// <summary>Looks TFA up among the loaded plug-ins.</summary>
    internal static void Init()
    {
        _type = Chainloader.PluginInfos.TryGetValue(Guid, out var info) && info.Instance != null
            ? info.Instance.GetType() : null;
    }

    /// <summary>A static member of TFA's plug-in, or the type's default when TFA or the member is missing.</summary>
    private static T Read<T>(string member)
    {
        var f = _type?.GetField(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        return f != null && f.GetValue(null) is T v ? v : default;
    }

    /// <summary>Whether a TFA run is active.</summary>
    internal static bool RunActive => Read<bool>("RunActive");

    /// <summary>True in an active TFA run, or in any run when OnlyInFinalAscent is off.</summary>
    internal static bool ModActive => RunActive || !Plugin.OnlyInFinalAscent.Value;

    /// <summary>Whether TFA has built the run's map.</summary>
    internal static bool BuildReady => Read<bool>("MapBuilt");

    /// <summary>The run's seed.</summary>
    internal static int Seed => Read<int>("Seed");
}
