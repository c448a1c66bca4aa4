// Stand-in for UnityEngine.Object: names, instance ids, and destroyed objects that compare equal to null.
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = Interlocked.Increment(ref lastId);
        string objectName;
        internal bool destroyed;

        public string name
        {
            get => NameCore;
            set => NameCore = value;
        }

        // Components share their GameObject's name.
        internal virtual string NameCore
        {
            get => objectName;
            set => objectName = value;
        }

        public int GetInstanceID() => id;

        public override int GetHashCode() => id;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        // Takes effect at the end of the frame, or t seconds later.
        public static void Destroy(Object obj, float t = 0f) => World.DestroyLater(obj, t);

        public static void DestroyImmediate(Object obj) => World.DestroyNow(obj);

        // One scene only, so there is nothing to survive.
        public static void DontDestroyOnLoad(Object target) { }
    }
}
