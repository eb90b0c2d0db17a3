// Stand-in for the Unity engine (not rebuilt here): Object, GameObject, Component, Transform and the
// behaviours, with the hierarchy, Find by path, components and the lifecycle that the game's scripts rely on.
// Nothing is drawn. The host side is EngineHost.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    /// <summary>
    /// Imitates Unity's object model: an object counts as null once it is destroyed, each
    /// GameObject keeps a list of components that starts with its transform, and transforms keep
    /// parent and child lists that Find, GetComponentsInChildren and activeInHierarchy walk.
    /// Instance ids come from one shared static counter. Creation, destruction, activation,
    /// enabling and coroutines are handed on to EngineHost. Changes to the tree or to activity
    /// should therefore go through SetParent, SetActive and enabled rather than the lists, so the
    /// host is told about them.
    /// </summary>
    public class Object {
        private static int nextId;
        private readonly int instanceId = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name {
            get { return objectName; }
            set { objectName = value; }
        }

        public int GetInstanceID() {
            return instanceId;
        }

        // 破棄済みのオブジェクトは null と等しい（Unity と同じ）
        public static bool operator ==(Object a, Object b) {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) {
            return !(a == b);
        }

        public static implicit operator bool(Object o) {
            return !(o is null) && !o.destroyed;
        }

        public override bool Equals(object other) {
            return other is Object o ? this == o : (other == null && destroyed);
        }

        public override int GetHashCode() {
            return instanceId;
        }

        /// <summary>
        /// Returns only the name, where Unity's ToString adds the type in parentheses after the
        /// name.
        /// </summary>
        public override string ToString() {
            return name;
        }

        public static void Destroy(Object obj) {
            EngineHost.Destroy(obj);
        }

        public static void DontDestroyOnLoad(Object target) {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) {
                go.transform.root.gameObject.scene = EngineHost.dontDestroyOnLoad;
            }
        }

        public static T Instantiate<T>(T original) where T : Object {
            return EngineHost.Instantiate(original, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object {
            return EngineHost.Instantiate(original, parent);
        }

        public static Object FindObjectOfType(Type type) {
            foreach (GameObject go in EngineHost.objects) {
                if (!go.activeInHierarchy) {
                    continue;
                }
                foreach (Component c in go.components) {
                    if (type.IsInstanceOfType(c) && !c.destroyed) {
                        return c;
                    }
                }
            }
            return null;
        }

        public static T FindObjectOfType<T>() where T : Object {
            return (T)FindObjectOfType(typeof(T));
        }
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        internal SceneManagement.SceneData scene;
        internal Func<GameObject> template;
        private bool active = true;
        private readonly RectTransform rectTransform;

        /// <summary>
        /// Every GameObject here gets a RectTransform as its transform, where a plain Unity
        /// GameObject gets an ordinary Transform.
        /// </summary>
        public GameObject(string name = "New Game Object") {
            this.name = name;
            rectTransform = new RectTransform();
            rectTransform.Attach(this);
            components.Add(rectTransform);
            EngineHost.OnCreated(this);
        }

        public Transform transform {
            get { return rectTransform; }
        }

        public GameObject gameObject {
            get { return this; }
        }

        public bool activeSelf {
            get { return active; }
        }

        public bool activeInHierarchy {
            get {
                if (!active || destroyed) {
                    return false;
                }
                Transform parent = rectTransform.parent;
                return parent == null ? (template == null && scene != null) : parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value) {
            if (active == value) {
                return;
            }
            bool before = activeInHierarchy;
            active = value;
            EngineHost.OnActiveChanged(this, before);
        }

        public static GameObject Find(string name) {
            string[] parts = name.Split(new[] { '/' }, 2);
            foreach (GameObject root in EngineHost.RootObjects()) {
                if (parts.Length == 1) {
                    GameObject found = FindActive(root.transform, name);
                    if (found != null) {
                        return found;
                    }
                } else if (root.name == parts[0]) {
                    Transform t = root.transform.Find(parts[1]);
                    if (t != null && t.gameObject.activeInHierarchy) {
                        return t.gameObject;
                    }
                }
            }
            return null;
        }

        private static GameObject FindActive(Transform t, string name) {
            if (!t.gameObject.activeInHierarchy) {
                return null;
            }
            if (t.name == name) {
                return t.gameObject;
            }
            foreach (Transform child in t) {
                GameObject found = FindActive(child, name);
                if (found != null) {
                    return found;
                }
            }
            return null;
        }

        public Component AddComponent(Type type) {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            EngineHost.OnComponentAdded(c);
            return c;
        }

        public T AddComponent<T>() where T : Component {
            return (T)AddComponent(typeof(T));
        }

        public Component GetComponent(Type type) {
            return components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        }

        public T GetComponent<T>() {
            return components.OfType<T>().FirstOrDefault(c => !((Object)(object)c).destroyed);
        }

        public T[] GetComponents<T>() {
            return components.OfType<T>().Where(c => !((Object)(object)c).destroyed).ToArray();
        }

        public T[] GetComponentsInChildren<T>() {
            var list = new List<T>(GetComponents<T>());
            foreach (Transform child in transform) {
                list.AddRange(child.gameObject.GetComponentsInChildren<T>());
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        // 名前のメソッドを、この GameObject のすべての MonoBehaviour で呼ぶ
        public void SendMessage(string methodName, object value = null) {
            if (!activeInHierarchy) {
                return;
            }
            bool received = false;
            foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().ToList()) {
                MethodInfo method = EngineHost.FindMethod(mb.GetType(), methodName, value == null ? 0 : 1);
                if (method == null || mb.destroyed) {
                    continue;
                }
                received = true;
                object[] args = null;
                if (value != null) {
                    Type paramType = method.GetParameters()[0].ParameterType;
                    args = new[] { paramType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, paramType) };
                }
                EngineHost.Invoke(mb, method, args);
            }
            if (!received) {
                Debug.LogError("SendMessage " + methodName + " has no receiver on " + name);
            }
        }
    }

    public class Component : Object {
        private GameObject owner;

        internal void Attach(GameObject go) {
            owner = go;
        }

        public GameObject gameObject {
            get { return owner; }
        }

        public Transform transform {
            get { return owner.transform; }
        }

        public override string name {
            get { return owner.name; }
            set { owner.name = value; }
        }

        public Component GetComponent(Type type) {
            return owner.GetComponent(type);
        }

        public T GetComponent<T>() {
            return owner.GetComponent<T>();
        }

        public T[] GetComponents<T>() {
            return owner.GetComponents<T>();
        }

        public T GetComponentInChildren<T>() {
            return owner.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>() {
            return owner.GetComponentsInChildren<T>();
        }

        public void SendMessage(string methodName, object value = null) {
            owner.SendMessage(methodName, value);
        }
    }

    public class Transform : Component, IEnumerable {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localEulerAngles { get; set; }

        public Transform parent {
            get { return parentTransform; }
            set { SetParent(value); }
        }

        public Transform root {
            get { return parentTransform == null ? this : parentTransform.root; }
        }

        public int childCount {
            get { return children.Count; }
        }

        public Transform GetChild(int index) {
            return children[index];
        }

        public void SetParent(Transform newParent) {
            SetParent(newParent, true);
        }

        /// <summary>
        /// worldPositionStays is ignored: localPosition is kept as it is, where Unity would change
        /// it so that the world position stays the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays) {
            if (parentTransform == newParent) {
                return;
            }
            bool before = gameObject.activeInHierarchy;
            if (parentTransform != null) {
                parentTransform.children.Remove(this);
                if (newParent == null) {
                    gameObject.scene = root.gameObject.scene;
                }
            }
            parentTransform = newParent;
            if (newParent != null) {
                newParent.children.Add(this);
            }
            EngineHost.OnActiveChanged(gameObject, before);
        }

        internal void SetParentSilently(Transform newParent) {
            if (parentTransform != null) {
                gameObject.scene = root.gameObject.scene;
                parentTransform.children.Remove(this);
            }
            parentTransform = newParent;
        }

        public void SetAsLastSibling() {
            if (parentTransform != null) {
                parentTransform.children.Remove(this);
                parentTransform.children.Add(this);
            }
        }

        // 子を名前のパスで探す（非アクティブも含む）
        public Transform Find(string path) {
            Transform current = this;
            foreach (string part in path.Split('/')) {
                current = current.children.FirstOrDefault(c => c.name == part && !c.destroyed);
                if (current == null) {
                    return null;
                }
            }
            return current;
        }

        public IEnumerator GetEnumerator() {
            return children.ToList().GetEnumerator();
        }
    }

    public class RectTransform : Transform {
        public Vector2 sizeDelta { get; set; }

        /// <summary>
        /// The rect here always starts at 0,0 and takes its size from sizeDelta alone, where
        /// Unity's rect also depends on the pivot and anchors.
        /// </summary>
        public Rect rect {
            get { return new Rect(0, 0, sizeDelta.x, sizeDelta.y); }
        }
    }

    public class Behaviour : Component {
        private bool isEnabled = true;

        public bool enabled {
            get { return isEnabled; }
            set {
                if (isEnabled == value) {
                    return;
                }
                isEnabled = value;
                if (this is MonoBehaviour mb) {
                    EngineHost.OnEnabledChanged(mb);
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour {
        internal bool awoken;
        internal bool started;
        internal bool onEnabled;

        public Coroutine StartCoroutine(IEnumerator routine) {
            return EngineHost.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) {
            if (routine != null) {
                routine.stopped = true;
            }
        }

        public void StopAllCoroutines() {
            EngineHost.StopCoroutines(this);
        }
    }

    public class ScriptableObject : Object {
        public static T CreateInstance<T>() where T : ScriptableObject, new() {
            return new T();
        }
    }
}
