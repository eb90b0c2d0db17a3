// Stand-in for the Unity engine (not rebuilt here): the host side that Unity's player would be. It keeps the
// objects and scenes, runs the lifecycle and the coroutines frame by frame on a simulated clock (no real
// sleeping), and takes the host's input. Only the example program and the tests call it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine {
    public static class EngineHost {
        /// <summary>
        /// Every Frame adds exactly 20 ms to the simulated clock and calls FixedUpdate once; in
        /// Unity the frame time varies and FixedUpdate runs on its own fixed step, zero or more
        /// times per frame.
        /// </summary>
        public const float FrameMs = 20;

        internal static List<GameObject> objects = new List<GameObject>();
        internal static List<SceneData> scenes = new List<SceneData>();
        internal static SceneData activeScene;
        internal static SceneData dontDestroyOnLoad = new SceneData("DontDestroyOnLoad") { loaded = true };
        internal static Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        internal static Dictionary<string, Func<GameObject>> prefabBuilders = new Dictionary<string, Func<GameObject>>();
        internal static double time;
        internal static int frameCount;
        internal static HashSet<string> keysDown = new HashSet<string>();
        internal static string identifier = "";
        internal static bool quitRequested;

        private static List<Coroutine> coroutines = new List<Coroutine>();
        private static List<Object> pendingDestroy = new List<Object>();
        private static List<Action> pendingSceneOps = new List<Action>();
        private static HashSet<string> pendingKeys = new HashSet<string>();
        private static SceneData buildScene;
        private static bool buildTemplate;
        private static int buildDepth;
        private static List<GameObject> built = new List<GameObject>();
        private static Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();

        public static string ResourcesFolder { get; set; }
        public static string PlayerPrefsFile { get; set; }
        public static List<string> Logs { get; } = new List<string>();

        public static bool QuitRequested {
            get { return quitRequested; }
        }

        public static void SetIdentifier(string id) {
            identifier = id;
        }

        public static void Reset() {
            foreach (GameObject go in objects) {
                MarkDestroyed(go);
            }
            objects.Clear();
            scenes.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            pendingSceneOps.Clear();
            pendingKeys.Clear();
            keysDown.Clear();
            sceneBuilders.Clear();
            prefabBuilders.Clear();
            Resources.cache.Clear();
            PlayerPrefs.Reset();
            Logs.Clear();
            Tapdaq.AdManager.Reset();
            activeScene = null;
            dontDestroyOnLoad = new SceneData("DontDestroyOnLoad") { loaded = true };
            time = 0;
            frameCount = 0;
            quitRequested = false;
            ResourcesFolder = null;
            PlayerPrefsFile = null;
            identifier = "";
            // Random gets the same seed on every Reset, so runs repeat; Unity seeds it differently
            // on each launch.
            Random.generator = new System.Random(0);
        }

        public static void RegisterScene(string name, Action build) {
            sceneBuilders[name] = build;
        }

        public static void RegisterPrefab(string path, Func<GameObject> build) {
            prefabBuilders[path] = build;
        }

        // エンジンの起動: BeforeSceneLoad のメソッドを実行して、最初のシーンを読み込む
        public static void Start() {
            // Only BeforeSceneLoad methods run, and Start loads a scene only if something has
            // queued the load; Unity loads the first scene of the build on its own and also calls
            // methods marked for the other load types.
            var methods = typeof(EngineHost).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == RuntimeInitializeLoadType.BeforeSceneLoad);
            foreach (MethodInfo method in methods) {
                method.Invoke(null, null);
            }
            RunSceneOps();
        }

        public static void Wait(float ms) {
            int frames = (int)Math.Ceiling(ms / FrameMs);
            for (int i = 0; i < frames && !quitRequested; i++) {
                Frame();
            }
        }

        public static void Frame() {
            frameCount++;
            time += FrameMs / 1000.0;
            keysDown = pendingKeys;
            pendingKeys = new HashSet<string>();

            RunStarts();
            ForEachBehaviour("FixedUpdate");
            ResumeCoroutines(true);
            RunStarts();
            ForEachBehaviour("Update");
            ResumeCoroutines(false);

            keysDown.Clear();
            RunDestroys();
            RunSceneOps();
        }

        public static void PressKey(string name) {
            pendingKeys.Add(name);
        }

        public static void PointerDown(GameObject go) {
            Deliver<IPointerDownHandler>(go, h => h.OnPointerDown(new PointerEventData()));
        }

        public static void PointerUp(GameObject go) {
            Deliver<IPointerUpHandler>(go, h => h.OnPointerUp(new PointerEventData()));
        }

        // タップ: 押して、離して、クリック
        public static void Click(GameObject go) {
            // Unity's EventSystem finds the target by raycasting from the pointer and sends a
            // click only when press and release hit the same object; here the caller names the
            // object, and down, up and click go to it in one call with no frame between.
            PointerDown(go);
            PointerUp(go);
            Deliver<IPointerClickHandler>(go, h => h.OnPointerClick(new PointerEventData()));
        }

        // イベントは、ハンドラを持つ最も近い親まで上がって届く
        private static void Deliver<T>(GameObject go, Action<T> action) {
            if (go == null || !go.activeInHierarchy) {
                return;
            }
            for (Transform t = go.transform; t != null; t = t.parent) {
                var handlers = t.gameObject.GetComponents<T>().Where(h => ((Behaviour)(object)h).enabled).ToList();
                if (handlers.Count > 0) {
                    foreach (T handler in handlers) {
                        Call(handler as MonoBehaviour, () => action(handler));
                    }
                    return;
                }
            }
        }

        public static IEnumerable<GameObject> RootObjects() {
            var loaded = scenes.Where(s => s.loaded).Concat(new[] { dontDestroyOnLoad }).ToList();
            return objects.Where(o => o.transform.parent == null && loaded.Contains(o.scene)).ToList();
        }

        // -- objects --
        internal static void OnCreated(GameObject go) {
            if (buildDepth > 0) {
                built.Add(go);
                if (buildTemplate) {
                    return;
                }
            }
            go.scene = buildScene ?? activeScene;
            objects.Add(go);
        }

        internal static void OnComponentAdded(Component c) {
            if (buildDepth == 0 && c is MonoBehaviour mb && c.gameObject.activeInHierarchy) {
                Awaken(mb);
            }
        }

        internal static void OnActiveChanged(GameObject go, bool before) {
            if (buildDepth > 0 || before == go.activeInHierarchy) {
                return;
            }
            if (!before) {
                Activate(go);
            } else {
                Deactivate(go);
            }
        }

        internal static void OnEnabledChanged(MonoBehaviour mb) {
            if (!mb.awoken || !mb.gameObject.activeInHierarchy) {
                return;
            }
            if (mb.enabled && !mb.onEnabled) {
                mb.onEnabled = true;
                CallMethod(mb, "OnEnable");
            } else if (!mb.enabled && mb.onEnabled) {
                mb.onEnabled = false;
                CallMethod(mb, "OnDisable");
            }
        }

        private static void Awaken(MonoBehaviour mb) {
            if (!mb.awoken) {
                mb.awoken = true;
                CallMethod(mb, "Awake");
            }
            if (mb.enabled && !mb.onEnabled && mb.gameObject.activeInHierarchy && !mb.destroyed) {
                mb.onEnabled = true;
                CallMethod(mb, "OnEnable");
            }
        }

        private static void Activate(GameObject go) {
            if (!go.activeInHierarchy) {
                return;
            }
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList()) {
                Awaken(mb);
            }
            foreach (Transform child in go.transform) {
                Activate(child.gameObject);
            }
        }

        private static void Deactivate(GameObject go) {
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList()) {
                StopCoroutines(mb);
                if (mb.onEnabled) {
                    mb.onEnabled = false;
                    CallMethod(mb, "OnDisable");
                }
            }
            foreach (Transform child in go.transform) {
                if (child.gameObject.activeSelf) {
                    Deactivate(child.gameObject);
                }
            }
        }

        internal static T Instantiate<T>(T original, Transform parent) where T : Object {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null || source.template == null) {
                // Unity's Instantiate clones any object, scene objects included; here only a
                // loaded prefab can be copied, and anything else throws.
                throw new NotSupportedException("only prefabs are instantiated here: " + original);
            }
            // The copy is made by running the prefab's builder again, so changes made to the
            // loaded prefab object are not carried over, whereas Unity copies the original's
            // current state.
            GameObject copy = Build(source.template, false);
            copy.transform.SetParent(parent, false);
            Activate(copy);
            if (original is GameObject) {
                return copy as T;
            }
            return (T)(object)copy.GetComponent(original.GetType());
        }

        // ビルダーで作る: シーンかプレハブ。Awake はすべて作り終えてから
        private static GameObject Build(Func<GameObject> builder, bool template) {
            var outerBuilt = built;
            bool outerTemplate = buildTemplate;
            built = new List<GameObject>();
            buildTemplate = template;
            buildDepth++;
            GameObject root;
            try {
                root = builder();
            } finally {
                buildDepth--;
                buildTemplate = outerTemplate;
                built = outerBuilt;
            }
            if (template) {
                root.template = builder;
            }
            return root;
        }

        internal static GameObject LoadPrefab(Func<GameObject> builder) {
            return Build(builder, true);
        }

        internal static void Destroy(Object obj) {
            if (obj != null && !pendingDestroy.Contains(obj)) {
                pendingDestroy.Add(obj);
            }
        }

        private static void RunDestroys() {
            var list = pendingDestroy;
            pendingDestroy = new List<Object>();
            foreach (Object obj in list) {
                if (obj is GameObject go) {
                    DestroyNow(go);
                } else if (obj is Component c && !c.destroyed) {
                    if (c is MonoBehaviour mb) {
                        DestroyBehaviour(mb, mb.gameObject.activeInHierarchy);
                    }
                    c.gameObject.components.Remove(c);
                    c.destroyed = true;
                }
            }
        }

        private static void DestroyNow(GameObject go) {
            if (go.destroyed) {
                return;
            }
            bool active = go.activeInHierarchy;
            go.transform.SetParentSilently(null);
            DestroyTree(go, active);
        }

        private static void DestroyTree(GameObject go, bool active) {
            active = active && go.activeSelf;
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList()) {
                DestroyBehaviour(mb, active);
            }
            foreach (Transform child in go.transform) {
                DestroyTree(child.gameObject, active);
            }
            MarkDestroyed(go);
            objects.Remove(go);
        }

        private static void DestroyBehaviour(MonoBehaviour mb, bool active) {
            StopCoroutines(mb);
            if (active && mb.onEnabled) {
                mb.onEnabled = false;
                CallMethod(mb, "OnDisable");
            }
            if (mb.awoken) {
                CallMethod(mb, "OnDestroy");
            }
        }

        private static void MarkDestroyed(GameObject go) {
            go.destroyed = true;
            foreach (Component c in go.components) {
                c.destroyed = true;
            }
        }

        // -- scenes --
        internal static void QueueSceneOp(Action op) {
            pendingSceneOps.Add(op);
        }

        private static void RunSceneOps() {
            while (pendingSceneOps.Count > 0) {
                Action op = pendingSceneOps[0];
                pendingSceneOps.RemoveAt(0);
                op();
            }
        }

        internal static void BuildScene(SceneData scene) {
            buildScene = scene;
            try {
                Build(() => { sceneBuilders[scene.name](); return null; }, false);
            } finally {
                buildScene = null;
            }
            scene.loaded = true;
            if (activeScene == null) {
                activeScene = scene;
            }
            foreach (GameObject root in objects.Where(o => o.scene == scene && o.transform.parent == null).ToList()) {
                Activate(root);
            }
        }

        internal static void UnloadScene(SceneData scene) {
            foreach (GameObject root in objects.Where(o => o.scene == scene && o.transform.parent == null).ToList()) {
                DestroyNow(root);
            }
            scenes.Remove(scene);
            scene.removed = true;
            if (activeScene == scene) {
                activeScene = scenes.FirstOrDefault();
            }
        }

        // -- lifecycle --
        private static List<MonoBehaviour> LiveBehaviours() {
            return objects.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<MonoBehaviour>())
                .Where(mb => mb.awoken && mb.enabled && !mb.destroyed)
                .ToList();
        }

        private static void RunStarts() {
            List<MonoBehaviour> pending;
            while ((pending = LiveBehaviours().Where(mb => !mb.started).ToList()).Count > 0) {
                foreach (MonoBehaviour mb in pending) {
                    mb.started = true;
                    CallMethod(mb, "Start");
                }
            }
        }

        private static void ForEachBehaviour(string methodName) {
            foreach (MonoBehaviour mb in LiveBehaviours()) {
                if (mb.started && !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy) {
                    CallMethod(mb, methodName);
                }
            }
        }

        internal static MethodInfo FindMethod(Type type, string name, int parameterCount) {
            var key = (type, name, parameterCount);
            if (!methodCache.TryGetValue(key, out MethodInfo method)) {
                for (Type t = type; t != null && method == null; t = t.BaseType) {
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount);
                }
                methodCache[key] = method;
            }
            return method;
        }

        private static void CallMethod(MonoBehaviour mb, string name) {
            MethodInfo method = FindMethod(mb.GetType(), name, 0);
            if (method != null) {
                Invoke(mb, method, null);
            }
        }

        internal static void Invoke(MonoBehaviour mb, MethodInfo method, object[] args) {
            Call(mb, () => method.Invoke(mb, args));
        }

        // 例外は Unity と同じく、ログに出して続ける
        private static void Call(MonoBehaviour mb, Action action) {
            try {
                action();
            } catch (Exception e) {
                while (e is TargetInvocationException && e.InnerException != null) {
                    e = e.InnerException;
                }
                Debug.LogException(e);
            }
        }

        // -- coroutines --
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
            var coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner) {
            foreach (Coroutine c in coroutines.Where(c => c.owner == (object)owner)) {
                c.stopped = true;
            }
        }

        private static void ResumeCoroutines(bool fixedStep) {
            foreach (Coroutine c in coroutines.ToList()) {
                if (c.stopped || c.owner.destroyed) {
                    c.stopped = true;
                    continue;
                }
                if (c.readyFrame > frameCount || (c.waiting is WaitForFixedUpdate) != fixedStep) {
                    continue;
                }
                bool ready = c.waiting switch {
                    WaitForSeconds w => time >= c.resumeAt - 1e-9,
                    CustomYieldInstruction y => !y.keepWaiting,
                    Coroutine other => other.done || other.stopped,
                    _ => true,
                };
                if (ready) {
                    Step(c);
                }
            }
            coroutines.RemoveAll(c => c.stopped || c.done);
        }

        private static void Step(Coroutine c) {
            c.waiting = null;
            while (!c.stopped) {
                IEnumerator top = c.stack.Peek();
                bool more = false;
                Call(c.owner, () => more = top.MoveNext());
                if (c.stopped) {
                    return;
                }
                if (!more) {
                    c.stack.Pop();
                    if (c.stack.Count == 0) {
                        c.done = true;
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction)) {
                    c.stack.Push(nested);
                    continue;
                }
                c.waiting = current;
                c.readyFrame = frameCount + 1;
                if (current is WaitForSeconds wait) {
                    c.resumeAt = time + wait.seconds;
                }
                return;
            }
        }
    }

    public class YieldInstruction {
    }

    public sealed class Coroutine : YieldInstruction {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal int readyFrame;
        internal double resumeAt;
        internal bool stopped;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction {
    }

    public abstract class CustomYieldInstruction : IEnumerator {
        public abstract bool keepWaiting { get; }

        public object Current {
            get { return null; }
        }

        public bool MoveNext() {
            return keepWaiting;
        }

        public void Reset() {
        }
    }
}
