// Stand-in for UnityEngine.GameObject: components, hierarchy activation, and cube primitives (the only kind src makes).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps an object's components in a list and its own active flag, and tells World when
    /// components are added or activation changes; unlike Unity's GameObject, it has no tag,
    /// CompareTag, Find, SendMessage, scene or GetComponentInParent.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dying;
        bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        // typeof(RectTransform) among the types gives the object a RectTransform instead of a Transform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            components = components ?? Type.EmptyTypes;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.owner = this;
            this.components.Add(transform);
            World.Add(this);
            foreach (Type type in components)
            {
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
            }
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parentT == null || transform.parentT.owner.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value || destroyed || dying) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) World.ActivationChanged(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (destroyed || dying) throw new InvalidOperationException("AddComponent on destroyed GameObject '" + name + "'");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: " + componentType + " is not a component type that can be added");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
                return componentType.IsInstanceOfType(transform) ? transform : null;

            // What the type requires comes first, unless the object already has it.
            foreach (RequireComponent need in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type required in need.Types)
                {
                    if (required != null && GetComponent(required) == null) AddComponent(required);
                }
            }

            var component = (Component)Activator.CreateInstance(componentType, true);
            component.owner = this;
            components.Add(component);
            if (component is MonoBehaviour script) World.Add(script);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && c is T found) return found;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components)
            {
                if (!c.destroyed && c is T found) list.Add(found);
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive, false);
            return list.ToArray();
        }

        // Depth first: this object's components, then each child's in order.
        void Collect<T>(List<T> list, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components)
            {
                if (c.destroyed || !(c is T found)) continue;
                list.Add(found);
                if (firstOnly) return;
            }
            foreach (Transform child in transform.children.ToArray())
            {
                child.owner.Collect(list, includeInactive, firstOnly);
                if (firstOnly && list.Count > 0) return;
            }
        }

        static Mesh cubeMesh;

        // A unit cube centred on the origin: MeshFilter, MeshRenderer and BoxCollider, as in Unity.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (type != PrimitiveType.Cube) throw new NotSupportedException("The stand-in makes cube primitives only, not " + type);
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = CubeMesh();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal static void ResetPrimitives() => cubeMesh = null;

        // 24 vertices, so each face has its own normals and 0..1 UVs.
        static Mesh CubeMesh()
        {
            if (cubeMesh) return cubeMesh;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            Vector3[] faces = { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, -Vector3.forward };
            foreach (Vector3 n in faces)
            {
                // u and v are right and up for someone looking at the face from outside; front faces wind clockwise.
                Vector3 u = n.y != 0f ? Vector3.right : new Vector3(-n.z, 0f, n.x);
                Vector3 v = n.y != 0f ? new Vector3(0f, 0f, n.y) : Vector3.up;
                int first = vertices.Count;
                for (int i = 0; i < 4; i++)
                {
                    float su = i == 1 || i == 2 ? 0.5f : -0.5f;
                    float sv = i >= 2 ? 0.5f : -0.5f;
                    vertices.Add(n * 0.5f + u * su + v * sv);
                    normals.Add(n);
                    uv.Add(new Vector2(su + 0.5f, sv + 0.5f));
                }
                triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }
            cubeMesh = new Mesh { name = "Cube" };
            cubeMesh.vertices = vertices.ToArray();
            cubeMesh.normals = normals.ToArray();
            cubeMesh.uv = uv.ToArray();
            cubeMesh.triangles = triangles.ToArray();
            cubeMesh.RecalculateBounds();
            return cubeMesh;
        }
    }
}
