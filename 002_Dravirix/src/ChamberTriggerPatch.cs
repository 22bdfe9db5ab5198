/*
 * Harmony postfix on FVRFireArmChamber.Awake that hands each newly awoken chamber to
 * ChamberTrigger.Process, catching any exception and passing it to ChamberTrigger.ReportProblem.
 */
using HarmonyLib;
using FistVR;
using System;

namespace Dravirix
{
    [HarmonyPatch(typeof(FVRFireArmChamber), "Awake")]
    static class ChamberTriggerPatch
    {
        [HarmonyPostfix]
        static void Awake_Postfix(FVRFireArmChamber __instance)
        {
            try
            {
                ChamberTrigger.Process(__instance);
            }
            catch (Exception ex)
            {
                ChamberTrigger.ReportProblem("Giving a chamber its trigger failed", ex);
            }
        }
    }
}
