// A stand-in of the Unity engine for running the game here (not Unity itself): colliders (box,
// sphere, capsule; a mesh collider stands as its mesh's bounds) and ray casts against them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Collider colliderValue;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => colliderValue;
        /// <summary>
        /// Always -1 here; Unity also gives -1 for colliders that are not mesh colliders, but gives
        /// the hit triangle for a mesh collider, which this stub tests only as its mesh's bounds.
        /// </summary>
        public int triangleIndex => -1;
        /// <summary>
        /// Always zero here, whereas Unity gives the texture coordinate of the hit point on a mesh
        /// collider.
        /// </summary>
        public Vector2 textureCoord => Vector2.zero;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        internal override void StandInAdded() { all.Add(this); }
        internal override void StandInCloned() { all.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The shape in the collider's local space, as bounds (boxes and meshes).</summary>
        internal virtual Bounds? StandInBox => null;
        public Bounds bounds => StandInBox.HasValue ? Physics.WorldBounds(StandInBox.Value, transform.localToWorldMatrix) : StandInShapeBounds();
        internal virtual Bounds StandInShapeBounds() { return new Bounds(transform.position, Vector3.zero); }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            if (!StandInIntersect(ray, out float t, out Vector3 n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { colliderValue = this, distance = t, point = ray.GetPoint(t), normal = n };
            return true;
        }

        internal virtual bool StandInIntersect(Ray ray, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            var box = StandInBox;
            if (!box.HasValue) return false;
            var inv = transform.worldToLocalMatrix;
            var o = inv.MultiplyPoint3x4(ray.origin); var d = inv.MultiplyVector(ray.direction);
            var min = box.Value.min; var max = box.Value.max;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            // A ray starting inside the shape does not hit it.
            if (tmin < 0f || axis < 0) return false;
            var ln = Vector3.zero; ln[axis] = sign;
            normal = transform.TransformDirection(ln).normalized;
            t = tmin;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds? StandInBox => new Bounds(center, size);
        internal override void StandInAdded()
        {
            base.StandInAdded();
            // Fits the renderer's mesh when added, as Unity does.
            var f = GetComponent<MeshFilter>();
            if (f != null && f.sharedMesh != null) { center = f.sharedMesh.bounds.center; size = f.sharedMesh.bounds.size; }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// A ray hits the box around the mesh, with that box face's normal, rather than the mesh's
        /// triangles as in Unity.
        /// </summary>
        internal override Bounds? StandInBox => sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;
        internal override void StandInAdded()
        {
            base.StandInAdded();
            var f = GetComponent<MeshFilter>();
            if (f != null) sharedMesh = f.sharedMesh;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        internal override Bounds StandInShapeBounds() { float r = WorldRadius; return new Bounds(transform.TransformPoint(center), Vector3.one * r * 2f); }
        internal override bool StandInIntersect(Ray ray, out float t, out Vector3 normal)
        {
            var c = transform.TransformPoint(center);
            normal = Vector3.zero;
            if (!Physics.RaySphere(ray, c, WorldRadius, out t)) return false;
            normal = (ray.GetPoint(t) - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            float axisScale = Mathf.Abs(s[direction]);
            float other = 0f;
            for (int i = 0; i < 3; i++) if (i != direction) other = Mathf.Max(other, Mathf.Abs(s[i]));
            r = radius * other;
            float half = Mathf.Max(0f, height * axisScale * 0.5f - r);
            var axis = Vector3.zero; axis[direction] = 1f;
            var c = transform.TransformPoint(center);
            var w = transform.TransformDirection(axis).normalized;
            a = c - w * half; b = c + w * half;
        }
        internal override Bounds StandInShapeBounds()
        {
            Segment(out var a, out var b, out float r);
            var bounds = new Bounds(a, Vector3.one * r * 2f);
            bounds.Encapsulate(new Bounds(b, Vector3.one * r * 2f));
            return bounds;
        }
        internal override bool StandInIntersect(Ray ray, out float t, out Vector3 normal)
        {
            Segment(out var a, out var b, out float r);
            normal = Vector3.zero;
            t = float.PositiveInfinity;
            bool hit = false;
            // The body: an infinite cylinder around a-b, kept between the end caps.
            var axis = b - a; float len = axis.magnitude;
            if (len > 1e-6f)
            {
                var w = axis / len;
                var oc = ray.origin - a;
                var dPerp = ray.direction - w * Vector3.Dot(ray.direction, w);
                var oPerp = oc - w * Vector3.Dot(oc, w);
                float qa = Vector3.Dot(dPerp, dPerp), qb = 2f * Vector3.Dot(dPerp, oPerp), qc = Vector3.Dot(oPerp, oPerp) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f && qc > 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(oc + ray.direction * tc, w);
                    if (tc >= 0f && along >= 0f && along <= len) { t = tc; hit = true; }
                }
            }
            foreach (var c in new[] { a, b })
                if (Physics.RaySphere(ray, c, r, out float ts) && ts < t) { t = ts; hit = true; }
            if (!hit) return false;
            var p = ray.GetPoint(t);
            float k = len > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, axis) / (len * len)) : 0f;
            normal = (p - (a + axis * k)).normalized;
            return true;
        }
    }

    public static class GeometryUtility
    {
        /// <summary>The bounds of the points moved by the matrix.</summary>
        public static Bounds CalculateBounds(Vector3[] positions, Matrix4x4 transform)
        {
            if (positions == null || positions.Length == 0) return new Bounds(transform.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
            var b = new Bounds(transform.MultiplyPoint3x4(positions[0]), Vector3.zero);
            foreach (var p in positions) b.Encapsulate(transform.MultiplyPoint3x4(p));
            return b;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static bool queriesHitTriggers { get; set; } = true;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        internal static Bounds WorldBounds(Bounds local, Matrix4x4 m)
        {
            var c = m.MultiplyPoint3x4(local.center);
            var e = local.extents;
            var b = new Bounds(c, Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return b;
        }
        internal static bool RaySphere(Ray ray, Vector3 c, float r, out float t)
        {
            var oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), cc = Vector3.Dot(oc, oc) - r * r;
            t = 0f;
            if (cc <= 0f) return false; // starts inside
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        static IEnumerable<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            Collider.all.RemoveAll(c => c.destroyed);
            foreach (var col in Collider.all.ToArray())
            {
                var go = col.gameObject;
                if (col.destroyed || !go.inScene || (layerMask & (1 << go.layer)) == 0 || !triggers && col.isTrigger) continue;
                if (col.Raycast(ray, out var hit, maxDistance)) yield return hit;
            }
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in Cast(ray, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }
    }
}
