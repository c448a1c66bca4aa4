// Stand-in for UnityEngine.Transform and UnityEngine.RectTransform: a real hierarchy; world = parent's TRS * local TRS.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition
        {
            get => localPos;
            set => localPos = value;
        }

        public Quaternion localRotation
        {
            get => localRot;
            set => localRot = Normalized(value);
        }

        public Vector3 localScale
        {
            get => localScl;
            set => localScl = value;
        }

        public Vector3 localEulerAngles
        {
            get => localRot.eulerAngles;
            set => localRotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        // Exact while no rotated parent scales unevenly, as in Unity.
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 right => rotation * Vector3.right;

        public Transform parent
        {
            get => parentT;
            set => SetParent(value, true);
        }

        public Transform root => parentT == null ? this : parentT.root;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++) yield return children[i];
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!p) p = null;
            if (ReferenceEquals(p, parentT) || destroyed) return;
            for (Transform t = p; t != null; t = t.parentT)
            {
                if (t == this)
                {
                    Debug.LogError("SetParent: '" + p.name + "' is inside '" + name + "', so it can't be its parent");
                    return;
                }
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = owner.activeInHierarchy;

            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScl = p == null ? worldScale : Divide(worldScale, p.lossyScale);
            }
            if (wasActive != owner.activeInHierarchy) World.ActivationChanged(owner);
        }

        internal void Detach()
        {
            parentT?.children.Remove(this);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPos + localRot * Vector3.Scale(localScl, point);
            return parentT == null ? p : parentT.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = parentT == null ? point : parentT.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(localRot) * (p - localPos), localScl);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = localRot * Vector3.Scale(localScl, vector);
            return parentT == null ? v : parentT.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = parentT == null ? vector : parentT.InverseTransformVector(vector);
            return Divide(Quaternion.Inverse(localRot) * v, localScl);
        }

        // A zero scale gives 0 on that axis instead of infinity.
        static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(
            b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        static Quaternion Normalized(Quaternion q)
        {
            float length = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return length > 0f ? new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length) : Quaternion.identity;
        }
    }

    public sealed class RectTransform : Transform
    {
        internal RectTransform() { }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Stored apart from localPosition here, so setting it moves nothing; in Unity, changing
        /// anchoredPosition moves the transform's local position.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }
}
