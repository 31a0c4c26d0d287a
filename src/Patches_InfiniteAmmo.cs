/*
 * Keeps gun batteries full while the "infinite_ammo" event is on inside a level. Two prefixes run,
 * one before ShootRPC and one before StateShooting. Each sets the gun's battery life to 100 and
 * its bar count to full, so the original method always sees a full battery. Both look up the
 * private fields through AccessTools on every call.
 */
using HarmonyLib;
using Photon.Pun;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(ItemGun), "ShootRPC")]
    public static class Patch_InfiniteAmmo_ShootRPC
    {
        static void Prefix(ItemGun __instance, PhotonMessageInfo _info)
        {
            if (!REPOEventManager.HasEvent("infinite_ammo") || !SemiFunc.RunIsLevel()) return;

            try
            {
                // The as cast leaves itemBattery null when the field holds something else or
                // nothing, and a null battery skips the refill.
                var itemBattery = AccessTools.Field(typeof(ItemGun), "itemBattery").GetValue(__instance) as ItemBattery;
                if (itemBattery != null)
                {
                    var FI_batteryLife = AccessTools.Field(typeof(ItemBattery), "batteryLife");
                    var FI_batteryLifeInt = AccessTools.Field(typeof(ItemBattery), "batteryLifeInt");
                    int bars = (int)AccessTools.Field(typeof(ItemBattery), "batteryBars").GetValue(itemBattery);

                    FI_batteryLife.SetValue(itemBattery, 100f);
                    // batteryLifeInt is set to the battery's own bar count, so the float value and
                    // the int value both describe a full battery.
                    FI_batteryLifeInt.SetValue(itemBattery, bars);
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[InfiniteAmmo] ShootRPC Error: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(ItemGun), "StateShooting")]
    public static class Patch_InfiniteAmmo_StateShooting
    {
        static void Prefix(ItemGun __instance, bool _fixedUpdate)
        {
            // Calls made with _fixedUpdate set to true are skipped, so the refill happens only on
            // the non-fixed path of StateShooting.
            if (!REPOEventManager.HasEvent("infinite_ammo") || !SemiFunc.RunIsLevel() || _fixedUpdate) return;

            try
            {
                var itemBattery = AccessTools.Field(typeof(ItemGun), "itemBattery").GetValue(__instance) as ItemBattery;
                if (itemBattery != null)
                {
                    var FI_batteryLife = AccessTools.Field(typeof(ItemBattery), "batteryLife");
                    var FI_batteryLifeInt = AccessTools.Field(typeof(ItemBattery), "batteryLifeInt");
                    int bars = (int)AccessTools.Field(typeof(ItemBattery), "batteryBars").GetValue(itemBattery);

                    FI_batteryLife.SetValue(itemBattery, 100f);
                    FI_batteryLifeInt.SetValue(itemBattery, bars);
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[InfiniteAmmo] StateShooting Error: {ex.Message}");
            }
        }
    }
}
