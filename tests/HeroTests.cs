/*
 * Xunit tests of hero mode: what Gruffy does once the player is dead and, usually, no one else is
 * alive. Each test starts from Host.Fresh() and lets three seconds pass before acting. It then
 * kills the player and runs simulated time. The checks cover the run restarting or not, the
 * spectate camera's state and orbit geometry, which extraction point he uses, the cart he tows,
 * and the log lines written after Host.Mark. Some tests switch off GruffyBrain so the carrier is
 * driven alone.
 */
using System.Linq;
using com.github.zehsteam.ExtractionPointConfirmButton.Patches;
using UnityEngine;
using Xunit;

namespace GruffyAICompanion.Tests
{
    public class HeroTests
    {
        public HeroTests() => Host.Fresh();

        private static ExtractionPoint Point(string name) =>
            Object.FindObjectsOfType<ExtractionPoint>().First(p => p.name == name);

        private static PhysGrabCart Cart => Object.FindObjectOfType<PhysGrabCart>();

        // Runs until the player lives again or the time is up; true when the run restarted on the way.
        private static bool RunWhileDead(float seconds)
        {
            bool restarted = false;
            for (float t = 0f; t < seconds && PlayerAvatar.instance.isDisabled; t += 1f)
            {
                Engine.Run(1f);
                restarted |= RunManager.instance.restarting;
            }
            return restarted;
        }

        [Fact]
        public void SoloTheRunGoesOnAndGruffyCashesOutAPointThatRevivesThePlayer()
        {
            Engine.Run(3f);
            int mark = Host.Mark;
            PlayerAvatar.instance.Die();
            // 150 s is the budget for the whole hero run. The run must never restart and the
            // player must end it alive.
            Assert.False(RunWhileDead(150f));
            Assert.False(PlayerAvatar.instance.isDisabled);
            var log = Host.LogSince(mark);
            // Single requires exactly one hero-mode announcement, so it must not repeat.
            Assert.Single(log, l => l.Contains("You died. Gruffy is alive (100/100); hero mode on."));
            Assert.Contains(log, l => l.Contains("[hero] Gruffy: cashing out: holding your head in the extraction point"));
            Assert.Contains(log, l => l.Contains("Player was revived."));
            // Exactly one extraction point must be complete, the one used to revive the player.
            Assert.Single(Object.FindObjectsOfType<ExtractionPoint>(), p => p.StateIs(ExtractionPoint.State.Complete));
        }

        [Fact]
        public void TheSpectateCameraOrbitsGruffyAfterADeathWaitCutToOneAndAHalfSeconds()
        {
            Engine.Run(3f);
            PlayerAvatar.instance.Die();
            SpectateCamera camera = Object.FindObjectOfType<SpectateCamera>();
            // At 1.3 s after death the camera must still be in Death, and by 1.7 s in Normal,
            // which brackets the 1.5 s wait.
            Engine.Run(1.3f);
            Assert.Equal(SpectateCamera.State.Death, camera.currentState);
            Engine.Run(0.4f);
            Assert.Equal(SpectateCamera.State.Normal, camera.currentState);
            Engine.Run(1f);
            Transform target = GruffyManager.Current.SpectateTarget;
            Vector3 offset = camera.transform.position - target.position;
            // In Normal the camera must stay between 0.4 and 6 m from the target and face it
            // within 10 degrees.
            Assert.InRange(offset.magnitude, 0.4f, 6f);
            Assert.True(Vector3.Angle(camera.transform.forward, -offset) < 10f);

            // The mouse turns it round him.
            SemiFunc.MoveMouse(60f, 0f);
            Engine.Run(1.5f);
            Vector3 turned = camera.transform.position - GruffyManager.Current.SpectateTarget.position;
            // Only the horizontal parts of the offsets are compared, so a pitch change alone can't
            // pass the more-than-20-degree turn check.
            Assert.True(Vector3.Angle(new Vector3(offset.x, 0f, offset.z), new Vector3(turned.x, 0f, turned.z)) > 20f);

            // Jump switches to the head's view, and again back to him.
            Host.Press(UnityEngine.InputSystem.Key.Space);
            // The state is read straight after the press, so the switch to Head must happen at the
            // press and not a frame later.
            Assert.Equal(SpectateCamera.State.Head, camera.currentState);
            Engine.Run(0.5f);
            Host.Press(UnityEngine.InputSystem.Key.Space);
            Engine.Run(1f);
            Assert.Equal(SpectateCamera.State.Normal, camera.currentState);
            Assert.InRange((camera.transform.position - GruffyManager.Current.SpectateTarget.position).magnitude, 0.4f, 6f);
        }

        [Fact]
        public void TheOrbitKeepsItsPitchAndDistanceLimitsAndWallsPullItIn()
        {
            Engine.Run(3f);
            PlayerAvatar.instance.Die();
            Engine.Run(2f);
            SpectateCamera camera = Object.FindObjectOfType<SpectateCamera>();
            Vector3 Offset() => camera.transform.position - GruffyManager.Current.SpectateTarget.position;

            SemiFunc.MoveMouse(0f, -1000f, 100000f);
            Engine.Run(1.5f);
            Vector3 close = Offset();
            // Asin(y / distance) gives the camera's elevation over the target. For example y = 1
            // at a distance of 1.1 gives about 65 degrees. An extreme vertical move must clamp it
            // at 65 to 71 degrees and bring it in close.
            Assert.InRange((float)System.Math.Asin(close.y / close.magnitude) * Mathf.Rad2Deg, 65f, 71f);
            Assert.InRange(close.magnitude, 0.4f, 1.6f);

            // The opposite extreme sets a low pitch. Twelve 20-degree turns then sweep it about
            // 240 degrees around him.
            SemiFunc.MoveMouse(0f, 1000f, -100000f);
            Engine.Frame();
            bool pulledIn = false;
            for (int turn = 0; turn < 12; turn++)
            {
                SemiFunc.MoveMouse(20f, 0f);
                Engine.Run(1.5f);
                Vector3 far = Offset();
                Vector3 target = GruffyManager.Current.SpectateTarget.position;
                // 6.05 gives the 6 m limit a small margin.
                Assert.True(far.magnitude <= 6.05f);
                Assert.True(far.y < 0f, "a low pitch puts it below his head");
                // The line out to 98 % of the offset must hit nothing on the Default layer, so no
                // wall lies between him and the camera.
                Assert.False(Physics.Linecast(target, target + far * 0.98f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore));
                pulledIn |= far.magnitude < 5.5f;
            }
            // At least one heading must have had a wall pull the camera under 5.5 m.
            Assert.True(pulledIn);
        }

        [Fact]
        public void NoHeroModeWithAnotherLivingPlayerOrWithHeroModeOff()
        {
            Engine.Run(3f);
            PlayerAvatar friend = PlayerAvatar.Spawn("Friend", new Vector3(2f, 0f, 0f), Quaternion.identity, false);
            // Adding a second living player to PlayerList means Gruffy is not the last one
            // standing when the player dies.
            GameDirector.instance.PlayerList.Add(friend);
            int mark = Host.Mark;
            PlayerAvatar.instance.Die();
            Engine.Run(5f);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("hero mode off"));
            Assert.False(GruffyManager.GruffyIsLastStanding());
            Assert.False(RunManager.instance.restarting);

            Host.NewLevel();
            Engine.Run(3f);
            Plugin.HeroMode.Value = false;
            PlayerAvatar.instance.Die();
            Engine.Run(1f);
            // With hero mode off, the run restarts within one second of the death.
            Assert.True(RunManager.instance.restarting);
        }

        [Fact]
        public void HeUsesARunningPointFirstElseTheNearestReachableIdleOne()
        {
            Engine.Run(3f);
            PlayerAvatar.instance.Die();
            Engine.Run(20f);
            // With no point running he must pick the Library.
            Assert.Same(Point("Extraction Library"), RoundDirector.instance.extractionPointCurrent);

            Host.NewLevel();
            Engine.Run(3f);
            // Clicking Hall starts it, so he must use Hall and leave the Library idle.
            Point("Extraction Hall").OnClick();
            PlayerAvatar.instance.Die();
            Engine.Run(20f);
            Assert.True(Point("Extraction Library").StateIs(ExtractionPoint.State.Idle));
            Assert.Same(Point("Extraction Hall"), RoundDirector.instance.extractionPointCurrent);
        }

        // Posts round the cart hold it where it stands.
        private static Vector3 PinCart()
        {
            Vector3 at = Cart.transform.position;
            // Four 0.3 × 2 × 0.3 posts stand 0.95 m out on each side, raised a metre, boxing the
            // cart in.
            foreach (Vector3 side in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                HostGame.Box("Post", LevelGenerator.Instance.transform, at + side * 0.95f + Vector3.up, new Vector3(0.3f, 2f, 0.3f), 0);
            return at;
        }

        [Fact]
        public void ACartThatWontFollowIsReHookedFiveTimesThenGivenUp()
        {
            Vector3 at = PinCart();
            Engine.Run(3f);
            // The player dies over the cart, so the head drops in.
            PlayerAvatar.instance.Teleport(new Vector3(at.x, 0f, at.z), 0f);
            int mark = Host.Mark;
            PlayerAvatar.instance.Die();
            Engine.Run(40f);
            var log = Host.LogSince(mark);
            // Exactly five snag lines must appear, then the give-up line and the fallback of
            // carrying the head. The cart must move less than 0.5 m.
            Assert.Equal(5, log.Count(l => l.Contains("[hero] Gruffy: cart is snagged")));
            Assert.Contains(log, l => l.Contains("[hero] Gruffy: gave up on the cart for now: it keeps getting stuck"));
            Assert.Contains(log, l => l.Contains("[hero] Gruffy: no cart to use: taking your head to extraction point"));
            Assert.True(Vector3.Distance(at, Cart.transform.position) < 0.5f);
        }

        [Fact]
        public void AStuckCartIsJinkedLeftAndRight()
        {
            Vector3 at = PinCart();
            Engine.Run(3f);
            GruffyBrain gruffy = GruffyManager.Current;
            // With the brain off only the carrier acts. He stands 3 m along +z from the pinned
            // cart while towing it.
            gruffy.enabled = false;
            gruffy.transform.position = new Vector3(at.x, 0f, at.z + 3f);
            GruffyCarrier carrier = gruffy.GetComponent<GruffyCarrier>();
            carrier.BeginTow(Cart);
            Engine.Run(15f);
            // Within 15 s the carrier must have tried at least five unsticks while keeping the
            // trail gap under 4.5 m.
            Assert.True(carrier.UnstickAttempts >= 5);
            Assert.True(carrier.TrailGap < 4.5f);
        }

        [Fact]
        public void ATowedCartFollowsHisTrailAroundCorners()
        {
            Engine.Run(3f);
            GruffyBrain gruffy = GruffyManager.Current;
            gruffy.enabled = false;
            GruffyCarrier carrier = gruffy.GetComponent<GruffyCarrier>();
            gruffy.transform.position = Cart.handlePoint.position + Vector3.back * 0.5f;
            // Half a metre behind the handle, with y forced to 0 so he starts on the floor.
            gruffy.transform.position = new Vector3(gruffy.transform.position.x, 0f, gruffy.transform.position.z);
            carrier.BeginTow(Cart);
            // He walks out of the truck room and round the corner into the kitchen.
            var walk = new GruffyNavigator(gruffy.transform.position);
            walk.SetDestination(new Vector3(7f, 0f, 10f), 2f);
            float longestGap = 0f;
            // At most 60 × 20 = 1200 frames. The walk moves him frame by frame and the loop stops
            // when Tick reports the walk done. The largest trail gap is recorded on each frame.
            for (int i = 0; i < 60 * 20 && !walk.Tick(1.9f, 0.4f); i++)
            {
                gruffy.transform.position = walk.Position;
                Engine.Frame();
                longestGap = Mathf.Max(longestGap, carrier.TrailGap);
            }
            Engine.Run(3f);
            Assert.Same(Cart, carrier.TowCart);
            // The cart's position one metre up must lie inside the Kitchen room, past the corner.
            Assert.True(LevelGenerator.Instance.Rooms["Kitchen"].Contains(Cart.transform.position + Vector3.up));
            // The gap must reach at least 1.5 m and never exceed 6 m: the cart trails behind him
            // and is never lost.
            Assert.InRange(longestGap, 1.5f, 6f);
        }

        [Fact]
        public void TheConfirmButtonIsPressedOnlyWhenHeIsTheLastOneStanding()
        {
            // Routes cash-out through the confirm-button patch, so an active point stays Active
            // until its button is pressed.
            ExtractionPoint.HoldCashOut = ExtractionPointPatch.Hold;
            ExtractionPoint library = Point("Extraction Library");
            library.OnClick();
            ValuableObject.Create("Gold Bar", ValuableVolume.Small, 2500, library.transform.position, LevelGenerator.Instance.transform);
            Engine.Run(3f);
            Assert.True(library.StateIs(ExtractionPoint.State.Active));
            Component button = GruffyCompat.GetConfirmButton(library);
            Assert.NotNull(button);
            // While the player lives, pressing must fail and the point must still be Active two
            // seconds later.
            Assert.False(GruffyCompat.PressConfirmButton(button));
            Engine.Run(2f);
            Assert.True(library.StateIs(ExtractionPoint.State.Active));

            int mark = Host.Mark;
            PlayerAvatar.instance.Die();
            Engine.Run(60f);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("Gruffy is the last one standing: pressed the extraction confirm button."));
            Assert.True(library.StateIs(ExtractionPoint.State.Complete));
        }

        [Fact]
        public void TheTruckIsStartedOnceAndOnlyWithEveryExtractionComplete()
        {
            RoundDirector round = RoundDirector.instance;
            // The flag says every point is done while the count says one. The truck must not start
            // until the count goes to 2, and then it must start exactly once and complete one
            // level.
            round.extractionPointsCompleted = 1;
            round.allExtractionPointsCompleted = true;
            Engine.Run(3f);
            int levels = HostGame.LevelsCompleted, mark = Host.Mark;
            PlayerAvatar.instance.Die();
            Engine.Run(45f);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("[hero] Gruffy: in the truck; giving the healer a moment"));
            Assert.DoesNotContain(Host.LogSince(mark), l => l.Contains("starting the truck"));

            round.extractionPointsCompleted = 2;
            Engine.Run(10f);
            Assert.Single(Host.LogSince(mark), l => l.Contains("every extraction is done: starting the truck."));
            Assert.Equal(levels + 1, HostGame.LevelsCompleted);
        }
    }
}
