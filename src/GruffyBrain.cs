using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace GruffyAICompanion
{
    // Gruffy's decision making and body. He follows the player, goes after valuables he
    // noticed, runs from or hides from monsters, tows carts, takes on gnomes and, once he is
    // the last one standing, hauls heads and loot to the extraction point and ends the level.
    internal class GruffyBrain : MonoBehaviour
    {
        /// <summary>
        /// Every size name, used for hero deliveries where the size setting does not apply. Sizes
        /// are matched by whole names of this comma list.
        /// </summary>
        private const string AllSizes = "Tiny,Small,Medium,Big,Wide,Tall,VeryTall";

        /// <summary>
        /// Cart being towed while in State.Tow; StartTow sets it and UpdateTow checks each frame
        /// that it still exists and is still the cart the carrier has hooked.
        /// </summary>
        private PhysGrabCart towTarget;

        // All the carts the level has.
        private readonly List<PhysGrabCart> allCarts = new List<PhysGrabCart>();

        // A cart he gave up towing; it's left alone for a while.
        private PhysGrabCart towSkipCart;
        /// <summary>
        /// Time.time until which towSkipCart is ignored; GiveUpOnCart sets it 60 seconds ahead, and
        /// FindLootCart, IsStuckCart and PickHeroCart compare against it.
        /// </summary>
        private float towSkipUntil;

        /// <summary>
        /// How many times he has walked back and re-hooked the current cart; UpdateTow gives up on
        /// the cart once this reaches 5.
        /// </summary>
        private int towRehooks;
        /// <summary>
        /// Goal he walks to while towing: a point 2 m past the extraction centre on the side away
        /// from the cart, so that pulling toward it drags the cart across the centre.
        /// </summary>
        private Vector3 towExit;
        /// <summary>
        /// Once the cart is within 4 m of the centre the exit point stops being recomputed, so the
        /// goal doesn't swing around as the cart passes over the centre; it unlocks again if the
        /// cart drifts beyond 6 m.
        /// </summary>
        private bool towExitLocked;
        /// <summary>
        /// Seconds the cart has sat within 0.9 m of the centre inside the extraction volume; after
        /// 0.4 s UpdateTow lets go of it.
        /// </summary>
        private float towSettleTimer;
        /// <summary>
        /// Start of the current tow, for the 150-second limit on the whole job that rehooks can't
        /// reset.
        /// </summary>
        private float towStartedAt;
        /// <summary>
        /// Seconds he has stood still waiting for a trailing cart to catch up; 2 s of waiting makes
        /// him unhook and re-hook.
        /// </summary>
        private float towWaitTimer;

        /// <summary>
        /// Each value has exactly one handler in Tick's switch; Follow hands over to UpdateHero in
        /// hero mode.
        /// </summary>
        private enum State { Follow, Seek, Carry, Flee, Cower, Hide, OpenContainer, Scout, Tow, PressConfirm, SmashGnome }
        /// <summary>
        /// Where a carried object goes. Only CartOrPlayer uses the configured size filter; every
        /// other delivery accepts AllSizes.
        /// </summary>
        private enum Delivery { CartOrPlayer, Extraction, Truck, HoldInZone, HeroCart }

        /// <summary>
        /// Set once by Leave; from then on Tick only counts leaveTimer down and destroys the
        /// object.
        /// </summary>
        private bool leaving;
        /// <summary>
        /// Starts at 6 s for the goodbye line, or 0 when he is already dead so he goes at once.
        /// </summary>
        private float leaveTimer;

        /// <summary>
        /// Limits Tick exceptions to one log entry every 5 seconds so a repeating error doesn't
        /// flood the log each frame.
        /// </summary>
        private float errorLogCooldown;

        private State state = State.Follow;
        /// <summary>
        /// Seconds spent in the current state; SetState zeroes it and most handlers use it for
        /// give-up timeouts.
        /// </summary>
        private float stateTimer;
        /// <summary>
        /// Countdown to the next Wander decision; UpdateFollow also resets it to 2–5 s whenever he
        /// has to chase the player.
        /// </summary>
        private float idleTimer = 2f;
        /// <summary>
        /// Cycles over 3–7 s while he watches the player; during the window where it is between 1.8
        /// and 3 he glances toward lookYaw instead.
        /// </summary>
        private float lookAroundTimer = 3f;
        /// <summary>
        /// Period of the valuable scans (1 s in Follow and hero mode); a finished delivery sets it
        /// to 1.5 s for a short pause.
        /// </summary>
        private float scanTimer = 3f;
        private GruffyBody body;
        private GruffyVoice voice;
        private GruffyCarrier carrier;
        private GruffyNavigator nav;
        private bool initialized;

        /// <summary>
        /// Current hit points, set from GruffyMaxHealth at spawn and on revive; TakeDamage
        /// subtracts from it and Die sets it to 0.
        /// </summary>
        private int health;
        private bool dead;
        /// <summary>
        /// The head left behind while dead; TickDead moves him with it, and Revive destroys it and
        /// stands him up where it lies.
        /// </summary>
        private GruffyHead head;
        /// <summary>
        /// Seconds the head must stay in the truck after all extractions before he revives; reset
        /// to 2 whenever that condition breaks.
        /// </summary>
        private float truckReviveTimer;

        /// <summary>
        /// Last door that blocked a grab; when a different one blocks, the attempt count starts
        /// again from zero.
        /// </summary>
        private PhysGrabHinge lastHinge;
        /// <summary>
        /// Door pulls on the current blocker; at 4 the blocker is no longer pulled and UpdateSeek
        /// gives up if the target is within 4 m.
        /// </summary>
        private int hingeAttempts;
        /// <summary>
        /// Pause after a door or lid pull so the hinge can swing before he moves or acts again;
        /// used by Seek and OpenContainer only, and SetState clears it elsewhere.
        /// </summary>
        private float hingeWaitTimer;
        /// <summary>
        /// Seconds the navigator has reported a failed, stuck or partial path; at 5 s
        /// HandleUnreachable hops him closer to the destination.
        /// </summary>
        private float unreachableTimer;
        /// <summary>
        /// While positive, monsters that aren't hunting him only count as threats inside 3 m; set
        /// after panic wears off or he leaves a hiding spot.
        /// </summary>
        private float braveTimer;
        /// <summary>
        /// Time spent fleeing or cowering with nothing hunting him; past 10 s (5 s in hero mode) he
        /// calms down and goes back to work.
        /// </summary>
        private float panicTime;
        /// <summary>
        /// Last hero status text logged; HeroStatus skips repeats so per-frame calls log only
        /// changes.
        /// </summary>
        private string lastHeroStatus;

        /// <summary>
        /// Random glance direction chosen when lookAroundTimer runs out, up to 100 degrees either
        /// side of the player.
        /// </summary>
        private float lookYaw;

        /// <summary>
        /// Object he is walking toward in State.Seek; SetState clears it on any other state.
        /// </summary>
        private PhysGrabObject seekGrab;
        /// <summary>
        /// Valuable behind seekGrab, or null when the target is a death head; that choice decides
        /// which checks and give-up times apply.
        /// </summary>
        private ValuableObject seekValuable;
        private Delivery delivery = Delivery.CartOrPlayer;
        /// <summary>
        /// Seconds the held object has stayed steady above the drop point; DeliverTo releases after
        /// 0.25 s.
        /// </summary>
        private float releaseHoldTimer;
        /// <summary>
        /// Makes the fragile-carry line play at most once per carry.
        /// </summary>
        private bool fragileLineSaid;
        /// <summary>
        /// Seconds the held object has been more than 3 m from where it should be; 2.5 s of that
        /// drops it.
        /// </summary>
        private float lostGripTimer;

        /// <summary>
        /// Cached nearest cart to the player, rescanned every 2 s by FindCart.
        /// </summary>
        private PhysGrabCart cart;
        private float cartRefreshTimer;
        /// <summary>
        /// Extraction point hero mode is working on; UpdateHero picks it each frame and UpdateTow,
        /// UpdateCarry and UpdatePressConfirm read it.
        /// </summary>
        private ExtractionPoint heroExtraction;

        /// <summary>
        /// Button found by GruffyCompat for the current extraction point; UpdatePressConfirm walks
        /// to it and presses it.
        /// </summary>
        private Component confirmButton;
        /// <summary>
        /// After any press attempt or timeout, blocks another PressConfirm for 4 seconds so hero
        /// mode can hold a head meanwhile.
        /// </summary>
        private float confirmCooldown;
        /// <summary>
        /// Rescue line flag; it stays false until the voice actually spoke, so UpdateHero keeps
        /// trying, and it is cleared when the player comes back.
        /// </summary>
        private bool rescueLineSaid;
        /// <summary>
        /// Set when a hero scan found no work; lets UpdateHero explore every frame instead of only
        /// on scan frames.
        /// </summary>
        private bool heroNothingKnown;

        /// <summary>
        /// ScanThreats runs every 0.25 s, not every frame.
        /// </summary>
        private float threatScanTimer;
        /// <summary>
        /// True while a threat is close enough to flee from; cleared only after 2.5 s without one.
        /// </summary>
        private bool threatActive;
        /// <summary>
        /// Centre of the nearest qualifying threat, or where the last hit came from; the flee and
        /// hide searches score spots against it.
        /// </summary>
        private Vector3 threatPosition;
        /// <summary>
        /// Time since the last scan that found a threat, counted in 0.25 s steps.
        /// </summary>
        private float threatClearTimer;

        /// <summary>
        /// A chasing monster is within 7 m of the player; only drives the warning line.
        /// </summary>
        private bool playerThreatened;
        /// <summary>
        /// A dangerous monster is within 22 m but not close or alarming enough to flee from; only
        /// drives the uneasy line.
        /// </summary>
        private bool sensedHauntedEnemy;
        /// <summary>
        /// Current run or hide goal; UpdateFlee keeps steering to it and BeginTuck swaps in the
        /// tuck spot.
        /// </summary>
        private Vector3 fleeGoal;
        private float idleChatterAt;
        /// <summary>
        /// Extraction count last seen, so only new completions trigger the extraction line;
        /// Initialize seeds it from the round state.
        /// </summary>
        private int lastExtractions;
        private bool missionDone;
        /// <summary>
        /// Player's disabled flag from the last frame; Commentary compares against it to catch
        /// death and revival once each.
        /// </summary>
        private bool playerWasDead;
        /// <summary>
        /// Remembers whether he was in hero mode when the player died, so the revived line plays
        /// only if he did the rescue work.
        /// </summary>
        private bool gruffyCarrying;

        /// <summary>
        /// Object instance id to the Time.time until which it is ignored; Blacklist overwrites any
        /// earlier entry.
        /// </summary>
        private readonly Dictionary<int, float> blacklist = new Dictionary<int, float>();
        private Vector3 lastSpottedAt;
        /// <summary>
        /// Starts at -100 so every "seen recently" check is false until a monster actually spots
        /// him.
        /// </summary>
        private float lastSpottedTime = -100f;

        /// <summary>
        /// Rebuilt by each ScanThreats: true when a monster marked in huntedBy within the last 4 s
        /// is within sight range.
        /// </summary>
        private bool beingHunted;
        private string threatName;
        /// <summary>
        /// Throttles hide-spot searches during a run to one every 0.75 s.
        /// </summary>
        private float hideSearchTimer;
        /// <summary>
        /// Time before which EnterFlee and UpdateFlee won't try to hide again, set after a hiding
        /// attempt fails.
        /// </summary>
        private float hideRetryAt;
        /// <summary>
        /// Seconds spent squeezing into a tuck spot; after 2.5 s he settles wherever he is.
        /// </summary>
        private float tuckTimer;
        /// <summary>
        /// A deliberate dive while fleeing; while positive, tumbling doesn't slow him down.
        /// </summary>
        private float diveTimer;
        /// <summary>
        /// Damage from any source is ignored until this time; TakeDamage sets it 1.5 s ahead.
        /// </summary>
        private float invulnerableUntil;

        /// <summary>
        /// Door of the container chosen as hiding spot, or null when hiding in the open;
        /// FindHidingSpot sets it.
        /// </summary>
        private PhysGrabHinge hideDoor;
        /// <summary>
        /// Pause after pulling a hiding door open before he starts to tuck in.
        /// </summary>
        private float doorWait;
        /// <summary>
        /// Distance from his eye to the nearest enemy not known to be calm, rebuilt by each
        /// ScanThreats; MaxValue when there is none.
        /// </summary>
        private float nearestEnemyDistance = float.MaxValue;

        /// <summary>
        /// Delay before the greeting; Commentary does nothing else until it has run out.
        /// </summary>
        private float greetTimer = 1.2f;

        /// <summary>
        /// Index into MetaManager's colour list chosen by PickColor, or -1 when no colour was
        /// picked.
        /// </summary>
        private int colorIndex = -1;

        /// <summary>
        /// Reused by DeadHeads on each call and read by NearestHead, so NearestHead sees whatever
        /// DeadHeads last collected.
        /// </summary>
        private readonly List<PlayerDeathHead> deadHeads = new List<PlayerDeathHead>();

        /// <summary>
        /// Global gap between new notices by different monsters, 1.5 s.
        /// </summary>
        private float noticeCooldown;
        private float hurtScanTimer;
        private float hurtCooldown;
        private EnemyGnome gnomeTarget;
        /// <summary>
        /// 0 = close in and grab, 1 = hold it up at the hoist point, 2 = pause after a slam before
        /// the next grab.
        /// </summary>
        private int gnomePhase;
        private float gnomeTimer;
        /// <summary>
        /// Slams landed on the current gnome; 6 without a kill makes him give up.
        /// </summary>
        private int gnomeSlams;
        private float gnomeScanTimer;
        private const float GnomeRange = 12f;
        /// <summary>
        /// Room for 64 overlaps; ConsiderContainers sees at most that many hinge colliders.
        /// </summary>
        private readonly Collider[] hingeBuffer = new Collider[64];
        /// <summary>
        /// Several colliders can belong to one hinge; this keeps each hinge to a single evaluation
        /// per search.
        /// </summary>
        private readonly HashSet<PhysGrabHinge> hingesTried = new HashSet<PhysGrabHinge>();

        // Gnomes he's given up on lately, with when he may try them again.
        private readonly Dictionary<EnemyGnome, float> gnomeSkipUntil = new Dictionary<EnemyGnome, float>();

        private PhysGrabCart heroCart;
        /// <summary>
        /// Keeps heroCart for 2 s between re-picks unless it becomes a skipped cart.
        /// </summary>
        private float heroCartTimer;
        private float cartListTimer;
        /// <summary>
        /// Seconds since all extractions finished; after 150 s he stops fetching heads to the truck
        /// and just goes there.
        /// </summary>
        private float truckPhaseTimer;
        /// <summary>
        /// Seconds spent at the truck; the level ends only after 6 s.
        /// </summary>
        private float truckWaitTimer;
        /// <summary>
        /// Set once TryEndLevel reports success so the truck is only started once.
        /// </summary>
        private bool levelEndSent;
        private LevelPoint scoutPoint; // where the detour is stopping to look around
        /// <summary>
        /// True during the 2.5 s spin at a scout point; Tick then takes the yaw from scoutLookYaw.
        /// </summary>
        private bool scoutLooking;
        private float scoutLookTimer;
        private float scoutLookStartYaw;
        private float scoutLookYaw;

        /// <summary>
        /// Countdown between scout attempts, re-rolled to 3–7 s by ScoutDue.
        /// </summary>
        private float scoutCooldown = 3f;
        private const float LookAroundTime = 2.5f; // seconds he looks around after a detour
        /// <summary>
        /// Instance ids of valuables PerceptionTick has seen; together with the game's discovered
        /// flag it decides what FindValuable may pick.
        /// </summary>
        private readonly HashSet<int> seenValuables = new HashSet<int>();
        private float perceptionTimer;
        /// <summary>
        /// Position in the valuable list where PerceptionTick continues next time, so the whole
        /// list is covered over several ticks.
        /// </summary>
        private int perceptionCursor;
        private const float SightRange = 16f;
        private const float SightHalfAngle = 75f;
        /// <summary>
        /// Room key to the time it was searched or found unreachable; PickRoomToSearch skips
        /// entries younger than 240 s.
        /// </summary>
        private readonly Dictionary<int, float> searchedRooms = new Dictionary<int, float>();
        /// <summary>
        /// Player health last frame, -1 when unknown, so the first reading never counts as damage.
        /// </summary>
        private int lastPlayerHealth = -1;

        /// <summary>
        /// Hinges already opened or chosen, by instance id; TryStartSearch never picks them again
        /// in this level.
        /// </summary>
        private readonly HashSet<int> searchedHinges = new HashSet<int>();
        /// <summary>
        /// Countdown between cupboard searches, re-rolled to 10–20 s after each check; UpdateScout
        /// zeroes it to force a search after a look-around.
        /// </summary>
        private float curiosityTimer = 12f;

        /// <summary>
        /// Snapshot of huntedBy's keys so HuntTick can remove entries while looping.
        /// </summary>
        private readonly List<Enemy> huntKeys = new List<Enemy>();

        // Monsters that noticed Gruffy (time of the notice).
        private readonly Dictionary<Enemy, float> huntedBy = new Dictionary<Enemy, float>();

        /// <summary>
        /// Per-monster time before body contact may hurt him again, 1.6 s after each hit.
        /// </summary>
        private readonly Dictionary<Enemy, float> enemyAttackCooldown = new Dictionary<Enemy, float>();
        /// <summary>
        /// Highest player damage found on a monster's hurt colliders, worked out once per monster.
        /// </summary>
        private readonly Dictionary<Enemy, int> enemyDamageCache = new Dictionary<Enemy, int>();
        /// <summary>
        /// Cache of which special monster script each enemy carries, filled on first sight by
        /// DangerNow.
        /// </summary>
        private readonly Dictionary<Enemy, MonsterKind> monsterKinds = new Dictionary<Enemy, MonsterKind>();
        /// <summary>
        /// Last calm/set-off verdict per monster, so DangerNow logs only when it changes.
        /// </summary>
        private readonly Dictionary<Enemy, bool> lastCalm = new Dictionary<Enemy, bool>();

        /// <summary>
        /// Horizontal push velocity after a hit, applied by ApplyKnockback while knockTimer is
        /// positive.
        /// </summary>
        private Vector3 knockVelocity;
        private float knockTimer;
        private PhysGrabHinge searchHinge;
        private Vector3? hideTuck;
        private bool hideLow;
        private bool tucking;
        /// <summary>
        /// Set while running to a hiding spot; UpdateFlee then hands control to UpdateRunToHide.
        /// </summary>
        private bool goingToHide;
        /// <summary>
        /// Seconds with no dangerous monster within 14 m while hiding; 4 s of quiet ends the
        /// hiding.
        /// </summary>
        private float hideClearTimer;
        /// <summary>
        /// Time of spawn; damage checks are off for SpawnGrace seconds after it.
        /// </summary>
        private float spawnTime;
        private const float SpawnGrace = 5f;
        /// <summary>
        /// Time of the last damage taken; recent hits make fleeing skip hiding and make hiding end.
        /// </summary>
        private float lastHurtTime = -100f;

        /// <summary>
        /// Shared by ShoveDoorsInTheWay, TryStartSearch and BodyContactCheck; each use reads only
        /// the count returned by its own query.
        /// </summary>
        private readonly Collider[] overlapBuffer = new Collider[16];
        /// <summary>
        /// Shared by FindBlocker and ClearLine; Physics.RaycastNonAlloc fills it in no particular
        /// order and at most 16 hits are seen.
        /// </summary>
        private readonly RaycastHit[] rayBuffer = new RaycastHit[16];

        /// <summary>
        /// One cached lookup per enemy: each field holds that script if the enemy's hierarchy has
        /// it. DangerNow checks them in a fixed order, Gnome first.
        /// </summary>
        private class MonsterKind
        {
            internal EnemyDuck Duck;
            internal EnemyTricycle Bella;
            internal EnemyElsa Elsa;
            internal EnemyBirthdayBoy BirthdayBoy;
            internal EnemyHeartHugger HeartHugger;
            internal EnemyGnome Gnome;
        }

        /// <summary>
        /// Ends a tow and marks the cart as skipped for 60 s, so FindLootCart won't pick it again
        /// right away and IsStuckCart treats its loot as something to carry by hand.
        /// </summary>
        private void GiveUpOnCart(string why)
        {
            HeroStatus("gave up on the cart for now: " + why);
            towSkipCart = towTarget;
            towSkipUntil = Time.time + 60f;
            // StopTow is called before SetState here, and SetState calls it again for any state
            // other than Tow.
            carrier.StopTow(false);
            SetState(State.Follow);
        }

        /// <summary>
        /// Reports whether a cart holds loot. With an inCart volume it checks colliders in that
        /// box: any valuable on the grabbable layer or any triggered death head counts. Without one
        /// it falls back to the cart's own item and haul counters.
        /// </summary>
        private static bool CartHasLoot(PhysGrabCart target)
        {
            if (target == null)
            {
                return false;
            }
            if (target.inCart == null)
            {
                return target.itemsInCartCount > 0 || target.haulCurrent > 0;
            }
            int grabbableLayer = LayerMask.NameToLayer("PhysGrabObject");
            // The box uses the inCart transform's scale as its full size, hence the half extents.
            foreach (Collider overlap in Physics.OverlapBox(target.inCart.position, target.inCart.localScale / 2f,
                         target.inCart.rotation))
            {
                if (overlap.gameObject.layer == grabbableLayer && overlap.GetComponentInParent<ValuableObject>() != null)
                {
                    return true;
                }
                PlayerDeathHead head = overlap.GetComponentInParent<PlayerDeathHead>();
                if (head != null && head.triggered)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only when the cart's room check says it is inside an extraction point; a null cart
        /// or a missing room check counts as outside.
        /// </summary>
        private static bool CartInExtraction(PhysGrabCart target)
        {
            RoomVolumeCheck room = target != null && target.physGrabObject != null
                ? target.physGrabObject.roomVolumeCheck
                : null;
            return room != null && room.inExtractionPoint;
        }

        /// <summary>
        /// Nearest loaded cart (by straight-line distance) that is still outside the extraction
        /// area, isn't held by a player and isn't the cart given up on in the last 60 s. Returns
        /// null when none qualify.
        /// </summary>
        private PhysGrabCart FindLootCart()
        {
            PhysGrabCart best = null;
            float bestDistance = float.MaxValue;
            foreach (PhysGrabCart candidate in UnityEngine.Object.FindObjectsOfType<PhysGrabCart>())
            {
                if (candidate == null || !candidate.gameObject.activeInHierarchy
                    || !CartHasLoot(candidate) || CartInExtraction(candidate))
                {
                    continue;
                }
                if (candidate.physGrabObject != null && candidate.physGrabObject.playerGrabbing.Count > 0)
                {
                    continue;
                }
                if (candidate == towSkipCart && Time.time < towSkipUntil)
                {
                    continue;
                }
                float distance = Vector3.Distance(candidate.transform.position, nav.Position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// Starts a tow job; the carrier is hooked later by UpdateTow once he reaches the handle,
        /// so towTarget alone doesn't mean the cart is attached.
        /// </summary>
        private void StartTow(PhysGrabCart target)
        {
            towTarget = target;
            towRehooks = 0;
            towStartedAt = Time.time;
            towWaitTimer = 0f;
            SetState(State.Tow);
        }

        /// <summary>
        /// Runs the tow job in two halves. While the carrier isn't attached to this cart, he walks
        /// to the handle and hooks it, up to 5 rehooks. Once attached, he walks at 75% speed toward
        /// towExit, pauses or re-hooks when the cart lags, and releases it after it has settled in
        /// the extraction volume. Example: extraction at (0,0,0) and cart at (-5,0,0) give towExit
        /// (2,0,0), so the cart is pulled through the centre.
        /// </summary>
        private void UpdateTow(ref float speed, ref bool sprinting)
        {
            // Towing only happens in hero mode with a chosen extraction point; losing either ends
            // the job.
            if (towTarget == null || !towTarget.gameObject.activeInHierarchy || !LastStanding
                || heroExtraction == null)
            {
                carrier.StopTow(false);
                SetState(State.Follow);
                return;
            }
            Vector3 extraction = ExtractionCenter(heroExtraction);
            // Overall limit since StartTow; rehooks reset stateTimer but not towStartedAt.
            if (Time.time - towStartedAt > 150f)
            {
                GiveUpOnCart("took too long");
                return;
            }
            // Not attached: either the tow hasn't started or the carrier dropped the cart (stuck,
            // lagging, or after a knockback).
            if (carrier.TowCart != towTarget)
            {
                Vector3 ringSide = towTarget.handlePoint != null
                    ? towTarget.handlePoint.position
                    : towTarget.transform.position;
                HeroStatus("going back for the cart");
                GoTo(ringSide, 2.5f);
                // Runs only when the handle is more than 6 m away.
                sprinting = NoY(ringSide - nav.Position).magnitude > 6f;
                // The reach check is from 1 m above his feet to the handle, within 2.6 m.
                if (Vector3.Distance(nav.Position + Vector3.up * 1f, ringSide) < 2.6f)
                {
                    if (towRehooks >= 5)
                    {
                        GiveUpOnCart("it keeps getting stuck");
                        return;
                    }
                    towRehooks++;
                    carrier.BeginTow(towTarget);
                    // Restarts the 45-second reach timer and the 90-second tow timer for this
                    // hook.
                    stateTimer = 0f;
                }
                else if (stateTimer > 45f)
                {
                    GiveUpOnCart("couldn't reach it");
                }
                return;
            }
            HeroStatus("towing the cart to the extraction point");
            // A slower walk keeps the cart from swinging or snagging on corners.
            speed = Plugin.WalkSpeed.Value * 0.75f;
            sprinting = false;
            // The carrier counts its own unstick tries; at 5 he lets go, and the next frame takes
            // the re-hook branch above, which counts toward the 5-rehook limit.
            if (carrier.UnstickAttempts >= 5)
            {
                HeroStatus("cart is stuck; re-hooking it from another angle");
                carrier.StopTow(false);
                return;
            }
            // TrailGap is how far the cart trails behind. Past 4.5 m he stands still to let it
            // catch up; past 8 m, or after 2 s of waiting, he unhooks and goes back for it.
            if (carrier.TrailGap > 4.5f)
            {
                speed = 0f;
                towWaitTimer += Time.deltaTime;
                if (carrier.TrailGap > 8f || towWaitTimer > 2f)
                {
                    HeroStatus(string.Format(
                        "cart is snagged {0:0.0}m back; going back to re-hook it",
                        carrier.TrailGap));
                    towWaitTimer = 0f;
                    carrier.StopTow(false);
                }
                return;
            }
            towWaitTimer = 0f;
            // Horizontal distance from the cart, not from him, to the extraction centre.
            float cartDistance = NoY(towTarget.transform.position - extraction).magnitude;
            if (!towExitLocked || cartDistance > 6f)
            {
                Vector3 toExtraction = NoY(extraction - towTarget.transform.position);
                // When the cart is already on top of the centre, body.Forward stands in for the
                // direction so the exit point is still 2 m away.
                towExit = extraction + (toExtraction.sqrMagnitude > 0.01f
                    ? toExtraction.normalized
                    : body.Forward) * 2f;
                towExitLocked = cartDistance < 4f;
            }
            GoTo(towExit, 3f);
            // The cart must be both inside the extraction volume and within 0.9 m of its centre
            // before settling counts.
            if (CartInExtraction(towTarget) && cartDistance < 0.9f)
            {
                towSettleTimer += Time.deltaTime;
                speed = 0f;
                if (towSettleTimer > 0.4f)
                {
                    HeroStatus("cart is parked in the extraction point");
                    // StopTow(true) here versus false elsewhere marks this as the one finished
                    // delivery.
                    carrier.StopTow(true);
                    voice.Say(SpeechType.CartDrop, 1f, 10f, false);
                    towExitLocked = false;
                    towSettleTimer = 0f;
                    SetState(State.Follow);
                }
                return;
            }

            towSettleTimer = 0f;
            // Reaching the exit point with the cart still outside unlocks the goal so it is
            // recomputed from where the cart now is.
            if (NoY(towExit - nav.Position).magnitude < 0.8f && !CartInExtraction(towTarget))
            {
                towExitLocked = false;
            }
            // Limit per hook, because stateTimer restarts on each rehook.
            if (stateTimer > 90f)
            {
                GiveUpOnCart("took too long");
            }
        }

        internal bool IsLeaving => leaving;

        internal bool Initialized => initialized;

        internal GruffyBody Body => body;

        internal int ColorIndex => colorIndex;

        /// <summary>
        /// 0 stands for "no head" while he is alive or after the head is gone.
        /// </summary>
        internal int HeadViewId => head == null || !head.Exists ? 0 : head.ViewId;

        /// <summary>
        /// Falls back to his own position when there is no head.
        /// </summary>
        internal Vector3 HeadPosition => head == null || !head.Exists ? transform.position : head.Position;

        /// <summary>
        /// Requires a successful Initialize, so it is false before setup as well as while dead or
        /// leaving.
        /// </summary>
        internal bool IsAlive => initialized && !dead && !leaving;

        /// <summary>
        /// Uses the head bone when the body has one, otherwise his root transform.
        /// </summary>
        internal Transform SpectateTarget => body != null && body.HeadPoint != null
            ? body.HeadPoint
            : transform;

        // "Hero mode": the player is dead and Gruffy is the last one standing.
        private static bool LastStanding => GruffyManager.GruffyIsLastStanding();

        // --- Bootstrapping ------------------------------------------------------------------

        internal bool Initialize(PlayerAvatar player, out string error)
        {
            // The navigator is created at the player's position first because Sample and Warp
            // below need it.
            error = null;
            Vector3 playerPos = player.transform.position;
            nav = new GruffyNavigator(playerPos);

            // Spawn him just behind where the player stands, else near the player's spot.
            Vector3 behind = playerPos - NoY(player.transform.forward).normalized * 3f;
            Vector3 navSpot;
            // Tries near the point behind the player within 2.5 m first, then within 4 m of the
            // player; failing both aborts setup with an error.
            if (!nav.Sample(behind, 2.5f, out navSpot) && !nav.Sample(playerPos, 4f, out navSpot))
            {
                error = "no navmesh near the player to stand on";
                return false;
            }
            nav.Warp(navSpot);
            transform.position = navSpot;
            Vector3 lookAt = NoY(playerPos - navSpot);
            // Faces the player; if the two spots coincide there is no direction, so identity is
            // used.
            transform.rotation = lookAt.sqrMagnitude > 0.01f ? Quaternion.LookRotation(lookAt) : Quaternion.identity;
            lookYaw = transform.eulerAngles.y;
            body = gameObject.AddComponent<GruffyBody>();
            // Body build failure leaves error set by Build and stops setup before the voice and
            // carrier exist.
            if (!body.Build(player, PickColor(), out error))
            {
                return false;
            }
            voice = gameObject.AddComponent<GruffyVoice>();
            voice.Build(body.HeadPoint);
            // Speech and tumbles are forwarded to GruffyNet so other clients can play them too.
            voice.Spoke = GruffyNet.SendSay;
            body.Tumbled = GruffyNet.SendTumble;
            carrier = gameObject.AddComponent<GruffyCarrier>();
            carrier.Build(player);
            carrier.BeamOrigin = body.HandPoint;
            health = Plugin.GruffyMaxHealth.Value;
            if (RoundDirector.instance != null)
            {
                // Seeds the extraction count and completion flag from the current round so
                // completions from before he spawned don't trigger speech.
                lastExtractions = RoundDirector.instance.extractionPointsCompleted;
                missionDone = RoundDirector.instance.allExtractionPointsCompleted;
            }
            ScheduleIdleChatter();
            spawnTime = Time.time;
            // Set last, because Update and the public properties treat initialized as "everything
            // above exists".
            initialized = true;
            return true;
        }

        /// <summary>
        /// Picks a colour from MetaManager's list: the configured index if it is in range,
        /// otherwise a random one. Returns null when no list exists or reading it throws;
        /// colorIndex stays -1 in those cases.
        /// </summary>
        private Color? PickColor()
        {
            try
            {
                List<SemiColor> colors = MetaManager.instance != null
                    ? MetaManager.instance.colors : null;
                if (colors == null || colors.Count == 0)
                {
                    return null;
                }
                int index = Plugin.ColorIndex.Value;
                if (index < 0 || index >= colors.Count)
                {
                    index = UnityEngine.Random.Range(0, colors.Count);
                }
                colorIndex = index;
                return colors[index].color;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Starts leaving once; later calls do nothing. He drops what he holds, stops moving, and
        /// says goodbye if alive. Tick destroys him after 6 s, or sooner once the goodbye has
        /// finished but not before 1.5 s have passed (leaveTimer below 4.5).
        /// </summary>
        internal void Leave()
        {
            if (leaving)
            {
                return;
            }
            leaving = true;
            leaveTimer = dead ? 0f : 6f;
            carrier.Release(false);
            nav.Stop();
            if (!dead)
            {
                voice.Say(SpeechType.Goodbye, 1f, 20f, true);
            }
        }

        /// <summary>
        /// Cleans up the head left from a death and tells other clients he is gone.
        /// </summary>
        private void OnDestroy()
        {
            head?.Destroy();
            head = null;
            GruffyNet.SendGone();
        }

        /// <summary>
        /// Tick runs inside a try so that one failing frame doesn't stop later frames; errors are
        /// logged at most every 5 s.
        /// </summary>
        private void Update()
        {
            if (!initialized)
            {
                return;
            }
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                errorLogCooldown -= Time.deltaTime;
                if (errorLogCooldown <= 0f)
                {
                    errorLogCooldown = 5f;
                    Plugin.Log.LogError("Gruffy brain error: " + e);
                }
            }
        }

        /// <summary>
        /// Per-frame pipeline. Order matters: perception and damage run before state updates
        /// because damage can kill him, threat and gnome checks may override the state before its
        /// handler runs, the handler sets speed and flags, then movement and aiming read them.
        /// </summary>
        private void Tick()
        {
            float dt = Time.deltaTime;
            PlayerAvatar player = PlayerAvatar.instance;
            // Mouth moves with voice loudness even while leaving or dead.
            body.SetMouthLoudness(voice.Loudness);

            if (leaving)
            {
                leaveTimer -= dt;
                if (!dead)
                {
                    // While leaving alive he stands still but keeps looking at the player.
                    body.Drive(nav.Position, body.Yaw, Vector3.zero, false, false, false, PlayerLookPoint(), null);
                }
                // Leaves at once when time is up, or after at least 1.5 s once he has stopped
                // speaking.
                if (leaveTimer <= 0f || (leaveTimer < 4.5f && !voice.IsSpeaking))
                {
                    Destroy(gameObject);
                }
                return;
            }

            // While dead only the head is ticked; nothing below runs.
            if (dead)
            {
                TickDead();
                return;
            }
            if (player == null)
            {
                body.Drive(nav.Position, body.Yaw, Vector3.zero, false, false, false, null, null);
                return;
            }
            Vector3 playerPos = player.transform.position;
            stateTimer += dt;
            confirmCooldown -= dt;

            ScanThreats(playerPos, dt);
            SensesTick(dt);
            // ScanThreats and SensesTick can apply damage that kills him this frame, so the rest
            // is skipped.
            if (dead)
            {
                return;
            }
            Commentary(player);

            braveTimer -= dt;
            diveTimer -= dt;
            // Panic only builds while nothing is hunting him and he isn't heading to a hiding
            // spot; otherwise it drains at the same rate.
            if ((state == State.Flee || state == State.Cower) && !beingHunted && !goingToHide)
            {
                panicTime += dt;
                // Calms down after 10 s (5 s in hero mode), then stays brave for 10 s so the same
                // monster doesn't set him off again at once.
                if (panicTime > (LastStanding ? 5f : 10f))
                {
                    panicTime = 0f;
                    braveTimer = 10f;
                    threatActive = false;
                    SetState(State.Follow);
                    if (LastStanding)
                    {
                        HeroStatus("got brave; back to work");
                    }
                }
            }
            else
            {
                panicTime = Mathf.Max(0f, panicTime - dt);
            }

            // A threat overrides any state except the three fear states; EnterFlee drops carried
            // objects and tows before running or hiding.
            if (Plugin.FleeFromEnemies.Value && threatActive
                && state != State.Flee && state != State.Cower && state != State.Hide)
            {
                if (LastStanding)
                {
                    HeroStatus($"running from a monster {nearestEnemyDistance:0}m away");
                }
                EnterFlee();
            }

            // Gnome hunts only start from calm, unburdened states; TryStartGnomeHunt does the rest
            // of the checks.
            if (state == State.Follow || state == State.Scout || state == State.Seek
                || state == State.OpenContainer)
            {
                TryStartGnomeHunt();
            }

            float speed = Plugin.WalkSpeed.Value;
            bool sprinting = false;
            bool crouching = false;
            bool lookAtPlayer = false;
            // Default stop distance; each state below can widen or narrow it.
            float arrivalRadius = 0.4f;
            switch (state)
            {
                case State.Follow:
                    if (LastStanding)
                    {
                        UpdateHero(ref sprinting);
                    }
                    else
                    {
                        UpdateFollow(player, playerPos, ref sprinting, ref crouching, ref lookAtPlayer);
                    }

                    break;
                // Seek stops 1.2 m short because the grab reach is checked separately.
                case State.Seek: UpdateSeek(playerPos, ref sprinting); arrivalRadius = 1.2f; break;
                case State.Carry: UpdateCarry(playerPos, ref speed, ref sprinting); arrivalRadius = 0.8f; break;
                case State.Flee:
                    UpdateFlee(ref sprinting);
                    // While tucking into a hiding spot he needs to end almost exactly on the spot,
                    // hence 5 cm.
                    arrivalRadius = tucking ? 0.05f : 0.8f;
                    break;
                case State.Scout:
                    UpdateScout(playerPos, ref sprinting); arrivalRadius = 0.8f; break;
                case State.SmashGnome:
                    UpdateSmashGnome(ref sprinting);
                    arrivalRadius = 2f;
                    break;
                case State.Cower:
                    UpdateCower(ref crouching);
                    break;
                case State.Hide:
                    UpdateHide(ref crouching);
                    break;
                case State.OpenContainer:
                    UpdateOpenContainer(ref sprinting); arrivalRadius = 0.8f; break;
                case State.Tow: UpdateTow(ref speed, ref sprinting); arrivalRadius = 0.6f; break;
                case State.PressConfirm:
                    UpdatePressConfirm(ref sprinting);
                    arrivalRadius = 0.8f;
                    break;
            }
            // Crouching halves speed and stops sprinting after the handler ran, so handlers don't
            // need to.
            if (crouching)
            {
                speed *= 0.5f;
                sprinting = false;
            }
            // A tumble from a hit slows him to 60%, but not during a deliberate dive.
            if (body.IsTumbling && diveTimer <= 0f)
            {
                speed *= 0.6f;
                sprinting = false;
            }
            ApplyKnockback(dt);

            float moveSpeed = speed;
            if (sprinting)
            {
                // Sprint speed replaces the walk speed entirely; fleeing from a hunter gets 15%
                // extra.
                moveSpeed = Plugin.SprintSpeed.Value * (state == State.Flee && beingHunted ? 1.15f : 1f);
            }
            nav.Tick(moveSpeed, arrivalRadius);
            // After nav.Tick so the distance check uses this frame's position.
            CatchUpIfLost(player, playerPos);
            if (state != State.Flee && state != State.Cower)
            {
                // Not while fleeing or cowering, where a failed path is handled by re-planning the
                // escape.
                HandleUnreachable();
            }

            Vector3 velocity = NoY(nav.Velocity);
            float moving = velocity.magnitude;
            ShoveDoorsInTheWay(velocity);
            Vector3? beamPoint = carrier.BeamPoint;

            Vector3? lookTarget = null;
            float yaw;
            // Yaw picks the first match: face a door being pulled, spin during a scout look, face
            // a gnome being yanked, face the walking direction, face away from the threat while
            // cowering, look at the player, else keep the current yaw.
            if (carrier.IsPullingHinge && beamPoint.HasValue)
            {
                Vector3 toDoor = NoY(beamPoint.Value - nav.Position);
                yaw = toDoor.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toDoor).eulerAngles.y : body.Yaw;
                lookTarget = beamPoint;
            }
            else if (state == State.Scout && scoutLooking)
            {
                yaw = scoutLookYaw;
            }
            else if (state == State.SmashGnome && carrier.IsYanking && beamPoint.HasValue)
            {
                Vector3 huntToward = NoY(beamPoint.Value - nav.Position);
                yaw = huntToward.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(huntToward).eulerAngles.y : body.Yaw;
            }
            else if (moving > 0.1f)
            {
                yaw = Quaternion.LookRotation(velocity).eulerAngles.y;
            }
            else if (state == State.Cower)
            {
                // Cowering turns his back to the threat.
                Vector3 awayFromThreat = NoY(nav.Position - threatPosition);
                yaw = awayFromThreat.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(awayFromThreat).eulerAngles.y
                    : body.Yaw;
            }
            else if (lookAtPlayer)
            {
                Vector3 toward = NoY(playerPos - nav.Position);
                yaw = toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward).eulerAngles.y : body.Yaw;
                lookAroundTimer -= dt;
                if (lookAroundTimer <= 0f)
                {
                    lookAroundTimer = UnityEngine.Random.Range(3f, 7f);
                    lookYaw = yaw + UnityEngine.Random.Range(-100f, 100f);
                }
                // During the 1.8–3 s window of each cycle he glances aside instead of at the
                // player.
                if (lookAroundTimer > 1.8f && lookAroundTimer < 3f)
                {
                    yaw = lookYaw;
                }
            }
            else
            {
                yaw = body.Yaw;
            }

            // Look target uses a separate priority: the beam point, the object being sought, the
            // threat while fleeing or hiding near it, then the player's eyes outside the glance
            // window.
            if (!lookTarget.HasValue)
            {
                if (beamPoint.HasValue)
                {
                    lookTarget = beamPoint;
                }
                else if (state == State.Seek && seekGrab != null && seekGrab.rb != null)
                {
                    lookTarget = seekGrab.rb.worldCenterOfMass;
                }
                else if (((state == State.Flee || state == State.Cower) && threatActive)
                         || (state == State.Hide && nearestEnemyDistance < 14f))
                {
                    lookTarget = threatPosition;
                }
                else if (lookAtPlayer && !(lookAroundTimer > 1.8f && lookAroundTimer < 3f))
                {
                    lookTarget = PlayerLookPoint();
                }
            }
            // The root follows the navigator; the body then gets the same position, velocity and
            // look data.
            transform.position = nav.Position;
            body.Drive(
                nav.Position, yaw, nav.Velocity, sprinting, crouching, carrier.IsBeamActive,
                lookTarget, beamPoint);
        }

        // Where the player's eyes are, for eye contact.
        private static Vector3? PlayerLookPoint()
        {
            // Null when there is no local player or it is disabled, so he stops making eye contact
            // with a dead player.
            PlayerAvatar me = PlayerAvatar.instance;
            if (me == null || me.isDisabled)
            {
                return null;
            }
            Camera camera = GameDirector.instance != null ? GameDirector.instance.MainCamera : null;
            // Uses the game camera's position as the eye point when it exists, else 1.5 m above
            // the player's feet.
            return camera != null ? camera.transform.position : me.transform.position + Vector3.up * 1.5f;
        }

        // --- Movement and looking around ---

        // Pushes hinged doors he walks into out of the way.
        private void ShoveDoorsInTheWay(Vector3 velocity)
        {
            // Skips when moving slower than 0.2 m/s (0.04 is that speed squared).
            if (velocity.sqrMagnitude < 0.04f)
            {
                return;
            }
            Vector3 direction = velocity.normalized;
            // Probes a 0.55 m sphere 0.6 m ahead of him at 1 m height, only on the hinge layer,
            // and pushes each live hinge found at its nearest point along his travel direction.
            Vector3 probe = nav.Position + Vector3.up * 1f + direction * 0.6f;
            int count = Physics.OverlapSphereNonAlloc(probe, 0.55f, overlapBuffer,
                LayerMask.GetMask("PhysGrabObjectHinge"), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                PhysGrabHinge hinge = overlapBuffer[i].GetComponentInParent<PhysGrabHinge>();
                if (hinge == null || hinge.dead || hinge.broken)
                {
                    continue;
                }
                Rigidbody rb = hinge.GetComponent<Rigidbody>();
                Vector3 contact = overlapBuffer[i].ClosestPoint(probe);
                GruffyCarrier.ShoveHinge(rb, contact, direction);
            }
        }

        /// <summary>
        /// Keeps him between the configured minimum and maximum distance from the player: walks
        /// back in when too far, steps away when crowding, and otherwise idles with cupboard
        /// searches, scouting or short wanders. A 1-second valuable scan runs around the player in
        /// every branch and can start a fetch.
        /// </summary>
        private void UpdateFollow(
            PlayerAvatar player, Vector3 playerPos, ref bool sprinting, ref bool crouching,
            ref bool lookAtPlayer)
        {
            float minDistance = Plugin.FollowMinDistance.Value;
            // Keeps at least 1 m between the two bounds so the bands never overlap.
            float maxDistance = Mathf.Max(Plugin.FollowMaxDistance.Value, minDistance + 1f);
            Vector3 position = nav.Position;
            float distance = NoY(playerPos - position).magnitude;
            // Copies the player's crouch or crawl only within 6 m.
            crouching = !player.isDisabled && (player.isCrouching || player.isCrawling) && distance < 6f;
            if (distance > maxDistance)
            {
                Vector3 away = NoY(position - playerPos);
                away = away.sqrMagnitude > 0.01f
                    ? away.normalized
                    : -NoY(player.transform.forward).normalized;
                // Returns to a point on his own side of the player, 35% of the way from min to
                // max. Example: min 2 and max 6 give a target 3.4 m from the player.
                Vector3 target = playerPos + away * Mathf.Lerp(minDistance, maxDistance, 0.35f);
                nav.SetDestination(target, 3f);
                // Sprints when more than 1.8 times the maximum away (10.8 m for max 6) or when the
                // player sprints.
                sprinting = distance > maxDistance * 1.8f || player.isSprinting;
                idleTimer = UnityEngine.Random.Range(2f, 5f);
            }
            else if (distance < minDistance * 0.55f)
            {
                Vector3 away = NoY(position - playerPos);
                away = away.sqrMagnitude > 0.01f
                    ? away.normalized
                    : NoY(UnityEngine.Random.insideUnitSphere).normalized;
                nav.SetDestination(position + away * (minDistance * 0.7f), 3f);
            }
            else if (!nav.HasPath)
            {
                lookAtPlayer = true;
                // A cupboard search takes priority over scouting; both need a level and valuable
                // collection turned on.
                if (SemiFunc.RunIsLevel() && Plugin.CollectValuables.Value && TryStartSearch())
                {
                    return; // curious, off to look inside something nearby
                }
                if (SemiFunc.RunIsLevel() && Plugin.CollectValuables.Value && Plugin.Scouting.Value
                    && !playerThreatened && !threatActive && ScoutDue()
                    && TryStartScout(playerPos, Plugin.ScoutRadius.Value))
                {
                    return;
                }
                Wander(playerPos, minDistance, maxDistance);
            }

            if (Plugin.CollectValuables.Value && SemiFunc.RunIsLevel() && !player.isDisabled)
            {
                scanTimer -= Time.deltaTime;
                if (scanTimer <= 0f)
                {
                    scanTimer = 1f;
                    // Searches around the player, not around himself, so he fetches things near
                    // the player.
                    ValuableObject spotted = FindValuable(playerPos, CollectRange(), Plugin.CollectSizes.Value);
                    if (spotted != null)
                    {
                        StartFetch(spotted.physGrabObject, spotted, Delivery.CartOrPlayer);
                        voice.Say(SpeechType.ItemSpotted, 0.3f, 15f, false);
                    }
                }
            }
        }

        /// <summary>
        /// Every 4–10 s, with a 55% chance, picks a spot within 70 degrees of his current bearing
        /// from the player, at a distance inside the follow band, and walks there only if the path
        /// is shorter than twice the maximum distance.
        /// </summary>
        private void Wander(Vector3 around, float min, float max)
        {
            idleTimer -= Time.deltaTime;
            if (idleTimer > 0f)
            {
                return;
            }
            idleTimer = UnityEngine.Random.Range(4f, 10f);
            if (UnityEngine.Random.value >= 0.55f)
            {
                return;
            }
            Vector3 fromPlayer = NoY(nav.Position - around);
            float baseAngle = Mathf.Atan2(fromPlayer.x, fromPlayer.z) * Mathf.Rad2Deg;
            float angle = baseAngle + UnityEngine.Random.Range(-70f, 70f);
            // The upper bound is never below min + 1, so the range stays valid when the band is
            // narrow.
            float dist = UnityEngine.Random.Range(min + 0.5f, Mathf.Max(min + 1f, max - 1.5f));
            Vector3 spot = around + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * dist;
            if (nav.CanReach(spot, 2f, out float pathLength) && pathLength < max * 2f)
            {
                nav.SetDestination(spot, 3f);
            }
        }

        // --- Hero mode ---

        private List<PlayerDeathHead> DeadHeads()
        {
            // Rebuilt on each call from the game's player list: only disabled players whose death
            // head has a grabbable object.
            deadHeads.Clear();
            List<PlayerAvatar> players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
            if (players != null)
            {
                foreach (PlayerAvatar player in players)
                {
                    if (player != null && player.isDisabled && player.playerDeathHead != null
                        && player.playerDeathHead.physGrabObject != null)
                    {
                        deadHeads.Add(player.playerDeathHead);
                    }
                }
            }
            return deadHeads;
        }

        /// <summary>
        /// Nearest head, by straight line from the given point, among those the predicate accepts
        /// in deadHeads as DeadHeads last filled it; null when none pass.
        /// </summary>
        private PlayerDeathHead NearestHead(Func<PlayerDeathHead, bool> needsWork, Vector3 from)
        {
            PlayerDeathHead best = null;
            float bestDistance = float.MaxValue;
            foreach (PlayerDeathHead head in deadHeads)
            {
                if (!needsWork(head))
                {
                    continue;
                }
                float distance = Vector3.Distance(head.physGrabObject.transform.position, from);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = head;
                }
            }
            return best;
        }

        /// <summary>
        /// Uses another player's name only in multiplayer and only for a head that isn't the local
        /// player's; otherwise "your".
        /// </summary>
        private static string HeadName(PlayerDeathHead head)
        {
            if (SemiFunc.IsMultiplayer() && head.playerAvatar != null && !head.playerAvatar.isLocal
                && !string.IsNullOrEmpty(head.playerAvatar.playerName))
            {
                return head.playerAvatar.playerName + "'s";
            }
            return "your";
        }

        /// <summary>
        /// With scouting on, collection reaches as far as the scout radius when that is larger.
        /// </summary>
        private static float CollectRange() =>
            Plugin.Scouting.Value ? Mathf.Max(Plugin.CollectRadius.Value, Plugin.ScoutRadius.Value) : Plugin.CollectRadius.Value;

        /// <summary>
        /// Up to 6 random picks 8–18 m away; the first that samples onto the navmesh and has a path
        /// under 40 m becomes the destination. If all fail he stays put this frame.
        /// </summary>
        private void Explore()
        {
            for (int attempt = 0; attempt < 6; attempt++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                Vector3 near = nav.Position + dir * UnityEngine.Random.Range(8f, 18f);
                if (nav.Sample(near, 3f, out Vector3 spot)
                    && nav.CanReach(spot, 1f, out float pathLength) && pathLength < 40f)
                {
                    nav.SetDestination(spot, 1f);
                    return;
                }
            }
        }

        // The current point if it is in use, otherwise the nearest idle one.
        private ExtractionPoint PickExtraction()
        {
            // Prefers the extraction point already in use (active and neither Idle nor Complete).
            // Otherwise picks the idle, unlocked, non-shop point with the shortest path. Returns
            // null when all are completed or none qualify.
            RoundDirector director = RoundDirector.instance;
            if (director == null)
            {
                return null;
            }
            ExtractionPoint current = director.extractionPointCurrent;
            if (current != null && director.extractionPointActive && !current.StateIs(ExtractionPoint.State.Idle)
                && !current.StateIs(ExtractionPoint.State.Complete))
            {
                return current;
            }
            if (director.allExtractionPointsCompleted || director.extractionPointList == null)
            {
                return null;
            }
            ExtractionPoint best = null;
            float bestPath = float.MaxValue;
            foreach (GameObject listPoint in director.extractionPointList)
            {
                ExtractionPoint point = listPoint != null ? listPoint.GetComponent<ExtractionPoint>() : null;
                if (point == null || point.isShop || point.isLocked || !point.StateIs(ExtractionPoint.State.Idle))
                {
                    continue;
                }
                Vector3 spot = ExtractionCenter(point);
                // An unreachable point scores straight-line distance times 2 plus 50 (20 m away
                // gives 90), so reachable points usually win but an unreachable one can still be
                // chosen.
                float path = nav.CanReach(spot, 4f, out float length) ? length : Vector3.Distance(nav.Position, spot) * 2f + 50f;
                if (path < bestPath)
                {
                    bestPath = path;
                    best = point;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns a point 0.8 m above the floor of the child room volume marked as extraction,
        /// centred on its collider; falls back to that volume's transform or the point itself, 0.8
        /// m up.
        /// </summary>
        private static Vector3 ExtractionCenter(ExtractionPoint point)
        {
            foreach (RoomVolume room in point.GetComponentsInChildren<RoomVolume>(true))
            {
                if (room != null && room.Extraction)
                {
                    Collider box = room.GetComponent<Collider>();
                    if (box != null)
                    {
                        Bounds bounds = box.bounds;
                        return new Vector3(bounds.center.x, bounds.min.y + 0.8f, bounds.center.z);
                    }
                    return room.transform.position + Vector3.up * 0.8f;
                }
            }
            return point.transform.position + Vector3.up * 0.8f;
        }

        /// <summary>
        /// The quota is met only while the point is Active, has a positive goal and the haul has
        /// reached it.
        /// </summary>
        private static bool HaulGoalMet(ExtractionPoint point) =>
            point.StateIs(ExtractionPoint.State.Active) && point.haulGoal > 0 && point.haulGoal - point.haulCurrent <= 0;

        private void ActivateExtraction(ExtractionPoint point)
        {
            // Only clicks an idle, unlocked point in hero mode; anything else is ignored.
            if (!LastStanding || point == null || point.isLocked
                || !point.StateIs(ExtractionPoint.State.Idle))
            {
                return;
            }
            Plugin.Log.LogInfo("Gruffy is the last one standing: activating an extraction point.");
            point.OnClick();
        }

        /// <summary>
        /// Walks to the confirm button and presses it once in range. Any press attempt, or 15 s
        /// without reaching it, starts a 4 s cooldown and returns to Follow, where UpdateHero
        /// decides again.
        /// </summary>
        private void UpdatePressConfirm(ref bool sprinting)
        {
            // Leaves if hero mode ended, the button vanished, or the quota is no longer met.
            if (!LastStanding || heroExtraction == null || confirmButton == null || !HaulGoalMet(heroExtraction))
            {
                SetState(State.Follow);
                return;
            }
            Vector3 button = confirmButton.transform.position;
            nav.SetDestination(button, 3f);
            sprinting = NoY(button - nav.Position).magnitude > 6f;
            // In range when within 2.2 m of a point 1 m above his feet, or after 3 s when within
            // 2.5 m horizontally (for buttons his path can't quite reach).
            if (Vector3.Distance(button, nav.Position + Vector3.up) < 2.2f
                || (stateTimer > 3f && NoY(button - nav.Position).magnitude < 2.5f))
            {
                if (GruffyCompat.PressConfirmButton(confirmButton))
                {
                    Plugin.Log.LogInfo("Gruffy is the last one standing: pressed the extraction confirm button.");
                    voice.SayText("Cash out! Cash out! Come back to me!");
                }
                confirmCooldown = 4f;
                SetState(State.Follow);
                return;
            }
            if (stateTimer > 15f)
            {
                confirmCooldown = 4f;
                SetState(State.Follow);
            }
        }

        // --- Valuables ---

        private void StartFetch(PhysGrabObject target, ValuableObject valuable, Delivery where)
        {
            // The object isn't grabbed yet; UpdateSeek approaches it and hands it to the carrier.
            seekGrab = target;
            seekValuable = valuable;
            delivery = where;
            SetState(State.Seek);
        }

        /// <summary>
        /// Picks a known, collectable valuable within radius of around and within 4 m vertically.
        /// The score is his own distance plus half the distance from around. Example: 6 m from him
        /// and 4 m from the player scores 8 and beats one 3 m from him but 12 m from the player
        /// (9). Only the winner is path-checked; an unreachable winner is blacklisted for 30 s and
        /// null returned, so the next scan tries another.
        /// </summary>
        private ValuableObject FindValuable(Vector3 around, float radius, string sizes)
        {
            if (ValuableDirector.instance == null || ValuableDirector.instance.valuableList == null)
            {
                return null;
            }
            // A null size setting becomes an empty list of sizes.
            string allowed = sizes ?? string.Empty;
            float now = Time.time;
            ValuableObject best = null;
            float bestScore = float.MaxValue;
            foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
            {
                if (!IsKnown(valuable) || !IsCollectable(valuable, allowed, now))
                {
                    continue;
                }
                Vector3 center = valuable.physGrabObject.rb.worldCenterOfMass;
                float distance = Vector3.Distance(center, around);
                if (distance > radius || Mathf.Abs(center.y - around.y) > 4f)
                {
                    continue;
                }
                float score = Vector3.Distance(center, nav.Position) + distance * 0.5f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = valuable;
                }
            }
            if (best != null && !nav.CanReach(best.physGrabObject.rb.worldCenterOfMass, 1.8f, out _))
            {
                Blacklist(best.physGrabObject, 30f);
                return null;
            }
            return best;
        }

        /// <summary>
        /// Valuable filter shared by scanning, seeking and perception: it must be active and
        /// grabbable, not in a cart, not in an extraction point or truck, of an allowed size, and
        /// more than 6 m from an active threat.
        /// </summary>
        private bool IsCollectable(ValuableObject valuable, string allowedSizes, float now)
        {
            if (valuable == null || !valuable.gameObject.activeInHierarchy)
            {
                return false;
            }
            if (!IsGrabbable(valuable.physGrabObject, now))
            {
                return false;
            }
            PhysGrabObject grab = valuable.physGrabObject;
            PhysGrabCart holder = CartHolding(grab);
            if (holder != null || (grab.impactDetector != null && grab.impactDetector.inCart))
            {
                // Loot in a cart is left alone, except in hero mode when it sits in a cart he gave
                // up towing; then it may be carried out by hand.
                if (!LastStanding || holder == null || !IsStuckCart(holder))
                {
                    return false;
                }
            }
            if (valuable.roomVolumeCheck != null
                && (valuable.roomVolumeCheck.inExtractionPoint || valuable.roomVolumeCheck.inTruck))
            {
                return false;
            }
            // Sizes match whole names of the comma list, ignoring case and spaces around names.
            if (!Array.Exists(allowedSizes.Split(','),
                    size => string.Equals(size.Trim(), valuable.volumeType.ToString(), StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            // Only checked while a threat is active.
            return !threatActive || Vector3.Distance(grab.rb.position, threatPosition) > 6f;
        }

        /// <summary>
        /// False for missing, dead, kinematic or inactive objects, anything a player is holding,
        /// and anything still blacklisted.
        /// </summary>
        private bool IsGrabbable(PhysGrabObject grab, float now)
        {
            if (grab == null || grab.rb == null || grab.dead || grab.rb.isKinematic || !grab.gameObject.activeInHierarchy)
            {
                return false;
            }
            if (grab.playerGrabbing != null && grab.playerGrabbing.Count > 0)
            {
                return false;
            }
            return !blacklist.TryGetValue(grab.GetInstanceID(), out float until) || now >= until;
        }

        private void Blacklist(PhysGrabObject grab, float seconds)
        {
            if (grab != null)
            {
                blacklist[grab.GetInstanceID()] = Time.time + seconds;
            }
        }

        /// <summary>
        /// Walks to seekGrab and grabs it within 3.2 m from hand height when nothing blocks the
        /// line. A hinged door in the way is pulled open up to 4 times. Gives up on timeout (15 s,
        /// 60 s in hero mode), path failure outside hero mode, straying too far from the player on
        /// normal fetches, or a door that won't open.
        /// </summary>
        private void UpdateSeek(Vector3 playerPos, ref bool sprinting)
        {
            bool stillWanted;
            // Heads have no valuable and only need to stay grabbable.
            if (seekValuable == null)
            {
                stillWanted = IsGrabbable(seekGrab, Time.time);
            }
            else
            {
                // Hero deliveries ignore the size setting.
                string sizes = delivery != Delivery.CartOrPlayer ? AllSizes : Plugin.CollectSizes.Value ?? string.Empty;
                stillWanted = IsCollectable(seekValuable, sizes, Time.time);
            }
            if (!stillWanted)
            {
                SetState(State.Follow);
                return;
            }
            // After a door pull he stands still until the swing pause ends.
            if (hingeWaitTimer > 0f)
            {
                hingeWaitTimer -= Time.deltaTime;
                return;
            }
            Vector3 target = seekGrab.rb.worldCenterOfMass;
            Vector3 hand = nav.Position + Vector3.up * 1.2f;
            float reach = Vector3.Distance(hand, target);
            float flatDistance = NoY(target - nav.Position).magnitude;
            // Sprints beyond 8 m, or beyond 4 m on hero deliveries.
            sprinting = flatDistance > 8f || (delivery != Delivery.CartOrPlayer && flatDistance > 4f);
            bool hero = LastStanding;
            // Blockers are only checked within 4 m, where a clear grab is possible.
            if (reach < 4f)
            {
                if (!FindBlocker(hand, target, seekGrab, out RaycastHit blocker))
                {
                    if (reach < 3.2f)
                    {
                        bool pickedValuable = seekValuable != null;
                        carrier.Begin(seekGrab, seekValuable);
                        fragileLineSaid = false;
                        lostGripTimer = 0f;
                        releaseHoldTimer = 0f;
                        hingeAttempts = 0;
                        SetState(State.Carry);
                        if (pickedValuable)
                        {
                            // The valuable branch returns here; the head branch below logs the
                            // hero status instead.
                            voice.Say(SpeechType.PickUp, 0.5f, 10f, false);
                            return;
                        }
                        if (hero)
                        {
                            HeroStatus("grabbed " + HeadName(carrier.Target.GetComponent<PlayerDeathHead>()) + " head");
                        }
                        return;
                    }
                }
                else
                {
                    PhysGrabHinge hinge = blocker.collider.GetComponentInParent<PhysGrabHinge>();
                    // Only pulls a live door within 3.5 m of his hand; other blockers just let him
                    // keep walking.
                    if (hinge != null && !hinge.dead && !hinge.broken && hingeAttempts < 4
                        && Vector3.Distance(hand, blocker.point) < 3.5f)
                    {
                        if (hinge != lastHinge)
                        {
                            lastHinge = hinge;
                            hingeAttempts = 0;
                        }
                        hingeAttempts++;
                        // Grabs the door where the ray hit it and pulls it toward a point just
                        // above his hand.
                        carrier.PullHinge(hinge.GetComponent<Rigidbody>(), blocker.point, hand + Vector3.up * 0.2f, 0.9f);
                        hingeWaitTimer = 1.1f;
                        nav.Stop();
                        Plugin.Debug(string.Format("Gruffy is opening {0} to reach {1} (try {2}).",
                            hinge.name, seekGrab.name, hingeAttempts));
                        return;
                    }
                }
            }
            GoTo(target, 1.8f);
            // Only normal fetches are tied to the player's range, at 1.5 times the collect range.
            bool tooFar = delivery == Delivery.CartOrPlayer
                          && Vector3.Distance(nav.Position, playerPos) > CollectRange() * 1.5f;
            bool timedOut = stateTimer > (hero ? 60f : 15f);
            // In hero mode path failure alone doesn't stop him; HandleUnreachable may hop him
            // instead.
            bool noPath = !hero && (nav.PathFailed || nav.StuckCount >= 2);
            bool blocked = hingeAttempts >= 4 && reach < 4f;
            if (timedOut || noPath || tooFar || blocked)
            {
                Plugin.Debug(string.Format("Gruffy gave up on {0} (timeout {1}, path {2}, far {3}, blocked {4}).",
                    seekGrab.name, timedOut, noPath, tooFar, blocked));
                // Valuables sit out 30 s, heads only 3 s so hero work resumes quickly.
                Blacklist(seekGrab, seekValuable != null ? 30f : 3f);
                hingeAttempts = 0;
                SetState(State.Follow);
            }
        }

        /// <summary>
        /// Casts from hand to target on the default, grabbable and hinge layers and returns the
        /// nearest hit that isn't part of the target itself. NonAlloc results are unordered, hence
        /// the manual nearest search.
        /// </summary>
        private bool FindBlocker(Vector3 from, Vector3 to, PhysGrabObject target, out RaycastHit blocker)
        {
            blocker = default(RaycastHit);
            Vector3 direction = to - from;
            float length = direction.magnitude;
            if (length < 0.05f)
            {
                return false;
            }
            int mask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectHinge");
            int count = Physics.RaycastNonAlloc(from, direction / length, rayBuffer, length, mask,
                QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = rayBuffer[i];
                if (hit.collider == null || hit.distance >= nearest)
                {
                    continue;
                }
                PhysGrabObject grab = hit.collider.GetComponentInParent<PhysGrabObject>();
                if (grab != null && grab == target)
                {
                    continue;
                }
                nearest = hit.distance;
                blocker = hit;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Sets a navmesh path; if it fails and the target is within 8 m with no default-layer
        /// geometry between, he walks straight at it instead.
        /// </summary>
        private void GoTo(Vector3 target, float sampleRadius)
        {
            nav.SetDestination(target, sampleRadius);
            if (nav.PathFailed && Vector3.Distance(nav.Position, target) < 8f
                && !Physics.Linecast(nav.Position + Vector3.up * 0.5f, target, LayerMask.GetMask("Default"),
                    QueryTriggerInteraction.Ignore))
            {
                nav.SetDirect(target, false);
            }
        }

        /// <summary>
        /// After 5 s of failed, stuck or partial paths, probes points from the destination back
        /// toward him (25% steps, up to 75%) and warps to the first navmesh spot that is more than
        /// 2 m from him. Outside hero mode the spot also has to be off screen, so the player never
        /// sees the jump.
        /// </summary>
        private void HandleUnreachable()
        {
            // Towing handles its own stuck cases, so the timer is held at zero.
            if (carrier.TowCart != null || state == State.Tow)
            {
                unreachableTimer = 0f;
                return;
            }
            bool stuck = nav.HasDestination
                         && (nav.PathFailed || nav.StuckCount >= 2 || (!nav.HasPath && nav.PathIsPartial));
            unreachableTimer = stuck ? unreachableTimer + Time.deltaTime : 0f;
            if (unreachableTimer < 5f)
            {
                return;
            }
            unreachableTimer = 0f;
            Vector3 destination = nav.Destination;
            bool hero = LastStanding;
            for (float t = 0f; t <= 0.75f; t += 0.25f)
            {
                Vector3 probe = Vector3.Lerp(destination, nav.Position, t);
                if (!nav.Sample(probe, 3f, out Vector3 spot) || Vector3.Distance(spot, nav.Position) < 2f)
                {
                    continue;
                }
                if (!hero && IsOnScreen(spot + Vector3.up))
                {
                    continue;
                }
                Plugin.Log.LogInfo(string.Format("Gruffy couldn't find a way to {0}; hopping to {1}.", destination, spot));
                // Whatever he carries is dropped before the warp so it isn't dragged through
                // walls.
                carrier.Release(false);
                nav.Warp(spot);
                try
                {
                    CameraGlitch.Instance?.PlayTiny();
                }
                catch
                {
                }
                return;
            }
            if (hero)
            {
                HeroStatus(string.Format("stuck: no walkable spot near {0}", destination));
            }
        }

        /// <summary>
        /// Logs hero status only when the text changes, so calling it every frame is cheap in the
        /// log.
        /// </summary>
        private void HeroStatus(string status)
        {
            if (status != lastHeroStatus)
            {
                lastHeroStatus = status;
                Plugin.Log.LogInfo(Plugin.Stamp() + " [hero] Gruffy: " + status);
            }
        }

        /// <summary>
        /// Carries the held object to the chosen delivery point. Each delivery case sets where he
        /// walks and the hold point; DeliverTo or the drop branch releases it and reports
        /// delivered. Afterwards the hold point and velocity go to the carrier, and the object is
        /// dropped and blacklisted after 2.5 s of lost grip, 60 s, or being stuck 3 times.
        /// </summary>
        private void UpdateCarry(Vector3 playerPos, ref float speed, ref bool sprinting)
        {
            if (!carrier.IsCarrying || carrier.TargetLost())
            {
                carrier.Release(false);
                SetState(State.Follow);
                return;
            }
            speed = Plugin.WalkSpeed.Value * 0.8f;
            // Stops walking while the object lags more than 0.9 m from where it should be, so it
            // can catch up.
            if (carrier.HoldError > 0.9f)
            {
                speed = 0f;
            }
            Vector3 position = nav.Position;
            // Default hold point: 1.15 m up and far enough ahead that the object's radius clears
            // his body.
            Vector3 front = position + Vector3.up * 1.15f + body.Forward * (0.6f + carrier.ObjectRadius);
            Vector3 hold = front;
            bool delivered = false;
            switch (delivery)
            {
                case Delivery.Extraction:
                {
                    // Uses the hero extraction if one is picked, otherwise picks one now.
                    ExtractionPoint point = heroExtraction != null ? heroExtraction : PickExtraction();
                    if (point == null || !LastStanding)
                    {
                        // Release(true) is used when the job is cancelled but the object should
                        // stay put, unlike the failure drops below.
                        carrier.Release(true);
                        SetState(State.Follow);
                        return;
                    }
                    delivered = DeliverTo(ExtractionCenter(point), front, ref hold, 1.6f, SpeechType.CartDrop, false);
                    // Sprints beyond 10 m, but never with a valuable, which is slowed to protect
                    // it.
                    sprinting = NoY(ExtractionCenter(point) - position).magnitude > 10f && carrier.TargetValuable == null;
                    break;
                }
                case Delivery.HoldInZone:
                {
                    ExtractionPoint point = heroExtraction != null ? heroExtraction : PickExtraction();
                    if (point == null || !LastStanding || point.StateIs(ExtractionPoint.State.Complete)
                        || point.StateIs(ExtractionPoint.State.Idle))
                    {
                        carrier.Release(true);
                        SetState(State.Follow);
                        return;
                    }
                    Vector3 center = ExtractionCenter(point);
                    Vector3 away = NoY(position - center);
                    // Parks 1.4 m from the centre on his own side and holds the head down inside
                    // the zone once within 3.5 m, keeping it in the zone for the cash-out.
                    GoTo(center + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 1.4f, 2.5f);
                    hold = NoY(position - center).magnitude < 3.5f ? center + Vector3.down * 0.3f : front;
                    sprinting = false;
                    // Caps stateTimer so this open-ended hold never reaches the 60-second drop.
                    stateTimer = Mathf.Min(stateTimer, 30f);
                    break;
                }
                case Delivery.HeroCart:
                {
                    // A cart he gave up towing no longer takes new heads.
                    if (heroCart == null || !LastStanding || IsStuckCart(heroCart))
                    {
                        carrier.Release(true);
                        SetState(State.Follow);
                        return;
                    }
                    Vector3 cartCenter = CartCenter(heroCart);
                    delivered = DeliverTo(cartCenter, front, ref hold, 1.3f, SpeechType.CartDrop, true);
                    sprinting = NoY(cartCenter - position).magnitude > 10f;
                    break;
                }
                case Delivery.Truck:
                {
                    if (TruckSafetySpawnPoint.instance == null || !LastStanding)
                    {
                        carrier.Release(true);
                        SetState(State.Follow);
                        return;
                    }
                    Vector3 truck = TruckSafetySpawnPoint.instance.transform.position;
                    delivered = DeliverTo(truck + Vector3.up * 0.8f, front, ref hold, 1.2f, SpeechType.CartDrop, false);
                    sprinting = NoY(truck - position).magnitude > 10f;
                    break;
                }
                default:
                {
                    // Normal fetch: uses the cart nearest the player if it is within 30 m of them,
                    // otherwise drops the object 2 m from the player on his side.
                    PhysGrabCart nearCart = FindCart(playerPos);
                    if (nearCart != null && NoY(CartCenter(nearCart) - playerPos).magnitude < 30f)
                    {
                        delivered = DeliverTo(CartCenter(nearCart), front, ref hold, 1.3f, SpeechType.CartDrop, true);
                    }
                    else
                    {
                        Vector3 away = NoY(position - playerPos);
                        Vector3 dropSpot = playerPos + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 2f;
                        nav.SetDestination(dropSpot, 2f);
                        if (NoY(dropSpot - position).magnitude < 1.2f)
                        {
                            // Lowers the object to just off the floor in front of him before
                            // letting go.
                            hold = position + Vector3.up * (0.3f + carrier.ObjectRadius)
                                   + body.Forward * (0.8f + carrier.ObjectRadius);
                            // Only lets go once the object is within 0.4 m of that drop point.
                            if (carrier.HoldError < 0.4f)
                            {
                                carrier.Release(true);
                                delivered = true;
                            }
                        }
                    }
                    break;
                }
            }
            if (delivered)
            {
                scanTimer = 1.5f;
                SetState(State.Follow);
                return;
            }
            // No sprinting with a valuable or a lagging object.
            if (carrier.HoldError > 0.9f || carrier.TargetValuable != null)
            {
                sprinting = false;
            }
            carrier.HoldPoint = hold;
            carrier.CarrierVelocity = nav.Velocity;
            if (!fragileLineSaid && stateTimer > 2.5f && carrier.TargetValuable != null)
            {
                fragileLineSaid = true;
                voice.Say(SpeechType.CarryingFragile, 0.6f, 25f, false);
            }
            // 3 m of hold error counts as a lost grip.
            lostGripTimer = carrier.HoldError > 3f ? lostGripTimer + Time.deltaTime : 0f;
            if (lostGripTimer > 2.5f || stateTimer > 60f || nav.StuckCount >= 3)
            {
                Blacklist(carrier.Target, carrier.TargetValuable != null ? 45f : 3f);
                carrier.Release(false);
                SetState(State.Follow);
            }
        }

        /// <summary>
        /// Delivers into a container at center. He walks to a point approachDistance from it on his
        /// own side; within approachDistance + 2 the hold point blends from in front of him to
        /// above center. Example with 1.3: at 3.3 m the object is still in front, at 2.1 m it is
        /// fully over the centre, at 2.7 m halfway. He releases after 0.25 s with the object within
        /// 0.4 m of the point above the centre and hold error under 0.6.
        /// </summary>
        private bool DeliverTo(Vector3 center, Vector3 front, ref Vector3 hold, float approachDistance, SpeechType line, bool chatty)
        {
            Vector3 position = nav.Position;
            Vector3 away = NoY(position - center);
            Vector3 approach = center + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * approachDistance;
            GoTo(approach, 2.5f);
            float distance = NoY(center - position).magnitude;
            if (distance >= approachDistance + 2f)
            {
                releaseHoldTimer = 0f;
                return false;
            }
            // Holds at least 0.6 m above his own feet and above the container centre, plus
            // clearance scaled by the object's size.
            Vector3 over = new Vector3(center.x,
                Mathf.Max(center.y, position.y + 0.6f) + 0.2f + carrier.ObjectRadius * 0.6f, center.z);
            hold = Vector3.Lerp(front, over, Mathf.InverseLerp(approachDistance + 2f, approachDistance + 0.8f, distance));
            Vector3 held = carrier.Target.rb.worldCenterOfMass;
            if (distance < approachDistance + 1.6f && NoY(held - over).magnitude < 0.4f && carrier.HoldError < 0.6f)
            {
                releaseHoldTimer += Time.deltaTime;
                if (releaseHoldTimer > 0.25f)
                {
                    carrier.Release(true);
                    if (chatty || carrier.TargetValuable != null)
                    {
                        // Non-chatty deliveries only speak for valuables.
                        voice.Say(line, 0.6f, 15f, false);
                    }
                    return true;
                }
                return false;
            }
            releaseHoldTimer = 0f;
            return false;
        }

        /// <summary>
        /// Nearest active cart to the player; the answer is cached for 2 s unless the cart
        /// disappears.
        /// </summary>
        private PhysGrabCart FindCart(Vector3 playerPos)
        {
            cartRefreshTimer -= Time.deltaTime;
            if (cart != null && cartRefreshTimer > 0f)
            {
                return cart;
            }
            cartRefreshTimer = 2f;
            cart = null;
            float bestDistance = float.MaxValue;
            foreach (PhysGrabCart candidate in UnityEngine.Object.FindObjectsOfType<PhysGrabCart>())
            {
                if (candidate == null || !candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }
                float distance = Vector3.Distance(CartCenter(candidate), playerPos);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    cart = candidate;
                }
            }
            return cart;
        }

        /// <summary>
        /// Centre of the cart's inner volume when it has one, else 0.4 m above its origin.
        /// </summary>
        private static Vector3 CartCenter(PhysGrabCart target)
        {
            return target.inCart != null ? target.inCart.position : target.transform.position + Vector3.up * 0.4f;
        }

        // --- Threats ---

        private void ScanThreats(Vector3 playerPos, float dt)
        {
            // Runs every 0.25 s and rebuilds the per-scan flags from scratch.
            threatScanTimer -= dt;
            if (threatScanTimer > 0f)
            {
                return;
            }
            threatScanTimer = 0.25f;
            bool found = false;
            nearestEnemyDistance = float.MaxValue;
            playerThreatened = false;
            sensedHauntedEnemy = false;
            beingHunted = false;
            if (EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null)
            {
                threatActive = false;
                return;
            }
            Vector3 position = nav.Position;
            // Looks from crouch or crawl height while hiding, cowering or tucking, so cover works
            // both ways.
            float eyeHeight = state == State.Hide || state == State.Cower || tucking ? (body.Crawl ? 0.4f : 0.75f) : 1.4f;
            Vector3 eye = position + Vector3.up * eyeHeight;
            float triggerDistance = Plugin.FleeTriggerDistance.Value;
            foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
            {
                if (parent == null || !parent.Spawned || parent.Enemy == null)
                {
                    continue;
                }
                Enemy enemy = parent.Enemy;
                if (!enemy.gameObject.activeInHierarchy || enemy.CurrentState == EnemyState.Spawn
                    || enemy.CurrentState == EnemyState.Despawn)
                {
                    continue;
                }
                Vector3 center = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
                float distance = Vector3.Distance(eye, center);
                // Calm monsters are skipped entirely and stop hunting him.
                bool? danger = DangerNow(enemy);
                if (danger == false)
                {
                    huntedBy.Remove(enemy);
                    continue;
                }
                nearestEnemyDistance = Mathf.Min(nearestEnemyDistance, distance);
                // Sight needs under 15 m and a clear line from the monster to his eye.
                bool sees = distance < 15f && ClearLine(center, eye);
                MaybeGetNoticed(enemy, distance, sees);
                bool chasing = enemy.CurrentState == EnemyState.Chase || enemy.CurrentState == EnemyState.ChaseBegin
                               || enemy.CurrentState == EnemyState.ChaseSlow;
                if (chasing && Vector3.Distance(center, playerPos) < 7f)
                {
                    playerThreatened = true;
                }
                // A monster that noticed him counts as hunting for 4 s after the notice, unless it
                // is stunned.
                bool hunting = huntedBy.TryGetValue(enemy, out float markedAt) && Time.time - markedAt < 4f
                               && enemy.CurrentState != EnemyState.Stunned;
                if (sees && (hunting || chasing || enemy.CurrentState == EnemyState.Investigate))
                {
                    lastSpottedTime = Time.time;
                    lastSpottedAt = position;
                }
                if (hunting && distance < SightRange)
                {
                    beingHunted = true;
                }
                // Alarming means chasing, investigating, within 4 m, hunting him, or a special
                // monster that DangerNow says is set off.
                bool alarming = chasing || enemy.CurrentState == EnemyState.Investigate || distance < 4f
                                || hunting || danger == true;
                // Flee reach depends on mood. With a trigger distance of 10: hunting gives 14,
                // brave gives 3, hero mode 7, otherwise 10.
                float reach = hunting ? Mathf.Max(triggerDistance, 14f)
                    : braveTimer > 0f ? 3f
                    : LastStanding ? triggerDistance * 0.7f : triggerDistance;
                if (distance < reach && alarming && enemy.CurrentState != EnemyState.Stunned)
                {
                    // Within reach a threat counts when either direction has a clear line, it is
                    // within 40% of the trigger distance, or it hunts him; otherwise it only makes
                    // him uneasy.
                    if (sees || ClearLine(eye, center) || distance < triggerDistance * 0.4f || hunting)
                    {
                        // Keeps the nearest counted threat; the first one found always replaces
                        // the previous scan's position.
                        if (!found || distance < Vector3.Distance(eye, threatPosition))
                        {
                            threatPosition = center;
                            threatName = parent.enemyName;
                        }
                        found = true;
                    }
                    else if (distance < 22f)
                    {
                        sensedHauntedEnemy = true;
                    }
                }
                else if (distance < 22f)
                {
                    sensedHauntedEnemy = true;
                }
            }
            if (found)
            {
                threatActive = true;
                threatClearTimer = 0f;
            }
            else if (threatActive)
            {
                // Counts up in scan steps; 2.5 s with no counted threat clears it.
                threatClearTimer += 0.25f;
                if (threatClearTimer > 2.5f)
                {
                    threatActive = false;
                }
            }
            // Body contact damage shares this 4 Hz cadence.
            BodyContactCheck();
        }

        /// <summary>
        /// Starts fear: drops any carried object (blacklisted 10 s for valuables, 2 s for heads)
        /// and any tow, screams, then hides if the threat is far and hiding isn't on cooldown, else
        /// runs.
        /// </summary>
        private void EnterFlee()
        {
            if (carrier.IsCarrying)
            {
                Blacklist(carrier.Target, carrier.TargetValuable != null ? 10f : 2f);
                carrier.Release(false);
            }
            carrier.StopTow(false);
            Scream(SpeechType.Monster, 1f, 10f);
            tucking = false;
            goingToHide = false;
            body.Crawl = false;
            // Close means within 7 m, being hunted, or hurt in the last 2 s; then there is no time
            // to hide.
            bool close = nearestEnemyDistance < 7f || beingHunted || Time.time - lastHurtTime < 2f;
            if (!close && Time.time >= hideRetryAt && TryStartHide(7f))
            {
                return;
            }
            StartEscape(close ? "it's close" : "nowhere good to hide");
        }

        /// <summary>
        /// Fallback run target when FindEscapePoint finds nothing: probes 7 directions around "away
        /// from the threat" at 11 m and 7 m. The score is distance from the threat, minus a little
        /// for angle, plus 8 if hidden, minus 0.3 per metre from a player who is safe. Returns
        /// false when no probe had a short enough path.
        /// </summary>
        private bool FindFleePoint(out Vector3 goal)
        {
            goal = nav.Position;
            Vector3 position = nav.Position;
            Vector3 away = NoY(position - threatPosition);
            away = away.sqrMagnitude > 0.01f ? away.normalized : NoY(UnityEngine.Random.insideUnitSphere).normalized;
            PlayerAvatar player = PlayerAvatar.instance;
            Vector3 playerPos = player != null ? player.transform.position : position;
            bool stayNearPlayer = player != null && !player.isDisabled && Vector3.Distance(playerPos, threatPosition) > 7f;
            float bestScore = float.MinValue;
            float[] angles = { 0f, 35f, -35f, 70f, -70f, 110f, -110f };
            foreach (float range in new[] { 11f, 7f })
            {
                foreach (float angle in angles)
                {
                    Vector3 probe = position + Quaternion.Euler(0f, angle, 0f) * away * range;
                    // Paths longer than 2.5 times the probe range are rejected as detours.
                    if (!nav.Sample(probe, 3f, out Vector3 spot) || !nav.CanReach(spot, 1f, out float pathLength)
                        || pathLength > range * 2.5f)
                    {
                        continue;
                    }
                    float score = Vector3.Distance(spot, threatPosition) - Mathf.Abs(angle) * 0.02f;
                    if (HiddenFrom(spot, threatPosition))
                    {
                        score += 8f;
                    }
                    if (stayNearPlayer)
                    {
                        score -= Vector3.Distance(spot, playerPos) * 0.3f;
                    }
                    if (score > bestScore)
                    {
                        bestScore = score;
                        goal = spot;
                    }
                }
            }
            return bestScore > float.MinValue;
        }

        /// <summary>
        /// Stays crouched while the threat lasts and tries a fresh escape every 2 s.
        /// </summary>
        private void UpdateCower(ref bool crouching)
        {
            crouching = true;
            if (!threatActive)
            {
                SetState(State.Follow);
                return;
            }
            if (stateTimer > 2f)
            {
                // Resetting stateTimer keeps the 2 s rhythm even if StartEscape ends up cowering
                // again.
                stateTimer = 0f;
                StartEscape("trying again");
            }
        }

        // --- Health, death and revival ---

        private void TakeDamage(int amount, Vector3 from, bool instantKill = false)
        {
            // Does nothing when dying is off, when already dead, or during the 1.5 s of
            // invulnerability after the last hit.
            if (!Plugin.GruffyCanDie.Value || dead || Time.time < invulnerableUntil)
            {
                return;
            }
            invulnerableUntil = Time.time + 1.5f;
            // Instant kills take all remaining health; other hits are scaled by the damage setting
            // with a minimum of 1. Example: 30 damage at 0.4 takes 12.
            amount = instantKill ? health : Mathf.Max(1, Mathf.RoundToInt(amount * Plugin.GruffyDamageTaken.Value));
            health -= amount;
            lastHurtTime = Time.time;
            Plugin.Log.LogInfo(string.Format("{0} Gruffy took {1} damage ({2}/{3} left).",
                Plugin.Stamp(), amount, Mathf.Max(health, 0), Plugin.GruffyMaxHealth.Value));
            if (health <= 0)
            {
                Die();
                return;
            }
            StartKnockback(from);
            // The pain scream is certain below 40% health, otherwise 60%.
            Scream(SpeechType.LowHealth, health < Plugin.GruffyMaxHealth.Value * 0.4f ? 1f : 0.6f, 6f);
            if (Plugin.FleeFromEnemies.Value)
            {
                // The hit's source becomes the threat even without a sighting, so he flees from
                // it.
                threatPosition = from;
                threatActive = true;
                braveTimer = 0f;
                // Already fleeing: re-plan at once, since the current route led into the hit.
                if (state == State.Flee)
                {
                    StartEscape("it hit him");
                }
            }
        }

        /// <summary>
        /// Drops everything, hides the body and leaves a head at chest height in its place. If no
        /// head can be made he stays dead until the level ends.
        /// </summary>
        private void Die()
        {
            dead = true;
            health = 0;
            carrier.Release(false);
            nav.Stop();
            SetState(State.Follow);
            Vector3 headSpot = nav.Position + Vector3.up * 1.1f;
            Plugin.Log.LogInfo(Plugin.Stamp() + " Gruffy died.");
            voice.Say(SpeechType.Death, 1f, 20f, true);
            PlayerAvatar player = PlayerAvatar.instance;
            if (player != null)
            {
                try
                {
                    // Borrows the local player's death sound and effect; failures there are only
                    // logged.
                    player.deathSound?.Play(headSpot, 1f, 1f, 1f, 1f);
                    if (player.deathSpot != null)
                    {
                        Instantiate(player.deathSpot, nav.Position, Quaternion.identity);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Debug("Death effects skipped: " + e.Message);
                }
            }
            body.SetVisible(false);
            head = GruffyHead.Create(player, headSpot, out string why);
            if (head == null)
            {
                Plugin.Log.LogWarning("Gruffy left no head (" + why + "); he'll come back next level.");
            }
            truckReviveTimer = 2f;
        }

        /// <summary>
        /// While dead only the head is ticked and followed. He revives at full health once every
        /// extraction is done and the head has sat in the truck for 2 s without a break.
        /// </summary>
        private void TickDead()
        {
            if (head == null || !head.Exists)
            {
                return;
            }
            head.Tick();
            transform.position = head.Position;
            RoundDirector director = RoundDirector.instance;
            if (director != null && director.allExtractionPointsCompleted && head.InTruck)
            {
                truckReviveTimer -= Time.deltaTime;
                if (truckReviveTimer <= 0f)
                {
                    Revive(1f);
                }
            }
            else
            {
                truckReviveTimer = 2f;
            }
        }

        /// <summary>
        /// Revives at half health when his head was inside an extraction point at cash-out.
        /// </summary>
        internal void OnExtractionCashOut()
        {
            if (dead && head != null && head.InExtractionPoint)
            {
                Revive(0.5f);
            }
        }

        /// <summary>
        /// Stands him up where the head lay (or where he was), with health rounded from the
        /// fraction and never below 1. Example: max 100 at 0.5 gives 50.
        /// </summary>
        private void Revive(float healthFraction)
        {
            Vector3 spot = head != null ? head.Position : nav.Position;
            head?.Destroy();
            head = null;
            nav.Warp(spot);
            transform.position = nav.Position;
            dead = false;
            health = Mathf.Max(1, Mathf.RoundToInt(Plugin.GruffyMaxHealth.Value * healthFraction));
            body.SetVisible(true);
            SetState(State.Follow);
            Plugin.Log.LogInfo(Plugin.Stamp() + " Gruffy was revived.");
            try
            {
                CameraGlitch.Instance?.PlayShort();
            }
            catch
            {
            }
            voice.Say(SpeechType.Revived, 1f, 20f, true);
        }

        // A scream that was heard draws monsters to him.
        private void Scream(SpeechType type, float chance, float cooldown)
        {
            // Only a line that was actually spoken draws monsters, and only the host or a single
            // player sets the investigate point, at his head height.
            if (voice.Say(type, chance, cooldown, false) && EnemyDirector.instance != null
                && SemiFunc.IsMasterClientOrSingleplayer())
            {
                EnemyDirector.instance.SetInvestigate(nav.Position + Vector3.up * 1.4f, 5f, false);
            }
        }

        // --- Talking ---

        private void Commentary(PlayerAvatar player)
        {
            // Nothing else is said until the greeting has played.
            if (greetTimer > 0f)
            {
                greetTimer -= Time.deltaTime;
                if (greetTimer <= 0f)
                {
                    voice.Say(SpeechType.Greeting, 1f, 20f, true);
                }
                return;
            }
            // Player death and revival are caught by comparing with playerWasDead, so each fires
            // once per transition.
            if (player.isDisabled && !playerWasDead)
            {
                Plugin.Log.LogInfo(string.Format("{0} You died. Gruffy is alive ({1}/{2}); hero mode {3}.",
                    Plugin.Stamp(), health, Plugin.GruffyMaxHealth.Value, LastStanding ? "on" : "off"));
            }
            if (player.isDisabled && !playerWasDead && !LastStanding)
            {
                voice.Say(SpeechType.TeammateDanger, 1f, 5f, true);
            }
            if (player.isDisabled && !playerWasDead)
            {
                // Remembers whether hero mode began with this death.
                gruffyCarrying = LastStanding;
            }
            if (!player.isDisabled && playerWasDead)
            {
                rescueLineSaid = false;
                if (gruffyCarrying && !dead && Plugin.TrashTalk.Value)
                {
                    voice.Say(SpeechType.PlayerRevived, 1f, 20f, true);
                }
                gruffyCarrying = false;
            }
            playerWasDead = player.isDisabled;
            if (SemiFunc.RunIsLevel() && RoundDirector.instance != null)
            {
                int completed = RoundDirector.instance.extractionPointsCompleted;
                // Any newly completed extraction gets a line, except the last one, which gets the
                // mission-complete line below.
                if (completed > lastExtractions)
                {
                    lastExtractions = completed;
                    if (!RoundDirector.instance.allExtractionPointsCompleted)
                    {
                        voice.Say(SpeechType.Extraction, 1f, 5f, !voice.IsSpeaking);
                    }
                }
                if (RoundDirector.instance.allExtractionPointsCompleted && !missionDone)
                {
                    missionDone = true;
                    voice.Say(SpeechType.MissionComplete, 1f, 20f, true);
                }
            }
            if (playerThreatened && state != State.Flee && state != State.Cower)
            {
                voice.Say(SpeechType.TeammateDanger, 0.6f, 25f, false);
            }
            else if (sensedHauntedEnemy && !threatActive && state != State.Hide)
            {
                voice.Say(SpeechType.Haunted, 0.6f, 40f, false);
            }
            // Idle chatter: trash talk in hero mode, otherwise a joke or idle line while following
            // or scouting, always only when calm.
            if (Time.time > idleChatterAt)
            {
                ScheduleIdleChatter();
                bool calm = !threatActive && state != State.Flee && state != State.Cower && state != State.Hide;
                if (LastStanding)
                {
                    if (calm && Plugin.TrashTalk.Value)
                    {
                        voice.Say(SpeechType.TrashTalk, 1f, 0f, false);
                    }
                }
                else if (calm && (state == State.Follow || state == State.Scout))
                {
                    if (!TellJoke())
                    {
                        voice.Say(SpeechType.Idle, 1f, 0f, false);
                    }
                }
            }
        }

        /// <summary>
        /// Rolls against the joke chance, then picks a kind. With dark and dirty both on the roll
        /// spans 0–1: below 0.5 a dad joke, 0.5–0.75 dark, above that dirty. Returns whether the
        /// voice spoke.
        /// </summary>
        private bool TellJoke()
        {
            if (UnityEngine.Random.value >= Plugin.JokeChance.Value)
            {
                return false;
            }
            float dark = Plugin.DarkJokes.Value ? 0.25f : 0f;
            float dirty = Plugin.DirtyJokes.Value ? 0.25f : 0f;
            float roll = UnityEngine.Random.value * (0.5f + dark + dirty);
            SpeechType joke = roll < 0.5f ? SpeechType.DadJoke
                : roll < 0.5f + dark ? SpeechType.DarkJoke
                : SpeechType.DirtyJoke;
            return voice.Say(joke, 1f, 0f, false);
        }

        private void ScheduleIdleChatter()
        {
            // The gap is at least 5 s and max is never below min.
            float min = Mathf.Max(5f, Plugin.IdleChatterMin.Value);
            float max = Mathf.Max(min, Plugin.IdleChatterMax.Value);
            // Hero trash talk comes more often, with the range capped at 20–45 s.
            if (LastStanding && Plugin.TrashTalk.Value)
            {
                min = Mathf.Min(min, 20f);
                max = Mathf.Min(max, 45f);
            }
            idleChatterAt = Time.time + UnityEngine.Random.Range(min, max);
        }

        /// <summary>
        /// Teleports him 4 m behind the player when he is farther than the catch-up distance, or
        /// stuck and beyond the follow maximum. It only does so when both his current spot and the
        /// new spot are off screen.
        /// </summary>
        private void CatchUpIfLost(PlayerAvatar player, Vector3 playerPos)
        {
            // Fleeing, cowering or a dead player never trigger it.
            if (state == State.Flee || state == State.Cower || player.isDisabled)
            {
                return;
            }
            float distance = Vector3.Distance(nav.Position, playerPos);
            bool lost = distance > Plugin.CatchUpTeleportDistance.Value
                        || (nav.StuckCount >= 3 && distance > Plugin.FollowMaxDistance.Value);
            if (!lost || IsOnScreen(nav.Position + Vector3.up))
            {
                return;
            }
            Vector3 behind = playerPos - NoY(player.transform.forward).normalized * 4f;
            if (nav.Sample(behind, 3f, out Vector3 spot) && !IsOnScreen(spot + Vector3.up))
            {
                Plugin.Debug(string.Format("Gruffy was lost ({0:0}m away); catching up.", distance));
                if (carrier.IsCarrying)
                {
                    carrier.Release(false);
                }
                nav.Warp(spot);
                SetState(State.Follow);
            }
        }

        /// <summary>
        /// Visible means inside the camera's viewport, in front of it, with no default-layer
        /// geometry on the line from the camera.
        /// </summary>
        private static bool IsOnScreen(Vector3 position)
        {
            Camera camera = GameDirector.instance != null ? GameDirector.instance.MainCamera : Camera.main;
            if (camera == null)
            {
                return false;
            }
            Vector3 viewport = camera.WorldToViewportPoint(position);
            if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f)
            {
                return false;
            }
            return !Physics.Linecast(camera.transform.position, position, LayerMask.GetMask("Default"),
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The only state switch. It always resets stateTimer, even for the same state, and it
        /// tears down what the old state owned: seek target, path in Follow, tow, gnome yank, crawl
        /// and hiding flags, and the hinge wait. Code that sets those before calling SetState loses
        /// them.
        /// </summary>
        private void SetState(State next)
        {
            if (next != state)
            {
                Plugin.Debug(string.Format("Gruffy: {0} -> {1}", state, next));
            }
            state = next;
            stateTimer = 0f;
            if (next != State.Seek)
            {
                seekGrab = null;
                seekValuable = null;
            }
            if (next == State.Follow)
            {
                nav.Stop();
            }
            if (next != State.Tow)
            {
                carrier.StopTow(false);
            }
            if (next != State.SmashGnome && carrier.IsYanking)
            {
                carrier.StopYank();
            }
            if (next != State.Hide && next != State.Flee)
            {
                body.Crawl = false;
                goingToHide = false;
                tucking = false;
            }
            if (next != State.OpenContainer && next != State.Seek)
            {
                hingeWaitTimer = 0f;
            }
        }

        /// <summary>
        /// Flattens a vector onto the ground plane; most distance checks here are horizontal.
        /// </summary>
        private static Vector3 NoY(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        // --- Fleeing and hiding ---

        private static int HideMask => LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");

        private string ThreatLabel => !string.IsNullOrEmpty(threatName) ? "the " + threatName : "a monster";

        private static void FleeLog(string message)
        {
            Plugin.Log.LogInfo(Plugin.Stamp() + " Gruffy: " + message + ".");
        }

        /// <summary>
        /// Chooses where to run. It tries in order: an escape point that keeps clear of the threat,
        /// one that squeezes past it, a local flee point, a hiding spot if he hasn't been seen for
        /// 0.5 s, and finally cowering in place.
        /// </summary>
        private void StartEscape(string why)
        {
            bool firstRun = state != State.Flee;
            goingToHide = false;
            tucking = false;
            body.Crawl = false;
            bool squeezing = false;
            bool found = FindEscapePoint(false, out Vector3 goal, out _);
            if (!found)
            {
                found = squeezing = FindEscapePoint(true, out goal, out _);
            }
            if (found || FindFleePoint(out goal))
            {
                fleeGoal = goal;
                SetState(State.Flee);
                nav.SetDestination(fleeGoal, 2f);
                // On the first run away from a monster more than 4 m off, 25% of the time he
                // dives, with no slowdown during the dive.
                if (firstRun && nearestEnemyDistance > 4f && UnityEngine.Random.value < 0.25f)
                {
                    body.StartTumble(0.7f);
                    diveTimer = 0.7f;
                }
                FleeLog(string.Format("running from {0} ({1:0}m away; {2}), heading somewhere {3:0}m from it{4}",
                    ThreatLabel, nearestEnemyDistance, why, Vector3.Distance(goal, threatPosition),
                    squeezing ? " (squeezing past it)" : ""));
                return;
            }
            if (Time.time - lastSpottedTime > 0.5f && TryStartHide(3f))
            {
                return;
            }
            SetState(State.Cower);
            nav.Stop();
            FleeLog(string.Format("cornered by {0} ({1:0}m away), nowhere to run", ThreatLabel, nearestEnemyDistance));
        }

        /// <summary>
        /// Searches for cover at least minThreatDistance from the threat and, if found, runs to it
        /// in Flee with goingToHide set. hideTuck and hideLow are written even when nothing is
        /// found.
        /// </summary>
        private bool TryStartHide(float minThreatDistance)
        {
            if (!FindHidingSpot(threatPosition, minThreatDistance, out Vector3 navSpot, out hideTuck, out hideLow))
            {
                return false;
            }
            goingToHide = true;
            tucking = false;
            fleeGoal = navSpot;
            SetState(State.Flee);
            nav.SetDestination(fleeGoal, 2f);
            string where = hideDoor != null
                ? "inside " + CleanName(hideDoor.name)
                : hideTuck.HasValue
                    ? hideLow ? "under something" : "tucked in behind something"
                    : "in a closet/corner";
            doorWait = 0f;
            FleeLog(string.Format("lost {0} for now; going to hide {1} {2:0}m from it",
                ThreatLabel, where, Vector3.Distance(hideTuck.GetValueOrDefault(navSpot), threatPosition)));
            return true;
        }

        /// <summary>
        /// Looks for a far escape spot. Candidates come from level path points and from probes
        /// 15–22 m away in five directions away from the threat. They are kept only 10–45 m from
        /// him, well away from the threat, and not within 10 m of the truck. The 14 best by rough
        /// score are path-checked for length and for how close the path passes the threat, then
        /// rescored from the path end. Returns false when none survive.
        /// </summary>
        private bool FindEscapePoint(bool squeezePast, out Vector3 goal, out float pathLength)
        {
            goal = nav.Position;
            pathLength = 0f;
            Vector3 myPos = nav.Position;
            Vector3 threat = threatPosition;
            float myThreatDistance = Vector3.Distance(myPos, threat);
            LevelPoint truckPoint = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathTruck : null;
            bool hasTruck = truckPoint != null;
            Vector3 truck = hasTruck ? truckPoint.transform.position : Vector3.zero;
            List<(Vector3 point, float score, float bonus)> candidates = new List<(Vector3 point, float score, float bonus)>();

            void Consider(Vector3 point, float bonus)
            {
                float fromMe = Vector3.Distance(point, myPos);
                float fromThreat = Vector3.Distance(point, threat);
                // Normal runs need a spot 5 m farther from the threat than he is; squeezing past
                // accepts at least 6 m and more than his current distance plus 1 m.
                float minFromThreat = squeezePast ? Mathf.Max(6f, myThreatDistance + 1f) : myThreatDistance + 5f;
                if (fromMe < 10f || fromMe > 45f || fromThreat < minFromThreat)
                {
                    return;
                }
                if (hasTruck && Vector3.Distance(point, truck) < 10f)
                {
                    return;
                }
                // Rough score: distance from the threat minus 0.3 per metre from him, plus the
                // bonus (-6 for dead ends, -2 for raw probes).
                candidates.Add((point, fromThreat - fromMe * 0.3f + bonus, bonus));
            }

            List<LevelPoint> points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points != null)
            {
                foreach (LevelPoint point in points)
                {
                    if (point == null || point.Truck || point.inStartRoom)
                    {
                        continue;
                    }
                    if (point.Room != null && point.Room.Truck)
                    {
                        continue;
                    }
                    bool deadEnd = point.ConnectedPoints == null || point.ConnectedPoints.Count <= 1;
                    Consider(point.transform.position, deadEnd ? -6f : 0f);
                }
            }
            Vector3 away = NoY(myPos - threat);
            away = away.sqrMagnitude > 0.01f ? away.normalized : NoY(UnityEngine.Random.insideUnitSphere).normalized;
            foreach (float angle in new[] { 0f, 40f, -40f, 80f, -80f })
            {
                foreach (float range in new[] { 15f, 22f })
                {
                    if (nav.Sample(myPos + Quaternion.Euler(0f, angle, 0f) * away * range, 3f, out Vector3 spot))
                    {
                        Consider(spot, -2f);
                    }
                }
            }
            if (candidates.Count == 0)
            {
                return false;
            }
            candidates.Sort((a, b) => b.score.CompareTo(a.score));
            // The path may pass at most this close to the threat. Example: 6 m from the threat
            // needs 4 m normally (min of 4 and 5.5) and 2 m when squeezing (min of 2 and 2.4).
            float requiredClearance = squeezePast
                ? Mathf.Min(2f, myThreatDistance * 0.4f)
                : Mathf.Min(4f, myThreatDistance - 0.5f);
            float bestScore = float.MinValue;
            int tried = 0;
            foreach ((Vector3 point, float score, float bonus) candidate in candidates)
            {
                if (tried++ >= 14)
                {
                    break;
                }
                // Rejects paths over 60 m or over 2.2 times the straight distance plus 4 m.
                if (!nav.TryPath(candidate.point, 2f, out Vector3[] corners, out float length) || corners.Length == 0
                    || length > 60f || length > Vector3.Distance(candidate.point, myPos) * 2.2f + 4f)
                {
                    continue;
                }
                float clearance = PathClearance(corners, threat, 1.5f);
                if (clearance < requiredClearance)
                {
                    continue;
                }
                Vector3 end = corners[corners.Length - 1];
                // Final score: how far the path end is from the threat, minus 0.3 per path metre,
                // plus half the clearance up to 5, plus the bonus, plus 6 if the end is hidden.
                float score = Vector3.Distance(end, threat) - length * 0.3f + Mathf.Min(clearance, 10f) * 0.5f + candidate.bonus;
                if (HiddenFrom(end, threat))
                {
                    score += 6f;
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    goal = end;
                    pathLength = length;
                }
            }
            return bestScore > float.MinValue;
        }

        // The closest a path comes to the threat, ignoring its first few metres.
        private static float PathClearance(Vector3[] corners, Vector3 threat, float skip)
        {
            // Samples every 0.75 m and each corner over the first 25 m walked, skipping the first
            // skip metres, so a path starting near the threat isn't ruled out by where he already
            // stands. Returns MaxValue for a path with no segments.
            float closest = float.MaxValue;
            float walked = 0f;
            for (int i = 1; i < corners.Length && walked < 25f; i++)
            {
                Vector3 start = corners[i - 1];
                Vector3 end = corners[i];
                float length = Vector3.Distance(start, end);
                for (float along = 0f; along <= length; along += 0.75f)
                {
                    if (walked + along < skip)
                    {
                        continue;
                    }
                    Vector3 point = length > 0.001f ? Vector3.Lerp(start, end, along / length) : start;
                    closest = Mathf.Min(closest, Vector3.Distance(point, threat));
                }
                walked += length;
                if (walked >= skip)
                {
                    closest = Mathf.Min(closest, Vector3.Distance(end, threat));
                }
            }
            return closest;
        }

        /// <summary>
        /// Sprints to fleeGoal. Once unseen for 1.5 s with no monster within 10 m, tries to hide
        /// every 0.75 s. Ends fleeing when the threat has been gone 3 s, and re-plans when he
        /// arrives, the threat cuts him off, or 10 s pass.
        /// </summary>
        private void UpdateFlee(ref bool sprinting)
        {
            if (goingToHide)
            {
                UpdateRunToHide(ref sprinting);
                return;
            }
            sprinting = true;
            nav.SetDestination(fleeGoal, 2f);
            float sinceSeen = Time.time - lastSpottedTime;
            hideSearchTimer -= Time.deltaTime;
            if (sinceSeen > 1.5f && nearestEnemyDistance > 10f && hideSearchTimer <= 0f && Time.time >= hideRetryAt)
            {
                hideSearchTimer = 0.75f;
                if (TryStartHide(8f))
                {
                    return;
                }
            }
            if (!threatActive && !beingHunted && sinceSeen > 3f)
            {
                FleeLog("got away");
                SetState(State.Follow);
                return;
            }
            bool arrived = !nav.HasPath || NoY(fleeGoal - nav.Position).magnitude < 1.5f;
            bool cutOff = Vector3.Distance(fleeGoal, threatPosition) < 4f;
            // The 0.5 s guard stops a fresh goal from being re-planned on the frame it was set.
            if (stateTimer > 0.5f && (arrived || cutOff || stateTimer > 10f))
            {
                StartEscape(cutOff ? "it cut him off" : "still not safe");
            }
        }

        /// <summary>
        /// Runs to a hiding spot in stages: sprint to the stand spot, open the door if it is a
        /// closed container, then tuck in slowly and settle. Being seen, the threat reaching the
        /// spot, or 9 s without settling sends him back to running, with hiding on cooldown.
        /// </summary>
        private void UpdateRunToHide(ref bool sprinting)
        {
            float distance = NoY(fleeGoal - nav.Position).magnitude;
            Vector3 hideSpot = hideTuck ?? fleeGoal;
            // Seen means spotted within the last 0.3 s by something under 9 m away.
            bool seen = Time.time - lastSpottedTime < 0.3f && nearestEnemyDistance < 9f;
            bool threatAtSpot = Vector3.Distance(hideSpot, threatPosition) < 5f;
            if (stateTimer > 0.3f && (seen || threatAtSpot))
            {
                hideRetryAt = Time.time + 2f;
                StartEscape(seen ? "it saw him heading for cover" : "it's right by his hiding spot");
                return;
            }
            if (!tucking)
            {
                sprinting = true;
                // Waits for the pulled door to swing before tucking.
                if (doorWait > 0f)
                {
                    nav.Stop();
                    doorWait -= Time.deltaTime;
                    if (doorWait <= 0f)
                    {
                        BeginTuck();
                    }
                    return;
                }
                nav.SetDestination(fleeGoal, 2f);
                // Arrived within 1.2 m, or within 2.5 m when the path has ended.
                if (distance < 1.2f || (!nav.HasPath && distance < 2.5f))
                {
                    if (hideDoor != null && !hideDoor.dead && !hideDoor.broken && hideDoor.closed)
                    {
                        OpenHideDoor();
                        return;
                    }
                    BeginTuck();
                    return;
                }
            }
            else
            {
                sprinting = false;
                tuckTimer += Time.deltaTime;
                // Settles within 0.25 m of the tuck spot or after 2.5 s of trying.
                if (distance < 0.25f || tuckTimer > 2.5f)
                {
                    SettleIntoHiding();
                    return;
                }
            }
            if (stateTimer > 9f)
            {
                hideRetryAt = Time.time + 3f;
                StartEscape("couldn't reach cover in time");
            }
        }

        /// <summary>
        /// Switches to a straight move into the tuck spot, crawling if it is low.
        /// </summary>
        private void BeginTuck()
        {
            tucking = true;
            tuckTimer = 0f;
            fleeGoal = hideTuck ?? fleeGoal;
            body.Crawl = hideLow;
            nav.SetDirect(fleeGoal, true);
        }

        /// <summary>
        /// Pulls the hiding door at its nearest point to his hand, then waits 0.9 s; without a
        /// collider or rigidbody he just tucks in.
        /// </summary>
        private void OpenHideDoor()
        {
            Collider doorCollider = hideDoor.GetComponentInChildren<Collider>();
            Rigidbody rb = hideDoor.GetComponent<Rigidbody>();
            if (doorCollider == null || rb == null)
            {
                BeginTuck();
                return;
            }
            Vector3 hand = nav.Position + Vector3.up * 1.2f;
            Vector3 grip = doorCollider.ClosestPoint(hand);
            carrier.PullHinge(rb, grip, hand + Vector3.up * 0.2f, 0.8f);
            doorWait = 0.9f;
            nav.Stop();
        }

        /// <summary>
        /// Re-checks the spot on arrival: more than 0.6 m short, a container that the threat can
        /// see into, or open cover that now scores 0 or less all send him running again with hiding
        /// on cooldown. Otherwise he snaps onto the spot and enters Hide.
        /// </summary>
        private void SettleIntoHiding()
        {
            tucking = false;
            goingToHide = false;
            carrier.StopHinge();
            Vector3 spot = fleeGoal;
            float shortBy = NoY(spot - nav.Position).magnitude;
            if (shortBy > 0.6f)
            {
                hideRetryAt = Time.time + 3f;
                StartEscape(string.Format("couldn't squeeze into his hiding spot ({0:0.0}m short)", shortBy));
                return;
            }
            nav.Place(spot);
            bool low = hideLow;
            string where;
            if (hideDoor != null)
            {
                if (!HiddenFrom(spot, threatPosition))
                {
                    hideRetryAt = Time.time + 3f;
                    StartEscape("it can see into his hiding spot");
                    return;
                }
                where = "inside " + CleanName(hideDoor.name);
            }
            else
            {
                float cover = CoverScore(spot, threatPosition, HideMask, out low);
                if (cover <= 0f)
                {
                    hideRetryAt = Time.time + 3f;
                    // -100 from CoverScore means he is in plain view; other non-positive scores
                    // mean too little roof or walls.
                    StartEscape(cover <= -100f ? "it can see his hiding spot now" : "that spot wasn't real cover");
                    return;
                }
                where = low ? "under something" : "boxed into a corner";
            }
            // The crawl choice comes from the fresh check, not from the search.
            hideLow = low;
            body.Crawl = low;
            HeroStatusIfHero("hiding " + where);
            FleeLog(string.Format("hiding {0}, {1:0}m from {2}", where, nearestEnemyDistance, ThreatLabel));
            SetState(State.Hide);
        }

        /// <summary>
        /// Strips Unity's clone suffix for log text; an empty name becomes "a cupboard".
        /// </summary>
        private static string CleanName(string name)
        {
            name = name.Replace("(Clone)", "").Trim();
            return !string.IsNullOrEmpty(name) ? "the " + name : "a cupboard";
        }

        // Cupboards and closets with a door he can shut himself into.
        private void ConsiderContainers(Vector3 threat, float minThreatDistance, float myThreatDistance,
            bool recentlySeen, float requiredClearance, ref float bestScore, ref Vector3 navSpot,
            ref Vector3? tuck, ref bool low, ref PhysGrabHinge door)
        {
            // Scores hinged containers within 12 m the same way FindHidingSpot scores open cover
            // and replaces the best when one wins. The inside must be far enough from the threat,
            // not closer to it than he is, away from where he was last seen, with its front
            // hidden. Path cost is checked last because it is the most expensive.
            Vector3 position = nav.Position;
            int count = Physics.OverlapSphereNonAlloc(position + Vector3.up, 12f, hingeBuffer,
                LayerMask.GetMask("PhysGrabObjectHinge"), QueryTriggerInteraction.Ignore);
            hingesTried.Clear();
            for (int i = 0; i < count; i++)
            {
                PhysGrabHinge hinge = hingeBuffer[i] != null ? hingeBuffer[i].GetComponentInParent<PhysGrabHinge>() : null;
                if (hinge == null || hinge.dead || hinge.broken || !hingesTried.Add(hinge))
                {
                    continue;
                }
                if (!ContainerInterior(hinge, out Vector3 inside, out Vector3 front, out Vector3 outside, out bool crawl))
                {
                    continue;
                }
                if (Vector3.Distance(inside, threat) < minThreatDistance)
                {
                    continue;
                }
                // When the threat is within 15 m, spots nearer to it than he is are skipped so he
                // never runs toward it.
                if (myThreatDistance < 15f && NoY(inside - threat).magnitude < myThreatDistance - 1f)
                {
                    continue;
                }
                if (recentlySeen && Vector3.Distance(inside, lastSpottedAt) < 6f)
                {
                    continue;
                }
                if (!HiddenFrom(front, threat))
                {
                    continue;
                }
                if (recentlySeen && !HiddenFrom(front, lastSpottedAt + Vector3.up))
                {
                    continue;
                }
                // Containers start at 16 plus a quarter of the inside's distance from the threat,
                // before path cost.
                float score = 16f + Vector3.Distance(inside, threat) * 0.25f;
                // Skips the pathfinding when even a short path couldn't beat the current best.
                if (score - Vector3.Distance(position, outside) * 0.08f <= bestScore)
                {
                    continue;
                }
                if (!nav.TryPath(outside, 1f, out Vector3[] corners, out float length) || length > 30f
                    || PathClearance(corners, threat, 1.5f) < requiredClearance)
                {
                    continue;
                }
                score -= length * 0.08f;
                if (score > bestScore)
                {
                    bestScore = score;
                    navSpot = outside;
                    tuck = inside;
                    low = crawl;
                    door = hinge;
                }
            }
        }

        // Finds the room behind a hinged door: a spot inside, one in front, and where to stand outside.
        private bool ContainerInterior(PhysGrabHinge hinge, out Vector3 inside, out Vector3 front, out Vector3 outside, out bool crawl)
        {
            // Works out a hiding spot behind a door. The door is its largest solid box collider,
            // mapped into its closed rest pose. The thinnest axis gives the door's normal and it
            // must stand nearly upright and at least 0.6 m tall. Each side is tried as the inside:
            // the outside must be on the navmesh and the inside off it, with floor, step,
            // headroom, side room and depth checked. inside lies 55% of the way to the back wall.
            inside = front = outside = Vector3.zero;
            crawl = false;
            BoxCollider box = null;
            float bestArea = 0f;
            foreach (BoxCollider candidate in hinge.GetComponentsInChildren<BoxCollider>())
            {
                if (candidate.isTrigger)
                {
                    continue;
                }
                Vector3 size = Vector3.Scale(candidate.size, Abs(candidate.transform.lossyScale));
                // Half the surface area, enough to compare sizes.
                float area = size.x * size.y + size.y * size.z + size.x * size.z;
                if (area > bestArea)
                {
                    bestArea = area;
                    box = candidate;
                }
            }
            if (box == null)
            {
                return false;
            }
            Transform hingeTransform = hinge.transform;
            // Rotation from the door's current pose back to its rest (closed) pose, so an open
            // door is measured as if shut.
            Quaternion toRest = hinge.restRotation * Quaternion.Inverse(hingeTransform.rotation);
            Vector3 center = hinge.restPosition + toRest * (box.transform.TransformPoint(box.center) - hingeTransform.position);
            Vector3 extent = Vector3.Scale(box.size, Abs(box.transform.lossyScale));
            Vector3[] axes = { box.transform.right, box.transform.up, box.transform.forward };
            float[] lengths = { extent.x, extent.y, extent.z };
            int thin = 0;
            for (int i = 1; i < 3; i++)
            {
                if (lengths[i] < lengths[thin])
                {
                    thin = i;
                }
            }
            int upright = -1;
            float bestUp = -1f;
            for (int i = 0; i < 3; i++)
            {
                float up = Mathf.Abs(Vector3.Dot(toRest * axes[i], Vector3.up));
                if (i != thin && up > bestUp)
                {
                    bestUp = up;
                    upright = i;
                }
            }
            Vector3 normal = NoY(toRest * axes[thin]);
            float height = upright >= 0 ? lengths[upright] : 0f;
            // Rejects doors whose normal is mostly vertical (lids), shorter than 0.6 m, or not
            // close to upright.
            if (normal.sqrMagnitude < 0.5f || height < 0.6f || bestUp < 0.8f)
            {
                return false;
            }
            normal.Normalize();
            int mask = HideMask;
            float bottom = center.y - height * 0.5f;
            foreach (float sign in new[] { 1f, -1f })
            {
                Vector3 inward = normal * sign;
                Vector3 doorFoot = new Vector3(center.x, bottom, center.z);
                // The outside stand spot has to be on the navmesh within 0.8 m of a point 0.8 m
                // out from the door's foot.
                if (!nav.Sample(doorFoot - inward * 0.8f, 0.8f, out Vector3 standSpot))
                {
                    continue;
                }
                Vector3 probe = doorFoot + inward * 0.45f;
                // A navmesh spot just inside means this side is open floor, not an enclosed space.
                if (nav.Sample(probe, 0.3f, out _))
                {
                    continue;
                }
                if (!Physics.Raycast(probe + Vector3.up * (height * 0.5f), Vector3.down, out RaycastHit floor,
                        height * 0.5f + 0.6f, mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                float step = floor.point.y - standSpot.y;
                // The floor inside may be at most 0.6 m above or 0.3 m below where he stands.
                if (step > 0.6f || step < -0.3f)
                {
                    continue;
                }
                if (!Physics.Raycast(floor.point + Vector3.up * 0.05f, Vector3.up, out RaycastHit ceiling, 2.3f, mask,
                        QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                float headroom = ceiling.distance + 0.05f;
                // Needs 0.75 m of headroom; below 1.15 m he has to crawl.
                if (headroom < 0.75f)
                {
                    continue;
                }
                bool low = headroom < 1.15f;
                Vector3 inner = new Vector3(center.x, floor.point.y + 0.35f, center.z);
                Vector3 side = Vector3.Cross(Vector3.up, inward);
                Vector3 sideProbe = inner + inward * 0.3f;
                // Anything within 0.25 m to either side just inside means it is too narrow.
                if (Physics.Raycast(sideProbe, side, 0.25f, mask, QueryTriggerInteraction.Ignore)
                    || Physics.Raycast(sideProbe, -side, 0.25f, mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                // Crawl spaces need 0.9 m of depth, upright ones 0.4 m.
                float minDepth = low ? 0.9f : 0.4f;
                if (!Physics.Raycast(inner + inward * 0.05f, inward, out RaycastHit back, 2.2f, mask,
                        QueryTriggerInteraction.Ignore) || back.distance < minDepth)
                {
                    continue;
                }
                inside = new Vector3(center.x, floor.point.y, center.z) + inward * (0.05f + back.distance * 0.55f);
                front = new Vector3(center.x, standSpot.y, center.z) - inward * 0.4f;
                outside = standSpot;
                crawl = low;
                return true;
            }
            return false;
        }

        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        // --- Gnomes ---

        private static bool GnomeAlive(EnemyGnome gnome)
        {
            // Alive means active, not dead by health, not spawning or despawning, and with a
            // rigidbody to grab.
            if (gnome == null || !gnome.isActiveAndEnabled || gnome.enemy == null)
            {
                return false;
            }
            if (gnome.enemy.HasHealth && gnome.enemy.Health.dead)
            {
                return false;
            }
            return gnome.currentState != EnemyGnome.State.Spawn && gnome.currentState != EnemyGnome.State.Despawn
                   && gnome.enemy.Rigidbody != null && gnome.enemy.Rigidbody.rb != null;
        }

        /// <summary>
        /// Every 0.5 s, when allowed, picks the nearest live gnome within 12 m that he can see and
        /// reach and that isn't on the 30-second skip list. Only the host or a single player hunts,
        /// since the attack changes enemy state.
        /// </summary>
        private bool TryStartGnomeHunt()
        {
            gnomeScanTimer -= Time.deltaTime;
            if (gnomeScanTimer > 0f)
            {
                return false;
            }
            gnomeScanTimer = 0.5f;
            if (!Plugin.SmashGnomes.Value || threatActive || carrier.IsCarrying || carrier.TowCart != null
                || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return false;
            }
            Vector3 eye = nav.Position + Vector3.up * 1.4f;
            EnemyGnome best = null;
            float bestDistance = GnomeRange;
            foreach (EnemyGnome gnome in UnityEngine.Object.FindObjectsOfType<EnemyGnome>())
            {
                if (!GnomeAlive(gnome))
                {
                    continue;
                }
                if (gnomeSkipUntil.TryGetValue(gnome, out float skipUntil) && Time.time < skipUntil)
                {
                    continue;
                }
                Vector3 center = gnome.enemy.Rigidbody.rb.worldCenterOfMass;
                float distance = Vector3.Distance(eye, center);
                if (distance < bestDistance && ClearLine(eye, center) && nav.CanReach(center, 2f, out _))
                {
                    bestDistance = distance;
                    best = gnome;
                }
            }
            if (best == null)
            {
                return false;
            }
            gnomeTarget = best;
            gnomePhase = 0;
            gnomeSlams = 0;
            SetState(State.SmashGnome);
            voice.Say(SpeechType.GnomeHunt, 0.8f, 15f, false);
            Plugin.Log.LogInfo(string.Format("{0} Gruffy: going after a gnome {1:0}m away.", Plugin.Stamp(), bestDistance));
            return true;
        }

        /// <summary>
        /// Gnome attack loop. Phase 0 closes to 3.5 m, stuns it and yanks it up. Phase 1 holds it
        /// at the hoist point, then slams it down after it has been lifted for 0.6 s, or after 1.6
        /// s regardless. Phase 2 waits 0.9 s and starts again. A dead gnome ends the hunt with a
        /// kill line if he slammed it; a threat or 25 s gives up.
        /// </summary>
        private void UpdateSmashGnome(ref bool sprinting)
        {
            if (!GnomeAlive(gnomeTarget))
            {
                carrier.StopYank();
                if (gnomeTarget != null && gnomeSlams > 0)
                {
                    voice.Say(SpeechType.GnomeKill, 1f, 5f, false);
                    Plugin.Log.LogInfo(string.Format("{0} Gruffy: smashed a gnome ({1} slam{2}).",
                        Plugin.Stamp(), gnomeSlams, gnomeSlams == 1 ? "" : "s"));
                }
                gnomeTarget = null;
                SetState(State.Follow);
                return;
            }
            if (threatActive || stateTimer > 25f)
            {
                GiveUpOnGnome(threatActive ? "a monster showed up" : "it took too long");
                return;
            }
            Enemy enemy = gnomeTarget.enemy;
            Rigidbody rb = enemy.Rigidbody.rb;
            Vector3 hand = nav.Position + Vector3.up * 1.3f;
            Vector3 gnomeCenter = rb.worldCenterOfMass;
            gnomeTimer += Time.deltaTime;
            switch (gnomePhase)
            {
                case 0:
                {
                    float distance = Vector3.Distance(hand, gnomeCenter);
                    if (distance < 3.5f && ClearLine(hand, gnomeCenter))
                    {
                        Stun(enemy, 3f);
                        carrier.Yank(rb, HoistPoint());
                        nav.Stop();
                        gnomePhase = 1;
                        gnomeTimer = 0f;
                        return;
                    }
                    GoTo(gnomeCenter, 2f);
                    sprinting = distance > 5f;
                    // Gives up after 12 s only while no slam has landed yet.
                    if (stateTimer > 12f && gnomeSlams == 0)
                    {
                        GiveUpOnGnome("couldn't catch it");
                        return;
                    }
                    break;
                }
                case 1:
                {
                    nav.Stop();
                    Vector3 hoist = HoistPoint();
                    carrier.SetYankHold(hoist);
                    bool lifted = Vector3.Distance(gnomeCenter, hoist) < 0.8f;
                    if ((gnomeTimer > 0.6f && lifted) || gnomeTimer > 1.6f)
                    {
                        Stun(enemy, 2f);
                        if (enemy.HasHealth)
                        {
                            // Adds damage on top of the slam; the method and its 1.5 argument are
                            // the game's own.
                            enemy.Health.NonStunHurtOverride(1.5f);
                        }
                        // Slams mostly downward with a little forward push, at strength 18.
                        carrier.Slam(Vector3.down + body.Forward * 0.25f, 18f);
                        gnomeSlams++;
                        gnomePhase = 2;
                        gnomeTimer = 0f;
                        return;
                    }
                    break;
                }
                default:
                    nav.Stop();
                    if (gnomeTimer > 0.9f)
                    {
                        // Six slams without a kill puts this gnome on the skip list.
                        if (gnomeSlams >= 6)
                        {
                            GiveUpOnGnome("it just won't die");
                            return;
                        }
                        gnomePhase = 0;
                        gnomeTimer = 0f;
                    }
                    break;
            }
        }

        /// <summary>
        /// 1.3 m in front of him and 2.8 m up.
        /// </summary>
        private Vector3 HoistPoint()
        {
            return nav.Position + body.Forward * 1.3f + Vector3.up * 2.8f;
        }

        /// <summary>
        /// Puts the gnome on a 30-second skip list so the next scan doesn't pick it straight back
        /// up.
        /// </summary>
        private void GiveUpOnGnome(string why)
        {
            carrier.StopYank();
            if (gnomeTarget != null)
            {
                gnomeSkipUntil[gnomeTarget] = Time.time + 30f;
            }
            Plugin.Log.LogInfo(Plugin.Stamp() + " Gruffy: left a gnome alone (" + why + ").");
            gnomeTarget = null;
            SetState(State.Follow);
        }

        /// <summary>
        /// Only enemies that have a stun state are stunned; others are left as they are.
        /// </summary>
        private static void Stun(Enemy enemy, float time)
        {
            if (enemy.HasStateStunned && enemy.StateStunned != null)
            {
                enemy.StateStunned.Set(time);
            }
        }

        // --- Carts in hero mode ---

        private List<PhysGrabCart> Carts()
        {
            // Rescans active carts once a second; destroyed carts are removed on every call so
            // callers never see a null.
            cartListTimer -= Time.deltaTime;
            if (cartListTimer <= 0f)
            {
                cartListTimer = 1f;
                allCarts.Clear();
                foreach (PhysGrabCart c in UnityEngine.Object.FindObjectsOfType<PhysGrabCart>())
                {
                    if (c != null && c.gameObject.activeInHierarchy)
                    {
                        allCarts.Add(c);
                    }
                }
            }
            allCarts.RemoveAll(c => c == null);
            return allCarts;
        }

        /// <summary>
        /// Returns the first cart whose inner volume contains the object's centre of mass. The test
        /// runs in the volume's local space, with 0.1 m of slack on each side and 0.3 m more upward
        /// for loot piled above the rim.
        /// </summary>
        private PhysGrabCart CartHolding(PhysGrabObject grab)
        {
            if (grab == null || grab.rb == null)
            {
                return null;
            }
            Vector3 center = grab.rb.worldCenterOfMass;
            foreach (PhysGrabCart candidate in Carts())
            {
                Transform volume = candidate.inCart;
                if (volume == null)
                {
                    continue;
                }
                Vector3 local = Quaternion.Inverse(volume.rotation) * (center - volume.position);
                Vector3 half = volume.localScale * 0.5f + Vector3.one * 0.1f;
                if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y + 0.3f && Mathf.Abs(local.z) <= half.z)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// A cart counts as stuck only while it is the skipped cart, inside its 60 s, and still
        /// outside the extraction.
        /// </summary>
        private bool IsStuckCart(PhysGrabCart target)
        {
            return target != null && target == towSkipCart && Time.time < towSkipUntil && !CartInExtraction(target);
        }

        /// <summary>
        /// Chooses the cart to load heads into, re-picked every 2 s or sooner if it becomes stuck.
        /// Score is path length minus 25 for carts with loot and minus 10 for carts already in the
        /// extraction, so a loaded cart 30 m away (5) beats an empty one 10 m away (10).
        /// </summary>
        private PhysGrabCart PickHeroCart()
        {
            heroCartTimer -= Time.deltaTime;
            if (heroCart != null && heroCartTimer > 0f && !IsStuckCart(heroCart))
            {
                return heroCart;
            }
            heroCartTimer = 2f;
            heroCart = null;
            float bestScore = float.MaxValue;
            foreach (PhysGrabCart candidate in Carts())
            {
                if (IsStuckCart(candidate))
                {
                    continue;
                }
                if (candidate.physGrabObject != null && candidate.physGrabObject.playerGrabbing.Count > 0)
                {
                    continue;
                }
                Vector3 center = CartCenter(candidate);
                if (!nav.CanReach(center, 2.5f, out float pathLength))
                {
                    continue;
                }
                float score = pathLength - (CartHasLoot(candidate) ? 25f : 0f) - (CartInExtraction(candidate) ? 10f : 0f);
                if (score < bestScore)
                {
                    bestScore = score;
                    heroCart = candidate;
                }
            }
            return heroCart;
        }

        /// <summary>
        /// Reports the first loaded cart outside the extraction, in list order, not the nearest.
        /// </summary>
        private bool AnyLoadedCartOutside(out PhysGrabCart outside)
        {
            outside = null;
            foreach (PhysGrabCart candidate in Carts())
            {
                if (!CartInExtraction(candidate) && CartHasLoot(candidate))
                {
                    outside = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hero mode decision list, checked in order each Follow frame: nothing to do without dead
        /// heads; after all extractions, finish at the truck; during cash-out, hold a head in the
        /// zone; move loose heads into a cart or the zone; switch an idle point on. Then, once a
        /// second: tow a loaded cart, empty a stuck one by hand, press confirm or hold a head when
        /// the quota is met and all carts are in, fetch loot, or mark that nothing is known and
        /// explore.
        /// </summary>
        private void UpdateHero(ref bool sprinting)
        {
            if (DeadHeads().Count == 0)
            {
                return;
            }
            if (!rescueLineSaid)
            {
                // Retried until the voice actually speaks it.
                rescueLineSaid = voice.Say(SpeechType.Rescue, 1f, 20f, true);
            }
            RoundDirector director = RoundDirector.instance;
            if (director != null && director.allExtractionPointsCompleted)
            {
                HeroFinishAtTruck(ref sprinting);
                return;
            }
            // Truck timers only run during the truck phase.
            truckPhaseTimer = 0f;
            truckWaitTimer = 0f;
            heroExtraction = PickExtraction();
            if (heroExtraction == null)
            {
                HeroStatus("can't find any extraction point to use");
                return;
            }
            Vector3 extraction = ExtractionCenter(heroExtraction);
            if (heroExtraction.StateIs(ExtractionPoint.State.Success) || heroExtraction.StateIs(ExtractionPoint.State.Extracting))
            {
                // Heads exist here, so the nearest-to-extraction pick is never null.
                PlayerDeathHead anyHead = NearestHead(h => true, extraction);
                HeroStatus("cashing out: holding " + HeadName(anyHead) + " head in the extraction point");
                StartFetch(anyHead.physGrabObject, null, Delivery.HoldInZone);
                return;
            }
            PhysGrabCart useCart = PickHeroCart();
            // Loose heads are ones outside the extraction point that aren't in a usable cart and
            // can be grabbed.
            PlayerDeathHead looseHead = NearestHead(
                h => !h.inExtractionPoint && HeadNeedsMoving(h) && IsGrabbable(h.physGrabObject, Time.time),
                nav.Position);
            if (looseHead != null)
            {
                if (useCart != null)
                {
                    HeroStatus("putting " + HeadName(looseHead) + " head in the cart");
                    heroCart = useCart;
                    StartFetch(looseHead.physGrabObject, null, Delivery.HeroCart);
                    return;
                }
                HeroStatus("no cart to use: taking " + HeadName(looseHead) + " head to extraction point '"
                           + heroExtraction.name + "'");
                StartFetch(looseHead.physGrabObject, null, Delivery.Extraction);
                return;
            }
            if (heroExtraction.StateIs(ExtractionPoint.State.Idle))
            {
                HeroStatus("heads are loaded; switching the extraction point on");
                GoTo(extraction, 4f);
                sprinting = NoY(extraction - nav.Position).magnitude > 8f;
                // Activates from within 4 m of the centre.
                if (NoY(extraction - nav.Position).magnitude < 4f)
                {
                    ActivateExtraction(heroExtraction);
                }
                return;
            }
            scanTimer -= Time.deltaTime;
            // Between scans he keeps doing what the last scan started, unless it found nothing, in
            // which case the exploring below runs every frame.
            if (scanTimer > 0f && !heroNothingKnown)
            {
                return;
            }
            if (scanTimer <= 0f)
            {
                scanTimer = 1f;
                heroNothingKnown = false;
                PhysGrabCart lootCart = FindLootCart();
                if (lootCart != null)
                {
                    StartTow(lootCart);
                    return;
                }
                // A stuck loaded cart is unloaded head-first, then loot within 3 m of its centre.
                if (AnyLoadedCartOutside(out PhysGrabCart stuck) && IsStuckCart(stuck))
                {
                    PlayerDeathHead stuckHead = NearestHead(
                        h => CartHolding(h.physGrabObject) == stuck && IsGrabbable(h.physGrabObject, Time.time),
                        nav.Position);
                    if (stuckHead != null)
                    {
                        HeroStatus("the cart is stuck: carrying " + HeadName(stuckHead) + " head out of it to the extraction point");
                        StartFetch(stuckHead.physGrabObject, null, Delivery.Extraction);
                        return;
                    }
                    ValuableObject stuckLoot = FindValuable(CartCenter(stuck), 3f, AllSizes);
                    if (stuckLoot != null)
                    {
                        HeroStatus("the cart is stuck: carrying its loot to the extraction point by hand");
                        StartFetch(stuckLoot.physGrabObject, stuckLoot, Delivery.Extraction);
                        return;
                    }
                }
                bool loadedCartOutside = false;
                // The quota can't be confirmed while a loaded, towable cart is still outside,
                // since its loot would be lost.
                foreach (PhysGrabCart other in Carts())
                {
                    if (!CartInExtraction(other) && CartHasLoot(other) && !IsStuckCart(other))
                    {
                        loadedCartOutside = true;
                        HeroStatus("quota met, but a loaded cart is still outside: towing it in first");
                        break;
                    }
                }
                if (HaulGoalMet(heroExtraction) && !loadedCartOutside)
                {
                    confirmButton = GruffyCompat.GetConfirmButton(heroExtraction);
                    if (confirmButton != null && confirmCooldown <= 0f)
                    {
                        HeroStatus("quota met and every cart is in: pressing confirm");
                        SetState(State.PressConfirm);
                        return;
                    }
                    PlayerDeathHead holdHead = NearestHead(h => true, extraction);
                    HeroStatus("quota met: holding " + HeadName(holdHead) + " head in the extraction point for the cash-out");
                    StartFetch(holdHead.physGrabObject, null, Delivery.HoldInZone);
                    return;
                }
                // Any known loot within 500 m of the extraction point, of any size.
                ValuableObject loot = FindValuable(extraction, 500f, AllSizes);
                if (loot != null)
                {
                    HeroStatus(string.Format("hauling loot to the extraction point ({0}/{1})",
                        heroExtraction.haulCurrent, heroExtraction.haulGoal));
                    StartFetch(loot.physGrabObject, loot, Delivery.Extraction);
                    voice.Say(SpeechType.ItemSpotted, 0.4f, 20f, false);
                    return;
                }
                HeroStatus(string.Format("searching for loot ({0}/{1})", heroExtraction.haulCurrent, heroExtraction.haulGoal));
                heroNothingKnown = true;
            }
            // With nothing known and no path: search a cupboard, else scout a room near the
            // extraction, else wander off.
            if (heroNothingKnown && !nav.HasPath && !TryStartSearch() && !TryStartScout(extraction, 500f))
            {
                Explore();
            }
        }

        /// <summary>
        /// A head needs moving when it isn't in a cart, or its cart is the one he gave up on.
        /// </summary>
        private bool HeadNeedsMoving(PlayerDeathHead deathHead)
        {
            PhysGrabCart holder = CartHolding(deathHead.physGrabObject);
            return holder == null || IsStuckCart(holder);
        }

        /// <summary>
        /// After all extractions: for the first 150 s, carry heads not yet in the truck to it; then
        /// walk to the truck screen and, after 6 s there, end the level once.
        /// </summary>
        private void HeroFinishAtTruck(ref bool sprinting)
        {
            heroExtraction = null;
            truckPhaseTimer += Time.deltaTime;
            PlayerDeathHead outsideHead = NearestHead(
                h => (h.roomVolumeCheck == null || !h.roomVolumeCheck.inTruck) && IsGrabbable(h.physGrabObject, Time.time),
                nav.Position);
            if (outsideHead != null && truckPhaseTimer < 150f)
            {
                HeroStatus("all extractions done: taking " + HeadName(outsideHead) + " head to the truck");
                StartFetch(outsideHead.physGrabObject, null, Delivery.Truck);
                return;
            }
            TruckScreenText screen = TruckScreenText.instance;
            Vector3 truck = screen != null
                ? screen.transform.position
                : TruckSafetySpawnPoint.instance != null
                    ? TruckSafetySpawnPoint.instance.transform.position
                    : nav.Position;
            GoTo(truck, 3f);
            float distance = NoY(truck - nav.Position).magnitude;
            sprinting = distance > 8f;
            // At the truck within 3.5 m, or within 6 m when the path has ended.
            if (!(distance < 3.5f || (!nav.HasPath && distance < 6f)))
            {
                HeroStatus("all extractions done: heading to the truck to end the level");
                truckWaitTimer = 0f;
                return;
            }
            truckWaitTimer += Time.deltaTime;
            if (truckWaitTimer < 6f)
            {
                HeroStatus("in the truck; giving the healer a moment");
                return;
            }
            if (!levelEndSent && TryEndLevel())
            {
                levelEndSent = true;
            }
        }

        /// <summary>
        /// Ends the level from the truck screen when he is last standing and every extraction is
        /// done. A chat box that is already busy counts as started, so the caller stops retrying.
        /// Multiplayer sends the game's chat RPC to everyone; an exception returns false so the
        /// next frame tries again.
        /// </summary>
        private bool TryEndLevel()
        {
            RoundDirector director = RoundDirector.instance;
            TruckScreenText screen = TruckScreenText.instance;
            if (!LastStanding || director == null || screen == null
                || director.extractionPointsCompleted < director.extractionPoints)
            {
                return false;
            }
            if (screen.playerChatBoxState != TruckScreenText.PlayerChatBoxState.Idle)
            {
                return true;
            }
            // Solo sessions or no local avatar send as Gruffy, otherwise as the local player's
            // name.
            string sender = GruffyManager.SoloSession() || PlayerAvatar.instance == null
                ? "Gruffy"
                : PlayerAvatar.instance.playerName;
            try
            {
                if (!SemiFunc.IsMultiplayer())
                {
                    screen.ChatMessageSend(sender);
                }
                else
                {
                    screen.photonView.RPC("ChatMessageSendRPC", RpcTarget.All, new object[] { sender });
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gruffy couldn't start the truck: " + e.Message);
                return false;
            }
            Plugin.Log.LogInfo(Plugin.Stamp() + " Gruffy is the last one standing and every extraction is done: starting the truck.");
            HeroStatus("started the truck; we're out of here");
            voice.SayText("Everybody in? Doesn't matter. We're leaving!");
            return true;
        }

        // --- Senses ---

        // Whether a monster that can be calm is set off right now; null for the rest.
        private bool? DangerNow(Enemy enemy)
        {
            if (enemy == null)
            {
                return null;
            }
            if (!monsterKinds.TryGetValue(enemy, out MonsterKind kind))
            {
                // Searches from the enemy's parent so scripts on sibling objects are found too.
                Transform root = enemy.EnemyParent != null ? enemy.EnemyParent.transform : enemy.transform;
                kind = new MonsterKind
                {
                    Duck = root.GetComponentInChildren<EnemyDuck>(true),
                    Bella = root.GetComponentInChildren<EnemyTricycle>(true),
                    Elsa = root.GetComponentInChildren<EnemyElsa>(true),
                    BirthdayBoy = root.GetComponentInChildren<EnemyBirthdayBoy>(true),
                    HeartHugger = root.GetComponentInChildren<EnemyHeartHugger>(true),
                    Gnome = root.GetComponentInChildren<EnemyGnome>(true)
                };
                monsterKinds[enemy] = kind;
            }
            bool? danger = null;
            if (kind.Gnome != null)
            {
                // With gnome smashing on, gnomes never count as dangerous, so he hunts them
                // instead of fleeing.
                danger = !Plugin.SmashGnomes.Value;
            }
            else if (kind.Duck != null)
            {
                EnemyDuck.State duckState = kind.Duck.currentState;
                danger = duckState == EnemyDuck.State.ChaseNavmesh || duckState == EnemyDuck.State.ChaseTowards
                         || duckState == EnemyDuck.State.ChaseMoveBack || duckState == EnemyDuck.State.DeTransform
                         || duckState == EnemyDuck.State.Leave;
            }
            else if (kind.Bella != null)
            {
                EnemyTricycle.State bellaState = kind.Bella.currentState;
                danger = bellaState == EnemyTricycle.State.Notice || bellaState == EnemyTricycle.State.Chase
                         || bellaState == EnemyTricycle.State.ChaseFast || bellaState == EnemyTricycle.State.ChaseUnder
                         || bellaState == EnemyTricycle.State.ChaseOver || bellaState == EnemyTricycle.State.Attack
                         || bellaState == EnemyTricycle.State.AttackOver || bellaState == EnemyTricycle.State.AttackUnder
                         || bellaState == EnemyTricycle.State.Honk || bellaState == EnemyTricycle.State.Stuck;
            }
            else if (kind.Elsa != null)
            {
                EnemyElsa.State elsaState = kind.Elsa.currentState;
                // Set-off states are matched by their enum names.
                danger = elsaState == EnemyElsa.State.Transform || elsaState.ToString().EndsWith("Big");
            }
            else if (kind.BirthdayBoy != null)
            {
                string boyState = kind.BirthdayBoy.currentState.ToString();
                danger = boyState.Contains("Angry") || boyState.Contains("Attack") || boyState == "SeekPlayer"
                         || boyState == "CreepyStare";
            }
            else if (kind.HeartHugger != null)
            {
                string huggerState = kind.HeartHugger.currentState.ToString();
                danger = huggerState.StartsWith("Aggro") || huggerState.StartsWith("Lure") || huggerState.StartsWith("Chomp");
            }
            if (danger.HasValue)
            {
                bool calm = !danger.Value;
                // Logs only when a monster's verdict changes.
                if (!lastCalm.TryGetValue(enemy, out bool wasCalm) || wasCalm != calm)
                {
                    lastCalm[enemy] = calm;
                    Plugin.Debug((enemy.EnemyParent != null ? enemy.EnemyParent.enemyName : enemy.name) + " is "
                                 + (calm ? "calm; Gruffy leaves it be" : "set off; Gruffy treats it as dangerous") + ".");
                }
            }
            return danger;
        }

        /// <summary>
        /// Groups level points by room so one search covers the whole room; points without a room
        /// key on themselves.
        /// </summary>
        private static int RoomKey(LevelPoint point)
        {
            return point.Room != null ? point.Room.GetInstanceID() : point.GetInstanceID();
        }

        /// <summary>
        /// Chooses a level point within radius whose room hasn't been searched in 240 s. The cost
        /// is distance from him plus 0–5 random metres, so nearby rooms vary. Only the 4 cheapest
        /// are path-checked; unreachable ones are marked searched so they are skipped next time.
        /// </summary>
        private LevelPoint PickRoomToSearch(Vector3 around, float radius)
        {
            List<LevelPoint> points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points == null)
            {
                return null;
            }
            List<(LevelPoint point, float cost)> candidates = new List<(LevelPoint point, float cost)>();
            foreach (LevelPoint point in points)
            {
                if (point == null || point.Truck)
                {
                    continue;
                }
                Vector3 spot = point.transform.position;
                if (Vector3.Distance(spot, around) > radius)
                {
                    continue;
                }
                if (searchedRooms.TryGetValue(RoomKey(point), out float searchedAt) && Time.time - searchedAt < 240f)
                {
                    continue;
                }
                candidates.Add((point, Vector3.Distance(spot, nav.Position) + UnityEngine.Random.Range(0f, 5f)));
            }
            candidates.Sort((a, b) => a.cost.CompareTo(b.cost));
            for (int i = 0; i < candidates.Count && i < 4; i++)
            {
                if (nav.CanReach(candidates[i].point.transform.position, 2f, out _))
                {
                    return candidates[i].point;
                }
                searchedRooms[RoomKey(candidates[i].point)] = Time.time;
            }
            return null;
        }

        /// <summary>
        /// Starts a scout trip to a room near around; false when no room qualifies.
        /// </summary>
        private bool TryStartScout(Vector3 around, float radius)
        {
            LevelPoint point = PickRoomToSearch(around, radius);
            if (point == null)
            {
                return false;
            }
            scoutPoint = point;
            scoutLooking = false;
            SetState(State.Scout);
            Plugin.Debug("Gruffy is going to search " + (point.Room != null ? point.Room.name : point.name) + ".");
            return true;
        }

        /// <summary>
        /// Allows one scout attempt every 3–7 s.
        /// </summary>
        private bool ScoutDue()
        {
            scoutCooldown -= Time.deltaTime;
            if (scoutCooldown > 0f)
            {
                return false;
            }
            scoutCooldown = UnityEngine.Random.Range(3f, 7f);
            return true;
        }

        /// <summary>
        /// Walks to the scout point, then spins once in place over 2.5 s while checking for
        /// valuables every 0.1 s, then tries a cupboard search right away. Outside hero mode,
        /// straying more than 1.4 times the scout radius from the player ends it.
        /// </summary>
        private void UpdateScout(Vector3 playerPos, ref bool sprinting)
        {
            if (scoutPoint == null)
            {
                SetState(State.Follow);
                return;
            }
            if (!LastStanding && Vector3.Distance(nav.Position, playerPos) > Plugin.ScoutRadius.Value * 1.4f)
            {
                SetState(State.Follow);
                return;
            }
            if (!scoutLooking)
            {
                Vector3 spot = scoutPoint.transform.position;
                GoTo(spot, 2f);
                sprinting = LastStanding && NoY(spot - nav.Position).magnitude > 10f;
                // Arrived within 1.5 m, or within 4 m after 1 s once the path has ended.
                if (NoY(spot - nav.Position).magnitude < 1.5f
                    || (!nav.HasPath && stateTimer > 1f && NoY(spot - nav.Position).magnitude < 4f))
                {
                    scoutLooking = true;
                    scoutLookTimer = LookAroundTime;
                    scoutLookStartYaw = body.Yaw;
                    nav.Stop();
                    searchedRooms[RoomKey(scoutPoint)] = Time.time;
                    return;
                }
                // After 30 s without arriving the room is marked searched and dropped.
                if (stateTimer > 30f)
                {
                    searchedRooms[RoomKey(scoutPoint)] = Time.time;
                    SetState(State.Follow);
                }
                return;
            }
            scoutLookTimer -= Time.deltaTime;
            // Yaw grows by a full turn over LookAroundTime: halfway (1.25 s left) he faces 180
            // degrees from where he started.
            scoutLookYaw = scoutLookStartYaw + (1f - scoutLookTimer / LookAroundTime) * 360f;
            perceptionTimer = Mathf.Min(perceptionTimer, 0.1f);
            if (scoutLookTimer <= 0f)
            {
                scoutLooking = false;
                // Zeroing the timer lets TryStartSearch run immediately.
                curiosityTimer = 0f;
                if (!TryStartSearch())
                {
                    SetState(State.Follow);
                }
            }
        }

        // Monsters that noticed him move at chase speed toward him for a short while.
        private void HuntTick()
        {
            // Only the host or a single player changes enemy movement.
            if (huntedBy.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            huntKeys.Clear();
            huntKeys.AddRange(huntedBy.Keys);
            foreach (Enemy enemy in huntKeys)
            {
                // Marks older than 12 s are removed; only the first 2.5 s after each mark push the
                // monster toward him.
                float markedAt = huntedBy[enemy];
                if (enemy == null || Time.time - markedAt > 12f)
                {
                    huntedBy.Remove(enemy);
                    continue;
                }
                if (Time.time - markedAt > 2.5f || !enemy.HasNavMeshAgent || enemy.NavMeshAgent == null)
                {
                    continue;
                }
                EnemyState current = enemy.CurrentState;
                if (current == EnemyState.Stunned || current == EnemyState.Spawn || current == EnemyState.Despawn)
                {
                    continue;
                }
                // Uses the monster's own chase speed and acceleration when it has them, otherwise
                // 1.8 times its default speed.
                float speed = enemy.NavMeshAgent.DefaultSpeed * 1.8f;
                float acceleration = 20f;
                if (enemy.HasStateChase && enemy.StateChase != null && enemy.StateChase.Speed > 0f)
                {
                    speed = Mathf.Max(enemy.StateChase.Speed, enemy.NavMeshAgent.DefaultSpeed);
                    acceleration = Mathf.Max(enemy.StateChase.Acceleration, 10f);
                }
                try
                {
                    enemy.NavMeshAgent.OverrideAgent(speed, acceleration, 0.25f);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Hiding makes every monster forget him at once.
        /// </summary>
        private void LoseHunters()
        {
            huntedBy.Clear();
        }

        /// <summary>
        /// Order: spot valuables, check attack hitboxes, react to player damage, then drive
        /// monsters that hunt him.
        /// </summary>
        private void SensesTick(float dt)
        {
            PerceptionTick(dt);
            HurtColliderTick(dt);
            PlayerHurtTick();
            HuntTick();
            noticeCooldown -= dt;
            hurtCooldown -= dt;
        }

        /// <summary>
        /// Known means the game marks it discovered or he has seen it himself.
        /// </summary>
        private bool IsKnown(ValuableObject valuable)
        {
            return valuable != null && (valuable.discovered || seenValuables.Contains(valuable.GetInstanceID()));
        }

        // Valuables he has seen with his own eyes.
        private void PerceptionTick(float dt)
        {
            // Checks up to 30 valuables every 0.25 s, continuing from perceptionCursor, so a list
            // of 100 is covered in about a second. A valuable is seen within 16 m, inside the
            // 75-degree half-angle cone unless within 3 m, with a clear line on the default and
            // hinge layers.
            perceptionTimer -= dt;
            if (perceptionTimer > 0f || ValuableDirector.instance == null || ValuableDirector.instance.valuableList == null)
            {
                return;
            }
            perceptionTimer = 0.25f;
            List<ValuableObject> valuables = ValuableDirector.instance.valuableList;
            if (valuables.Count == 0)
            {
                return;
            }
            Vector3 eye = body.HeadPoint != null ? body.HeadPoint.position : nav.Position + Vector3.up * 1.5f;
            Vector3 forward = body.Forward;
            int mask = LayerMask.GetMask("Default", "PhysGrabObjectHinge");
            int checks = Mathf.Min(valuables.Count, 30);
            for (int i = 0; i < checks; i++)
            {
                perceptionCursor = (perceptionCursor + 1) % valuables.Count;
                ValuableObject valuable = valuables[perceptionCursor];
                if (valuable == null || valuable.physGrabObject == null || valuable.physGrabObject.rb == null)
                {
                    continue;
                }
                int id = valuable.GetInstanceID();
                if (seenValuables.Contains(id))
                {
                    continue;
                }
                Vector3 center = valuable.physGrabObject.rb.worldCenterOfMass;
                Vector3 toItem = center - eye;
                float distance = toItem.magnitude;
                if (distance > SightRange)
                {
                    continue;
                }
                if (distance > 3f && Vector3.Angle(forward, toItem) > SightHalfAngle)
                {
                    continue;
                }
                if (Physics.Linecast(eye, center, mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                seenValuables.Add(id);
                Plugin.Debug(string.Format("Gruffy spotted {0} ({1:0}m).", valuable.name, distance));
                // Comments only on undiscovered ones he could fetch while following.
                if (!valuable.discovered && state == State.Follow
                    && IsCollectable(valuable, Plugin.CollectSizes.Value ?? string.Empty, Time.time))
                {
                    voice.Say(SpeechType.ItemSpotted, 0.7f, 12f, false);
                }
            }
        }

        // Opens a nearby closed cupboard or drawer to look inside.
        private bool TryStartSearch()
        {
            // Every 10–20 s, when calm and not using the beam, picks the nearest closed small
            // hinge within 7 m that he hasn't searched and can reach, and goes to open it. The
            // hinge is marked searched as soon as it is chosen.
            curiosityTimer -= Time.deltaTime;
            if (curiosityTimer > 0f || threatActive || carrier.IsBeamActive)
            {
                return false;
            }
            curiosityTimer = UnityEngine.Random.Range(10f, 20f);
            Vector3 center = nav.Position + Vector3.up * 1f;
            int count = Physics.OverlapSphereNonAlloc(center, 7f, overlapBuffer,
                LayerMask.GetMask("PhysGrabObjectHinge"), QueryTriggerInteraction.Ignore);
            PhysGrabHinge best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                PhysGrabHinge hinge = overlapBuffer[i].GetComponentInParent<PhysGrabHinge>();
                if (hinge == null || hinge.dead || hinge.broken || !hinge.closed
                    || searchedHinges.Contains(hinge.GetInstanceID()) || !IsSmallHinge(hinge))
                {
                    continue;
                }
                float distance = Vector3.Distance(center, overlapBuffer[i].bounds.center);
                if (distance < bestDistance && nav.CanReach(overlapBuffer[i].bounds.center, 2f, out _))
                {
                    bestDistance = distance;
                    best = hinge;
                }
            }
            if (best == null)
            {
                return false;
            }
            searchHinge = best;
            searchedHinges.Add(best.GetInstanceID());
            SetState(State.OpenContainer);
            Plugin.Debug("Gruffy is checking inside " + best.name + ".");
            return true;
        }

        /// <summary>
        /// Small means the combined bounds of all its colliders are under 1.6 m tall.
        /// </summary>
        private static bool IsSmallHinge(PhysGrabHinge hinge)
        {
            Collider[] colliders = hinge.GetComponentsInChildren<Collider>();
            if (colliders.Length == 0)
            {
                return false;
            }
            Bounds bounds = colliders[0].bounds;
            foreach (Collider part in colliders)
            {
                bounds.Encapsulate(part.bounds);
            }
            return bounds.size.y < 1.6f;
        }

        /// <summary>
        /// Walks to the lid, pulls it at its nearest point once within 2.6 m of his hand, waits 1.4
        /// s, then forces a perception check so whatever is inside is seen, and goes back to
        /// Follow. Gives up after 12 s.
        /// </summary>
        private void UpdateOpenContainer(ref bool sprinting)
        {
            if (searchHinge == null || searchHinge.dead || searchHinge.broken || stateTimer > 12f)
            {
                SetState(State.Follow);
                return;
            }
            if (hingeWaitTimer > 0f)
            {
                hingeWaitTimer -= Time.deltaTime;
                if (hingeWaitTimer <= 0f)
                {
                    perceptionTimer = 0f;
                    SetState(State.Follow);
                }
                return;
            }
            Collider lid = searchHinge.GetComponentInChildren<Collider>();
            if (lid == null)
            {
                SetState(State.Follow);
                return;
            }
            Vector3 hand = nav.Position + Vector3.up * 1.2f;
            Vector3 grip = lid.ClosestPoint(hand);
            if (Vector3.Distance(hand, grip) < 2.6f)
            {
                carrier.PullHinge(searchHinge.GetComponent<Rigidbody>(), grip, hand + Vector3.up * 0.2f, 0.9f);
                hingeWaitTimer = 1.4f;
                nav.Stop();
                return;
            }
            GoTo(grip, 2f);
        }

        /// <summary>
        /// Vision ray on the game's vision-blocking layers. Enemy colliders and the object he
        /// carries don't block; any other hit does. Points closer than 5 cm count as clear.
        /// </summary>
        private bool ClearLine(Vector3 from, Vector3 to)
        {
            Vector3 direction = to - from;
            float length = direction.magnitude;
            if (length < 0.05f)
            {
                return true;
            }
            int count = Physics.RaycastNonAlloc(from, direction / length, rayBuffer, length,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider hit = rayBuffer[i].collider;
                if (hit == null || hit.GetComponentInParent<EnemyParent>() != null
                    || hit.GetComponentInParent<EnemyRigidbody>() != null)
                {
                    continue;
                }
                if (carrier.Target != null && hit.GetComponentInParent<PhysGrabObject>() == carrier.Target)
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        // A monster that sees him comes to investigate where he stands.
        private void MaybeGetNoticed(Enemy enemy, float distance, bool lineOfSight)
        {
            // A monster notices him only when it sees him within 15 m, he isn't tumbling, and the
            // host or single player runs it.
            if (!lineOfSight || distance > 15f || body.IsTumbling)
            {
                return;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !enemy.HasStateInvestigate)
            {
                return;
            }
            EnemyState current = enemy.CurrentState;
            if (current == EnemyState.Spawn || current == EnemyState.Despawn || current == EnemyState.Stunned
                || current == EnemyState.None)
            {
                return;
            }
            // While hiding or cowering only monsters within 3 m notice him.
            if ((state == State.Hide || state == State.Cower) && distance > 3f)
            {
                return;
            }
            // New notices share a 1.5 s cooldown; a monster already hunting him refreshes its mark
            // every 0.8 s, which keeps it within HuntTick's and ScanThreats' time windows.
            bool alreadyHunting = huntedBy.TryGetValue(enemy, out float markedAt) && Time.time - markedAt < 10f;
            if (!alreadyHunting && noticeCooldown > 0f)
            {
                return;
            }
            if (alreadyHunting && Time.time - markedAt < 0.8f)
            {
                return;
            }
            huntedBy[enemy] = Time.time;
            noticeCooldown = 1.5f;
            try
            {
                // Sends the monster to investigate where he stands; failures are only logged.
                enemy.StateInvestigate.Set(nav.Position, false);
                if (!alreadyHunting)
                {
                    Plugin.Log.LogInfo(string.Format("{0} {1} spotted Gruffy {2:0}m away and is coming for him.",
                        Plugin.Stamp(), enemy.name, distance));
                }
            }
            catch (Exception e)
            {
                Plugin.Debug("Notice failed: " + e.Message);
            }
        }

        /// <summary>
        /// Highest player damage among the monster's hurt colliders, or 25 when it has none, cached
        /// per monster.
        /// </summary>
        private int EnemyDamage(Enemy enemy)
        {
            if (enemyDamageCache.TryGetValue(enemy, out int cached))
            {
                return cached;
            }
            int damage = 0;
            Transform root = enemy.transform.parent != null ? enemy.transform.parent : enemy.transform;
            foreach (HurtCollider hurt in root.GetComponentsInChildren<HurtCollider>(true))
            {
                if (hurt != null && hurt.playerLogic)
                {
                    damage = Mathf.Max(damage, hurt.playerDamage);
                }
            }
            if (damage <= 0)
            {
                damage = 25;
            }
            enemyDamageCache[enemy] = damage;
            return damage;
        }

        // Monster attack hitboxes that touch him.
        private void HurtColliderTick(float dt)
        {
            // Every 0.15 s, outside spawn grace and invulnerability, checks monster hitboxes
            // within 8 m. The first live one that touches him without a wall in between hurts him,
            // then hitboxes are ignored for 0.8 s.
            hurtScanTimer -= dt;
            if (hurtScanTimer > 0f || hurtCooldown > 0f || !Plugin.GruffyCanDie.Value
                || Time.time - spawnTime < SpawnGrace || Time.time < invulnerableUntil)
            {
                return;
            }
            hurtScanTimer = 0.15f;
            Vector3 feet = nav.Position;
            foreach (HurtCollider hurt in UnityEngine.Object.FindObjectsOfType<HurtCollider>())
            {
                if (hurt == null || !hurt.playerLogic || hurt.playerDamage <= 0 || hurt.enemyHost == null)
                {
                    continue;
                }
                // 64 is 8 m squared.
                if ((hurt.transform.position - feet).sqrMagnitude > 64f)
                {
                    continue;
                }
                EnemyState hostState = hurt.enemyHost.CurrentState;
                if (hostState == EnemyState.Spawn || hostState == EnemyState.Despawn)
                {
                    continue;
                }
                if (!HurtColliderTouches(hurt, feet) || HurtBlockedByWall(hurt, feet + Vector3.up * 0.9f))
                {
                    continue;
                }
                Vector3 from = hurt.transform.position;
                // Hits that kill players and deal at least 100 kill him outright.
                bool kill = hurt.playerKill && hurt.playerDamage >= 100;
                int damage = hurt.playerDamage;
                string attacker = hurt.enemyHost.EnemyParent != null ? hurt.enemyHost.EnemyParent.enemyName : hurt.enemyHost.name;
                Plugin.Log.LogInfo(string.Format("{0} {1}'s attack ({2}) hit Gruffy ({3}; he was {4}).",
                    Plugin.Stamp(), attacker, hurt.name, kill ? "instant kill" : damage + " damage", state));
                TakeDamage(damage, from, kill);
                hurtCooldown = 0.8f;
                return;
            }
        }

        /// <summary>
        /// Only colliders tagged Wall stop an attack, including trigger colliders on the default
        /// layer.
        /// </summary>
        private static bool HurtBlockedByWall(HurtCollider hurt, Vector3 target)
        {
            Vector3 origin = hurt.hasCustomRaycastPosition
                ? hurt.transform.TransformPoint(hurt.customRaycastPosition)
                : hurt.GetComponent<Collider>() != null
                    ? hurt.GetComponent<Collider>().bounds.center
                    : hurt.transform.position;
            Vector3 direction = target - origin;
            float length = direction.magnitude;
            if (length < 0.05f)
            {
                return false;
            }
            foreach (RaycastHit hit in Physics.RaycastAll(origin, direction / length, length,
                         LayerMask.GetMask("Default"), QueryTriggerInteraction.Collide))
            {
                if (hit.collider != null && hit.collider.CompareTag("Wall"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Box hitboxes are tested at 0.3, 0.95 and 1.6 m above his feet, with 0.3 m of slack.
        /// Sphere hitboxes use the closest point on a segment from 0.3 to 1.6 m, with 0.35 m added
        /// to the radius scaled by x only. Other shapes never touch.
        /// </summary>
        private static bool HurtColliderTouches(HurtCollider hurt, Vector3 feet)
        {
            BoxCollider box = hurt.GetComponent<BoxCollider>();
            if (box != null)
            {
                for (float height = 0.3f; height <= 1.6f; height += 0.65f)
                {
                    Vector3 local = hurt.transform.InverseTransformPoint(feet + Vector3.up * height) - box.center;
                    Vector3 half = box.size * 0.5f + new Vector3(0.3f, 0.3f, 0.3f);
                    if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z)
                    {
                        return true;
                    }
                }
                return false;
            }
            SphereCollider sphere = hurt.GetComponent<SphereCollider>();
            if (sphere != null)
            {
                Vector3 center = hurt.transform.TransformPoint(sphere.center);
                float radius = sphere.radius * hurt.transform.lossyScale.x + 0.35f;
                Vector3 low = feet + Vector3.up * 0.3f;
                Vector3 high = feet + Vector3.up * 1.6f;
                Vector3 closest = low + Vector3.Project(center - low, high - low);
                closest.y = Mathf.Clamp(closest.y, low.y, high.y);
                return Vector3.Distance(center, closest) <= radius;
            }
            return false;
        }

        // A monster body right on him hits him.
        private void BodyContactCheck()
        {
            // Damage from a monster body within 1.6 m of his chest. While hiding only a hunting
            // monster that can see his low body hurts him; otherwise hunting, or chasing or
            // investigating with sight, is enough. Each monster can hit at most every 1.6 s, and
            // one hit ends the check.
            if (!Plugin.GruffyCanDie.Value || dead || Time.time - spawnTime < SpawnGrace || Time.time < invulnerableUntil)
            {
                return;
            }
            Vector3 chest = nav.Position + Vector3.up * 0.9f;
            bool hiding = state == State.Hide;
            Vector3 target = nav.Position + Vector3.up * (hiding ? 0.35f : 0.9f);
            // All layers and triggers, so any part of a monster counts.
            int count = Physics.OverlapSphereNonAlloc(chest, 1.6f, overlapBuffer, -1, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                Collider hit = overlapBuffer[i];
                Enemy enemy = null;
                EnemyParent parent = hit.GetComponentInParent<EnemyParent>();
                if (parent != null)
                {
                    enemy = parent.Enemy;
                }
                if (enemy == null)
                {
                    EnemyRigidbody enemyBody = hit.GetComponentInParent<EnemyRigidbody>();
                    // Resolves the enemy from its parent, its rigidbody, or an Enemy further up
                    // the hierarchy.
                    enemy = enemyBody != null ? enemyBody.enemy : hit.GetComponentInParent<Enemy>();
                }
                if (enemy == null)
                {
                    continue;
                }
                if (DangerNow(enemy) == false)
                {
                    continue;
                }
                EnemyState current = enemy.CurrentState;
                if (current == EnemyState.Spawn || current == EnemyState.Despawn || current == EnemyState.Stunned
                    || current == EnemyState.None)
                {
                    continue;
                }
                Vector3 center = enemy.CenterTransform != null ? enemy.CenterTransform.position : hit.bounds.center;
                bool sees = ClearLine(center, target);
                bool hunting = huntedBy.TryGetValue(enemy, out float markedAt) && Time.time - markedAt < (hiding ? 2f : 6f);
                bool attacking = current == EnemyState.Chase || current == EnemyState.ChaseBegin
                                 || current == EnemyState.ChaseSlow || current == EnemyState.Investigate;
                if (!(hiding ? hunting && sees : hunting || (attacking && sees)))
                {
                    continue;
                }
                if (enemyAttackCooldown.TryGetValue(enemy, out float readyAt) && Time.time < readyAt)
                {
                    continue;
                }
                enemyAttackCooldown[enemy] = Time.time + 1.6f;
                int damage = EnemyDamage(enemy);
                string attacker = enemy.EnemyParent != null ? enemy.EnemyParent.enemyName : enemy.name;
                Plugin.Log.LogInfo(string.Format("{0} {1} caught Gruffy and hit him for {2} (he was {3}{4}).",
                    Plugin.Stamp(), attacker, damage, state, goingToHide ? ", heading to hide" : ""));
                TakeDamage(damage, hit.bounds.center, false);
                return;
            }
        }

        /// <summary>
        /// Pushes him away from the hit at 6 m/s for 0.35 s (about 2.1 m), makes him tumble and
        /// drops what he carries and tows.
        /// </summary>
        private void StartKnockback(Vector3 from)
        {
            Vector3 away = nav.Position - from;
            away.y = 0f;
            // With the hit on top of him, he is pushed backward.
            away = away.sqrMagnitude > 0.01f ? away.normalized : -body.Forward;
            knockVelocity = away * 6f;
            knockTimer = 0.35f;
            body.StartTumble(1f);
            if (carrier.IsCarrying)
            {
                carrier.Release(false);
            }
            carrier.StopTow(false);
        }

        private void ApplyKnockback(float dt)
        {
            if (knockTimer <= 0f)
            {
                return;
            }
            knockTimer -= dt;
            nav.Nudge(knockVelocity * dt);
        }

        /// <summary>
        /// Warns when the player loses health within 20 m; -1 after a missing or disabled player so
        /// the next reading starts fresh.
        /// </summary>
        private void PlayerHurtTick()
        {
            PlayerAvatar player = PlayerAvatar.instance;
            if (player == null || player.playerHealth == null || player.isDisabled)
            {
                lastPlayerHealth = -1;
                return;
            }
            int current = player.playerHealth.health;
            if (lastPlayerHealth >= 0 && current < lastPlayerHealth
                && Vector3.Distance(player.transform.position, nav.Position) < 20f)
            {
                voice.Say(SpeechType.TeammateDanger, 0.8f, 10f, false);
            }
            lastPlayerHealth = current;
        }

        /// <summary>
        /// Six lines, from the threat point and 0.8 m above it to 0.25, 0.6 and 0.95 m above the
        /// spot; any clear line means not hidden.
        /// </summary>
        private bool HiddenFrom(Vector3 spot, Vector3 threat)
        {
            Vector3[] eyes = { threat, threat + Vector3.up * 0.8f };
            float[] heights = { 0.25f, 0.6f, 0.95f };
            foreach (Vector3 eye in eyes)
            {
                foreach (float height in heights)
                {
                    if (ClearLine(eye, spot + Vector3.up * height))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Probes 36 spots in rings of 4, 8 and 12 m, 30 degrees apart, with each ring turned 15
        /// degrees. Each spot is filtered by threat distance and the last sighting, then scored
        /// with CoverScore; nooks 0.9 m away in four directions can replace it with a better score.
        /// Path cost and clearance decide the best, containers get a turn, and only a positive
        /// score counts.
        /// </summary>
        private bool FindHidingSpot(Vector3 threat, float minThreatDistance, out Vector3 navSpot, out Vector3? tuck, out bool low)
        {
            navSpot = nav.Position;
            tuck = null;
            low = false;
            Vector3 position = nav.Position;
            float myThreatDistance = NoY(position - threat).magnitude;
            bool recentlySeen = Time.time - lastSpottedTime < 15f;
            // Routes to cover must stay at least 3.5 m from the threat, or half a metre less than
            // his current distance.
            float requiredClearance = Mathf.Min(3.5f, myThreatDistance - 0.5f);
            float bestScore = 0f;
            PhysGrabHinge door = null;
            int mask = HideMask;
            float[] rings = { 4f, 8f, 12f };
            for (int ring = 0; ring < rings.Length; ring++)
            {
                for (int step = 0; step < 12; step++)
                {
                    Vector3 probe = position + Quaternion.Euler(0f, step * 30f + ring * 15f, 0f) * Vector3.forward * rings[ring];
                    if (!nav.Sample(probe, 1.5f, out Vector3 spot) || Vector3.Distance(spot, threat) < minThreatDistance)
                    {
                        continue;
                    }
                    if (myThreatDistance < 15f && NoY(spot - threat).magnitude < myThreatDistance - 1f)
                    {
                        continue;
                    }
                    if (recentlySeen && Vector3.Distance(spot, lastSpottedAt) < 6f)
                    {
                        continue;
                    }
                    float score = CoverScore(spot, threat, mask, out bool spotLow);
                    Vector3? spotTuck = null;
                    for (int side = 0; side < 4; side++)
                    {
                        Vector3 offset = Quaternion.Euler(0f, side * 90f + step * 30f, 0f) * Vector3.forward * 0.9f;
                        // A nook must have floor within 0.9 m below, at about the same height, and
                        // be reachable in a straight line at 0.35 m.
                        if (!Physics.Raycast(spot + offset + Vector3.up * 0.3f, Vector3.down, out RaycastHit ground, 0.9f,
                                mask, QueryTriggerInteraction.Ignore))
                        {
                            continue;
                        }
                        Vector3 nook = ground.point;
                        if (Mathf.Abs(nook.y - spot.y) > 0.3f
                            || Physics.Linecast(spot + Vector3.up * 0.35f, nook + Vector3.up * 0.35f, mask,
                                QueryTriggerInteraction.Ignore))
                        {
                            continue;
                        }
                        // Nooks get 1 point more than an equal open spot.
                        float nookScore = CoverScore(nook, threat, mask, out bool nookLow) + 1f;
                        if (nookScore > score)
                        {
                            score = nookScore;
                            spotTuck = nook;
                            spotLow = nookLow;
                        }
                    }
                    if (score <= 0f)
                    {
                        continue;
                    }
                    Vector3 hideAt = spotTuck.GetValueOrDefault(spot);
                    if (recentlySeen && !HiddenFrom(hideAt, lastSpottedAt + Vector3.up * 1f))
                    {
                        continue;
                    }
                    if (score - Vector3.Distance(position, spot) * 0.08f <= bestScore)
                    {
                        continue;
                    }
                    // Paths longer than 2.5 times the ring radius are rejected.
                    if (!nav.TryPath(spot, 1f, out Vector3[] corners, out float length) || length > rings[ring] * 2.5f
                        || PathClearance(corners, threat, 1.5f) < requiredClearance)
                    {
                        continue;
                    }
                    float total = score - length * 0.08f;
                    if (total > bestScore)
                    {
                        bestScore = total;
                        navSpot = spot;
                        tuck = spotTuck;
                        low = spotLow;
                        door = null;
                    }
                }
            }
            ConsiderContainers(threat, minThreatDistance, myThreatDistance, recentlySeen, requiredClearance,
                ref bestScore, ref navSpot, ref tuck, ref low, ref door);
            hideDoor = door;
            return bestScore > 0f;
        }

        // How good a spot is to hide in: hidden from the threat, with a roof or walls around it.
        private float CoverScore(Vector3 spot, Vector3 threat, int mask, out bool low)
        {
            low = false;
            if (!HiddenFrom(spot, threat))
            {
                return -100f;
            }
            float score = 10f + Vector3.Distance(spot, threat) * 0.25f;
            bool roofed = false;
            if (Physics.Raycast(spot + Vector3.up * 0.15f, Vector3.up, out RaycastHit roof, 1.25f, mask,
                    QueryTriggerInteraction.Ignore))
            {
                int hits = 1;
                for (int i = 0; i < 4; i++)
                {
                    Vector3 offset = Quaternion.Euler(0f, i * 90f + 45f, 0f) * Vector3.forward * 0.35f;
                    if (Physics.Raycast(spot + offset + Vector3.up * 0.15f, Vector3.up, 1.25f, mask,
                            QueryTriggerInteraction.Ignore))
                    {
                        hits++;
                    }
                }
                if (hits >= 4)
                {
                    roofed = true;
                    score += 12f;
                    low = roof.distance + 0.15f < 1.05f;
                }
            }
            int walls = 0;
            Vector3 waist = spot + Vector3.up * 0.5f;
            // Eight rays at waist height, 45 degrees apart, each counting a wall within 1.2 m.
            for (int i = 0; i < 8; i++)
            {
                if (Physics.Raycast(waist, Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward, 1.2f, mask,
                        QueryTriggerInteraction.Ignore))
                {
                    walls++;
                }
            }
            score += walls * 1.5f;
            if (!roofed && walls < 6)
            {
                return -50f;
            }
            return score;
        }

        /// <summary>
        /// Stays still, crouched or crawling. On entering he drops all hunters. Flees again if
        /// exposed to a monster within 2.5 m, spotted by one within 8 m after the first 0.5 s, or
        /// hurt. Leaves after 4 s with nothing within 14 m, or 25 s in all, brave for 6 s.
        /// </summary>
        private void UpdateHide(ref bool crouching)
        {
            crouching = true;
            body.Crawl = hideLow;
            nav.Stop();
            HeroStatusIfHero("hiding from a monster");
            if (stateTimer < 0.1f)
            {
                LoseHunters();
            }
            bool exposed = nearestEnemyDistance < 2.5f && !HiddenFrom(nav.Position, threatPosition);
            bool spotted = stateTimer > 0.5f && Time.time - lastSpottedTime < 0.3f && nearestEnemyDistance < 8f;
            bool hurt = Time.time - lastHurtTime < 0.5f;
            if (exposed || spotted || hurt)
            {
                FleeLog(hurt ? "got hit in his hiding spot" : ThreatLabel + " found his hiding spot");
                EnterFlee();
                return;
            }
            bool near = nearestEnemyDistance < 14f;
            hideClearTimer = near ? 0f : hideClearTimer + Time.deltaTime;
            if (hideClearTimer > 4f || stateTimer > 25f)
            {
                hideClearTimer = 0f;
                braveTimer = 6f;
                SetState(State.Follow);
            }
        }

        /// <summary>
        /// Logs hero status only in hero mode.
        /// </summary>
        private void HeroStatusIfHero(string status)
        {
            if (LastStanding)
            {
                HeroStatus(status);
            }
        }
    }
}
