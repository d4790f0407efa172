/*
 * Checks when and where the companion appears on the host, how he follows and keeps his distance,
 * and when he retries, gives up or is removed. Each test begins from Host.Fresh with no companion
 * yet, and the simulated clock is advanced with Engine.Run and Engine.Frame while log lines are
 * read from a mark. Timings are checked on both sides of each threshold, e.g. 1.8 s and then 2.2 s
 * around the two-second spawn delay. The last test drives GruffyNavigator on its own, without the
 * manager.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace GruffyAICompanion.Tests
{
    public class SpawnFollowTests
    {
        public SpawnFollowTests() => Host.Fresh();

        /// <summary>
        /// Null until he has spawned and again once he has been removed.
        /// </summary>
        private static GruffyBrain Gruffy => GruffyManager.Current;
        private static Vector3 PlayerPos => PlayerAvatar.instance.transform.position;

        /// <summary>
        /// Horizontal distance with height ignored, e.g. (3, 5, 4) against the origin gives 5 and
        /// not about 7.07.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            d.y = 0f;
            return d.magnitude;
        }

        [Fact]
        public void HeSpawnsTwoSecondsAfterTheLevelIsReadyBehindThePlayerFacingHim()
        {
            int mark = Host.Mark;
            Engine.Run(1.8f);
            Assert.Null(Gruffy);
            Engine.Run(0.4f);
            Assert.NotNull(Gruffy);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("Gruffy spawned at (0.00, 0.00, -3.00)."));
            // Precision 1 compares to one decimal place, so about 2.95 to 3.05 passes.
            Assert.Equal(3f, Flat(Gruffy.transform.position, PlayerPos), 1);
            Vector3 toPlayer = PlayerPos - Gruffy.transform.position;
            // Direction to the player is flattened so that height differences can't skew the
            // facing check.
            Assert.True(Vector3.Angle(Gruffy.Body.Forward, new Vector3(toPlayer.x, 0f, toPlayer.z)) < 5f);
        }

        [Fact]
        public void HeFollowsThePlayerAcrossTheLevelAndKeepsHisDistance()
        {
            Engine.Run(3f);
            PlayerAvatar.instance.WalkTo(new Vector3(0f, 0f, 20f));
            Engine.Run(8f);
            float distance = Flat(Gruffy.transform.position, PlayerPos);
            // The range requires that he keeps some space without falling far behind after 8 s.
            Assert.InRange(distance, 5f, 16f);
            Assert.True(Gruffy.transform.position.z > 4f, "he left the truck room");
        }

        [Fact]
        public void OffTheNavmeshALevelGetsThreeAttemptsFiveSecondsApart()
        {
            // The player is moved where no navmesh is near, so every spawn attempt must fail.
            PlayerAvatar.instance.Teleport(new Vector3(40f, 0f, 0f), 0f);
            int mark = Host.Mark;
            Engine.Run(1.9f);
            Assert.DoesNotContain(Host.LogSince(mark), l => l.Contains("couldn't spawn"));
            Engine.Run(0.2f);
            Assert.Single(Host.LogSince(mark), l => l.Contains("couldn't spawn (attempt 1/3): no navmesh near the player"));
            // After 2.1 s and a further 4.8 s only the first failure is logged; 0.4 s later the
            // second appears, five seconds after the first. The following 20 s must bring only the
            // third.
            Engine.Run(4.8f);
            Assert.Single(Host.LogSince(mark), l => l.Contains("couldn't spawn"));
            Engine.Run(0.4f);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("attempt 2/3"));
            Engine.Run(20f);
            Assert.Equal(3, Host.LogSince(mark).Count(l => l.Contains("couldn't spawn")));
            Assert.Null(Gruffy);
        }

        [Fact]
        public void ALobbyWithoutNavmeshIsSatOutAfterOneAttempt()
        {
            // A lobby without navmesh must log the sit-out message once and no failed attempts at
            // all.
            HostGame.LoadLevel(Level.KindLobby);
            int mark = Host.Mark;
            Engine.Run(20f);
            var log = Host.LogSince(mark);
            Assert.Single(log, l => l.Contains("Gruffy is sitting this area out (nowhere for him to walk here)."));
            Assert.DoesNotContain(log, l => l.Contains("couldn't spawn"));
            Assert.Null(Gruffy);
        }

        [Fact]
        public void SwitchedOffHeWalksOutButAVanishedWorldRemovesHimAtOnce()
        {
            Engine.Run(3f);
            // Switched off, he must still exist 1 s later and be leaving, and both he and the
            // object named "Gruffy" must be gone 5.1 s after that.
            GruffyManager.SetEnabled(false);
            Engine.Run(1f);
            Assert.NotNull(Gruffy);
            Assert.True(Gruffy.IsLeaving);
            Engine.Run(5.1f);
            Assert.Null(Gruffy);
            Assert.Null(GameObject.Find("Gruffy"));

            GruffyManager.SetEnabled(true);
            Engine.Run(2.5f);
            Assert.NotNull(Gruffy);
            // Marking the level as not generated must remove him within a single frame, without
            // walking out.
            LevelGenerator.Instance.Generated = false;
            Engine.Frame();
            Assert.Null(Gruffy);
        }

        [Fact]
        public void ANewLevelRemovesHimAndHeComesBackOnIt()
        {
            Engine.Run(3f);
            GruffyBrain before = Gruffy;
            HostGame.LoadLevel(Level.KindShop);
            Engine.Frame();
            // Unity's == reports a destroyed object as null, while Assert.Null would still see the
            // reference as set.
            Assert.True(before == null);
            Assert.Null(Gruffy);
            Engine.Run(2.5f);
            Assert.NotNull(Gruffy);
        }

        [Fact]
        public void TooCloseHeStepsAway()
        {
            Engine.Run(3f);
            Vector3 at = Gruffy.transform.position;
            PlayerAvatar.instance.Teleport(at + new Vector3(0f, 0f, 1.5f), 180f);
            Engine.Run(3f);
            // Starting 1.5 m away, he must end more than 0.55 times FollowMinDistance from the
            // player.
            Assert.True(Flat(Gruffy.transform.position, PlayerPos) > Plugin.FollowMinDistance.Value * 0.55f);
        }

        [Fact]
        public void LostOutOfSightHeWarpsBehindThePlayerButNotWhileSeen()
        {
            Engine.Run(3f);
            // 47 m away in the far hall, looking back down the corridor at him: he walks instead.
            PlayerAvatar.instance.Teleport(new Vector3(0f, 0f, 44f), 180f);
            Engine.Run(0.5f);
            // Still more than 40 m away after 0.5 s shows that he didn't warp while in view.
            Assert.True(Flat(Gruffy.transform.position, PlayerPos) > 40f);
            // Turned away, he is out of view and hops to 4 m behind the player.
            PlayerAvatar.instance.Teleport(new Vector3(0f, 0f, 44f), 0f);
            Engine.Run(0.5f);
            // A 2 to 6 m window allows for where the warp lands around 4 m behind the player.
            Assert.InRange(Flat(Gruffy.transform.position, PlayerPos), 2f, 6f);
        }

        [Fact]
        public void TheNavigatorWalksAPathAroundCornersWithoutLeavingTheMesh()
        {
            var nav = new GruffyNavigator(new Vector3(0f, 0f, -3f));
            Vector3 kitchen = LevelGenerator.Instance.Rooms["Kitchen"].transform.position;
            nav.SetDestination(new Vector3(kitchen.x, 0f, kitchen.z), 3f);
            Assert.True(nav.HasPath);
            bool arrived = false;
            // The loop is capped at 900 frames, 15 s at 60 frames a second; Tick returns true once
            // he has arrived.
            for (int i = 0; i < 60 * 15 && !arrived; i++)
            {
                arrived = nav.Tick(3f, 0.4f);
                // Every frame the position must sample within 0.05 units of the navmesh, over all
                // area types.
                Assert.True(NavMesh.SamplePosition(nav.Position, out _, 0.05f, new NavMeshQueryFilter { areaMask = ~0 }),
                    $"left the mesh at {nav.Position}");
                Engine.Frame();
            }
            Assert.True(arrived);
            Assert.True(Flat(nav.Position, kitchen) < 1f);
        }
    }
}
