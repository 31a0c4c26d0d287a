/*
 * While the CheapBatteries event is on inside a level, batteries run out faster, through extra
 * passive drain and through doubling the number of bars removed.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(ItemBattery), "Update")]
    public static class Patch_BatteryDrain_Passive
    {
        static FieldInfo FI_isCharging = AccessTools.Field(typeof(ItemBattery), "isCharging");
        static void Prefix(ItemBattery __instance)
        {
            if (!REPOEventManager.CheapBatteries || !SemiFunc.RunIsLevel()) return;
            bool isCharging = (bool)FI_isCharging.GetValue(__instance);
            if (__instance.batteryActive && __instance.autoDrain && !isCharging)
            {
                // Adds 1.5 times batteryDrainRate per second on top of whatever Update drains on
                // its own; with a rate of 2 and a 0.02-second frame, that is 0.06 more per frame.
                float extraDrain = __instance.batteryDrainRate * 1.5f * Time.deltaTime;
                __instance.batteryLife -= extraDrain;
            }
        }
    }

    [HarmonyPatch(typeof(ItemBattery), "RemoveFullBar")]
    public static class Patch_BatteryDrain_Active
    {
        static void Prefix(ref int _bars)
        {
            if (!REPOEventManager.CheapBatteries || !SemiFunc.RunIsLevel()) return;
            // A request to remove 1 bar removes 2.
            _bars = _bars * 2;
        }
    }
}
