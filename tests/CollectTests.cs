using System.Linq;
using UnityEngine;
using Xunit;

namespace GruffyAICompanion.Tests
{
    public class CollectTests
    {
        /// <summary>
        /// xUnit builds a new instance for every [Fact], so this runs before each test and no test
        /// sees another's level or config changes.
        /// </summary>
        public CollectTests() => Host.Fresh();

        /// <summary>
        /// Null entries are skipped, and First throws when no valuable has the name, so a misspelt
        /// name fails the test at once.
        /// </summary>
        private static ValuableObject Valuable(string name) =>
            ValuableDirector.instance.valuableList.First(v => v != null && v.name == name);

        private static PhysGrabCart Cart => Object.FindObjectOfType<PhysGrabCart>();

        /// <summary>
        /// The tests that assert on log lines turn this on before taking their mark.
        /// </summary>
        private static void Debugging(bool on) => Plugin.DebugLogging.Value = on;

        // Only the named valuables stay in the level.
        private static void OnlyKeep(params string[] names)
        {
            // Deactivating rather than destroying keeps the objects in valuableList, so Valuable()
            // still finds them. With no names every valuable is hidden.
            foreach (ValuableObject v in ValuableDirector.instance.valuableList)
                if (System.Array.IndexOf(names, v.name) < 0) v.gameObject.SetActive(false);
        }

        [Fact]
        public void AValuableNearThePlayerEndsInTheCart()
        {
            ValuableObject watch = Valuable("Gold Watch");
            watch.discovered = true;
            // 40 s is the budget for him to spot, carry and drop the watch. The haul must reach at
            // least 350 afterwards.
            Engine.Run(40f);
            Assert.True(watch.physGrabObject.impactDetector.inCart);
            Assert.True(Cart.Holds(watch.transform.position));
            Assert.True(Cart.haulCurrent >= 350);
        }

        [Fact]
        public void StandingInARoomHeScoutsOtherRoomsAndLooksInsideACupboard()
        {
            Debugging(true);
            // With every valuable hidden, any walk he makes comes from scouting rooms.
            OnlyKeep();
            PlayerAvatar.instance.Teleport(new Vector3(7f, 0f, 10f), 90f);
            int mark = Host.Mark;
            bool opened = false;
            // 120 half-second steps make 60 s. The hinge state is sampled each step so a cupboard
            // that opens and later closes still counts.
            for (int i = 0; i < 120; i++)
            {
                Engine.Run(0.5f);
                opened |= Object.FindObjectsOfType<PhysGrabHinge>().Any(h => !h.closed);
            }
            var log = Host.LogSince(mark);
            Assert.Contains(log, l => l.Contains("Gruffy is going to search"));
            Assert.Contains(log, l => l.Contains("Gruffy is checking inside Cupboard Door"));
            Assert.True(opened);
        }

        [Fact]
        public void WithScoutingOffHeMakesNoRoomDetours()
        {
            Debugging(true);
            // With scouting off, 40 s must pass without a single search announcement in the log.
            Plugin.Scouting.Value = false;
            int mark = Host.Mark;
            Engine.Run(40f);
            Assert.DoesNotContain(Host.LogSince(mark), l => l.Contains("Gruffy is going to search"));
        }

        [Fact]
        public void HeLeavesWhatThePlayerHoldsAndLetsGoOfWhatThePlayerGrabsFromHim()
        {
            OnlyKeep("Gold Watch", "Jewelry Box");
            ValuableObject watch = Valuable("Gold Watch"), box = Valuable("Jewelry Box");
            watch.discovered = box.discovered = true;
            PhysGrabber hands = PlayerAvatar.instance.physGrabber;
            // The player stands 1.5 m on the −x side of the watch, so Grab takes the watch and he
            // holds it for the whole minute.
            PlayerAvatar.instance.Teleport(watch.transform.position + new Vector3(-1.5f, 0f, 0f), 0f);
            Assert.Same(watch.physGrabObject, hands.Grab());
            Engine.Run(60f);
            Assert.True(box.physGrabObject.impactDetector.inCart);
            Assert.False(watch.physGrabObject.impactDetector.inCart);

            hands.Release();
            GruffyCarrier carrier = GruffyManager.Current.GetComponent<GruffyCarrier>();
            // Waits up to 2400 frames for the carrier to choose the released watch, and stops as
            // soon as it does.
            for (int i = 0; i < 2400 && carrier.Target != watch.physGrabObject; i++) Engine.Frame();
            Assert.Same(watch.physGrabObject, carrier.Target);
            // The player is put 1 m along −x from the watch at floor height, close enough to grab
            // it from Gruffy's beam.
            PlayerAvatar.instance.Teleport(watch.transform.position + new Vector3(-1f, -watch.transform.position.y, 0f), 0f);
            Assert.Same(watch.physGrabObject, hands.Grab());
            // One second after the player grabs it the carrier must have let go. The ten seconds
            // after that show he does not take it back or cart it.
            Engine.Run(1f);
            Assert.False(carrier.IsCarrying);
            Engine.Run(10f);
            Assert.True(watch.physGrabObject.playerGrabbing.Count > 0 && !watch.physGrabObject.impactDetector.inCart);
        }

        [Fact]
        public void OnlyAllowedSizesWithinTheCollectRadiusAndNotAlreadyInTheCartAreTaken()
        {
            // Marking everything discovered leaves size, collect radius and cart contents as the
            // only reasons to skip an item.
            foreach (ValuableObject v in ValuableDirector.instance.valuableList) v.discovered = true;
            ValuableObject clock = Valuable("Grandfather Clock"), bust = Valuable("Marble Bust"), painting = Valuable("Oil Painting");
            Vector3 clockAt = clock.transform.position, bustAt = bust.transform.position;
            // The painting already lies in the cart.
            painting.physGrabObject.Teleport(Cart.inCart.position, Quaternion.identity);
            // One second lets the painting settle in the cart before the size filter changes.
            Engine.Run(1f);
            Plugin.CollectSizes.Value = "Tiny";
            Engine.Run(60f);
            Assert.True(Valuable("Gold Watch").physGrabObject.impactDetector.inCart
                        || Valuable("Jewelry Box").physGrabObject.impactDetector.inCart);
            Assert.False(Valuable("Porcelain Vase").physGrabObject.impactDetector.inCart);
            // The clock and the bust stand outside the Tiny filter, so each must still be within 5
            // cm of where it started after a minute.
            Assert.True(Vector3.Distance(clockAt, clock.transform.position) < 0.05f);
            Assert.True(Vector3.Distance(bustAt, bust.transform.position) < 0.05f);
            Assert.True(painting.physGrabObject.impactDetector.inCart);

            // A VeryTall-only list leaves the Tall mirror alone.
            ValuableObject mirror = Valuable("Grand Mirror");
            Vector3 mirrorAt = mirror.transform.position;
            // The mirror must still be within 5 cm of its start after another minute with only
            // VeryTall allowed.
            Plugin.CollectSizes.Value = "VeryTall";
            PlayerAvatar.instance.Teleport(new Vector3(0f, 0f, 38f), 0f);
            Engine.Run(60f);
            Assert.True(Vector3.Distance(mirrorAt, mirror.transform.position) < 0.05f);
        }

        [Fact]
        public void ADoorThatWontOpenIsTriedFourTimesThenTheItemIsSetAside()
        {
            Debugging(true);
            PhysGrabHinge door = Object.FindObjectsOfType<PhysGrabHinge>().First(h => h.name.EndsWith("Kitchen"));
            // With hingeMin at 0 the kitchen cupboard door can't swing, so every attempt to open
            // it fails.
            door.GetComponent<Rigidbody>().hingeMin = 0f;
            OnlyKeep("Silver Goblet");
            ValuableObject goblet = Valuable("Silver Goblet");
            goblet.discovered = true;
            PlayerAvatar.instance.Teleport(new Vector3(6f, 0f, 8f), 90f);
            int mark = Host.Mark;
            Engine.Run(30f);
            var log = Host.LogSince(mark);
            // The fourth try must be logged and no fifth. The give-up line must report the item as
            // blocked.
            Assert.Contains(log, l => l.Contains("Gruffy is opening Cupboard Door Kitchen to reach Silver Goblet (try 4)."));
            Assert.DoesNotContain(log, l => l.Contains("(try 5)"));
            Assert.Contains(log, l => l.Contains("Gruffy gave up on Silver Goblet") && l.Contains("blocked True"));
            Assert.False(goblet.physGrabObject.impactDetector.inCart);
        }

        [Fact]
        public void AnUnreachableItemIsLeftAlone()
        {
            Debugging(true);
            OnlyKeep();
            // The coin is created at z = −8.5 under the level. Over 12 s it must stay within 5 cm
            // and he must never switch into Seek for it.
            ValuableObject stray = ValuableObject.Create("Stray Coin", ValuableVolume.Tiny, 100, new Vector3(0f, 0f, -8.5f),
                LevelGenerator.Instance.transform);
            stray.discovered = true;
            Vector3 at = stray.transform.position;
            int mark = Host.Mark;
            Engine.Run(12f);
            Assert.True(Vector3.Distance(at, stray.transform.position) < 0.05f);
            Assert.DoesNotContain(Host.LogSince(mark), l => l.Contains("-> Seek"));
        }

        // Gruffy holds the vase with his beam while it is thrown at the wall beside him.
        private static int SlamHeldVaseIntoAWall()
        {
            // Lets the level run three seconds before the companion and his carrier are fetched.
            Engine.Run(3f);
            GruffyCarrier carrier = GruffyManager.Current.GetComponent<GruffyCarrier>();
            ValuableObject vase = Valuable("Porcelain Vase");
            vase.physGrabObject.Teleport(new Vector3(-2.5f, 1.2f, -3f), Quaternion.identity);
            carrier.Begin(vase);
            // The hold point is placed where the vase already is, so the beam keeps it still until
            // it is thrown.
            carrier.HoldPoint = new Vector3(-2.5f, 1.2f, -3f);
            Engine.Run(0.5f);
            // A sideways speed of 12 along −x drives the vase into the wall. Half a second later
            // its value is read, and 0 is returned once the vase is gone.
            vase.physGrabObject.rb.velocity = new Vector3(-12f, 0f, 0f);
            Engine.Run(0.5f);
            return vase == null ? 0 : vase.dollarValueCurrent;
        }

        [Fact]
        public void ProtectCarriedItemsKeepsAHeldValuableWhole()
        {
            // With protection on the vase keeps its full 1200. On a new level with protection off
            // the same throw must cost it value.
            Assert.Equal(1200, SlamHeldVaseIntoAWall());
            Host.NewLevel();
            Plugin.ProtectCarriedItems.Value = false;
            Assert.True(SlamHeldVaseIntoAWall() < 1200);
        }

        [Fact]
        public void TheHoldServoBringsTheItemToTheHoldPointButStopsShortOfAWall()
        {
            Engine.Run(3f);
            GruffyBrain gruffy = GruffyManager.Current;
            GruffyCarrier carrier = gruffy.GetComponent<GruffyCarrier>();
            ValuableObject watch = Valuable("Gold Watch");
            watch.physGrabObject.Teleport(gruffy.transform.position + new Vector3(1.5f, 0.2f, 1f), Quaternion.identity);
            carrier.Begin(watch);
            Vector3 hold = gruffy.transform.position + new Vector3(0f, 1.2f, 0.8f);
            carrier.HoldPoint = hold;
            Engine.Run(2f);
            // After two seconds the servo must have brought the watch's centre of mass within 0.2
            // m of the hold point.
            Assert.True(Vector3.Distance(watch.physGrabObject.rb.worldCenterOfMass, hold) < 0.2f);

            // A hold point through the truck's south wall (z = -6) is pulled back to this side of it.
            carrier.HoldPoint = new Vector3(gruffy.transform.position.x, 1.2f, -7.5f);
            Engine.Run(3f);
            float z = watch.physGrabObject.rb.worldCenterOfMass.z;
            // The accepted range means the item stays on the near side of the wall and ends no
            // more than 0.8 m short of it.
            Assert.InRange(z, -6f, -5.2f);
        }
    }
}
