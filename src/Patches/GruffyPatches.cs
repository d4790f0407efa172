using System;
using HarmonyLib;
using UnityEngine;

namespace GruffyAICompanion.Patches
{
    [HarmonyPatch]
    internal static class GruffyPatches
    {
        // The vanilla game ends the run the moment every player is dead,
        // which would cut off a Gruffy who's still playing.
        [HarmonyPatch(typeof(RunManager), "Update")]
        [HarmonyPrefix]
        private static void RunManagerUpdatePrefix(RunManager __instance, out bool __state)
        {
            // __state records whether this prefix turned the check off, so the postfix undoes only
            // its own change.
            __state = false;

            // Only while he's the last one standing, and only if the
            // check isn't already off for some other reason.
            if (GruffyManager.GruffyIsLastStanding()
                && !__instance.allPlayersDeadCheckDisabled)
            {
                __instance.allPlayersDeadCheckDisabled = true;
                __state = true;
            }
        }

        /// <summary>
        /// Once restarting is true, the check is left disabled.
        /// </summary>
        [HarmonyPatch(typeof(RunManager), "Update")]
        [HarmonyPostfix]
        private static void RunManagerUpdatePostfix(RunManager __instance, bool __state)
        {
            // Put it back afterwards, unless a restart is already underway.
            if (__state && !__instance.restarting)
                __instance.allPlayersDeadCheckDisabled = false;
        }

        // While Gruffy is the one to watch, GruffySpectate drives the
        // spectate camera in place of vanilla's StateNormal. Should it
        // fail, vanilla carries on as usual.
        [HarmonyPatch(typeof(SpectateCamera), "StateNormal")]
        [HarmonyPrefix]
        private static bool SpectateStateNormalPrefix(SpectateCamera __instance)
        {
            // When there is no target, returning true lets vanilla StateNormal run.
            if (!GruffyManager.HeroSpectateTarget(out Transform target))
                return true;

            try
            {
                GruffySpectate.Tick(__instance, target);
                // Returning false skips vanilla StateNormal for this frame.
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Gruffy spectate error: " + ex.Message);
                // After an exception, vanilla also runs this frame, on top of whatever Tick had
                // already changed.
                return true;
            }
        }

        // Shortens the death camera's wait when Gruffy is the one to
        // watch, so the switch to him comes sooner.
        [HarmonyPatch(typeof(SpectateCamera), "StateDeath")]
        [HarmonyPrefix]
        private static void SpectateStateDeathPrefix(SpectateCamera __instance)
        {
            // The timer is only ever lowered, never raised: 3 s becomes 1.5 s, and 1 s stays 1 s.
            if (!__instance.stateImpulse
                && __instance.stateTimer > 1.5f
                && GruffyManager.HeroSpectateTarget(out _))
            {
                __instance.stateTimer = 1.5f;
            }
        }

        // Gruffy's head isn't a real player's head, so vanilla's setup
        // for it is skipped.
        [HarmonyPatch(typeof(PlayerDeathHead), "SetupDone")]
        [HarmonyPrefix]
        private static bool DeathHeadSetupDonePrefix(PlayerDeathHead __instance)
        {
            // Returning false for Gruffy's head skips the vanilla SetupDone.
            return !GruffyHead.IsGruffyHead(__instance);
        }

        // Asked for the colour of no player at all, answer with Gruffy's
        // own gold instead.
        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayerGetColorMain))]
        [HarmonyPrefix]
        private static bool PlayerColorPrefix(PlayerAvatar _player, ref Color __result)
        {
            // Real players go to vanilla. Only a null player gets the gold.
            if (_player != null)
                return true;

            __result = new Color(0.95f, 0.72f, 0.25f);
            return false;
        }

        // Lets Gruffy know when an extraction point cashes out.
        [HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyAllPhysObjectsInHaulList))]
        [HarmonyPostfix]
        private static void ExtractionCashOutPostfix()
        {
            // Does nothing when there is no current brain.
            GruffyManager.Current?.OnExtractionCashOut();
        }
    }
}
