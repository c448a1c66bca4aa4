// Stand-in for Unity's object registry and script messages (stand-in only): live objects, activation, destroys, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class World
    {
        // The messages one script type implements, found on it and its base classes, and its execution order.
        internal sealed class Messages
        {
            /// <summary>
            /// Only these messages are looked up and sent; Unity also sends others, such as
            /// OnTriggerEnter or OnCollisionExit, which never reach scripts here.
            /// </summary>
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit, OnCollisionEnter;
            public int Order;
        }

        static readonly Dictionary<Type, Messages> messageCache = new Dictionary<Type, Messages>();
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, double>> pending = new List<KeyValuePair<Object, double>>();
        static MonoBehaviour[] ordered;
        static long sequence;

        internal static Messages MessagesOf(Type type)
        {
            lock (messageCache)
            {
                if (messageCache.TryGetValue(type, out Messages m)) return m;
                m = new Messages
                {
                    Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                    FixedUpdate = Find(type, "FixedUpdate"), Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"),
                    OnGUI = Find(type, "OnGUI"), OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                    OnApplicationQuit = Find(type, "OnApplicationQuit"), OnCollisionEnter = Find(type, "OnCollisionEnter", typeof(Collision)),
                    Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
                };
                messageCache[type] = m;
                return m;
            }
        }

        // The most derived instance method of that name and parameters (none unless given), at any access level.
        static MethodInfo Find(Type type, string name, params Type[] parameters)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, parameters, null);
                if (m != null) return m;
            }
            return null;
        }

        // Sends one message, with its argument when it takes one; an exception goes to the log and the caller goes on.
        internal static object Send(MonoBehaviour script, MethodInfo message, object argument = null)
        {
            if (message == null) return null;
            try
            {
                return message.Invoke(script, BindingFlags.DoNotWrapExceptions, null, argument == null ? null : new[] { argument }, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, script);
                return null;
            }
        }

        internal static void Add(GameObject go) => objects.Add(go);

        internal static void Add(MonoBehaviour script)
        {
            script.messages = MessagesOf(script.GetType());
            script.sequence = ++sequence;
            scripts.Add(script);
            ordered = null;
            Sync(script);
        }

        // Live GameObjects, oldest first.
        internal static List<GameObject> Objects()
        {
            objects.RemoveAll(go => go.destroyed);
            return objects;
        }

        // Live scripts by execution order, then by when they were added.
        internal static MonoBehaviour[] Ordered()
        {
            if (ordered != null) return ordered;
            scripts.RemoveAll(s => s.destroyed);
            ordered = scripts.ToArray();
            // Scripts with the same execution order run in the order they were added here; Unity
            // guarantees no order among them.
            Array.Sort(ordered, (a, b) => a.messages.Order != b.messages.Order
                ? a.messages.Order.CompareTo(b.messages.Order) : a.sequence.CompareTo(b.sequence));
            return ordered;
        }

        // Brings a script's Awake/OnEnable/OnDisable up to date with its object's state and its enabled flag.
        internal static void Sync(MonoBehaviour script)
        {
            if (script.destroyed || ReferenceEquals(script.owner, null) || script.owner.dying) return;
            bool active = script.owner.activeInHierarchy;
            if (active && !script.awoken)
            {
                script.awoken = true;
                Send(script, script.messages.Awake);
                if (script.destroyed || script.owner.dying) return;
                active = script.owner.activeInHierarchy;
            }
            bool live = active && script.awoken && script.enabled;
            if (live != script.enabledCalled)
            {
                script.enabledCalled = live;
                Send(script, live ? script.messages.OnEnable : script.messages.OnDisable);
            }
            if (!active) StopCoroutines(script);
        }

        internal static void ActivationChanged(GameObject go)
        {
            foreach (MonoBehaviour script in ScriptsIn(go)) Sync(script);
        }

        // Every script under go, depth first, then by execution order.
        static List<MonoBehaviour> ScriptsIn(GameObject go)
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject g in Hierarchy(go))
            {
                foreach (Component c in g.components)
                {
                    if (c is MonoBehaviour script && !script.destroyed) list.Add(script);
                }
            }
            var order = new Dictionary<MonoBehaviour, int>();
            for (int i = 0; i < list.Count; i++) order[list[i]] = i;
            list.Sort((a, b) => a.messages.Order != b.messages.Order
                ? a.messages.Order.CompareTo(b.messages.Order) : order[a].CompareTo(order[b]));
            return list;
        }

        static List<GameObject> Hierarchy(GameObject go)
        {
            var list = new List<GameObject> { go };
            for (int i = 0; i < list.Count; i++)
            {
                foreach (Transform child in list[i].transform.children) list.Add(child.owner);
            }
            return list;
        }

        internal static void DestroyLater(Object obj, float delay)
        {
            if (ReferenceEquals(obj, null)) return;
            pending.Add(new KeyValuePair<Object, double>(obj, Time.frameTime + Math.Max(0f, delay)));
        }

        // End of frame: destroys what is due, including what those destroys ask for.
        internal static void DestroyDue()
        {
            for (int pass = 0; pass < 100; pass++)
            {
                var due = new List<Object>();
                for (int i = 0; i < pending.Count; i++)
                {
                    if (pending[i].Value > Time.frameTime) continue;
                    due.Add(pending[i].Key);
                    pending.RemoveAt(i--);
                }
                if (due.Count == 0) return;
                foreach (Object obj in due) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is GameObject go) DestroyObject(go);
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead");
            else if (obj is Component c) DestroyComponent(c);
            else obj.destroyed = true;
        }

        // OnDisable to every live script in the hierarchy, then OnDestroy to those that woke, then all is gone.
        static void DestroyObject(GameObject go)
        {
            if (go.dying) return;
            foreach (GameObject g in Hierarchy(go)) g.dying = true;
            List<MonoBehaviour> list = ScriptsIn(go);
            foreach (MonoBehaviour script in list)
            {
                StopCoroutines(script);
                if (!script.enabledCalled) continue;
                script.enabledCalled = false;
                Send(script, script.messages.OnDisable);
            }
            foreach (MonoBehaviour script in list)
            {
                if (script.awoken && !script.destroyed) Send(script, script.messages.OnDestroy);
            }
            go.transform.Detach();
            foreach (GameObject g in Hierarchy(go))
            {
                foreach (Component c in g.components)
                {
                    c.destroyed = true;
                    if (c is MonoBehaviour script) StopCoroutines(script);
                }
                g.destroyed = true;
            }
            ordered = null;
        }

        static void DestroyComponent(Component c)
        {
            if (c.owner.dying) return;
            if (c is MonoBehaviour script)
            {
                StopCoroutines(script);
                if (script.enabledCalled)
                {
                    script.enabledCalled = false;
                    Send(script, script.messages.OnDisable);
                }
                if (script.awoken && !script.destroyed) Send(script, script.messages.OnDestroy);
                ordered = null;
            }
            c.destroyed = true;
            c.owner.components.Remove(c);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour script, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (script.destroyed || !script.owner.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + script.name + "' is inactive");
                return null;
            }
            var co = new Coroutine(script, routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        // Runs to the next yield. A yielded IEnumerator runs nested at once; null or anything else waits a frame.
        static void Advance(Coroutine co)
        {
            co.waitFor = null;
            while (co.stack.Count > 0 && !co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    co.done = true;
                    Debug.LogException(e, co.owner);
                    return;
                }
                if (co.done) return;
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                if (yielded is Coroutine other)
                {
                    if (other.done) continue;
                    co.waitFor = other;
                }
                // A WaitForSeconds, WaitForFixedUpdate or WaitForEndOfFrame also resumes on just
                // the next frame here, whereas Unity waits for the time or point in the frame that
                // it names.
                co.resumeFrame = Time.frameCount + 1;
                return;
            }
            co.done = true;
        }

        // After Update: every coroutine that waited since an earlier frame, or whose awaited coroutine finished.
        internal static void ResumeCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.waitFor != null ? co.waitFor.done : co.resumeFrame <= Time.frameCount) Advance(co);
            }
            coroutines.RemoveAll(co => co.done);
        }

        static void StopCoroutines(MonoBehaviour script)
        {
            foreach (Coroutine co in coroutines)
            {
                if (ReferenceEquals(co.owner, script)) co.done = true;
            }
        }

        // Destroys every object (with their messages) and forgets everything.
        internal static void Clear()
        {
            for (int pass = 0; pass < 10 && Objects().Count > 0; pass++)
            {
                foreach (GameObject go in Objects().ToArray())
                {
                    if (go.transform.parentT == null) DestroyNow(go);
                }
            }
            objects.Clear();
            scripts.Clear();
            coroutines.Clear();
            pending.Clear();
            ordered = null;
        }
    }
}
