/*
 * Harmony prefix that calls ChamberTrigger.RelaxBoltLockRequirement before each
 * OpenBoltReceiverBolt.UpdateBolt, catching and reporting failures. BoltLockMarker is a component
 * holding a single saved boolean.
 */
using HarmonyLib;
using UnityEngine;
using FistVR;
using System;

namespace Dravirix
{
    [HarmonyPatch(typeof(OpenBoltReceiverBolt), "UpdateBolt")]
    static class OpenBoltLockPatch
    {
        [HarmonyPrefix]
        static void UpdateBolt_Prefix(OpenBoltReceiverBolt __instance)
        {
            try
            {
                ChamberTrigger.RelaxBoltLockRequirement(__instance);
            }
            catch (Exception ex)
            {
                ChamberTrigger.ReportProblem("Relaxing a bolt lock requirement failed", ex);
            }
        }
    }

    public sealed class BoltLockMarker : MonoBehaviour
    {
        public bool OriginalValue;
    }
}
