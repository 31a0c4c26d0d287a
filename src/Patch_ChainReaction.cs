/*
 * Spreads value loss from a breaking valuable to the valuables around it while the chain-reaction
 * event is on. A postfix on BreakRPC runs only on the master client or in singleplayer and derives
 * a flat damage from the value the broken item lost. It then collects valuables within a 5-unit
 * sphere and lowers each eligible one's dollarValueCurrent through reflection. TickValueSync
 * pushes each changed value to the other clients, and Patch_ValueDecay reuses that helper after
 * its own writes.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Chain Reaction: When a valuable breaks, nearby valuables take damage to their value.
    /// Bypasses MasterClient and RoundDirector.dollarHaulList restrictions
    /// by modifying dollarValueCurrent directly.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakRPC")]
    public static class Patch_ChainReaction
    {
        private static FieldInfo FI_ValuableObject = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "valuableObject");
        private static FieldInfo FI_BreakForce = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "breakForce");
        private static FieldInfo FI_Rb = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "rb");
        private static FieldInfo FI_DollarValueCurrent = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");

        private static void Postfix(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue, PhysGrabObjectImpactDetector __instance)
        {
            if (!REPOEventManager.ChainReaction) return;
            if (!SemiFunc.RunIsLevel()) return;
            // A false _loseValue means the break cost no value, so there is nothing to spread.
            if (!_loseValue) return;
            if (!__instance.isValuable) return;

            // В мультиплеере только MasterClient обрабатывает, чтобы избежать дублирования
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            ValuableObject vo = (ValuableObject)FI_ValuableObject.GetValue(__instance);
            if (vo == null) return;

            // Если цепь сработала потому что эта ценность на грузовике (собирается/собрана),
            // не делаем урон соседним ценностям — иначе получается бесконечная цепная реакция.
            if (RoundDirector.instance != null && RoundDirector.instance.dollarHaulList.Contains(vo.gameObject))
            {
                return;
            }

            int breakForce = Mathf.RoundToInt((float)FI_BreakForce.GetValue(__instance) * 0.1f);
            float chainDamagePercent = 0.25f;
            // Damage is a quarter of the value lost, rounded, with a floor of 1. A break losing 40
            // deals 10 to each neighbour; one losing 2 rounds 0.5 down to 0, which is raised to 1.
            int chainDamage = Mathf.RoundToInt(valueLost * chainDamagePercent);
            if (chainDamage < 1) chainDamage = 1;

            // Searches a fixed 5-unit radius. A valuable with several colliders can show up more
            // than once but takes damage only once.
            Collider[] colliders = Physics.OverlapSphere(__instance.transform.position, 5f);
            HashSet<ValuableObject> seenValuables = new HashSet<ValuableObject>();
            int hits = 0;
            int skipped = 0;

            foreach (Collider col in colliders)
            {
                if (col == null) continue;
                // This drops colliders on the breaking object's own GameObject. The detector
                // comparison further down also drops its child colliders, whose parent lookup
                // finds this same detector.
                if (col.gameObject == __instance.gameObject) continue;

                // The detector may sit on the collider's own GameObject or on a parent, so both
                // places are checked.
                PhysGrabObjectImpactDetector nearby = col.GetComponent<PhysGrabObjectImpactDetector>();
                if (nearby == null)
                    nearby = col.GetComponentInParent<PhysGrabObjectImpactDetector>();
                if (nearby == null) continue;
                if (!nearby.isValuable) continue;
                if (nearby == __instance) continue;

                skipped++;

                ValuableObject nearbyVo = (ValuableObject)FI_ValuableObject.GetValue(nearby);
                if (nearbyVo == null) continue;
                if (!seenValuables.Add(nearbyVo)) continue;

                // Не уменьшаем стоимость ценностей, уже находящихся на грузовике (собирается/собрана).
                if (RoundDirector.instance != null && RoundDirector.instance.dollarHaulList.Contains(nearbyVo.gameObject))
                {
                    continue;
                }

                // Пропускаем мертвые Enemies - их valuable объекты не должны реагировать
                PhysGrabObject nearbyPhysGrabObj = nearby.GetComponent<PhysGrabObject>();
                // A neighbour whose PhysGrabObject is flagged dead keeps its value.
                bool isDeadEnemy = nearbyPhysGrabObj != null && nearbyPhysGrabObj.dead == true;
                
                if (isDeadEnemy)
                    continue;

                float currentValue = (float)FI_DollarValueCurrent.GetValue(nearbyVo);
                // Only values strictly above the damage are reduced, so a write never takes a
                // value to zero or below. A neighbour worth 10 hit for 10 is skipped; one worth 11
                // drops to 1.
                if (currentValue > chainDamage)
                {
                    FI_DollarValueCurrent.SetValue(nearbyVo, currentValue - chainDamage);
                    // The new value exists only on this machine until it is broadcast here.
                    TickValueSync.Sync(nearbyVo);
                    hits++;
                }
                else
                {
                    REPOConomyPlugin.Logger.LogInfo($"[ChainReaction] Skipping valuable: isDead={isDeadEnemy}, currentValue={currentValue}, chainDamage={chainDamage}");
                }
            }
        }

        /// <summary>
        /// Sends a valuable's current dollarValueCurrent from the master client to all other
        /// clients through the game's DollarValueSetRPC. It does nothing in singleplayer or on
        /// non-master clients, and any reflection or RPC exception is swallowed.
        /// </summary>
        public static class TickValueSync
        {
            private static readonly FieldInfo FI_val = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
            private static readonly FieldInfo FI_pv = AccessTools.Field(typeof(ValuableObject), "photonView");

            public static void Sync(ValuableObject vo)
            {
                if (vo == null) return;
                if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient) return;
                try
                {
                    var pv = FI_pv.GetValue(vo) as PhotonView;
                    if (pv == null) return;
                    float val = (float)FI_val.GetValue(vo);
                    // RpcTarget.Others skips the master, which already holds the value it just
                    // wrote.
                    pv.RPC("DollarValueSetRPC", RpcTarget.Others, val);
                }
                catch { }
            }
        }
    }
}
