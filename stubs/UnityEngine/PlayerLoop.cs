// Stand-in for the engine's player loop and Time: runs the scene's scripts frame by frame (Awake,
// OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy), delayed and
// deferred Destroy. The example and the tests drive it through Step and Run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> sceneObjects = new List<GameObject>();
        // While set, new GameObjects are assets (prefabs), outside the scene.
        internal static bool buildingAssets;
        internal static bool unloading;
        private static readonly List<(float at, Action action)> scheduled = new List<(float, Action)>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Builds assets: what is made inside counts as a prefab, not a scene object.
        public static T AsAsset<T>(Func<T> build)
        {
            bool was = buildingAssets;
            buildingAssets = true;
            try { return build(); }
            finally { buildingAssets = was; }
        }

        public static void Step()
        {
            Time.time += Time.fixedDeltaTime;
            Time.fixedTime = Time.time;
            // Each frame here lasts exactly one fixed step, so deltaTime always equals
            // fixedDeltaTime and FixedUpdate runs once per frame. In Unity, deltaTime follows real
            // frame time and a frame may run zero or several FixedUpdates.
            Time.deltaTime = Time.fixedDeltaTime;
            Input.BeginFrame();
            var live = LiveBehaviours();
            foreach (var mb in live) StartIfNeeded(mb);
            live = LiveBehaviours();
            foreach (var mb in live) if (Runs(mb)) Call(mb, "FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            foreach (var mb in LiveBehaviours()) { StartIfNeeded(mb); if (Runs(mb)) Call(mb, "Update"); }
            RunScheduled();
            foreach (var animator in sceneObjects.Where(g => g.Live).SelectMany(g => g.components.OfType<Animator>()).ToList()) animator.Evaluate();
            foreach (var mb in LiveBehaviours()) if (Runs(mb)) Call(mb, "LateUpdate");
            GUI.BeginFrame();
            foreach (var mb in LiveBehaviours()) if (Runs(mb)) Call(mb, "OnGUI");
            GUI.EndFrame();
            FlushDestroy();
        }

        public static void Run(float seconds)
        {
            int steps = Mathf.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < steps; i++) Step();
        }

        // Drops every scene object but the persistent ones, for a fresh world; while it runs the
        // scene counts as unloading.
        public static void Reset()
        {
            unloading = true;
            foreach (var go in sceneObjects.ToList()) if (go && !go.transform.parent && !go.persistent) Object.DestroyNow(go);
            sceneObjects.RemoveAll(g => !g);
            unloading = false;
            scheduled.Clear();
            pendingDestroy.Clear();
        }

        private static bool Runs(MonoBehaviour mb) => mb && mb.enabled && mb.started && mb.gameObject.Live;

        private static List<MonoBehaviour> LiveBehaviours() =>
            sceneObjects.Where(g => g.Live).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        private static void StartIfNeeded(MonoBehaviour mb)
        {
            if (!mb || mb.started || !mb.awoken || !mb.enabled || !mb.gameObject.Live) return;
            mb.started = true;
            Call(mb, "Start");
        }

        internal static void Awaken(GameObject go)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(false).ToList()) AwakenComponent(mb);
        }

        internal static void AwakenComponent(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.awoken || !mb.gameObject.Live) return;
            mb.awoken = true;
            Call(mb, "Awake");
            if (mb && mb.enabled) Call(mb, "OnEnable");
        }

        internal static void Disable(GameObject go)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) if (mb.awoken && mb.enabled) Call(mb, "OnDisable");
        }

        public static void Call(object target, string method)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; t != null && info == null; t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                methods[(type, method)] = info;
            }
            if (info == null) return;
            try { info.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Schedule(float delay, Action action) => scheduled.Add((Time.time + delay, action));

        private static void RunScheduled()
        {
            var due = scheduled.Where(s => s.at <= Time.time + 1e-5f).ToList();
            foreach (var s in due)
            {
                scheduled.Remove(s);
                s.action();
            }
        }

        internal static void DestroyLater(Object o)
        {
            if (!pendingDestroy.Contains(o)) pendingDestroy.Add(o);
        }

        private static void FlushDestroy()
        {
            var list = pendingDestroy.ToList();
            pendingDestroy.Clear();
            foreach (var o in list) Object.DestroyNow(o);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        /// <summary>
        /// Starts at 1/60 second here, where Unity's default fixed timestep is 0.02 seconds.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
    }
}
