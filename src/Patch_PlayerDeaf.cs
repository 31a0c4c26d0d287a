using HarmonyLib;

namespace REPOConomyMod
{
    /// <summary>
    /// Реализует эффект "Player Deaf": отключает звук в игре.
    /// </summary>
    [HarmonyPatch(typeof(AudioListenerFollow))]
    public static class Patch_PlayerDeaf
    {
        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void Update_Postfix()
        {
            // Блокируем звук только во время уровня, иначе меню/пауза остаются тихими
            if (REPOEventManager.PlayerDeaf && SemiFunc.RunIsLevel())
            {
                UnityEngine.AudioListener.volume = 0f;
            }
            else
            {
                UnityEngine.AudioListener.volume = 1f;
            }
        }
    }
}
