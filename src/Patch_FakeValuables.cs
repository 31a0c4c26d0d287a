/*
 * Makes a share of valuables vanish when grabbed while the fake-valuables event is on. On the
 * master client or in singleplayer, the first valuable grab after Reset marks 15% of the valuables
 * present at that moment as fake. Each later grab of a marked valuable destroys it, through Photon
 * in multiplayer and locally otherwise. Reset clears the marks and the flag so a fresh set is
 * drawn next time.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Реализует эффект "Fake Valuables": 15% ценностей уничтожаются при подборе без начисления ценности.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObject), "GrabStarted")]
    public static class Patch_FakeValuables
    {
        private static HashSet<ValuableObject> fakeValuables = new HashSet<ValuableObject>();
        /// <summary>
        /// Marking happens once until Reset, so valuables that appear after the first grab are
        /// never fake.
        /// </summary>
        private static bool fakeValuablesMarked = false;

        public static void Reset()
        {
            fakeValuables.Clear();
            fakeValuablesMarked = false;
        }

        private static void Postfix(PhysGrabObject __instance, PhysGrabber player)
        {
            if (!REPOEventManager.FakeValuables || !SemiFunc.RunIsLevel()) return;

            // В мультиплеере только MasterClient обрабатывает, чтобы избежать дублирования
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            ValuableObject vo = __instance.GetComponent<ValuableObject>();
            if (vo == null) return;

            // Отмечаем фейковые ценности только при первом вызове
            if (!fakeValuablesMarked)
            {
                MarkFakeValuables();
                fakeValuablesMarked = true;
            }

            // Если ценность не помечена как фейковая - ничего не делаем
            if (!fakeValuables.Contains(vo))
                return;

            // Уничтожаем фейковую ценность
            if (GameManager.instance.gameMode == 1)
            {
                // Here gameMode 1 takes the networked path: PhotonNetwork.Destroy removes the
                // object on every client, while other modes destroy it only locally.
                PhotonNetwork.Destroy(__instance.gameObject);
            }
            else
            {
                Object.Destroy(__instance.gameObject);
            }

            REPOConomyPlugin.Logger.LogInfo($"[FakeValuables] Destroyed fake valuable: {__instance.gameObject.name}");
        }

        private static void MarkFakeValuables()
        {
            fakeValuables.Clear();
            
            ValuableObject[] allValuables = Object.FindObjectsOfType<ValuableObject>();
            if (allValuables.Length == 0)
                return;

            // Помечаем 15% случайных ценностей
            int fakeCount = Mathf.RoundToInt(allValuables.Length * 0.15f);
            // The 15% is rounded, then raised to at least 1. Twenty valuables give 3, four give
            // 0.6 rounded to 1, and two give 0.3 rounded to 0, which is raised to 1.
            if (fakeCount < 1 && allValuables.Length > 0) fakeCount = 1;

            System.Random random = new System.Random();
            List<ValuableObject> shuffled = new List<ValuableObject>(allValuables);

            for (int i = 0; i < fakeCount && shuffled.Count > 0; i++)
            {
                // Removing each picked entry draws without replacement, so no valuable is selected
                // twice.
                int randomIndex = random.Next(shuffled.Count);
                ValuableObject selected = shuffled[randomIndex];
                fakeValuables.Add(selected);
                shuffled.RemoveAt(randomIndex);
            }

            REPOConomyPlugin.Logger.LogInfo($"[FakeValuables] Marked {fakeValuables.Count} out of {allValuables.Length} valuables as fake");
        }
    }
}
