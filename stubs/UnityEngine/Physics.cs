// Stand-in for the Unity engine: plain physics. Each fixed step moves every Rigidbody by its velocity (no
// gravity, no collision response); box colliders are axis-aligned boxes at their transforms, and trigger
// overlaps send OnTriggerEnter/OnTriggerExit. Raycasts hit the boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Overlapping trigger pairs get only OnTriggerEnter and OnTriggerExit; Unity also sends
    /// OnTriggerStay at each physics step while a pair overlaps.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var current = transform; current != null; current = current.parent)
                {
                    var rigidbody = current.GetComponent<Rigidbody>();
                    if (rigidbody != null)
                    {
                        return rigidbody;
                    }
                }

                return null;
            }
        }

        internal virtual Vector3 Min => transform.position;
        internal virtual Vector3 Max => transform.position;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// The box ignores the transform's rotation and scale, whereas Unity's BoxCollider turns
        /// and scales with its transform.
        /// </summary>
        internal override Vector3 Min => transform.position + center - size * 0.5f;
        internal override Vector3 Max => transform.position + center + size * 0.5f;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        private static HashSet<(Collider, Collider)> _overlaps = new HashSet<(Collider, Collider)>();

        private static Collider[] ActiveColliders()
            => Object.FindObjectsOfType<Collider>().Where(collider => collider.enabled).ToArray();

        internal static void Clear() => _overlaps = new HashSet<(Collider, Collider)>();

        internal static void Simulate(float step)
        {
            foreach (var rigidbody in Object.FindObjectsOfType<Rigidbody>())
            {
                rigidbody.transform.position += rigidbody.velocity * step;
            }

            var colliders = ActiveColliders();
            var overlaps = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Length; i++)
            {
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    var a = colliders[i];
                    var b = colliders[j];
                    if ((a.isTrigger || b.isTrigger) && (a.attachedRigidbody != null || b.attachedRigidbody != null) && Overlap(a, b))
                    {
                        overlaps.Add((a, b));
                    }
                }
            }

            var previous = _overlaps;
            _overlaps = overlaps;
            foreach (var (a, b) in overlaps.Where(pair => !previous.Contains(pair)))
            {
                SendTrigger("OnTriggerEnter", a, b);
            }

            foreach (var (a, b) in previous.Where(pair => !overlaps.Contains(pair) && colliders.Contains(pair.Item1) && colliders.Contains(pair.Item2)))
            {
                SendTrigger("OnTriggerExit", a, b);
            }
        }

        private static void SendTrigger(string message, Collider a, Collider b)
        {
            PlayerLoop.SendToGameObject(a.gameObject, message, b);
            PlayerLoop.SendToGameObject(b.gameObject, message, a);
        }

        private static bool Overlap(Collider a, Collider b)
        {
            Vector3 aMin = a.Min, aMax = a.Max, bMin = b.Min, bMax = b.Max;
            return aMin.x <= bMax.x && bMin.x <= aMax.x && aMin.y <= bMax.y && bMin.y <= aMax.y && aMin.z <= bMax.z && bMin.z <= aMax.z;
        }

        /// <summary>Fills the buffer with the boxes the ray enters within maxDistance; returns how many.</summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance)
        {
            int count = 0;
            foreach (var collider in ActiveColliders())
            {
                if (count == results.Length)
                {
                    break;
                }

                // Every enabled collider is tested, whereas Unity's default mask leaves out
                // colliders on the Ignore Raycast layer.
                if (TryEnter(ray, collider.Min, collider.Max, out float distance) && distance <= maxDistance)
                {
                    results[count++] = new RaycastHit { collider = collider, point = ray.GetPoint(distance) };
                }
            }

            return count;
        }

        private static bool TryEnter(Ray ray, Vector3 min, Vector3 max, out float distance)
        {
            // Starting at zero, a ray whose origin lies inside a box hits it at distance 0,
            // whereas Unity's raycasts do not detect colliders that contain their origin.
            float near = 0f;
            float far = float.MaxValue;
            float[] origin = { ray.origin.x, ray.origin.y, ray.origin.z };
            float[] direction = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] low = { min.x, min.y, min.z };
            float[] high = { max.x, max.y, max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(direction[axis]) < 1E-08f)
                {
                    if (origin[axis] < low[axis] || origin[axis] > high[axis])
                    {
                        distance = 0f;
                        return false;
                    }

                    continue;
                }

                float t1 = (low[axis] - origin[axis]) / direction[axis];
                float t2 = (high[axis] - origin[axis]) / direction[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }

            distance = near;
            return near <= far;
        }
    }
}
