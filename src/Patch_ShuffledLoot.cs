using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace REPOConomyMod
{
    // Shuffled Loot — the patch is registered but currently makes no changes.
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_ShuffledLoot
    {
        private static bool done = false;
        /// <summary>
        /// Delay and done are reset each level but not read here yet.
        /// </summary>
        private static float delay = 3f;

        public static void Reset()
        {
            done = false;
            delay = 3f;
        }

        private static void Postfix()
        {
        }
    }
}
