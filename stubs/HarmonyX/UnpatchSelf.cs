// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony (the Harmony that NuGet serves here)
// lacks. Compiled into the plugin.
namespace HarmonyLib
{
    internal static class HarmonyXExtensions
    {
        /// <summary>
        /// Removes every patch that this Harmony instance applied.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
