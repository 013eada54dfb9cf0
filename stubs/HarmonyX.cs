// Stand-in for the two HarmonyX members the plugin calls that Lib.Harmony lacks; both hand on to
// Lib.Harmony.
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    extension(Harmony)
    {
        /// <summary>Makes a Harmony instance with the id and applies the patches of one class.</summary>
        public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId)
        {
            var harmony = new Harmony(harmonyInstanceId);
            harmony.CreateClassProcessor(type).Patch();
            return harmony;
        }
    }

    extension(Harmony harmony)
    {
        /// <summary>Removes every patch this instance applied.</summary>
        public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
    }
}
