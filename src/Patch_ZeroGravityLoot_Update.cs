/*
 * While the ZeroGravityLoot event flag is on during a level, each ValuableObject Update postfix
 * turns off gravity on the valuable's rigidbody, and turns it back on while the cart tracker
 * reports its PhysGrabObject in a cart.
 */
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(ValuableObject), "Update")]
    public static class Patch_ZeroGravityLoot_Update
    {
        /// <summary>
        /// Private ValuableObject fields read by reflection.
        /// </summary>
        private static FieldInfo FI_rb = AccessTools.Field(typeof(ValuableObject), "rb");
        private static FieldInfo FI_physGrabObject = AccessTools.Field(typeof(ValuableObject), "physGrabObject");

        [HarmonyPostfix]
        private static void Postfix(ValuableObject __instance)
        {
            if (!REPOEventManager.ZeroGravityLoot || !SemiFunc.RunIsLevel()) return;

            try
            {
                Rigidbody rb = (Rigidbody)FI_rb.GetValue(__instance);
                if (rb == null) return;

                PhysGrabObject pgo = FI_physGrabObject.GetValue(__instance) as PhysGrabObject;
                // A missing PhysGrabObject counts as not in a cart, so that valuable floats.
                bool inCart = pgo != null && Patch_ScaleInCart_TrackCart.IsInCart(pgo);

                if (inCart)
                {
                    // useGravity is written only when it needs to change.
                    if (!rb.useGravity)
                    {
                        rb.useGravity = true;
                    }
                }
                else
                {
                    if (rb.useGravity)
                    {
                         rb.useGravity = false;
                    }
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[ZeroGravityLoot] Update Error: " + ex.Message);
            }
        }
    }
}
