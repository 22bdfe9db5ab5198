/*
 * Harmony postfix on the FVRFireArmRound.UpdateInteraction overload taking an FVRViveHand. It
 * passes the round to ChamberTrigger.WatchHeldRound each time, catching and reporting any
 * exception.
 */
using HarmonyLib;
using FistVR;
using System;

namespace Dravirix
{
    /// <summary>
    /// The Type array selects the overload with one FVRViveHand parameter.
    /// </summary>
    [HarmonyPatch(typeof(FVRFireArmRound), "UpdateInteraction", new Type[] { typeof(FVRViveHand) })]
    static class HeldRoundPassPatch
    {
        [HarmonyPostfix]
        static void UpdateInteraction_Postfix(FVRFireArmRound __instance)
        {
            try
            {
                ChamberTrigger.WatchHeldRound(__instance);
            }
            catch (Exception ex)
            {
                ChamberTrigger.ReportProblem("Watching a held round failed", ex);
            }
        }
    }
}
