using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace REPOConomyMod
{
    // Stiff Doors — the hinges have rusted: every PhysGrabHinge in scene (password doors
    // included — they're hinges too) gets a heavier drag and a higher
    // open-force requirement, set once per hinge (the InstanceID set is the
    // apply-once guard, so doors that spawn later still get covered). Host-side,
    // cleared on level change.
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_StiffDoors
    {
        private static readonly FieldInfo FI_openForce = AccessTools.Field(typeof(PhysGrabHinge), "openForceNeeded");
        private static HashSet<int> stiffened = new HashSet<int>();
        private static float scanTimer = 0f;

        public static void Reset()
        {
            stiffened.Clear();
            scanTimer = 0f;
        }

        private static void Postfix()
        {
            if (!REPOEventManager.StiffDoors) return;
            if (!SemiFunc.RunIsLevel()) return;
            // Host only, matching the host-side rule in the class description.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            scanTimer -= UnityEngine.Time.deltaTime;
            if (scanTimer > 0f) return;
            // One scan a second; doors spawned later still get stiffened on the next pass.
            scanTimer = 1f;

            try
            {
                int newly = 0;
                foreach (PhysGrabHinge h in UnityEngine.Object.FindObjectsOfType<PhysGrabHinge>())
                {
                    if (h == null) continue;
                    // Instance IDs are unique while the object lives; Reset clears them so a new
                    // level starts over.
                    int id = h.GetInstanceID();
                    if (stiffened.Contains(id)) continue;
                    stiffened.Add(id);
                    h.drag = 13f;
                    // Written through reflection. If the field lookup failed, only the drag
                    // changes.
                    if (FI_openForce != null) FI_openForce.SetValue(h, 0.195f);
                    newly++;
                }
                if (newly > 0)
                    REPOConomyPlugin.Logger.LogInfo($"[StiffDoors] Stiffened {(int)newly} new doors (drag=13, openForce=0.195)");
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[StiffDoors] {e.Message}");
            }
        }
    }
}
