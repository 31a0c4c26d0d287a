/*
 * Records which valuables each cart holds, so the scaling and zero-gravity patches can ask
 * IsInCart. A postfix on ObjectsInCart replaces that cart's entry with an array of the valuables
 * in its itemsInCart list. IsInCart searches the arrays of every cart, and Reset empties the map.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PhysGrabCart))]
    internal class Patch_ScaleInCart_TrackCart
    {
        /// <summary>
        /// Keyed by cart; each entry is replaced whole on every ObjectsInCart call, so an object
        /// counts as in a cart only until that cart's next snapshot leaves it out.
        /// </summary>
        private static Dictionary<PhysGrabCart, PhysGrabObject[]> grabObjectsInCarts = new Dictionary<PhysGrabCart, PhysGrabObject[]>();

        // 1. Track objects in carts
        [HarmonyPatch("ObjectsInCart")]
        [HarmonyPostfix]
        private static void ObjectsInCart(PhysGrabCart __instance, List<PhysGrabObject> ___itemsInCart)
        {
            // Only track VALUABLES (the things we want to shrink)
            FieldInfo isValuableField = AccessTools.Field(typeof(PhysGrabObject), "isValuable");

            try
            {
                List<PhysGrabObject> valuablesInCart = new List<PhysGrabObject>();

                // Null entries are skipped; every other item is kept only if its private
                // isValuable flag is true.
                foreach (PhysGrabObject obj in ___itemsInCart)
                {
                    if (obj == null) continue;
                    bool isValuable = (bool)isValuableField.GetValue(obj);
                    if (isValuable)
                    {
                        valuablesInCart.Add(obj);
                    }
                }

                // The map is written only after the whole list is read, so an exception leaves the
                // cart's previous snapshot in place.
                grabObjectsInCarts[__instance] = valuablesInCart.ToArray();
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[PhantomObjects] TrackCart error: " + ex.Message);
            }
        }

        // Helper to check if a specific object is in a cart
        public static bool IsInCart(PhysGrabObject obj)
        {
            // Scans every cart's snapshot and returns true on the first reference match.
            foreach (var kvp in grabObjectsInCarts)
            {
                foreach (var itemInCart in kvp.Value)
                {
                    if (itemInCart == obj) return true;
                }
            }
            return false;
        }

        public static void Reset()
        {
            grabObjectsInCarts.Clear();
            REPOConomyPlugin.Logger.LogInfo("[ScaleInCart] Reset carts");
        }
    }
}
