using System;
using UnityEngine;

namespace GruffyAICompanion
{
    // ---------------------------------------------------------------
    // A Gruffy you can see but not affect: what other players see of
    // the one the host is running. None of his own thinking runs here;
    // it only shows what the host sends.
    // ---------------------------------------------------------------
    internal class GruffyPuppet : MonoBehaviour
    {
        private GruffyBody body;
        private GruffyVoice voice;
        private GruffyCarrier carrier;
        private GruffyHead head;

        // What the host last said about him. Everything between the two
        // most recent ones is a guess at the present: plain dead
        // reckoning along the last known velocity, so he keeps moving
        // smoothly if a packet is late rather than stopping dead.
        private Vector3 netPosition;
        private Vector3 netVelocity;
        private float netYaw;
        private Vector3 lookPoint;
        private Vector3 beamPoint;
        private Vector3 headPosition;
        private int flags;
        private int headViewId;
        /// <summary>
        /// Game time (Time.time), which TimedOut also compares against.
        /// </summary>
        private float lastStateTime;
        private bool hasState;

        private Vector3 shownPosition;
        private int failedHeadId;

        internal bool Alive => (flags & GruffyNet.FlagAlive) != 0;
        internal bool HeroActive => (flags & GruffyNet.FlagHero) != 0;

        private bool Has(int flag) => (flags & flag) != 0;

        /// <summary>
        /// After more than 4 s without state he has timed out. This is never true before the first
        /// state.
        /// </summary>
        internal bool TimedOut => hasState && Time.time - lastStateTime > 4f;

        /// <summary>
        /// Falls back to the puppet's own transform when the body has no head point.
        /// </summary>
        internal Transform SpectateTarget =>
            body != null && body.HeadPoint != null ? body.HeadPoint : transform;

        internal bool Build(int colorIndex, out string error)
        {
            PlayerAvatar player = PlayerAvatar.instance;

            // If the body fails to build, the components already added stay, and the caller
            // destroys the whole GameObject.
            body = gameObject.AddComponent<GruffyBody>();
            if (!body.Build(player, ColorFor(colorIndex), out error))
                return false;

            voice = gameObject.AddComponent<GruffyVoice>();
            voice.Build(body.HeadPoint);

            carrier = gameObject.AddComponent<GruffyCarrier>();
            carrier.Build(player);
            carrier.BeamOrigin = body.HandPoint;

            // He stays hidden until a state arrives with FlagVisible set.
            body.SetVisible(false);
            return true;
        }

        private static Color? ColorFor(int index)
        {
            try
            {
                var colors = MetaManager.instance != null ? MetaManager.instance.colors : null;
                // An index of -1, an out-of-range index or any failure gives null, meaning no
                // colour override.
                if (colors == null || index < 0 || index >= colors.Count)
                    return null;
                return colors[index].color;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// v must hold at least 16 floats. OnState checks this before calling.
        /// </summary>
        internal void ApplyState(int stateFlags, float[] v, int headId)
        {
            flags = stateFlags;
            netPosition = new Vector3(v[0], v[1], v[2]);
            netYaw = v[3];
            netVelocity = new Vector3(v[4], v[5], v[6]);
            lookPoint = new Vector3(v[7], v[8], v[9]);
            beamPoint = new Vector3(v[10], v[11], v[12]);
            headPosition = new Vector3(v[13], v[14], v[15]);
            headViewId = headId;
            lastStateTime = Time.time;

            if (!hasState)
            {
                hasState = true;
                // The first state snaps the shown position, so he doesn't slide in from the world
                // origin.
                shownPosition = netPosition;
            }
        }

        internal void Say(string text) => voice?.SayText(text);

        internal void Tumble(float duration) => body?.StartTumble(duration);

        private void Update()
        {
            if (!hasState || body == null)
                return;

            float dt = Time.deltaTime;

            // Dead reckoning: where he should be now, given where the
            // host last put him and how fast he was going.
            float age = Mathf.Min(Time.time - lastStateTime, 0.2f);
            // Prediction runs at most 0.2 s ahead, so 5 m/s overshoots by 1 m at most. A gap over
            // 4 m (compared squared) snaps. Otherwise about 21% of the gap closes per frame at 60
            // fps.
            Vector3 predicted = netPosition + netVelocity * age;

            // A big jump is shown at once rather than dragged across
            // the map.
            if ((predicted - shownPosition).sqrMagnitude > 4f * 4f)
                shownPosition = predicted;
            else
                shownPosition = Vector3.Lerp(
                    shownPosition,
                    predicted,
                    1f - Mathf.Exp(-14f * dt));

            transform.position = shownPosition;

            bool visible = Has(GruffyNet.FlagVisible);
            body.SetVisible(visible);
            body.Crawl = Has(GruffyNet.FlagCrawl);
            body.SetMouthLoudness(voice.Loudness);

            if (visible)
            {
                body.Drive(
                    shownPosition,
                    netYaw,
                    netVelocity,
                    Has(GruffyNet.FlagSprint),
                    Has(GruffyNet.FlagCrouch),
                    Has(GruffyNet.FlagGrab),
                    Has(GruffyNet.FlagLook) ? lookPoint : (Vector3?)null,
                    Has(GruffyNet.FlagBeam) ? beamPoint : (Vector3?)null);
            }

            // The beam is cleared whenever he is hidden.
            carrier.SetRemoteBeam(
                visible && Has(GruffyNet.FlagBeam) ? beamPoint : (Vector3?)null);

            // His head, if he's covering for somebody.
            if (headViewId != 0 && head == null && headViewId != failedHeadId)
            {
                head = GruffyHead.CreateRemote(
                    PlayerAvatar.instance,
                    headPosition,
                    headViewId,
                    out string error);

                if (head == null)
                {
                    Plugin.Log.LogWarning("Couldn't show Gruffy's head: " + error);
                    // A failed view id isn't retried every frame. Only a different id triggers a
                    // new attempt.
                    failedHeadId = headViewId;
                }
            }
            else if (headViewId == 0 && head != null)
            {
                // A head id of 0 from the host removes the head.
                head.Destroy();
                head = null;
            }

            head?.Tick();
        }

        private void OnDestroy()
        {
            // DestroyPuppet lands here, so the head goes along with the puppet.
            head?.Destroy();
            head = null;
        }
    }
}
