// Stand-in for the part of HarmonyX (the Harmony build that ships with the BepInEx loader) that Lib.Harmony
// lacks: Harmony.UnpatchSelf, which removes every patch made under this instance's id.
// Written from the plugin's calls; not the real loader.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
