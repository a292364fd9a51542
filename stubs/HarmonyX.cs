// Stand-in for HarmonyX's Harmony.PatchAll(Type), which the real Lib.Harmony 2.4.3 lacks: it
// applies the patches one class declares, through Lib.Harmony's own class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
