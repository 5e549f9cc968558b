// Stand-in for the Unity engine: Transform (local and world position, rotation and scale through the
// parent chain) and RectTransform.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [System.NonSerialized] private readonly List<Transform> _children = new List<Transform>();
        [System.NonSerialized] private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal IReadOnlyList<Transform> Children => _children;

        public Transform parent => _parent;

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            _parent?._children.Add(this);
            // Only position and rotation are kept; Unity also adjusts localScale to keep the world
            // scale.
            if (worldPositionStays)
            {
                rotation = worldRotation;
                position = worldPosition;
            }

            if (gameObject.activeInHierarchy)
            {
                PlayerLoop.AwakeHierarchy(gameObject);
            }
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// Uses only this transform's own localScale, not its parents', where Unity applies the
        /// whole chain's scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(localScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }
}
