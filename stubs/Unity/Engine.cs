// Stand-in for Unity's player loop (the engine itself): the registry of live objects, the script messages
// (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy), deferred destruction, Instantiate's
// hierarchy copy, and Time and Debug. Engine.Frame is the one entry the example and the tests call to run a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedAccumulator;

        /// <summary>Runs after every fixed step's scripts, before the physics integrates (physics stand-in hooks in).</summary>
        public static event Action<float> PhysicsStep;
        /// <summary>Runs after Update and before LateUpdate (animation, network delivery and other host systems).</summary>
        public static event Action<float> AfterUpdate;

        internal static void Register(GameObject go) => objects.Add(go);

        /// <summary>Runs one frame of dt seconds of game time.</summary>
        public static void Frame(float dt = FrameTime)
        {
            Time.deltaTime = dt;
            Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            InputSystem.Keyboard.BeginFrame();

            StartPending();
            fixedAccumulator += dt;
            // There is no cap on catching up, so one Frame(1f) runs all 50 fixed steps of 0.02 s.
            // Unity instead limits how much time one frame's fixed steps may cover by
            // Time.maximumDeltaTime.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Send("FixedUpdate");
                PhysicsStep?.Invoke(Time.fixedDeltaTime);
                Time.deltaTime = dt;
            }
            Send("Update");
            AfterUpdate?.Invoke(dt);
            Send("LateUpdate");
            FlushDestroyed();
            InputSystem.Keyboard.EndFrame();
        }

        /// <summary>Runs frames at 60 per second of game time for the given seconds.</summary>
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>
        /// Drops the scene: every object not kept with DontDestroyOnLoad is destroyed at once, and the level clock
        /// restarts (Time.timeSinceLevelLoad).
        /// </summary>
        public static void LoadScene()
        {
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.transform.parentTransform == null && !go.persistent && !go.asset)
                    DestroyNow(go);
            pendingDestroy.Clear();
            Time.levelLoadTime = Time.time;
        }

        private static void StartPending()
        {
            foreach (MonoBehaviour s in scripts.ToArray())
            {
                if (s.destroyed || s.started || !s.awakened || !s.isActiveAndEnabled) continue;
                s.started = true;
                Call(s, "Start");
            }
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour s in scripts.ToArray())
            {
                if (s.destroyed || !s.awakened || !s.isActiveAndEnabled) continue;
                if (!s.started) { s.started = true; Call(s, "Start"); }
                Call(s, message);
            }
        }

        private static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            messages[(type, name)] = m;
            return m;
        }

        internal static void Call(MonoBehaviour s, string name)
        {
            MethodInfo m = Message(s.GetType(), name);
            if (m == null) return;
            try { m.Invoke(s, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // --- activity ---

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour s)
            {
                scripts.Add(s);
                if (c.go.activeInHierarchy) Wake(s);
            }
        }

        private static void Wake(MonoBehaviour s)
        {
            if (!s.awakened)
            {
                s.awakened = true;
                Call(s, "Awake");
            }
            if (s.enabled && !s.destroyed && s.go.activeInHierarchy) Call(s, "OnEnable");
        }

        internal static void ActivityChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (Transform t in Subtree(go.transform))
            {
                // Children that are themselves switched off stay as they were.
                if (now ? !t.go.activeInHierarchy : !t.go.active) continue;
                foreach (Component c in t.go.components.ToArray())
                {
                    if (!(c is MonoBehaviour s) || s.destroyed) continue;
                    if (now) Wake(s);
                    else if (s.awakened && s.enabled) Call(s, "OnDisable");
                }
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour s) || !s.go.activeInHierarchy) return;
            if (!s.awakened) { Wake(s); return; }
            Call(s, s.enabled ? "OnEnable" : "OnDisable");
        }

        internal static IEnumerable<Transform> Subtree(Transform root)
        {
            var stack = new Stack<Transform>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                yield return t;
                for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
            }
        }

        // --- finding ---

        internal static IEnumerable<T> InChildren<T>(GameObject root, bool includeInactive)
        {
            foreach (Transform t in new List<Transform>(Subtree(root.transform)))
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                foreach (Component c in t.go.components.ToArray())
                    if (!c.destroyed && c is T found) yield return found;
            }
        }

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || go.asset) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) { yield return g; continue; }
                foreach (Component c in go.components.ToArray())
                    if (!c.destroyed && c is T found) yield return found;
            }
        }

        // --- destruction ---

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj == null) return;
            pendingDestroy.Add((obj, Time.time + delay));
        }

        private static void FlushDestroyed()
        {
            if (pendingDestroy.Count == 0) return;
            var due = new List<Object>();
            for (int i = pendingDestroy.Count - 1; i >= 0; i--)
            {
                if (pendingDestroy[i].at > Time.time + 1e-6f) continue;
                due.Add(pendingDestroy[i].obj);
                pendingDestroy.RemoveAt(i);
            }
            for (int i = due.Count - 1; i >= 0; i--) DestroyNow(due[i]);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy a Transform; destroy its GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.go.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyObject(GameObject go)
        {
            var tree = new List<Transform>(Subtree(go.transform));
            foreach (Transform t in tree)
                foreach (Component c in t.go.components.ToArray())
                    if (c is MonoBehaviour s && !s.destroyed && s.awakened && s.enabled && t.go.activeInHierarchy)
                        Call(s, "OnDisable");
            foreach (Transform t in tree)
            {
                foreach (Component c in t.go.components.ToArray())
                    if (!(c is Transform)) DestroyComponent(c, false);
                t.destroyed = true;
                t.go.destroyed = true;
                objects.Remove(t.go);
            }
            go.transform.parentTransform?.children.Remove(go.transform);
            go.transform.parentTransform = null;
        }

        private static void DestroyComponent(Component c, bool disable = true)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour s)
            {
                if (disable && s.awakened && s.enabled && c.go.activeInHierarchy) Call(s, "OnDisable");
                if (s.awakened) Call(s, "OnDestroy");
                scripts.Remove(s);
            }
            c.destroyed = true;
            c.Detached();
        }

        // --- Instantiate ---

        internal static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
            where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)CopyPlain(original);

            var map = new Dictionary<object, object>(ReferenceComparer.Instance);
            GameObject copy = CopyTree(source, map);
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            foreach (KeyValuePair<object, object> pair in map)
                if (pair.Value is Component c && !(c is Transform)) c.Attached();

            if (parent != null) copy.transform.SetParent(parent, worldStays);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            copy.asset = false;
            ActivityChanged(copy, false);
            return original is GameObject ? (T)(object)copy : (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform);
            copy.active = source.active;
            copy.asset = true; // asleep until the whole tree is filled in
            copy.layer = source.layer;
            copy.tag = source.tag;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            if (source.transform is RectTransform sr && copy.transform is RectTransform cr)
            {
                cr.sizeDelta = sr.sizeDelta;
                cr.anchoredPosition = sr.anchoredPosition;
            }
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.go = copy;
                copy.components.Add(cc);
                if (cc is MonoBehaviour s) scripts.Add(s);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyTree(child.go, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
                childCopy.asset = false;
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && !f.IsPublic) continue;
                    object value = f.GetValue(from);
                    if (Remap(value, map, out object mapped)) f.SetValue(to, mapped);
                }
            }
        }

        // What a copied field holds: objects inside the copied tree become their copies, lists and arrays are
        // copied, plain serializable objects are copied, everything else outside the tree is shared. Returns false
        // for values a copy doesn't take (dictionaries, delegates, other runtime state), which keep their
        // initial value.
        private static bool Remap(object value, Dictionary<object, object> map, out object mapped)
        {
            mapped = value;
            if (value == null || value is string || value.GetType().IsValueType) return true;
            if (value is Object o)
            {
                if (map.TryGetValue(o, out object m)) mapped = m;
                return true;
            }
            if (map.TryGetValue(value, out object seen)) { mapped = seen; return true; }
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                map[value] = copy;
                for (int i = 0; i < copy.Length; i++)
                    if (Remap(array.GetValue(i), map, out object e)) copy.SetValue(e, i);
                mapped = copy;
                return true;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (object e in (IList)value)
                    list.Add(Remap(e, map, out object me) ? me : null);
                mapped = list;
                return true;
            }
            if (type.IsSerializable && !(value is Delegate) && !(value is IEnumerable))
            {
                object copy = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
                map[value] = copy;
                CopyFields(value, copy, map);
                mapped = copy;
                return true;
            }
            return false;
        }

        private static object CopyPlain(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<object, object>(ReferenceComparer.Instance));
            copy.name = original.name;
            return copy;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }

    public static class Time
    {
        internal static float levelLoadTime;
        public static float deltaTime { get; internal set; } = Engine.FrameTime;
        public static float unscaledDeltaTime { get; internal set; } = Engine.FrameTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float unscaledTime => time;
        /// <summary>
        /// This is the game clock, advanced only by Frame's dt. Unity's realtimeSinceStartup is
        /// wall-clock time since startup, which keeps running whatever the frames do.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static float timeSinceLevelLoad => time - levelLoadTime;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// This is only stored. Frame adds the full dt to time, deltaTime and fixedTime whatever it
        /// holds, unlike Unity, where timeScale scales them and 0 stops FixedUpdate.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Where Unity's log goes; the BepInEx stand-in points it at its own log.</summary>
        public static Action<LogType, string> Sink = (type, message) => Console.WriteLine($"[{type}: Unity Log] {message}");
        public static void Log(object message) => Sink(LogType.Log, message?.ToString());
        public static void LogWarning(object message) => Sink(LogType.Warning, message?.ToString());
        public static void LogError(object message) => Sink(LogType.Error, message?.ToString());
        public static void LogException(Exception e) => Sink(LogType.Exception, e.ToString());
    }
}
