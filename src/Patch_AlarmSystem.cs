/*
 * When the AlarmSystem event is active in a level, a valuable breaking in a way that loses value
 * sends nearby enemies to investigate the spot. The radius depends on the break level, and Reset
 * only writes a log line.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakRPC")]
    public static class Patch_AlarmSystem
    {
        private const float ALARM_RADIUS = 30f;
        
        [HarmonyPostfix]
        private static void Postfix(PhysGrabObjectImpactDetector __instance, float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue)
        {
            if (!REPOEventManager.AlarmSystem)
            {
                return;
            }

            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            if (!_loseValue)
            {
                return;
            }

            if (!__instance.isValuable)
            {
                return;
            }

            // breakLevel 0 gives 40, 1 gives 30, and any other level gives 20.
            float radius = ALARM_RADIUS;
            if (breakLevel == 0)
            {
                radius = 40f;
            }
            else if (breakLevel == 1)
            {
                radius = ALARM_RADIUS;
            }
            else
            {
                radius = 20f;
            }

            // A zero contact point is treated as absent and replaced by the object's own position.
            Vector3 alarmPos = _contactPoint != Vector3.zero ? _contactPoint : __instance.transform.position;
            
            SemiFunc.EnemyInvestigate(alarmPos, radius, false);
            
            REPOConomyPlugin.Logger.LogInfo($"[AlarmSystem] 🚨 ALARM TRIGGERED! Radius: {radius}m at {alarmPos}");
        }

        public static void Reset()
        {
            REPOConomyPlugin.Logger.LogInfo("[AlarmSystem] Reset");
        }
    }
}
