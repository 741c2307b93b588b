// Stand-in for the plugin loader's one addition to HarmonyLib: UnpatchSelf, handing on to the
// served Lib.Harmony, which does the real patching.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes every patch that this Harmony instance's ID applied.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
