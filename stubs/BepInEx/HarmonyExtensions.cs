// Stands in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks: hands on to UnpatchAll with the instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
