/* Stand-in for the True Final Ascent plug-in, the soft dependency that the plug-in reads by
 * reflection: a plug-in with its GUID whose run state (active, map built, seed) the game
 * stand-in sets when it builds a map. */
using BepInEx;

namespace TrueFinalAscent
{
    /// <summary>The run state of a True Final Ascent run.</summary>
    [BepInPlugin("com.DortaTra.peak.truefinalascent", "True Final Ascent", "1.0.0")]
    public class TrueFinalAscentPlugin : BaseUnityPlugin
    {
        public static bool RunActive;
        public static bool MapBuilt;
        public static int Seed;
    }
}
