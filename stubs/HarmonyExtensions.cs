// Stand-in for the one member of HarmonyX that Lib.Harmony lacks: the plugin was written against
// HarmonyX, and UnpatchSelf hands on to Lib.Harmony's UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
