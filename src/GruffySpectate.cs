/*
 * Replaces the spectate camera's normal state with an orbit around a target transform, and is
 * called each frame with the SpectateCamera and that target. On the first frame after entering the
 * state (stateImpulse), it restores camera, audio and light settings and resets the orbit to sit
 * behind the target. Every frame, mouse and scroll adjust a yaw, pitch and distance held in static
 * fields, a sphere cast shortens the arm at obstacles, and the position is smoothed before the
 * camera is aimed at the target. It also watches for the jump key or a forced override to move
 * into the Head state.
 */
using UnityEngine;

namespace GruffyAICompanion
{
    // ---------------------------------------------------------------
    // A steady third-person watch camera for when Gruffy is the one
    // left to spectate: it orbits him, the mouse turns it, the scroll
    // wheel sets the distance, and a sphere cast pulls it in when
    // something is in the way.
    //
    // Called from GruffyPatches.SpectateStateNormalPrefix in place of
    // vanilla's StateNormal; the exit into the head view works the
    // same way vanilla's does.
    // ---------------------------------------------------------------
    internal static class GruffySpectate
    {
        /// <summary>
        /// Orbit state lives in statics so it carries over between frames; the entry block below
        /// resets it each time the state starts.
        /// </summary>
        private static float yaw;
        private static float pitch = 15f;
        private static float distance = 3f;
        private static Vector3 smoothPosition;

        internal static void Tick(SpectateCamera camera, Transform target)
        {
            var deathHead = PlayerController.instance.playerAvatarScript.playerDeathHead;

            if (camera.stateImpulse)
            {
                RenderSettings.fog = true;
                if (camera.previousFarClipPlane > 1f)
                    camera.MainCamera.farClipPlane = camera.previousFarClipPlane;
                camera.MainCamera.fieldOfView = CameraZoom.Instance.playerZoomDefault;
                camera.TopCamera.fieldOfView = camera.MainCamera.fieldOfView;

                camera.MainCamera.transform.localPosition = Vector3.zero;
                camera.MainCamera.transform.localRotation = Quaternion.identity;

                AudioManager.instance.AudioListener.TargetPositionTransform =
                    camera.MainCamera.transform;

                PlayerController.instance.playerAvatarScript.localCamera.Teleported();
                deathHead.SpectatedSet(false);
                SemiFunc.LightManagerSetCullTargetTransform(target);

                // Half a second must pass before the exit check below can switch to the head view.
                camera.stateTimer = 0.5f;
                camera.stateImpulse = false;

                // Starts behind the target's facing. With pitch 15 and distance 3, the camera sits
                // about 0.78 m above and 2.9 m behind the target.
                yaw = target.eulerAngles.y;
                pitch = 15f;
                distance = 3f;
                smoothPosition = target.position
                    + Quaternion.Euler(pitch, yaw, 0f) * Vector3.back * distance;
                camera.transform.position = smoothPosition;
            }

            CameraAim.Instance.OverridePlayerAimDisable(true);
            CameraNoise.Instance.Override(0.03f, 0.25f);
            SemiFunc.UIShowSpectate();

            float mouseX = SemiFunc.InputMouseX();
            float mouseY = SemiFunc.InputMouseY();
            float scroll = SemiFunc.InputScrollY();
            // When aim is stopped, scrolling is frozen too, not just turning.
            if (CameraAim.Instance.overrideAimStop)
                mouseX = mouseY = scroll = 0f;
            if (GameplayManager.instance.aimInvertVertical)
                mouseY *= -1f;

            yaw += mouseX * CameraAim.Instance.AimSpeedMouse * 1.5f;
            // Pitch stays within -60 to 70 degrees and distance within 1.5 to 6 m; a scroll value
            // of 200 pulls the camera 0.5 m closer.
            pitch = Mathf.Clamp(pitch - mouseY * CameraAim.Instance.AimSpeedMouse * 1.5f, -60f, 70f);
            distance = Mathf.Clamp(distance - scroll * 0.0025f, 1.5f, 6f);

            Vector3 anchor = target.position;
            Vector3 away = Quaternion.Euler(pitch, yaw, 0f) * Vector3.back;

            float length = distance;
            const float castPad = 0.1f;

            // A 0.2 m sphere cast outward along the arm finds the first obstacle, checking the
            // Default layer only and ignoring triggers.
            if (Physics.SphereCast(
                    anchor, 0.2f, away, out RaycastHit hit, distance,
                    LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            {
                // Stops 0.1 m short of the hit but never closer than 0.4 m: a hit at 2 m gives 1.9
                // m, and a hit at 0.3 m still gives 0.4 m.
                length = Mathf.Max(0.4f, hit.distance - castPad);
            }

            Vector3 wantedPosition = anchor + away * length;
            // Frame-rate independent smoothing: at 60 fps, each frame closes about 18% of the
            // remaining gap.
            smoothPosition = Vector3.Lerp(
                smoothPosition,
                wantedPosition,
                1f - Mathf.Exp(-12f * Time.deltaTime));
            camera.transform.position = smoothPosition;
            camera.transform.rotation = Quaternion.LookRotation(anchor - smoothPosition, Vector3.up);

            SemiFunc.LightManagerSetCullTargetTransform(target);

            camera.MainCamera.nearClipPlane = 0.01f;
            RenderSettings.fogStartDistance = camera.MainCamera.nearClipPlane;

            // Leaves for the head view once the entry timer has run out, either on jump with
            // enough head energy or at once when the death head forces spectating; a forced switch
            // also refills head energy.
            if (camera.stateTimer <= 0f
                && ((camera.headEnergyEnough && SemiFunc.InputDown(InputKey.Jump))
                    || deathHead.overrideSpectated))
            {
                camera.headOverride = deathHead.overrideSpectated;
                if (camera.headOverride)
                    camera.headEnergy = 1f;
                camera.UpdateState(SpectateCamera.State.Head);
            }
            else
            {
                camera.stateTimer -= Time.deltaTime;
            }
        }
    }
}
