// Stand-in for UnityEngine.Transform: a parent/child tree with local position, rotation and scale,
// and world values worked out through the parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform parentValue;
        private readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        private Quaternion localRotationValue = Quaternion.identity;
        public Quaternion localRotation
        {
            get => localRotationValue;
            // Kept unit length, as the engine keeps it.
            set => localRotationValue = value.normalized;
        }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public Transform root => parentValue ? parentValue.root : this;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Enumerates a copy of the child list, so reparenting children inside a foreach still
        /// visits each one. Unity walks the live children by index, where the same loop skips some.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            var position = this.position;
            var rotation = this.rotation;
            var scale = lossyScale;
            if (parentValue) parentValue.children.Remove(this);
            parentValue = p ? p : null;
            if (parentValue) parentValue.children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                var ps = parentValue ? parentValue.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }

        private static float Div(float a, float b) => System.Math.Abs(b) < 1e-6f ? a : a / b;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentValue ? parentValue.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentValue ? parentValue.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentValue ? parentValue.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentValue ? parentValue.rotation * localRotation : localRotation;
            set => localRotation = parentValue ? Quaternion.Inverse(parentValue.rotation) * value : value;
        }

        public Vector3 lossyScale => parentValue ? Vector3.Scale(parentValue.lossyScale, localScale) : localScale;

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);


        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children)
                {
                    if (c.name == part) { next = c; break; }
                }
                if (!next) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t; t = t.parentValue)
            {
                if (t == p) return true;
            }
            return false;
        }
    }
}
