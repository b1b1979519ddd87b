// Stand-in for the game engine: the frame loop, the lifecycle calls, scenes, destruction and
// copying of objects, plus the few calls the host (the example and the tests) makes in place of
// the engine's player: step a frame, feed input, register scenes, make prefab assets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    internal sealed class SceneData
    {
        internal readonly string name;
        internal SceneData(string name) { this.name = name; }
    }

    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static SceneData activeScene = new SceneData("Untitled");
        internal static readonly SceneData dontDestroyScene = new SceneData("DontDestroyOnLoad");
        internal static string pendingScene;
        internal static int buildingAssets, quiet, frame;

        public static bool QuitRequested { get; internal set; }
        public static int ScreenWidth { get; private set; } = 1920;
        public static int ScreenHeight { get; private set; } = 1080;

        // ---------------- host calls ----------------

        // Destroys every object, as the player does when it quits, and drops the scenes,
        // coroutines and input state, for a fresh start.
        public static void Reset()
        {
            foreach (var root in Roots()) DestroyNow(root);
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
            sceneBuilders.Clear();
            activeScene = new SceneData("Untitled");
            pendingScene = null;
            QuitRequested = false;
            Time.time = 0f;
            Time.deltaTime = 0f;
            frame = 0;
            Keyboard.current.ReleaseAll();
            Mouse.current.Set(Vector2.zero, false);
        }

        public static void SetScreenSize(int width, int height) { ScreenWidth = width; ScreenHeight = height; }
        public static void SetKey(Key key, bool down) => Keyboard.current[key].raw = down;
        public static void SetMouse(Vector2 screenPosition, bool leftDown) => Mouse.current.Set(screenPosition, leftDown);
        public static void RegisterScene(string name, Action build) { sceneBuilders[name] = build; }

        // A prefab asset: an object outside every scene, which never gets lifecycle calls.
        // Objects made inside build belong to the asset too.
        public static GameObject MakePrefab(string name, Action<GameObject> build = null)
        {
            buildingAssets++;
            try
            {
                var root = new GameObject(name);
                build?.Invoke(root);
                return root;
            }
            finally { buildingAssets--; }
        }

        // The root objects of the loaded scenes, in creation order.
        public static List<GameObject> Roots() => objects.Where(o => o.transform.parent == null).ToList();

        // Unloads the scene and builds the named one now: all Awakes, then Start on the next frame.
        public static void LoadScene(string name)
        {
            if (!sceneBuilders.TryGetValue(name, out var build)) { Debug.LogError($"Scene '{name}' is not registered."); return; }
            foreach (var root in Roots().Where(r => r.sceneData != dontDestroyScene)) DestroyNow(root);
            activeScene = new SceneData(name);
            quiet++;
            try { build(); }
            finally { quiet--; }
            foreach (var root in Roots().Where(r => r.sceneData == activeScene && r.activeSelf)) Activate(root);
        }

        public static void Step(float deltaTime)
        {
            frame++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Keyboard.current.Latch();
            Mouse.current.leftButton.Latch();

            for (bool any = true; any;)
            {
                any = false;
                foreach (var b in behaviours.ToArray())
                {
                    if (b.destroyed || b.started || !b.awoken || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                    b.started = any = true;
                    Call(b, "Start");
                }
            }
            // Each frame, Update is the only per-frame call. This stub never calls LateUpdate or
            // FixedUpdate, which Unity also calls every frame.
            foreach (var b in behaviours.ToArray())
                if (!b.destroyed && b.started && b.enabled && b.gameObject.activeInHierarchy) Call(b, "Update");

            foreach (var c in coroutines.ToArray())
            {
                if (c.done || c.lastFrame == frame) continue;
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                if (c.waitingOn != null && !c.waitingOn.done) continue;
                c.waitingOn = null;
                Advance(c);
            }
            coroutines.RemoveAll(c => c.done);

            for (bool any = true; any;)
            {
                var due = destroyQueue.Where(d => d.due <= Time.time).ToList();
                any = due.Count > 0;
                foreach (var d in due)
                {
                    destroyQueue.Remove(d);
                    if (d.obj is GameObject go) DestroyNow(go);
                    else if (d.obj is Component comp && !comp.destroyed)
                    {
                        if (comp is MonoBehaviour mb) Retire(mb);
                        // A Transform reaches this branch like any other component and is taken
                        // out of the list, unlike Unity, which refuses to destroy a Transform and
                        // logs an error.
                        comp.destroyed = true;
                        comp.gameObject.components.Remove(comp);
                    }
                }
            }

            if (pendingScene != null)
            {
                var name = pendingScene;
                pendingScene = null;
                LoadScene(name);
            }
        }

        // ---------------- engine internals ----------------

        internal static void Register(GameObject go)
        {
            go.sceneData = activeScene;
            objects.Add(go);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj == null) return;
            destroyQueue.Add((obj, Time.time + Math.Max(0f, delay)));
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
            if (!mb.enableCalled && mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy)
            {
                mb.enableCalled = true;
                Call(mb, "OnEnable");
            }
        }

        internal static void ActivationChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (!go.Live || was == now) return;
            if (now) Activate(go);
            else Deactivate(go);
        }

        internal static void Activate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (c is MonoBehaviour mb && !mb.destroyed) Wake(mb);
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Activate(child.gameObject);
        }

        static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb)) continue;
                StopCoroutines(mb);
                if (mb.enableCalled) { mb.enableCalled = false; Call(mb, "OnDisable"); }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }

        static void DestroyNow(GameObject go)
        {
            if (go.destroyed) return;
            if (go.activeInHierarchy && !go.isAsset) Deactivate(go);
            Retire(go);
            go.transform.parentT?.children.Remove(go.transform);
        }

        static void Retire(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) Retire(child.gameObject);
            foreach (var c in go.components)
            {
                if (c is MonoBehaviour mb) Retire(mb);
                c.destroyed = true;
            }
            go.destroyed = true;
            objects.Remove(go);
        }

        static void Retire(MonoBehaviour mb)
        {
            StopCoroutines(mb);
            if (mb.enableCalled) { mb.enableCalled = false; Call(mb, "OnDisable"); }
            if (mb.awoken && !mb.destroyed) Call(mb, "OnDestroy");
            behaviours.Remove(mb);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines) if (c.owner == (object)owner) c.done = true;
        }

        // Runs a coroutine until it yields for a later frame: null waits a frame, a nested
        // IEnumerator runs inside it, a Coroutine is waited for.
        internal static void Advance(Coroutine c)
        {
            c.lastFrame = frame;
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogError(e); c.done = true; break; }
                if (c.done) break;
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (current is Coroutine other)
                {
                    if (other.done) continue;
                    c.waitingOn = other;
                }
                break;
            }
        }

        // Calls a lifecycle method of a script by name, as the engine does; an exception is
        // logged and the frame goes on.
        static void Call(MonoBehaviour mb, string method)
        {
            var type = mb.GetType();
            if (!methods.TryGetValue((type, method), out var m))
            {
                for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                methods[(type, method)] = m;
            }
            if (m == null) return;
            // A Start or other lifecycle method declared as IEnumerator only returns its
            // enumerator here, so its body never runs. Unity runs a Start of that kind as a
            // coroutine.
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    // Copies an object with its whole hierarchy, as the engine's Instantiate does.
    static class Cloner
    {
        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            var source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy;
            EngineHost.quiet++;
            try
            {
                copy = CopyTree(source, map);
                copy.name = source.name + "(Clone)";
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, c.GetType(), map);
                var t = copy.transform;
                if (worldPositionStays)
                {
                    t.localPos = source.transform.position;
                    t.localRot = source.transform.rotation;
                    t.localScl = source.transform.lossyScale;
                }
                t.SetParent(parent, worldPositionStays);
                if (position.HasValue) t.position = position.Value;
                if (rotation.HasValue) t.rotation = rotation.Value;
            }
            finally { EngineHost.quiet--; }
            if (copy.Live && copy.activeInHierarchy) EngineHost.Activate(copy);
            return original is GameObject ? copy as T : (T)map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var st = source.transform;
            var copy = new GameObject(source.name, st is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.activeSelfFlag = source.activeSelfFlag;
            copy.tag = source.tag;
            var t = copy.transform;
            t.localPos = st.localPos;
            t.localRot = st.localRot;
            t.localScl = st.localScl;
            if (st is RectTransform rs) ((RectTransform)t).sizeDelta = rs.sizeDelta;
            map[source] = copy;
            map[st] = t;
            foreach (var c in source.components.Skip(1)) map[c] = copy.AttachNew(c.GetType());
            foreach (var child in st.children)
            {
                var cc = CopyTree(child.gameObject, map);
                cc.transform.parentT = t;
                t.children.Add(cc.transform);
            }
            return copy;
        }

        // Copies the fields the engine serializes: public or [SerializeField], base classes
        // included; everything else keeps its field initialiser.
        static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || !Serialized(f.FieldType)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
        }

        static bool Serialized(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serialized(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serialized(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
#pragma warning disable SYSLIB0050 // the engine's own rule: [Serializable] types are copied
            return t.IsSerializable || (t.IsValueType && t.Namespace == "UnityEngine");
#pragma warning restore SYSLIB0050
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var mapped) ? mapped : uo;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (v is Array array)
            {
                var a = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) a.SetValue(CopyValue(array.GetValue(i), map), i);
                return a;
            }
            if (v is IList list)
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (var e in list) l.Add(CopyValue(e, map));
                return l;
            }
            // A boxed struct is already a copy; a class gets a new instance.
            var o = t.IsValueType ? v : Activator.CreateInstance(t, true);
            CopyFields(v, o, t, map);
            return o;
        }
    }
}
