/*
 * Drives a spider avatar's body, head, lean, legs, arms, grabber claw and eyes each frame through
 * the springs and transforms that Capture copies from the game's avatar components. Capture must
 * run first, and any part whose references stayed null is skipped. Tick runs once per frame and
 * calls the parts in a fixed order: HeadLook's returned pitch feeds LeanTiltAndLegs, and RightArm
 * runs the claw before it places the grabber. Several steps briefly pose a transform to read a
 * goal rotation, restore it, then let a spring move it toward that goal.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GruffyAICompanion
{
    /// <summary>
    /// Puppeteers a spider avatar with the game's own physical-animation rig:
    /// body turns, head look, eye spring, arm poses and the grabber claw are all driven by the
    /// avatar's own springs, so Gruffy looks like it belongs in the game.
    /// </summary>
    internal class GruffyRig
    {
        // Captured from the avatar's visuals components.
        private SpringQuaternion bodySpring;
        private Transform lean;
        private SpringQuaternion leanSpring;
        private Transform tilt;
        private SpringQuaternion tiltSpring;
        private Transform legTwist;
        private SpringQuaternion legTwistSpring;
        private Transform headLookAt;          // the look-at object: head follows where it aims
        private SpringFloat lookUpSpring;
        private SpringQuaternion lookSideSpring;
        private Transform headUp;
        private Transform headSide;
        private Transform bodyTopUp;
        private Transform bodyTopSide;

        private Transform rightArm;
        private Transform rightArmParent;
        private AnimationCurve rightPoseCurve;
        private float rightPoseSpeed;
        private Vector3 rightBasePose;
        private Vector3 rightGrabPose;
        private Transform grabber;
        private Transform grabberTarget;
        private Transform grabberAimTarget;
        private SpringQuaternion grabberClawSpring;
        private SpringQuaternion grabberSteerSpring;
        private Transform clawParent;
        private Transform[] clawChildren;
        private AnimationCurve clawHideCurve;
        private AnimationCurve clawChildCurve;
        private Transform orb;
        internal Light GrabberLight { get; private set; }
        /// <summary>
        /// Light intensity read at Capture, so the claw can fade the light between zero and this
        /// value.
        /// </summary>
        private float grabberLightIntensity;

        private Transform leftArm;
        private AnimationCurve leftPoseCurve;
        private float leftPoseSpeed;
        private Vector3 leftBasePose;
        private SpringQuaternion leftPoseSpring;

        private Transform eyeLeft;
        private Transform eyeRight;
        private SpringQuaternion eyeSpringLeft;
        private SpringQuaternion eyeSpringRight;

        /// <summary>Arm targets are glided between poses rather than snapped.</summary>
        private class ArmPose
        {
            /// <summary>
            /// Current is the pose shown this frame, gliding from Old toward New.
            /// </summary>
            internal Vector3 Old, New, Current;
            /// <summary>
            /// Starts at 1, meaning finished, so Animate does nothing until Set picks a different
            /// pose.
            /// </summary>
            internal float Lerp = 1f;
            /// <summary>
            /// Only a changed pose restarts the glide, so calling Set with the same pose every
            /// frame leaves a running glide alone.
            /// </summary>
            internal void Set(Vector3 pose)
            {
                if (New != pose) { Old = Current; New = pose; Lerp = 0f; }
            }
            /// <summary>
            /// Lerp grows by speed times dt until it reaches 1; with speed 2 at dt 0.1 it takes
            /// five frames, and the curve, when there is one, shapes that progress.
            /// </summary>
            internal void Animate(AnimationCurve curve, float speed, float dt)
            {
                if (Lerp >= 1f) return;
                Lerp += speed * dt;
                float t = curve != null ? curve.Evaluate(Lerp) : Mathf.Clamp01(Lerp);
                Current = Vector3.LerpUnclamped(Old, New, t);
            }
        }
        private ArmPose rightPose = new ArmPose();
        private ArmPose leftPose = new ArmPose();

        // Claw state: grabbing eases the claw out, letting go eases it back in and hides it.
        private bool clawHidden;
        /// <summary>
        /// Claw grow factor from 0 to 1, later run through the hide curve to scale the claw and
        /// light.
        /// </summary>
        private float clawLerp;
        /// <summary>
        /// Cycles from 0 to 1 about once a second and drives finger flex, spin speed and orb pulse.
        /// </summary>
        private float clawChildLerp;
        /// <summary>
        /// Claw spin in degrees around its local z axis.
        /// </summary>
        private float clawRotation;

        // Lean / tilt / legs.
        private bool tiltSprinting;
        private float tiltTimer;
        /// <summary>
        /// Tilt goal set when sprinting starts or stops, and put back to zero after the timer runs
        /// out.
        /// </summary>
        private Vector3 tiltTarget;
        /// <summary>
        /// Last frame's final lean, including the pitch and head-side terms, used for the
        /// sprint-start dip.
        /// </summary>
        private Vector3 leanPrevious;
        /// <summary>
        /// Smoothed extra head yaw added while the body is turning.
        /// </summary>
        private float headSideSteer;

        /// <summary>
        /// Each group of references is copied only when its component is given, so a null argument
        /// leaves that group as it was; both arm pose gliders are reset every time.
        /// </summary>
        internal void Capture(PlayerAvatarVisuals visuals, PlayerAvatarRightArm right, PlayerAvatarLeftArm left, PlayerEyes eyes)
        {
            if (visuals != null)
            {
                bodySpring = visuals.bodySpring;
                lean = visuals.leanTransform;
                leanSpring = visuals.leanSpring;
                tilt = visuals.tiltTransform;
                tiltSpring = visuals.tiltSpring;
                legTwist = visuals.legTwistTransform;
                legTwistSpring = visuals.legTwistSpring;
                headLookAt = visuals.headLookAtTransform;
                lookUpSpring = visuals.lookUpSpring;
                lookSideSpring = visuals.lookSideSpring;
                headUp = visuals.headUpTransform;
                headSide = visuals.headSideTransform;
                bodyTopUp = visuals.bodyTopUpTransform;
                bodyTopSide = visuals.bodyTopSideTransform;
            }
            if (right != null)
            {
                rightArm = right.rightArmTransform;
                rightArmParent = right.rightArmParentTransform;
                rightPoseCurve = right.poseCurve;
                rightPoseSpeed = right.poseSpeed;
                rightBasePose = right.basePose;
                rightGrabPose = right.grabberPose;
                grabber = right.grabberTransform;
                grabberTarget = right.grabberTransformTarget;
                grabberAimTarget = right.grabberAimTarget;
                grabberClawSpring = right.grabberClawSpring;
                grabberSteerSpring = right.grabberSteerSpring;
                clawParent = right.grabberClawParent;
                clawChildren = right.grabberClawChildren;
                clawHideCurve = right.grabberClawHideCurve;
                clawChildCurve = right.grabberClawChildCurve;
                orb = right.grabberOrb;
                GrabberLight = right.grabberLight;
                grabberLightIntensity = GrabberLight != null ? GrabberLight.intensity : 0f;
            }
            if (left != null)
            {
                leftArm = left.leftArmTransform;
                leftPoseCurve = left.poseCurve;
                leftPoseSpeed = left.poseSpeed;
                leftBasePose = left.basePose;
                leftPoseSpring = left.poseSpring;
            }
            if (eyes != null)
            {
                eyeLeft = eyes.eyeLeft;
                eyeRight = eyes.eyeRight;
                eyeSpringLeft = eyes.springQuaternionLeft;
                eyeSpringRight = eyes.springQuaternionRight;
            }
            rightPose = new ArmPose();
            leftPose = new ArmPose();
            // The claw counts as hidden when there is none or its object is inactive, which
            // ClawLogic relies on to know whether to reveal it.
            clawHidden = clawParent == null || !clawParent.gameObject.activeSelf;
        }

        /// <summary>Called when Gruffy spawns: the claw starts closed and dormant.</summary>
        internal void Activate()
        {
            if (orb != null) orb.gameObject.SetActive(true);
            if (clawParent != null)
            {
                clawParent.gameObject.SetActive(false);
                clawHidden = true;
            }
            if (GrabberLight != null) GrabberLight.intensity = 0f;
        }

        /// <summary>Eases the body toward a target rotation through the game's spring.</summary>
        internal Quaternion BodyRotation(Quaternion current, Quaternion target, float dt)
        {
            // Without a spring it turns at up to 540 degrees per second, so at dt 0.02 it moves at
            // most 10.8 degrees.
            if (bodySpring == null) return Quaternion.RotateTowards(current, target, 540f * dt);
            return SemiFunc.SpringQuaternionGet(bodySpring, target, dt);
        }

        /// <summary>
        /// Drives all the look/lean/arm animation for this frame. "moving"/"sprinting"/"crouching" feed
        /// the visuals components the same way the game's own player avatar does.
        /// </summary>
        internal void Tick(Transform root, Vector3 worldVelocity, bool moving, bool sprinting, bool crouching,
            bool grabbing, Vector3? lookTarget, Vector3? grabPoint, float turnDifference, float turnDirection, float dt)
        {
            // A zero or negative frame time changes nothing.
            if (dt <= 0f) return;
            // Velocity is expressed in the root's own frame with the vertical part dropped, so
            // lean and leg twist work on forward and sideways motion only.
            Vector3 localVelocity = Quaternion.Inverse(root.rotation) * worldVelocity;
            localVelocity.y = 0f;

            // Head look runs first because its pitch feeds the lean.
            float pitch = HeadLook(root, lookTarget, crouching, turnDifference, turnDirection, dt);
            LeanTiltAndLegs(localVelocity, moving, sprinting, pitch, dt);
            RightArm(grabbing, grabPoint, dt);
            LeftArm(dt);
            Eyes(root, lookTarget, dt);
        }

        private float HeadLook(Transform root, Vector3? lookTarget, bool crouching, float turnDifference, float turnDirection, float dt)
        {
            // With no look-at transform there is no pitch, and no head or body-top turning happens
            // either.
            if (headLookAt == null) return 0f;
            float pitch;
            if (lookTarget.HasValue)
            {
                // The aim passes through SemiFunc.ClampDirection with root.forward and a 40 limit,
                // and a near-zero direction is skipped so LookRotation is never given a zero
                // vector.
                Vector3 dir = SemiFunc.ClampDirection(lookTarget.Value - headLookAt.position, root.forward, 40f);
                if (dir.sqrMagnitude > 0.0001f)
                    headLookAt.rotation = Quaternion.Slerp(headLookAt.rotation, Quaternion.LookRotation(dir), dt * 15f);
            }
            else
                headLookAt.localRotation = Quaternion.Slerp(headLookAt.localRotation, Quaternion.identity, dt * 15f);

            // Pitch becomes a signed angle, so 350 reads as -10, and is clamped tighter while
            // crouching.
            pitch = Signed(headLookAt.localEulerAngles.x);
            pitch = crouching ? Mathf.Clamp(pitch, -40f, 40f) : Mathf.Clamp(pitch, -75f, 85f);
            if (lookUpSpring != null)
            {
                float p = SemiFunc.SpringFloatGet(lookUpSpring, pitch, dt);
                // The head takes half of the sprung pitch and the body top a quarter, so 40
                // degrees gives 20 and 10.
                if (headUp != null) headUp.localRotation = Quaternion.Euler(p * 0.5f, 0f, 0f);
                if (bodyTopUp != null) bodyTopUp.localRotation = Quaternion.Euler(p * 0.25f, 0f, 0f);
            }

            // Steer starts only above a 1 degree turn difference; 10 degrees with direction 1
            // gives -50, and 30 gives -150, clamped to -100.
            float steer = turnDifference > 1f ? Mathf.Clamp(turnDifference * 5f * -turnDirection, -100f, 100f) : 0f;
            headSideSteer = Mathf.Lerp(headSideSteer, steer, 20f * dt);
            if (lookSideSpring != null)
            {
                // The goal yaw is the look-at's own yaw plus the steer, then halved by slerping
                // halfway from identity.
                Quaternion goal = Quaternion.Euler(0f, headLookAt.localRotation.eulerAngles.y + headSideSteer, 0f);
                goal = Quaternion.Slerp(Quaternion.identity, goal, 0.5f);
                Quaternion s = SemiFunc.SpringQuaternionGet(lookSideSpring, goal, dt);
                if (headSide != null) headSide.localRotation = s;
                // The body top gets half of the head's sprung side turn.
                if (bodyTopSide != null) bodyTopSide.localRotation = Quaternion.Slerp(Quaternion.identity, s, 0.5f);
            }
            return pitch;
        }

        private void LeanTiltAndLegs(Vector3 localVelocity, bool moving, bool sprinting, float pitch, float dt)
        {
            Vector3 leanEuler = Vector3.zero;
            // Lean is 3 degrees per axis once a normalized component passes 0.5, so a diagonal
            // move leans on both axes.
            if (localVelocity.magnitude > 0.1f)
            {
                Vector3 n = localVelocity.normalized;
                if (n.z < -0.5f) leanEuler.x = -3f;
                if (n.z > 0.5f) leanEuler.x = 3f;
                if (n.x > 0.5f) leanEuler.z = -3f;
                if (n.x < -0.5f) leanEuler.z = 3f;
            }
            // Sprint tilt: dip when sprinting starts or stops, ease back a beat later.
            if (tiltSprinting != sprinting)
            {
                // The dip is held for 0.25 seconds; starting a sprint uses twice the last lean and
                // stopping uses three times the current motion lean.
                tiltTimer = 0.25f;
                tiltTarget = sprinting ? leanPrevious * 2f : leanEuler * 3f;
                tiltSprinting = sprinting;
            }

            float headSide = headLookAt != null ? Signed(headLookAt.localRotation.eulerAngles.y) : 0f;
            // Head pitch and yaw add a small lean: 40 degrees of pitch adds 2, and 30 degrees of
            // head yaw adds 0.9.
            leanEuler = new Vector3(leanEuler.x + pitch * 0.05f, leanEuler.y, leanEuler.z + headSide * 0.03f);

            if (lean != null && leanSpring != null)
                lean.localRotation = SemiFunc.SpringQuaternionGet(leanSpring, Quaternion.Euler(leanEuler), dt);
            if (tilt != null && tiltSpring != null)
                tilt.localRotation = SemiFunc.SpringQuaternionGet(tiltSpring, Quaternion.Euler(tiltTarget), dt);
            // The timer counts down after the spring has been fed, so the dip goal lasts the full
            // hold before it clears to zero.
            if (tiltTimer > 0f)
            {
                tiltTimer -= dt;
                if (tiltTimer <= 0f) tiltTarget = Vector3.zero;
            }
            leanPrevious = leanEuler;

            if (legTwist != null && legTwistSpring != null)
            {
                Quaternion target = Quaternion.identity;
                // Legs twist to face the direction of travel only while moving faster than 0.1,
                // and otherwise spring back to straight.
                if (moving && localVelocity.magnitude > 0.1f)
                    target = Quaternion.LookRotation(localVelocity.normalized, Vector3.up);
                legTwist.localRotation = SemiFunc.SpringQuaternionGet(legTwistSpring, target, dt);
            }
        }

        private void RightArm(bool grabbing, Vector3? grabPoint, float dt)
        {
            if (rightArm != null)
            {
                // The grab pose is chosen every frame while grabbing, and the glide restarts only
                // when the choice changes.
                rightPose.Set(grabbing ? rightGrabPose : rightBasePose);
                rightPose.Animate(rightPoseCurve, rightPoseSpeed, dt);
                rightArm.localEulerAngles = rightPose.Current;
            }

            ClawLogic(grabbing, dt);

            if (grabber != null && grabberTarget != null)
            {
                // The grabber copies the target's position and scale directly, while its rotation
                // goes through the claw spring when there is one.
                grabber.position = grabberTarget.position;
                grabber.localScale = grabberTarget.localScale;
                grabber.rotation = grabberClawSpring != null ? SemiFunc.SpringQuaternionGet(grabberClawSpring, grabberTarget.rotation, dt) : grabberTarget.rotation;
            }

            if (rightArmParent != null && grabberSteerSpring != null)
            {
                Quaternion steer = Quaternion.identity;
                // The parent's rotation is saved so LookAt can be used only to measure a goal,
                // then undone before the spring moves it.
                Quaternion original = rightArmParent.localRotation;
                if (grabbing && grabPoint.HasValue && grabberAimTarget != null)
                {
                    Vector3 before = grabberAimTarget.position;
                    grabberAimTarget.position = grabPoint.Value;
                    // minZ is checked on the local x before clamping: when the point sits further
                    // than 1 to the side at x below -1, z is held at least 1 in front.
                    float minZ = grabberAimTarget.localPosition.x < -1f ? 1f : 0f;
                    // Local x is kept at 0.2 or more and z at minZ or more, which keeps the aim
                    // point on one side of and in front of the parent.
                    grabberAimTarget.localPosition = new Vector3(Mathf.Max(grabberAimTarget.localPosition.x, 0.2f),
                        grabberAimTarget.localPosition.y, Mathf.Max(grabberAimTarget.localPosition.z, minZ));
                    // The aim target keeps its position between frames, so moving 30 times dt of
                    // the way each frame smooths sudden jumps in the grab point.
                    grabberAimTarget.position = Vector3.Lerp(before, grabberAimTarget.position, 30f * dt);
                    rightArmParent.LookAt(grabberAimTarget);
                    steer = rightArmParent.localRotation;
                }
                rightArmParent.localRotation = original;
                // When not grabbing the goal is identity, so the arm springs back to rest.
                rightArmParent.localRotation = SemiFunc.SpringQuaternionGet(grabberSteerSpring, steer, dt);
            }
        }

        /// <summary>The claw loop: the claw grows out while grabbing, spins, flexes its fingers and lights the orb.</summary>
        private void ClawLogic(bool grabbing, float dt)
        {
            if (clawParent == null) return;

            if (grabbing)
            {
                if (clawHidden)
                {
                    clawHidden = false;
                    clawParent.gameObject.SetActive(true);
                }
                // The claw grows at 3 per second, so it is fully out in about a third of a second.
                clawLerp = Mathf.Clamp01(clawLerp + 3f * dt);
            }
            else if (!clawHidden)
            {
                // The zero check comes before the shrink, so the claw hides on the frame after it
                // has shrunk to zero, and its spin resets.
                if (clawLerp <= 0f)
                {
                    clawHidden = true;
                    clawParent.gameObject.SetActive(false);
                    clawRotation = 0f;
                }
                clawLerp = Mathf.Clamp01(clawLerp - 3f * dt);
            }
            if (clawHidden) return;

            clawChildLerp = Mathf.Clamp01(clawChildLerp + dt);
            // At the end of each cycle it wraps back to 0 rather than holding at 1.
            if (clawChildLerp >= 1f) clawChildLerp = 0f;
            float ct = clawChildCurve != null ? clawChildCurve.Evaluate(clawChildLerp) : clawChildLerp;
            float clawF = clawHideCurve != null ? clawHideCurve.Evaluate(clawLerp) : clawLerp;

            if (clawChildren != null)
            {
                // Every finger gets the same bend, between 60 and 80 degrees on x along the child
                // curve.
                Quaternion childRot = Quaternion.Euler(Vector3.LerpUnclamped(new Vector3(60f, 0f, 0f), new Vector3(80f, 0f, 0f), ct));
                foreach (Transform child in clawChildren)
                    if (child != null) child.localRotation = childRot;
            }

            // The spin rate runs from 500 down to 200 degrees per second as the child curve rises,
            // and wraps after 360.
            clawRotation += Mathf.LerpUnclamped(500f, 200f, ct) * dt;
            if (clawRotation > 360f) clawRotation -= 360f;
            clawParent.localScale = Vector3.one * clawF;
            clawParent.localRotation = Quaternion.Euler(0f, 0f, clawRotation);
            if (orb != null) orb.localScale = Vector3.Lerp(Vector3.one, Vector3.one * 1.2f, ct);
            // The light fades with the claw size, reaching the captured intensity when the claw is
            // fully out.
            if (GrabberLight != null) GrabberLight.intensity = Mathf.Lerp(0f, grabberLightIntensity, clawF);
        }

        private void LeftArm(float dt)
        {
            if (leftArm == null) return;
            leftPose.Set(leftBasePose);
            leftPose.Animate(leftPoseCurve, leftPoseSpeed, dt);
            // Without a spring the pose is set directly.
            if (leftPoseSpring == null)
            {
                leftArm.localEulerAngles = leftPose.Current;
                return;
            }
            // The local pose is applied for a moment only to read its world rotation, then undone
            // so the spring works in world space from last frame's rotation.
            Quaternion original = leftArm.rotation;
            leftArm.localEulerAngles = leftPose.Current;
            Quaternion target = leftArm.rotation;
            leftArm.rotation = original;
            leftArm.rotation = SemiFunc.SpringQuaternionGet(leftPoseSpring, target, dt);
        }

        /// <summary>Points the eyes at the look target, clamped to what an eye can actually look like.</summary>
        private void Eyes(Transform root, Vector3? lookTarget, float dt)
        {
            // With no look-at transform the eyes look from 1.5 above the root, and with no look
            // target they look 2 units ahead of that point.
            Vector3 focus = headLookAt != null ? headLookAt.position : root.position + Vector3.up * 1.5f;
            Vector3 target = lookTarget ?? (focus + root.forward * 2f);
            EyeLookAt(eyeLeft, eyeSpringLeft, target, root.forward, dt);
            EyeLookAt(eyeRight, eyeSpringRight, target, root.forward, dt);
        }

        /// <summary>
        /// The aim passes through SemiFunc.ClampDirection with forward and a 50 limit, side-to-side
        /// yaw is then clamped to 30 degrees in local space, and the eye is restored before the
        /// spring moves it; a near-zero direction leaves the eye as it is.
        /// </summary>
        private static void EyeLookAt(Transform eye, SpringQuaternion spring, Vector3 target, Vector3 forward, float dt)
        {
            if (eye == null) return;
            Quaternion original = eye.localRotation;
            Vector3 dir = SemiFunc.ClampDirection(target - eye.position, forward, 50f);
            if (dir.sqrMagnitude < 0.0001f) return;
            eye.rotation = Quaternion.LookRotation(dir);
            float y = Mathf.Clamp(Signed(eye.localEulerAngles.y), -30f, 30f);
            eye.localEulerAngles = new Vector3(eye.localEulerAngles.x, y, eye.localEulerAngles.z);
            Quaternion goal = eye.localRotation;
            eye.localRotation = original;
            eye.localRotation = spring != null ? SemiFunc.SpringQuaternionGet(spring, goal, dt) : goal;
        }

        /// <summary>
        /// Folds an angle into a signed form, so 350 gives -10 and 720 gives 0.
        /// </summary>
        private static float Signed(float angle)
        {
            angle %= 360f;
            if (angle > 180f) angle -= 360f;
            return angle;
        }
    }
}
