/*
 * While ExtractionMagnet is active in a level, every third frame each extraction point whose state
 * field reads 2 pulls nearby valuables toward itself. Valuables come from a scene-wide search
 * repeated on each such frame, and only those with a Rigidbody are pulled.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(ExtractionPoint), "Update")]
    public static class Patch_ExtractionMagnet
    {
        private static void Postfix(ExtractionPoint __instance)
        {
            if (!REPOEventManager.ExtractionMagnet || !SemiFunc.RunIsLevel())
                return;

            // Run every 3 frames to reduce CPU usage
            if (Time.frameCount % 3 != 0) return;
            
            try
            {
                // Access current state field
                var fieldInfo = AccessTools.Field(typeof(ExtractionPoint), "currentState");
                int currentState = (int)fieldInfo.GetValue(__instance);

                if (currentState == 2)
                {
                    // Find all valuable objects
                    ValuableObject[] valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
                    
                    foreach (var valuable in valuables)
                    {
                        if (valuable && valuable.GetComponent<Rigidbody>())
                        {
                            // The direction is normalized, so the pull does not grow with
                            // distance. The range test below leaves anything within 1 unit alone,
                            // so items already at the point are not shoved around it.
                            Vector3 direction = (__instance.transform.position - valuable.transform.position).normalized;
                            float distance = Vector3.Distance(__instance.transform.position, valuable.transform.position);
                            
                            // Pull valuables within 10 units
                            if (distance > 1f && distance <= 10f)
                            {
                                // Acceleration mode ignores mass, so a light and a heavy valuable
                                // get the same change of 5 per step. The pull is applied only on
                                // frames that pass the frame-count check.
                                valuable.GetComponent<Rigidbody>().AddForce(direction * 5f, ForceMode.Acceleration);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[ExtractionMagnet] Error: {ex.Message}");
            }
        }
    }
}
