// Stand-in for the engine (UnityEngine): scene objects, components and behaviours with the engine's lifecycle.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Object, this class does not override ==, so a destroyed object still compares
    /// unequal to null; the destroyed flag is the only mark.
    /// </summary>
    public class Object
    {
        public string name;
        internal bool destroyed;

        /// <summary>
        /// Unity also takes components and assets, destroys at the end of the frame and calls
        /// OnDestroy. This stub ignores anything but a GameObject and detaches it at once, running
        /// only OnDisable through SetActive(false).
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go == null) return;
            lock (Player.sync)
            {
                go.SetActive(false);
                (go.parent == null ? GameObject.roots : go.parent.children).Remove(go);
                go.destroyed = true;
            }
        }

        /// <summary>
        /// Empty here, unlike Unity, which keeps the object across scene loads; Player.Clear
        /// destroys it with the rest.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal readonly List<GameObject> children = new List<GameObject>();
        internal readonly GameObject parent;
        private bool active = true;

        public GameObject(string name, GameObject parent = null)
        {
            this.name = name;
            this.parent = parent;
            lock (Player.sync) (parent == null ? roots : parent.children).Add(this);
        }

        public GameObject gameObject { get { return this; } }

        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy { get { return active && !destroyed && (parent == null || parent.activeInHierarchy); } }

        public T AddComponent<T>() where T : Component, new()
        {
            lock (Player.sync)
            {
                T c = new T();
                c.gameObject = this;
                components.Add(c);
                if (activeInHierarchy && c is MonoBehaviour b) b.Wake();
                return c;
            }
        }

        public T GetComponent<T>() where T : class
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            lock (Player.sync)
            {
                if (active == value) return;
                bool was = activeInHierarchy;
                active = value;
                if (!was && activeInHierarchy) Activate();
                else if (was && !activeInHierarchy) Deactivate();
            }
        }

        /// <summary>Active GameObject with this name, searched through the whole hierarchy.</summary>
        public static GameObject Find(string name)
        {
            // Unity also accepts a slash-separated path here; this stub matches the whole string
            // against the name only.
            lock (Player.sync) return All().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal static IEnumerable<GameObject> All()
        {
            return roots.ToArray().SelectMany(r => r.Tree());
        }

        internal IEnumerable<GameObject> Tree()
        {
            return new[] { this }.Concat(children.ToArray().SelectMany(c => c.Tree()));
        }

        private void Activate()
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
            }
            foreach (GameObject child in children.ToArray())
            {
                if (child.active && activeInHierarchy) child.Activate();
            }
        }

        private void Deactivate()
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour b) b.Sleep();
            }
            foreach (GameObject child in children.ToArray())
            {
                if (child.active) child.Deactivate();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal int frame;
        internal float resumeAt;
    }

    public class MonoBehaviour : Component
    {
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> messages = new ConcurrentDictionary<(Type, string), MethodInfo>();
        private bool awoken;
        internal bool enabledCalled;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine co = new Coroutine { routine = routine, owner = this };
            lock (Player.sync)
            {
                if (!gameObject.activeInHierarchy)
                {
                    Debug.LogError("Coroutine couldn't be started because " + gameObject.name + " is inactive");
                    return co;
                }
                if (Player.Step(co)) Player.coroutines.Add(co);
            }
            return co;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }

        public void StopAllCoroutines()
        {
            lock (Player.sync) Player.coroutines.RemoveAll(c => c.owner == this);
        }

        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            if (gameObject.activeInHierarchy && !enabledCalled)
            {
                enabledCalled = true;
                Send("OnEnable");
            }
        }

        internal void Sleep()
        {
            if (!enabledCalled) return;
            enabledCalled = false;
            Send("OnDisable");
            StopAllCoroutines();
        }

        /// <summary>Calls a message method such as Update if this behaviour has one; an exception is logged, as the engine does.</summary>
        internal void Send(string message)
        {
            MethodInfo m = messages.GetOrAdd((GetType(), message), key => key.Item1.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes));
            if (m == null) return;
            try
            {
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }
}
