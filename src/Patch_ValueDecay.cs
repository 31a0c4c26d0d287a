/*
 * Lowers the value of loose valuables over time while the value-decay event is on. A
 * GameDirector.Update postfix on the master client or in singleplayer accumulates frame time.
 * Every 15 seconds it multiplies each valuable's dollarValueCurrent by 0.999, never going below 1,
 * then syncs the change to other clients through Patch_ChainReaction.TickValueSync.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Реализует эффект "Value Decay": каждые 15 секунд ценности на уровне теряют 0.1% стоимости.
    /// </summary>
    [HarmonyPatch(typeof(GameDirector), "Update")]
    public static class Patch_ValueDecay
    {
        private static FieldInfo FI_DollarValueCurrent = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");

        private static float timeSinceLastDecay = 0f;
        private static readonly float DECAY_INTERVAL = 15f;
        private static readonly float DECAY_RATE = 0.001f;

        public static void Reset()
        {
            timeSinceLastDecay = 0f;
        }

        private static void Postfix()
        {
            if (!REPOEventManager.ValueDecay || !SemiFunc.RunIsLevel()) return;
            
            // В мультиплеере только MasterClient обрабатывает, чтобы избежать дублирования
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            timeSinceLastDecay += Time.deltaTime;

            if (timeSinceLastDecay >= DECAY_INTERVAL)
            {
                // The timer restarts at zero rather than subtracting the interval, so any time
                // past 15 seconds is dropped.
                timeSinceLastDecay = 0f;

                if (ValuableDirector.instance == null || ValuableDirector.instance.valuableList == null)
                    return;

                int decayedCount = 0;
                foreach (ValuableObject vo in ValuableDirector.instance.valuableList)
                {
                    if (vo == null) continue;
                    // Valuables in the haul list keep their value.
                    if (RoundDirector.instance != null && RoundDirector.instance.dollarHaulList.Contains(vo.gameObject))
                        continue;

                    float currentValue = (float)FI_DollarValueCurrent.GetValue(vo);
                    if (currentValue <= 1f)
                        continue;

                    // One tick turns 1000 into 999 and 1.5 into 1.4985. Values at or below 1 were
                    // already skipped above.
                    float newValue = Mathf.Max(1f, currentValue * (1f - DECAY_RATE));
                    // A change too small to count as different is neither written nor synced, and
                    // is not counted.
                    if (!Mathf.Approximately(newValue, currentValue))
                    {
                        FI_DollarValueCurrent.SetValue(vo, newValue);
                        Patch_ChainReaction.TickValueSync.Sync(vo);
                        decayedCount++;
                    }
                }

                if (decayedCount > 0)
                {
                    REPOConomyPlugin.Logger.LogInfo($"[ValueDecay] Reduced value of {decayedCount} valuables by 0.1%");
                }
            }
        }
    }
}
