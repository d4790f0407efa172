// Stand-in for Unity's Animator (UnityEngine.AnimationModule): it keeps the values of the parameters its
// controller declares (setting an undeclared one does nothing, as in Unity), and while Moving is set its walk clips
// call the footstep events on its object's scripts: a step each 0.4 s walking, 0.3 s sprinting.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public AnimatorCullingMode cullingMode;
        public bool applyRootMotion;
        public float speed = 1f;
        [System.NonSerialized] private Dictionary<string, float> values;
        [System.NonSerialized] private float stepTimer;
        [System.NonSerialized] private bool rightFoot;
        private static readonly List<Animator> animators = new List<Animator>();

        static Animator() { Engine.AfterUpdate += Animate; }
        internal override void Attached() => animators.Add(this);
        internal override void Detached() => animators.Remove(this);

        private static void Animate(float dt)
        {
            foreach (Animator a in animators.ToArray())
            {
                if (!a.isActiveAndEnabled || !a.GetBool("Moving"))
                {
                    a.stepTimer = 0f;
                    continue;
                }
                bool sprinting = a.GetBool("Sprinting");
                a.stepTimer += dt * a.speed;
                float interval = sprinting ? 0.3f : 0.4f;
                if (a.stepTimer < interval) continue;
                a.stepTimer -= interval;
                a.rightFoot = !a.rightFoot;
                a.SendEvent(a.rightFoot ? "RightFootDown" : "LeftFootDown");
                a.SendEvent(sprinting ? "FootstepMedium" : "FootstepLight");
            }
        }

        // An animation event: the method of that name on every script of the animator's object.
        private void SendEvent(string name)
        {
            foreach (MonoBehaviour s in GetComponents<MonoBehaviour>())
                if (s.isActiveAndEnabled) Engine.Call(s, name);
        }

        /// <summary>Host entry: declares the controller's parameters.</summary>
        public void Declare(AnimatorControllerParameterType type, params string[] names)
        {
            var list = new List<AnimatorControllerParameter>(parameters);
            foreach (string n in names) list.Add(new AnimatorControllerParameter { name = n, type = type });
            parameters = list.ToArray();
        }

        private Dictionary<string, float> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, float>();
                    foreach (AnimatorControllerParameter p in parameters) values[p.name] = 0f;
                }
                return values;
            }
        }

        private void Set(string name, float value)
        {
            if (Values.ContainsKey(name)) Values[name] = value;
        }

        public void SetBool(string name, bool value) => Set(name, value ? 1f : 0f);
        public bool GetBool(string name) => Values.TryGetValue(name, out float v) && v != 0f;
        public void SetTrigger(string name) => Set(name, 1f);
    }
}
