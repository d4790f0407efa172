/*
 * Drives Gruffy through encounters with monsters: fleeing from set-off monsters, hiding, smashing
 * gnomes, taking hits, dying and being revived from his death head. Tests spawn monsters through
 * EnemyDirector, step time with Engine.Run or Engine.Frame, and read outcomes from the log lines
 * after a Host.Mark. Private GruffyBrain fields are read by reflection where the log says nothing.
 * Helpers re-place a monster or an attack box relative to him on every frame, since he keeps
 * moving.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace GruffyAICompanion.Tests
{
    public class MonsterTests
    {
        public MonsterTests() => Host.Fresh();

        /// <summary>
        /// Evaluated on each access, so it always follows GruffyManager.Current rather than holding
        /// an earlier brain.
        /// </summary>
        private static GruffyBrain Gruffy => GruffyManager.Current;
        private static Vector3 Feet => Gruffy.transform.position;

        /// <summary>
        /// Reads the private health field by reflection; the cast throws if that field is not an
        /// int.
        /// </summary>
        private static int Health =>
            (int)typeof(GruffyBrain).GetField("health", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Gruffy);

        /// <summary>
        /// Any flee logged since the mark counts, whichever monster caused it.
        /// </summary>
        private static bool Fled(int mark) => Host.LogSince(mark).Any(l => l.Contains("Gruffy: running from"));

        // A monster that stays where it is and never notices him (so never hunts him), in the given state.
        private static Enemy Standing(string kind, Vector3 at, string kindState = null)
        {
            // kindState is passed to the spawn so a test can start the monster in one of its own
            // states, such as ChaseNavmesh for a duck.
            Enemy enemy = EnemyDirector.instance.Spawn(kind, at, kindState).Enemy;
            enemy.CurrentState = EnemyState.None;
            enemy.HasStateInvestigate = false;
            return enemy;
        }

        // Runs frames with the attack box kept on him.
        private static void RunUnder(HurtCollider hurt, float seconds)
        {
            // Steps one frame at a time so the box can be re-placed before each frame; a null box
            // just runs the frames.
            for (float t = 0f; t < seconds; t += Engine.FrameTime)
            {
                // The 0.9 upward offset matches the one AttackOnHim uses.
                if (hurt != null) hurt.transform.position = Feet + Vector3.up * 0.9f;
                Engine.Frame();
            }
        }

        // The player stands well away, so attacks on him don't reach the player.
        // The player out of the way, and a monster standing far off whose attack boxes the tests put on him.
        private static Enemy FarMonsterWithThePlayerAway()
        {
            PlayerAvatar.instance.Teleport(new Vector3(0f, 0f, 25f), 0f);
            return Standing("plain", new Vector3(-10f, 0f, 12f));
        }

        // An attack box of the monster's, on him.
        private static HurtCollider AttackOnHim(Enemy host, int damage, bool kill = false)
        {
            // A 1 by 1.8 by 1 trigger box on the Enemy layer, centred 0.9 above his feet.
            var hurt = HostGame.Box("Test Attack", null, Feet + Vector3.up * 0.9f, new Vector3(1f, 1.8f, 1f),
                LayerMask.NameToLayer("Enemy"), trigger: true).AddComponent<HurtCollider>();
            hurt.playerLogic = true;
            hurt.playerDamage = damage;
            hurt.playerKill = kill;
            // enemyHost ties the box to the monster.
            hurt.enemyHost = host;
            return hurt;
        }

        [Fact]
        public void AChasingMonsterSendsHimRunningAwayFromIt()
        {
            Engine.Run(6f);
            Vector3 start = Feet;
            // A monster already chasing, 6 m off, so he should start fleeing within half a second.
            Enemy monster = EnemyDirector.instance.Spawn("plain", start + new Vector3(0f, 0f, 6f), "Chase").Enemy;
            int mark = Host.Mark;
            Engine.Run(0.5f);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("Gruffy: running from the Plain"));
            // fleeGoal is private and is read through reflection.
            var goal = (Vector3)typeof(GruffyBrain).GetField("fleeGoal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Gruffy);
            Vector3 threat = monster.transform.position;
            // The goal is farther from the monster than the spot he fled from, so he ran away from
            // it.
            Assert.True(Vector3.Distance(goal, threat) > Vector3.Distance(start, threat));
        }

        [Fact]
        public void WithFleeingOffHeStays()
        {
            // With fleeing off, even a chasing monster 8 m away draws no flee over three seconds.
            Plugin.FleeFromEnemies.Value = false;
            Engine.Run(6f);
            EnemyDirector.instance.Spawn("plain", Feet + new Vector3(0f, 0f, 8f), "Chase");
            int mark = Host.Mark;
            Engine.Run(3f);
            Assert.False(Fled(mark));
        }

        [Fact]
        public void AGnomeNearbyIsStunnedHoistedAndSlammedUntilItDies()
        {
            Engine.Run(3f);
            Enemy gnome = EnemyDirector.instance.Spawn("gnome", Feet + new Vector3(0f, 0f, 8f)).Enemy;
            int mark = Host.Mark;
            // 25 seconds covers the approach and the repeated slams until the gnome dies.
            Engine.Run(25f);
            var log = Host.LogSince(mark);
            Assert.Contains(log, l => l.Contains("Gruffy: going after a gnome 8m away."));
            Assert.Contains(log, l => l.Contains("Gruffy: smashed a gnome ("));
            Assert.True(gnome.Health.dead);
        }

        [Fact]
        public void AttacksTakeHimDownAndHisCashedOutHeadRevivesHimAtHalfHealth()
        {
            // Fleeing is off so he stands and takes the hits.
            Plugin.FleeFromEnemies.Value = false;
            Engine.Run(3f);
            Enemy monster = EnemyDirector.instance.Spawn("plain", Feet + new Vector3(0f, 0f, 2f)).Enemy;
            int mark = Host.Mark;
            // Up to 40 one-second steps, stopping early once he dies.
            for (int i = 0; i < 40 && !Host.LogSince(mark).Any(l => l.Contains("Gruffy died.")); i++) Engine.Run(1f);
            var log = Host.LogSince(mark);
            // A 30-damage hit costs him 22, so hits are scaled before they reach his 100 health.
            Assert.Contains(log, l => l.Contains("hit Gruffy (30 damage"));
            Assert.Contains(log, l => l.Contains("Gruffy took 22 damage (78/100 left)."));
            Assert.Contains(log, l => l.Contains("Gruffy died."));
            // The monster is killed so it plays no part in the revive.
            monster.Health.Hurt(1000);

            Engine.Run(1f);
            PlayerDeathHead head = Object.FindObjectsOfType<PlayerDeathHead>().Single(h => h.name == "Gruffy Death Head");
            Assert.True(head.triggered);
            ExtractionPoint library = Object.FindObjectsOfType<ExtractionPoint>().First(p => p.name == "Extraction Library");
            // The head is placed at the extraction point, the point is activated, and a 2500
            // valuable is added beside it. After eight seconds he is back with 50, half of 100.
            head.physGrabObject.Teleport(library.transform.position + Vector3.up * 0.5f, Quaternion.identity);
            library.OnClick();
            ValuableObject.Create("Gold Bar", ValuableVolume.Small, 2500, library.transform.position + Vector3.right, LevelGenerator.Instance.transform);
            Engine.Run(8f);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("Gruffy was revived."));
            Assert.True(Gruffy.IsAlive);
            Assert.Equal(50, Health);
        }

        [Fact]
        public void CalmMonstersAreLeftBeButSetOffOnesAreFled()
        {
            Engine.Run(6f);
            Enemy duck = Standing("duck", Feet + new Vector3(0f, 0f, 5f));
            Enemy gnome = Standing("gnome", Feet + new Vector3(2f, 0f, 5f));
            // The gnome is deactivated, so only the calm, standing duck is near him and no flee
            // follows.
            gnome.gameObject.SetActive(false);
            int mark = Host.Mark;
            Engine.Run(2f);
            Assert.False(Fled(mark));

            // Switching the duck to ChaseNavmesh sets it off, and he flees.
            duck.GetComponent<EnemyDuck>().currentState = EnemyDuck.State.ChaseNavmesh;
            Engine.Run(2f);
            Assert.True(Fled(mark));

            // A gnome is only calm while he smashes gnomes.
            Host.NewLevel();
            Engine.Run(6f);
            // With smashing off, a standing gnome is no longer calm and sends him running.
            Plugin.SmashGnomes.Value = false;
            Standing("gnome", Feet + new Vector3(0f, 0f, 5f));
            mark = Host.Mark;
            Engine.Run(2f);
            Assert.True(Fled(mark));
        }

        // Keeps the standing monster at the offset from him and watches for a flee over the next half second.
        private static bool FleesFrom(Enemy monster, Vector3 offset)
        {
            int mark = Host.Mark;
            for (float t = 0f; t < 0.5f; t += Engine.FrameTime)
            {
                // The monster is moved to the offset every frame, so his own movement doesn't
                // change the distance.
                monster.transform.position = Feet + offset + Vector3.up * 0.9f;
                Engine.Frame();
            }
            return Fled(mark);
        }

        [Fact]
        public void TheTriggerReachIsTheSettingButShorterInHeroModeAndWhenBrave()
        {
            // With the reach set to 6, a duck 8 m away is outside it and one 5 m away is inside.
            Plugin.FleeTriggerDistance.Value = 6f;
            Engine.Run(6f);
            Enemy duck = Standing("duck", new Vector3(-10f, 0f, 12f), "ChaseNavmesh");
            Assert.False(FleesFrom(duck, new Vector3(0f, 0f, 8f)));
            Assert.True(FleesFrom(duck, new Vector3(0f, 0f, 5f)));

            // Last standing he only runs within 70% of the setting; then panic makes him brave.
            Host.NewLevel();
            Engine.Run(6f);
            // With the player dead he is last standing, so his reach is 70% of 6, which is 4.2: 5
            // m stays out and 3.5 m is in.
            PlayerAvatar.instance.Die();
            Engine.Run(0.5f);
            duck = Standing("duck", new Vector3(-10f, 0f, 12f), "ChaseNavmesh");
            Assert.False(FleesFrom(duck, new Vector3(0f, 0f, 5f)));
            int mark = Host.Mark;
            Assert.True(FleesFrom(duck, new Vector3(0f, 0f, 3.5f)));
            // It keeps at his heels: panic builds while it does.
            for (float t = 0f; t < 7f; t += Engine.FrameTime)
            {
                // The duck is held 3.5 m from him for seven seconds so panic builds.
                duck.transform.position = Feet + new Vector3(0f, 0.9f, 3.5f);
                Engine.Frame();
            }
            Assert.Contains(Host.LogSince(mark), l => l.Contains("[hero] Gruffy: got brave; back to work"));
            // Once brave, the same 3.5 m no longer sends him running.
            Assert.False(FleesFrom(duck, new Vector3(0f, 0f, 3.5f)));
        }

        [Fact]
        public void ASetOffMonsterThatIsntCloseSendsHimToHide()
        {
            // Moves the player to 6, 0, 10, turned 90 degrees.
            PlayerAvatar.instance.Teleport(new Vector3(6f, 0f, 10f), 90f);
            Engine.Run(6f);
            Enemy duck = Standing("duck", new Vector3(-10f, 0f, 12f), "ChaseNavmesh");
            int mark = Host.Mark;
            // The duck is set off and placed 8 m from him, toward the point -1, 0, 10, then left
            // there while he moves. He loses it and goes to hide instead of running.
            duck.transform.position = Feet + (new Vector3(-1f, 0f, 10f) - Feet).normalized * 8f + Vector3.up * 0.9f;
            Engine.Run(10f);
            var log = Host.LogSince(mark);
            Assert.Contains(log, l => l.Contains("Gruffy: lost the Duck for now; going to hide"));
            Assert.Contains(log, l => l.Contains("Gruffy: hiding"));
        }

        [Fact]
        public void HitsAreScaledWithAtLeastOneAndFollowedByInvulnerability()
        {
            Engine.Run(6f);
            Enemy host = FarMonsterWithThePlayerAway();
            Plugin.FleeFromEnemies.Value = false;
            int mark = Host.Mark;
            // A 1-damage hit still costs at least 1. One entry after 1.3 s shows the box kept on
            // him hurt him only once, and the second hit lands only after the invulnerable spell,
            // taking him from 99 to 98.
            HurtCollider hurt = AttackOnHim(host, 1);
            RunUnder(hurt, 1.3f);
            Assert.Single(Host.LogSince(mark), l => l.Contains("Gruffy took 1 damage (99/100 left)."));
            RunUnder(hurt, 1.5f);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("Gruffy took 1 damage (98/100 left)."));
            Object.Destroy(hurt.gameObject);

            // With GruffyCanDie off, a 500-damage kill hit leaves him alive.
            Plugin.GruffyCanDie.Value = false;
            hurt = AttackOnHim(host, 500, kill: true);
            RunUnder(hurt, 2f);
            Assert.True(Gruffy.IsAlive);
            // Turned back on, the kill takes all of his remaining 98.
            Plugin.GruffyCanDie.Value = true;
            RunUnder(hurt, 1f);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("instant kill"));
            Assert.Contains(Host.LogSince(mark), l => l.Contains("Gruffy took 98 damage (0/100 left)."));
            Assert.False(Gruffy.IsAlive);
        }

        [Fact]
        public void HeCantBeHurtInHisFirstFiveSeconds()
        {
            Engine.Run(2.2f);
            Enemy host = FarMonsterWithThePlayerAway();
            int mark = Host.Mark;
            // The box is on him from 2.2 s; no hit lands in the next four seconds, but one does
            // within the two after.
            HurtCollider hurt = AttackOnHim(host, 30);
            RunUnder(hurt, 4f);
            Assert.DoesNotContain(Host.LogSince(mark), l => l.Contains("Gruffy took"));
            RunUnder(hurt, 2f);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("Gruffy took"));
        }

        [Fact]
        public void AfterEveryExtractionHisHeadInTheTruckRevivesHimAtFullHealthAfterTwoSeconds()
        {
            Engine.Run(6f);
            Enemy host = FarMonsterWithThePlayerAway();
            Plugin.FleeFromEnemies.Value = false;
            // A kill hit with fleeing off, so he dies where he stands.
            HurtCollider hurt = AttackOnHim(host, 100, kill: true);
            RunUnder(hurt, 2f);
            Assert.False(Gruffy.IsAlive);
            // The box is switched off so it can't take him down again once he is revived.
            hurt.gameObject.SetActive(false);
            PlayerDeathHead head = Object.FindObjectsOfType<PlayerDeathHead>().Single(h => h.name == "Gruffy Death Head");
            // The head is moved to 2, 0.5, -4; three seconds there alone doesn't revive him.
            head.physGrabObject.Teleport(new Vector3(2f, 0.5f, -4f), Quaternion.identity);
            Engine.Run(3f);
            Assert.False(Gruffy.IsAlive);
            // Revival waits until every extraction is complete. At 1.8 s he is still down; by 2.3
            // s he is back at the full 100.
            RoundDirector.instance.extractionPointsCompleted = 2;
            RoundDirector.instance.allExtractionPointsCompleted = true;
            Engine.Run(1.8f);
            Assert.False(Gruffy.IsAlive);
            Engine.Run(0.5f);
            Assert.True(Gruffy.IsAlive);
            Assert.Equal(100, Health);
        }
    }
}
