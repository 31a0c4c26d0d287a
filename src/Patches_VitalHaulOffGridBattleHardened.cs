/*
 * Adds three optional event effects, each gated by its REPOEventManager flag and limited to a run
 * level. Two postfixes on the player controller's Update act only for the local player's
 * controller. One heals the local avatar once per grabbed valuable, scaled by the item's volume
 * class. The other hides map value marker sprites on a one-second timer. A prefix on the impact
 * detector's Break stops the vanilla break on valuables and, on the host, restores value up to
 * half again the item's first-seen value; a postfix on the value-lost popup restyles every popup
 * as a green gain. Each class keeps static state that its Reset method clears.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace REPOConomyMod
{
    // ---------- VITAL HAUL — grab valuables to heal ---------------------------
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_VitalHaul
    {
        /// <summary>
        /// Instance IDs of valuables that have already healed the player. An item heals only the
        /// first time it is seen grabbed, until Reset empties the set.
        /// </summary>
        private static HashSet<int> grabbed = new HashSet<int>();
        public static void Reset() { grabbed.Clear(); }

        /// <summary>
        /// Heal points rise with volume class, from 1 for Tiny to 7 for VeryTall; any class not
        /// listed heals 1.
        /// </summary>
        private static int HealBySize(ValuableVolume.Type t)
        {
            switch (t)
            {
                case ValuableVolume.Type.Tiny: return 1;
                case ValuableVolume.Type.Small: return 2;
                case ValuableVolume.Type.Medium: return 3;
                case ValuableVolume.Type.Big: return 4;
                case ValuableVolume.Type.Wide: return 5;
                case ValuableVolume.Type.Tall: return 6;
                case ValuableVolume.Type.VeryTall: return 7;
                default: return 1;
            }
        }

        static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.VitalHaul) return;
            // Only the controller that is PlayerController.instance goes on, so the scan and any
            // heal run once per frame, for the local player only.
            if (!SemiFunc.RunIsLevel() || __instance != PlayerController.instance) return;
            var av = PlayerAvatar.instance;
            if (av == null || av.playerHealth == null) return;
            if (ValuableDirector.instance == null || ValuableDirector.instance.valuableList == null) return;
            foreach (var v in ValuableDirector.instance.valuableList)
            {
                if (v == null) continue;
                var pgo = ValuableRef.Pgo(v);
                // Only items this client is holding count, judged by the grab object's
                // grabbedLocal flag.
                if (pgo == null || !pgo.grabbedLocal) continue;
                int id = v.GetInstanceID();
                // Add returns false for an ID already in the set, so holding an item over many
                // frames heals once. For example, grabbing a Medium valuable heals 3 on the first
                // frame and nothing after that.
                if (grabbed.Add(id))
                    av.playerHealth.Heal(HealBySize(v.volumeType), true);
            }
        }
    }

    // ---------- OFF GRID — hidden map value markers --------------------------
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_OffGridMap
    {
        /// <summary>
        /// Seconds left until the next marker scan. At zero or below, the next eligible frame
        /// scans.
        /// </summary>
        private static float scanT = 0f;
        public static void Reset() { scanT = 0f; }

        static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.OffGrid) return;
            if (!SemiFunc.RunIsLevel() || __instance != PlayerController.instance) return;
            scanT -= Time.deltaTime;
            if (scanT > 0f) return;
            // The timer is rearmed before the scan, so the scene-wide search runs about once a
            // second rather than every frame. Markers that appear after one scan are hidden by the
            // next, at most about a second later.
            scanT = 1f;
            // Hide the sprite of map value markers. Purely local presentation.
            var mvs = UnityEngine.Object.FindObjectsOfType<MapValuable>();
            for (int i = 0; i < mvs.Length; i++)
            {
                if (mvs[i] == null || mvs[i].spriteRenderer == null) continue;
                mvs[i].spriteRenderer.enabled = false;
            }
        }
    }

    // ---------- BATTLE-HARDENED — value break resistance --------------------
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    public static class Patch_BattleHardened
    {
        /// <summary>
        /// Reflection handle to the valuable's non-public current dollar value, which the prefix
        /// both reads and writes.
        /// </summary>
        private static readonly System.Reflection.FieldInfo FI_cur =
            AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        // Per-item effective max remembered across a resistance cycle, so repeated impacts
        // give the full 50% headroom instead of ratcheting lower each time.
        private static Dictionary<int, float> effMax = new Dictionary<int, float>();
        public static void Reset() { effMax.Clear(); }

        /// <summary>
        /// Returning false skips the vanilla Break every time the event applies, so a hit never
        /// removes value. Example: an item first seen at 100 has a cap of 150. A hit losing 30
        /// restores 30, giving 130. The next hit losing 40 restores only 20, giving 150. Later hits
        /// restore 0 but are still absorbed.
        /// </summary>
        static bool Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost, Vector3 _contactPoint)
        {
            if (!REPOEventManager.BattleHardened) return true;
            if (!SemiFunc.RunIsLevel()) return true;                     // vanilla menus/shop
            if (!__instance.isValuable) return true;                     // props & walls
            // Clients also return false, so they neither break the item nor change its value
            // locally.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;  // host decides
            var v = __instance.GetComponentInParent<ValuableObject>();
            if (v == null) return false;                                 // valuable handler without item: absorb

            float cur = (float)FI_cur.GetValue(v);
            int id = v.GetInstanceID();
            float eff;
            // The first value seen for an item becomes its base until Reset. Because of this, the
            // cap stays fixed as the value climbs.
            if (!effMax.TryGetValue(id, out eff)) { eff = cur; effMax[id] = eff; }
            float cap = eff * 1.5f;

            float restore = 0f;
            if (cur < cap && valueLost > 0f)
            {
                restore = Mathf.Min(valueLost, cap - cur);                 // never past +50% of ITS OWN max
                // The sum is rounded to whole dollars before it is stored, and the item is then
                // handed to the value sync helper.
                FI_cur.SetValue(v, Mathf.Round(cur + restore));
                Patch_ChainReaction.TickValueSync.Sync(v);
            }
            try
            {
                // The popup receives the restored amount, which is 0 when nothing was added. Any
                // exception here is swallowed, so the prefix still returns false.
                if (WorldSpaceUIParent.instance != null)
                    WorldSpaceUIParent.instance.ValueLostCreate(_contactPoint, Mathf.RoundToInt(restore));
            }
            catch { }
            return false; // vanilla break is always skipped
        }
    }

    // Hardened item hit: the value popup shows the restored amount as a green "+$".
    [HarmonyPatch(typeof(WorldSpaceUIValueLost), "Start")]
    public static class Patch_BattleHardenedPopup
    {
        private static readonly System.Reflection.FieldInfo FI_textColor =
            AccessTools.Field(typeof(WorldSpaceUIValueLost), "textColor");
        private static readonly System.Reflection.FieldInfo FI_value =
            AccessTools.Field(typeof(WorldSpaceUIValueLost), "value");
        private static readonly Color green = new Color(0.3f, 1f, 0.35f, 1f);

        /// <summary>
        /// Runs for every value-lost popup while the event is on in a level, not only for popups
        /// this prefix created. Each one gets the "+$" text and green colour.
        /// </summary>
        static void Postfix(WorldSpaceUIValueLost __instance)
        {
            if (!REPOEventManager.BattleHardened) return;
            if (!SemiFunc.RunIsLevel()) return;
            try
            {
                // Rewrite the popup's text/color directly from its recorded value.
                var tmp = __instance.GetComponent<TMPro.TextMeshProUGUI>();
                // A missing value field leaves the amount at 0, so the text is built from 0.
                int recorded = FI_value != null ? System.Convert.ToInt32(FI_value.GetValue(__instance)) : 0;
                if (tmp != null)
                    tmp.text = "+$" + SemiFunc.DollarGetString(recorded);
                // The green goes into the popup's own textColor field, not onto the text
                // component.
                if (FI_textColor != null)
                    FI_textColor.SetValue(__instance, green);
            }
            catch { }
        }
    }
}
