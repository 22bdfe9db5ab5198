// Stand-in for the one member of BepInEx's own Harmony build that the real Lib.Harmony package
// lacks: Harmony.CreateAndPatchAll(Type, string). It hands on to Lib.Harmony, which does the patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyCreateAndPatchAll
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? "harmony-auto-" + Guid.NewGuid());
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
