/*
 * Caches reflection handles for three non-public ValuableObject fields and wraps them in typed
 * getters plus a setter for the current dollar value.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace REPOConomyMod
{
    // Shared reflection helpers for ValuableObject fields (internal dollarValueCurrent etc.)
    internal static class ValuableRef
    {
        public static readonly FieldInfo FI_cur = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        public static readonly FieldInfo FI_orig = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        public static readonly FieldInfo FI_pgo = AccessTools.Field(typeof(ValuableObject), "physGrabObject");

        /// <summary>
        /// Cur and Orig unbox the field value directly; only Pgo checks for a missing field handle,
        /// returning null.
        /// </summary>
        public static float Cur(ValuableObject v) { return (float)FI_cur.GetValue(v); }
        public static void SetCur(ValuableObject v, float val) { FI_cur.SetValue(v, val); }
        public static float Orig(ValuableObject v) { return (float)FI_orig.GetValue(v); }
        public static PhysGrabObject Pgo(ValuableObject v)
        {
            return FI_pgo != null ? FI_pgo.GetValue(v) as PhysGrabObject : null;
        }
    }
}
