/*
 * Harmony postfix on AttachableClosedBolt.UpdateBolt that passes the bolt to
 * ChamberTrigger.PublishAccessibility after each update. Any exception is caught and sent to
 * ChamberTrigger.ReportProblem rather than escaping into the game's bolt update.
 */
using HarmonyLib;
using UnityEngine;
using FistVR;
using System;

namespace Dravirix
{
    [HarmonyPatch(typeof(AttachableClosedBolt), "UpdateBolt")]
    static class AttachableClosedBoltAccessPatch
    {
        [HarmonyPostfix]
        static void UpdateBolt_Postfix(AttachableClosedBolt __instance)
        {
            try
            {
                ChamberTrigger.PublishAccessibility(__instance);
            }
            catch (Exception ex)
            {
                ChamberTrigger.ReportProblem("Keeping an attached closed bolt's chamber state in step failed", ex);
            }
        }
    }
}
