/*
 * When SingleExtraction is active in a level, this limits the round to one extraction point. After
 * StartRoundLogic, Apply picks a primary point: the one closest to a truck door, or else the one
 * with the lowest view ID. It locks the other points, disables their buttons, and shrinks the
 * director's list and count to the primary alone. The click prefix and the two activation RPC
 * prefixes then refuse any point whose ID differs from the stored primary, picking the primary on
 * demand if none is stored yet. Reset clears the stored ID.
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
    internal static class SingleExtractionHelper
    {
        /// <summary>
        /// -1 means no primary has been chosen. Any value of zero or less is treated as unset,
        /// which lets every point through in the checks below.
        /// </summary>
        private static int primaryPhotonViewId = -1;
        private static readonly FieldInfo FI_extractionPointList = AccessTools.Field(typeof(RoundDirector), "extractionPointList");
        private static readonly FieldInfo FI_extractionPoints = AccessTools.Field(typeof(RoundDirector), "extractionPoints");

        internal static void Reset()
        {
            primaryPhotonViewId = -1;
        }

        internal static void Apply(RoundDirector roundDirector)
        {
            if (roundDirector == null || !REPOEventManager.SingleExtraction || !SemiFunc.RunIsLevel())
                return;

            var list = FI_extractionPointList.GetValue(roundDirector) as List<GameObject>;
            if (list == null || list.Count == 0)
            {
                // With no list, the count is still forced to 1 but no primary is stored, so the
                // checks keep allowing every point.
                FI_extractionPoints.SetValue(roundDirector, 1);
                return;
            }

            // Entries without an ExtractionPoint are removed from the director's own list, in
            // place, before the choice is made.
            list.RemoveAll(go => go == null || go.GetComponent<ExtractionPoint>() == null);

            GameObject keep = FindPrimaryExtractionPoint(list);
            if (keep == null)
                return;

            PhotonView keepPhotonView = keep.GetComponent<PhotonView>();
            // A point without a PhotonView falls back to its instance ID. IsAllowed uses the same
            // fallback, so the two IDs compare consistently.
            primaryPhotonViewId = keepPhotonView != null ? keepPhotonView.ViewID : keep.GetInstanceID();

            // A copy is iterated, and the director's list is then cleared and refilled with the
            // primary alone.
            foreach (GameObject go in list.ToList())
            {
                if (go == null || go == keep)
                    continue;

                ExtractionPoint extractionPoint = go.GetComponent<ExtractionPoint>();
                if (extractionPoint == null)
                    continue;

                // Locking each extra point and disabling its button covers local use. The prefixes
                // below reject clicks and RPCs for those points.
                extractionPoint.isLocked = true;
                if (extractionPoint.buttonGrabObject != null)
                    extractionPoint.buttonGrabObject.enabled = false;
            }

            list.Clear();
            list.Add(keep);
            FI_extractionPoints.SetValue(roundDirector, 1);

            REPOConomyPlugin.Logger.LogInfo($"[SingleExtraction] Primary extraction locked to {keep.name} (ViewID {primaryPhotonViewId}); extra extraction buttons disabled.");
        }

        internal static bool IsAllowed(ExtractionPoint extractionPoint)
        {
            if (!REPOEventManager.SingleExtraction || !SemiFunc.RunIsLevel() || extractionPoint == null)
                return true;

            EnsurePrimarySelected();

            PhotonView photonView = extractionPoint.GetComponent<PhotonView>();
            int photonViewId = photonView != null ? photonView.ViewID : extractionPoint.gameObject.GetInstanceID();
            // A stored ID of zero or less lets every point through, so nothing is blocked if Apply
            // could not pick a primary.
            return primaryPhotonViewId <= 0 || photonViewId == primaryPhotonViewId;
        }

        internal static bool IsAllowedPhotonView(int photonViewID)
        {
            if (!REPOEventManager.SingleExtraction || !SemiFunc.RunIsLevel())
                return true;

            EnsurePrimarySelected();

            return primaryPhotonViewId <= 0 || photonViewID == primaryPhotonViewId;
        }

        private static void EnsurePrimarySelected()
        {
            // Apply is retried on each check until a positive ID is stored. A primary not picked
            // at round start is picked at the first click or RPC.
            if (primaryPhotonViewId > 0 || RoundDirector.instance == null)
                return;

            Apply(RoundDirector.instance);
        }

        private static GameObject FindPrimaryExtractionPoint(List<GameObject> list)
        {
            TruckDoor[] doors = UnityEngine.Object.FindObjectsOfType<TruckDoor>();
            if (doors != null && doors.Length > 0)
            {
                GameObject best = null;
                float bestDist = float.MaxValue;

                foreach (GameObject go in list)
                {
                    if (go == null)
                        continue;

                    foreach (TruckDoor door in doors)
                    {
                        if (door == null)
                            continue;

                        // Squared distance keeps the ordering without a square root. Each point is
                        // measured against every door, so the point with the single nearest door
                        // wins. For example, points 3 and 8 units from one door and 5 from another
                        // give the 3-unit point.
                        float dist = (go.transform.position - door.transform.position).sqrMagnitude;
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            best = go;
                        }
                    }
                }

                if (best != null)
                    return best;
            }

            // With no truck door, the point with the lowest view ID (or instance ID) is chosen. An
            // empty list yields null, which makes Apply stop before changing anything.
            return list.Where(go => go != null)
                .OrderBy(go =>
                {
                    PhotonView view = go.GetComponent<PhotonView>();
                    return view != null ? view.ViewID : go.GetInstanceID();
                })
                .FirstOrDefault();
        }
    }

    [HarmonyPatch(typeof(RoundDirector), "StartRoundLogic")]
    public static class Patch_SingleExtraction
    {
        private static void Postfix(RoundDirector __instance, int value)
        {
            if (!REPOEventManager.SingleExtraction || !SemiFunc.RunIsLevel())
                return;

            try
            {
                SingleExtractionHelper.Apply(__instance);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[SingleExtraction] Error: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(ExtractionPoint), "OnClick")]
    public static class Patch_SingleExtraction_OnClick
    {
        private static bool Prefix(ExtractionPoint __instance)
        {
            if (SingleExtractionHelper.IsAllowed(__instance))
                return true;

            // The rejected point is locked and its button disabled, as in Apply. Returning false
            // then skips the original OnClick.
            __instance.isLocked = true;
            if (__instance.buttonGrabObject != null)
                __instance.buttonGrabObject.enabled = false;
            REPOConomyPlugin.Logger.LogInfo("[SingleExtraction] Blocked extra extraction point click.");
            return false;
        }
    }

    [HarmonyPatch(typeof(RoundDirector), "RequestExtractionPointActivationRPC")]
    public static class Patch_SingleExtraction_RequestActivationRPC
    {
        private static bool Prefix(int photonViewID)
        {
            // Returning false from this prefix skips the original RPC body, so activation requests
            // for any non-primary ID are dropped.
            bool allowed = SingleExtractionHelper.IsAllowedPhotonView(photonViewID);
            if (!allowed)
                REPOConomyPlugin.Logger.LogInfo("[SingleExtraction] Blocked extra extraction point activation request.");
            return allowed;
        }
    }

    [HarmonyPatch(typeof(RoundDirector), "ExtractionPointActivateRPC")]
    public static class Patch_SingleExtraction_ActivateRPC
    {
        private static bool Prefix(int photonViewID)
        {
            // The same check also guards the activation RPC itself, so a non-primary point is
            // refused here even if its request was not.
            bool allowed = SingleExtractionHelper.IsAllowedPhotonView(photonViewID);
            if (!allowed)
                REPOConomyPlugin.Logger.LogInfo("[SingleExtraction] Blocked extra extraction point activation RPC.");
            return allowed;
        }
    }
}
