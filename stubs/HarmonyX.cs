// Stand-in for HarmonyX's two calls that Lib.Harmony lacks; both hand on to Lib.Harmony, which
// does the patching for real.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXCalls
    {
        extension(Harmony)
        {
            /// <summary>Makes a Harmony instance with the id and patches every [HarmonyPatch] class of the assembly.</summary>
            public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
            {
                var harmony = new Harmony(harmonyInstanceId);
                harmony.PatchAll(assembly);
                return harmony;
            }
        }

        extension(Harmony harmony)
        {
            /// <summary>Removes the patches made under this instance's id, and no others.</summary>
            public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
        }
    }
}
