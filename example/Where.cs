// The example's `where`: what a player would see of the world, printed plainly.
using System;
using System.Globalization;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Prints one line per thing of interest. Each part is guarded, so a missing director, player
    /// or Gruffy leaves out only its own lines. The Gruffy part ends early with "no Gruffy" when
    /// neither of his names is found.
    /// </summary>
    internal static class Where
    {
        /// <summary>
        /// One decimal with the invariant culture, so 3.14159 prints as "3.1" on any locale.
        /// </summary>
        private static string F(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);
        private static string P(Vector3 v) => $"({F(v.x)}, {F(v.y)}, {F(v.z)})";

        /// <summary>
        /// Any entry in playerGrabbing counts, whoever is holding the object.
        /// </summary>
        private static string Held(PhysGrabObject grab) => grab != null && grab.playerGrabbing.Count > 0 ? ", held by the player" : "";

        /// <summary>
        /// Searches inactive children too.
        /// </summary>
        private static bool FindNamed(Transform root, string name) =>
            Array.Exists(root.GetComponentsInChildren<Transform>(true), t => t.name == name);

        internal static void Print()
        {
            PlayerAvatar player = PlayerAvatar.instance;
            if (player != null)
                Console.WriteLine($"player at {P(player.transform.position)} facing {F(player.transform.eulerAngles.y)}" +
                                  $"{(player.isCrouching ? ", crouching" : "")}{(player.isDisabled ? ", dead" : "")}");
            if (ValuableDirector.instance != null)
                foreach (ValuableObject v in ValuableDirector.instance.valuableList)
                    Console.WriteLine($"valuable {v.name} ({v.volumeType}, ${v.dollarValueCurrent}) at {P(v.transform.position)}" +
                                      $"{(v.physGrabObject.impactDetector.inCart ? ", in the cart" : "")}" +
                                      $"{(v.roomVolumeCheck.inExtractionPoint ? ", in an extraction point" : "")}{(v.discovered ? "" : ", undiscovered")}{Held(v.physGrabObject)}");
            foreach (PhysGrabCart cart in UnityEngine.Object.FindObjectsOfType<PhysGrabCart>())
                Console.WriteLine($"cart at {P(cart.transform.position)}: {cart.itemsInCartCount} items, ${cart.haulCurrent}{Held(cart.physGrabObject)}");
            foreach (PhysGrabHinge hinge in UnityEngine.Object.FindObjectsOfType<PhysGrabHinge>())
                Console.WriteLine($"{hinge.name}: {(hinge.closed ? "closed" : "open")}");
            foreach (ExtractionPoint point in UnityEngine.Object.FindObjectsOfType<ExtractionPoint>())
                Console.WriteLine($"{point.name}: {point.currentState}, ${point.haulCurrent}/{point.haulGoal}");
            foreach (PlayerDeathHead head in UnityEngine.Object.FindObjectsOfType<PlayerDeathHead>())
                if (head.triggered)
                    Console.WriteLine($"{head.name} at {P(head.transform.position)}{(head.roomVolumeCheck.inExtractionPoint ? ", in an extraction point" : "")}" +
                                      $"{(head.roomVolumeCheck.inTruck ? ", in the truck" : "")}{Held(head.physGrabObject)}, eyes {head.eyeColor}");
            if (EnemyDirector.instance != null)
                foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
                {
                    Enemy e = parent.Enemy;
                    // The monster-specific script is taken to be the first component with a public
                    // field named currentState, read by reflection because its type differs per
                    // monster. Its value is appended after a slash to the shared Enemy state; when
                    // no such script exists, only the shared state prints.
                    MonoBehaviour kind = Array.Find(e.GetComponents<MonoBehaviour>(), m => m.GetType().GetField("currentState") != null);
                    string own = kind != null ? "/" + kind.GetType().GetField("currentState").GetValue(kind) : "";
                    Console.WriteLine($"monster {parent.enemyName} ({e.CurrentState}{own}) at {P(e.transform.position)}, health {e.Health.health}{(e.Health.dead ? ", dead" : "")}");
                }
            SpectateCamera spectate = UnityEngine.Object.FindObjectOfType<SpectateCamera>();
            // Our own Gruffy, or on a guest the host's one as a puppet.
            GameObject gruffy = GameObject.Find("Gruffy") ?? GameObject.Find("Gruffy (host's)");
            // The head is the first active descendant named TTS, and it is used only for the
            // spectate camera's distance.
            Transform gruffyHead = gruffy != null ? Array.Find(gruffy.GetComponentsInChildren<Transform>(), t => t.name == "TTS") : null;
            if (spectate != null && spectate.spectating)
                Console.WriteLine($"spectate camera: {spectate.currentState} at {P(spectate.transform.position)} looking along {P(spectate.transform.forward)}" +
                                  (gruffyHead != null ? $", {Vector3.Distance(spectate.transform.position, gruffyHead.position):0.00} m from Gruffy's head" : ""));
            if (gruffy == null)
            {
                Console.WriteLine("no Gruffy");
                return;
            }
            Transform visual = gruffy.transform.Find("Gruffy Visuals");
            // The yaw comes from the Gruffy Visuals child when it exists, otherwise from the root.
            float yaw = (visual != null ? visual : gruffy.transform).eulerAngles.y;
            string line = $"{gruffy.name} at {P(gruffy.transform.position)} facing {F(yaw)}";
            // The brain is the first script on him; its state is shown when the mod logs its decisions.
            MonoBehaviour brain = gruffy.GetComponents<MonoBehaviour>()[0];
            // The state field and the DebugLogging entry are private, so both are found by
            // reflection. The state is added only when the brain's declaring type is GruffyBrain
            // and the entry reads true; any mismatch just leaves it out.
            var stateField = brain.GetType().GetField("state", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var debugField = typeof(GruffyAICompanion.Plugin).GetField("DebugLogging", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (stateField != null && stateField.DeclaringType.Name == "GruffyBrain" && debugField?.GetValue(null) is BepInEx.Configuration.ConfigEntry<bool> debug && debug.Value)
                line += $", state {stateField.GetValue(brain)}";
            if (player != null)
            {
                Vector3 to = player.transform.position - gruffy.transform.position;
                // Height is dropped so that the distance and the bearing are horizontal. For
                // example, with Gruffy at (0, 0, 0) and the player at (3, 0, 4), the distance is
                // 5.0 and the bearing, atan2(3, 4), prints as 36.9.
                to.y = 0f;
                // Within 0.1 m (a square magnitude of 0.01) the offset is too short to give a
                // direction, so Gruffy's own yaw is printed instead.
                float toward = to.sqrMagnitude > 0.01f ? Quaternion.LookRotation(to).eulerAngles.y : yaw;
                line += $", {F(to.magnitude)} m from the player (the player is at {F(toward)})";
            }
            Console.WriteLine(line);
            Animator animator = visual != null ? visual.GetComponent<Animator>() : null;
            if (animator != null)
                Console.WriteLine($"  animator: Moving={animator.GetBool("Moving")} Sprinting={animator.GetBool("Sprinting")} " +
                                  $"Crouching={animator.GetBool("Crouching")}");
            // The first TextMeshPro under him, inactive ones included, is the subtitle. It reads
            // "hidden" when it is not active in the hierarchy.
            TMPro.TextMeshPro subtitle = gruffy.GetComponentInChildren<TMPro.TextMeshPro>(true);
            if (subtitle != null)
                Console.WriteLine($"  subtitle: \"{subtitle.text}\" {(subtitle.gameObject.activeInHierarchy ? $"showing (alpha {subtitle.alpha:0.00})" : "hidden")}");
            if (visual != null)
            {
                // The tint is read from the legs mesh under ANIM BOT, as the _AlbedoColor of its
                // material. If any step of that path is missing, the tint line is left out.
                Transform body = visual.Find("ANIM BOT")?.Find("mesh_legs");
                Renderer renderer = body != null ? body.GetComponent<Renderer>() : null;
                if (renderer != null)
                    Console.WriteLine($"  tint: {renderer.material.GetColor(Shader.PropertyToID("_AlbedoColor"))}");
                // "Worn" means a Cosmetic component or a child named cosmetic_hat anywhere under
                // the visuals, inactive ones included.
                Console.WriteLine($"  cosmetic: {(visual.GetComponentInChildren<Cosmetic>(true) != null || FindNamed(visual, "cosmetic_hat") ? "worn" : "none")}");
            }
            // The pattern only names the array. The light is the first one, active or not, named
            // GruffyHeadLight, and its range is printed when it is found.
            Light headLight = gruffy.GetComponentsInChildren<Light>(true) is Light[] lights
                ? Array.Find(lights, l => l.name == "GruffyHeadLight") : null;
            Console.WriteLine($"  head light: {(headLight != null ? $"on ({headLight.range:0.0} m)" : "none")}");
        }
    }
}
