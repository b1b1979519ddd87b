// Stand-in for the game engine: objects, game objects, components, transforms and behaviours,
// with the engine's lifecycle rules as the game's scripts rely on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int instanceId = ++nextId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => instanceId;

        // A destroyed object compares equal to null, as the engine's objects do.
        static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Cloner.Clone(original, parent, false, position, rotation);

        public static void Destroy(Object obj) => EngineHost.ScheduleDestroy(obj, 0f);
        public static void Destroy(Object obj, float t) => EngineHost.ScheduleDestroy(obj, t);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            var root = go.transform;
            while (root.parent != null) root = root.parent;
            root.gameObject.sceneData = EngineHost.dontDestroyScene;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal readonly bool isAsset;
        internal SceneData sceneData;
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when a tag is set that the
        /// project does not define.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            isAsset = EngineHost.buildingAssets > 0;
            Component t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.go = this;
            this.components.Add(t);
            if (!isAsset) EngineHost.Register(this);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(Root.sceneData);
        internal GameObject Root { get { var t = transform; while (t.parent != null) t = t.parent; return t.gameObject; } }
        // Whether the engine runs lifecycle calls on this object now.
        internal bool Live => !isAsset && !destroyed && EngineHost.quiet == 0;

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            EngineHost.ActivationChanged(this, was);
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        internal Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        // Depth first over this object and its children, on active objects only.
        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy) return default;
            var mine = GetComponent<T>();
            if (mine != null) return mine;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// DisallowMultipleComponent is not checked in this stub, so a second copy of such a script
        /// is added, unlike Unity, which refuses to add it and logs an error.
        /// </summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (r.type == typeof(RectTransform) && !(transform is RectTransform)) UseRectTransform();
                else if (!typeof(Transform).IsAssignableFrom(r.type) && GetComponent(r.type) == null) AddComponent(r.type);
            }
            var c = AttachNew(type);
            if (c is MonoBehaviour mb && Live && activeInHierarchy) EngineHost.Wake(mb);
            return c;
        }

        internal Component AttachNew(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb && !isAsset) EngineHost.behaviours.Add(mb);
            return c;
        }

        // UI objects have a RectTransform in place of the plain Transform.
        void UseRectTransform()
        {
            var old = transform;
            var rt = new RectTransform { go = this, localPos = old.localPos, localRot = old.localRot, localScl = old.localScl, parentT = old.parentT };
            rt.children.AddRange(old.children);
            foreach (var child in rt.children) child.parentT = rt;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            components[0] = rt;
            old.destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// In this stub the flag is only stored. Changing it never calls OnEnable or OnDisable,
        /// unlike Unity, which makes those calls when enabled changes on a MonoBehaviour of an
        /// active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class Transform : Component
    {
        internal Vector3 localPos;
        internal Quaternion localRot = Quaternion.identity;
        internal Vector3 localScl = Vector3.one;
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent => parentT;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);
        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPos + localRot * Vector3.Scale(localScl, point);
            return parentT == null ? inParent : parentT.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentT == null ? point : parentT.InverseTransformPoint(point);
            Vector3 p = Quaternion.Inverse(localRot) * (inParent - localPos);
            return new Vector3(Divide(p.x, localScl.x), Divide(p.y, localScl.y), Divide(p.z, localScl.z));
        }

        static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentT)) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool was = gameObject.activeInHierarchy;
            var rootScene = gameObject.Root.sceneData;
            parentT?.children.Remove(this);
            parentT = p;
            if (p != null) p.children.Add(this);
            else gameObject.sceneData = rootScene;
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScl = new Vector3(Divide(ws.x, ps.x), Divide(ws.y, ps.y), Divide(ws.z, ps.z));
            }
            EngineHost.ActivationChanged(gameObject, was);
        }

        // A path of child names separated by '/', from this transform down.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentT)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public void SetAsLastSibling()
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100f, 100f);
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enableCalled;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            EngineHost.coroutines.Add(c);
            EngineHost.Advance(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        public void StopAllCoroutines() => EngineHost.StopCoroutines(this);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Coroutine waitingOn;
        internal bool done;
        internal int lastFrame = -1;
    }

    public sealed class WaitUntil : IEnumerator
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public object Current => null;
        public bool MoveNext() => !predicate();
        public void Reset() { }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Application
    {
        /// <summary>
        /// This stub only sets a flag for the host to read, unlike a Unity player, which shuts
        /// down. The Unity editor ignores the call.
        /// </summary>
        public static void Quit() { EngineHost.QuitRequested = true; }
    }

    // The editor's drawing aids; nothing is drawn in a running game.
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    /// <summary>
    /// This stub drops the limits, unlike Unity's RangeAttribute, which keeps them as its min and
    /// max fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAs : Attribute { public FormerlySerializedAs(string oldName) { } }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name => data?.name;
        public bool IsValid() => data != null;
    }

    public static class SceneManager
    {
        // As in the engine, the load happens at the end of the current frame.
        public static void LoadScene(string sceneName) { EngineHost.pendingScene = sceneName; }
    }
}
