// The example's `where`: what a player would see of the world, printed plainly.
using System;
using System.Globalization;
using UnityEngine;

namespace Example
{
    internal static class Where
    {
        private static string F(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);
        private static string P(Vector3 v) => $"({F(v.x)}, {F(v.y)}, {F(v.z)})";

        internal static void Print()
        {
            PlayerAvatar player = PlayerAvatar.instance;
            if (player != null)
                Console.WriteLine($"player at {P(player.transform.position)} facing {F(player.transform.eulerAngles.y)}" +
                                  $"{(player.isCrouching ? ", crouching" : "")}{(player.isDisabled ? ", dead" : "")}");
            GameObject gruffy = GameObject.Find("Gruffy");
            if (gruffy == null)
            {
                Console.WriteLine("no Gruffy");
                return;
            }
            Transform visual = gruffy.transform.Find("Gruffy Visuals");
            float yaw = (visual != null ? visual : gruffy.transform).eulerAngles.y;
            string line = $"Gruffy at {P(gruffy.transform.position)} facing {F(yaw)}";
            if (player != null)
            {
                Vector3 to = player.transform.position - gruffy.transform.position;
                to.y = 0f;
                float toward = to.sqrMagnitude > 0.01f ? Quaternion.LookRotation(to).eulerAngles.y : yaw;
                line += $", {F(to.magnitude)} m from the player (the player is at {F(toward)})";
            }
            Console.WriteLine(line);
            Animator animator = visual != null ? visual.GetComponent<Animator>() : null;
            if (animator != null)
                Console.WriteLine($"  animator: Moving={animator.GetBool("Moving")} Sprinting={animator.GetBool("Sprinting")} " +
                                  $"Crouching={animator.GetBool("Crouching")}");
        }
    }
}
