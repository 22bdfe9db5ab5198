/*
 * Harmony postfix on ClosedBolt.UpdateBolt that calls ChamberTrigger.PublishAccessibility with the
 * bolt after each update. Failures are caught and reported instead of propagating.
 */
using HarmonyLib;
using UnityEngine;
using FistVR;
using System;

namespace Dravirix
{
    [HarmonyPatch(typeof(ClosedBolt), "UpdateBolt")]
    static class ClosedBoltAccessPatch
    {
        [HarmonyPostfix]
        static void UpdateBolt_Postfix(ClosedBolt __instance)
        {
            try
            {
                ChamberTrigger.PublishAccessibility(__instance);
            }
            catch (Exception ex)
            {
                ChamberTrigger.ReportProblem("Keeping a closed bolt's chamber state in step failed", ex);
            }
        }
    }
}
