// Stand-in for the one HarmonyX call the plugin makes, Harmony.CreateAndPatchAll(Assembly, string),
// which the served Lib.Harmony lacks: it hands on to Lib.Harmony's own PatchAll.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
            {
                Harmony harmony = new Harmony(harmonyInstanceId);
                harmony.PatchAll(assembly);
                return harmony;
            }
        }
    }
}
