// Stand-in for UnityEngine.Component and UnityEngine.Behaviour: parts of a GameObject.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Forwards its lookups to the owning GameObject; unlike Unity's Component, it has no tag,
    /// CompareTag, GetComponentInParent or SendMessage.
    /// </summary>
    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        internal override string NameCore
        {
            get => owner?.name;
            set { if (owner != null) owner.name = value; }
        }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public Component GetComponent(Type type) => owner.GetComponent(type);

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;

        // Scripts get OnEnable/OnDisable when this changes on an active object.
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour script) World.Sync(script);
            }
        }

        public bool isActiveAndEnabled => enabledValue && owner != null && owner.activeInHierarchy;
    }
}
