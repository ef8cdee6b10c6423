/* Stand-in for UnityEngine's physics queries: ray casts and sphere overlaps against the boxes of
 * enabled colliders on active objects (a box, a sphere's cube or a mesh's bounds, turned and scaled
 * with the object), filtered by layer mask. A ray that starts inside a collider passes through
 * it, as in Unity. */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A solid or trigger shape.</summary>
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal virtual Bounds Local => default;
        public Bounds bounds => Physics.WorldBox(transform, Local);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds Local => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds Local => new Bounds(center, Vector3.one * radius * 2);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds Local => sharedMesh != null ? sharedMesh.bounds : default;
    }

    /// <summary>What a ray hit.</summary>
    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    /// <summary>Layer names and masks.</summary>
    public static class LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Terrain", "Map" };
        public static int NameToLayer(string n) => Array.IndexOf(Names, n);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    /// <summary>Ray and overlap queries.</summary>
    public static class Physics
    {
        public const int AllLayers = -1;

        static IEnumerable<Collider> Colliders(int mask) =>
            GameObject.All.Where(g => g.activeInHierarchy && (mask & 1 << g.layer) != 0)
                .SelectMany(g => g.Components).OfType<Collider>().Where(c => c.enabled);

        /// <summary>The world box around a local box of a transform.</summary>
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            var b = new Bounds(t.TransformPoint(local.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(local.min + Vector3.Scale(new Vector3(i & 1, i >> 1 & 1, i >> 2 & 1), local.size)));
            return b;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = AllLayers)
        {
            hit = default;
            hit.distance = float.PositiveInfinity;
            direction = direction.normalized;
            foreach (Collider c in Colliders(layerMask))
            {
                Transform t = c.transform;
                Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformPoint(origin + direction) - o;
                Bounds b = c.Local;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float oi = o[i], di = d[i], lo = b.min[i], hi = b.max[i];
                    if (Math.Abs(di) < 1e-9f) { miss = oi < lo || oi > hi; continue; }
                    float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > near) { near = t1; axis = i; }
                    far = Math.Min(far, t2);
                    miss = near > far;
                }
                if (miss || axis < 0 || near < 0 || near > maxDistance || near >= hit.distance) continue;
                float s = -Math.Sign(d[axis]);
                Vector3 n = axis == 0 ? new Vector3(s, 0, 0) : axis == 1 ? new Vector3(0, s, 0) : new Vector3(0, 0, s);
                hit = new RaycastHit { point = origin + direction * near, normal = (t.rotation * n).normalized, distance = near, collider = c };
            }
            return hit.collider != null;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers) =>
            Colliders(layerMask).Where(c =>
            {
                // The sphere is tested against the collider's world axis-aligned box rather than
                // its real shape, unlike Unity. A sphere near the corner of that box can report an
                // overlap that Unity would not, especially around a turned box or a sphere
                // collider.
                Bounds b = c.bounds;
                Vector3 p = Vector3.Max(b.min, Vector3.Min(b.max, position));
                return (p - position).sqrMagnitude <= radius * radius;
            }).ToArray();
    }
}
