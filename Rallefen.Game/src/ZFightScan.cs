/*
 * Finds coplanar, overlapping triangles that belong to different renderers in the loaded scenes
 * and returns a text report. Run gathers visible opaque mesh filters and transforms every triangle
 * to world space. It files each triangle by its rounded normal and plane-offset slab, then merges
 * each slab with the next one up. Each merged group is projected to 2D and spread over a grid, so
 * only triangles that share a cell are tested with Overlap. Kind labels each mesh and masks its
 * digits, so that copies of one object add up together.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Z-fight detector. Walks every enabled mesh that has an opaque material and buckets
    /// each triangle by its quantized normal and plane offset. Within a bucket and its
    /// neighbour, it projects the triangles of different meshes to 2D and tests them for
    /// overlap. Overlapping area is summed per pair of object kinds, largest first.
    /// </summary>
    public static class ZFightScan
    {
        /// <summary>
        /// The tolerance is the slab thickness in world units: with 0.004, offsets 1.000 and 1.003
        /// both floor to slab 250.
        /// </summary>
        public static List<string> Run(float tolerance = 0.004f)
        {
            var mfs = new List<MeshFilter>();
            foreach (var mf in Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None))
            {
                var r = mf.GetComponent<MeshRenderer>();
                if (mf.sharedMesh == null || r == null || !r.enabled || !mf.gameObject.activeInHierarchy) continue;
                bool opaque = false;
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.renderQueue < 2900) { opaque = true; break; }
                if (opaque) mfs.Add(mf);
            }

            // Each entry holds the world-space corners, the index into mfs and the plane offset.
            var planes = new Dictionary<(int, int, int, int), List<(Vector3, Vector3, Vector3, int, float)>>();
            int tris = 0;
            for (int i = 0; i < mfs.Count; i++)
            {
                var mf = mfs[i];
                Vector3[] verts; int[] ix;
                // A mesh whose data access throws is skipped.
                try { verts = mf.sharedMesh.vertices; ix = mf.sharedMesh.triangles; }
                catch { continue; }
                if (verts.Length == 0) continue;
                var mtx = mf.transform.localToWorldMatrix;
                // The t + 2 bound ignores a trailing partial triangle.
                for (int t = 0; t + 2 < ix.Length; t += 3)
                {
                    var a = mtx.MultiplyPoint3x4(verts[ix[t]]);
                    var b = mtx.MultiplyPoint3x4(verts[ix[t + 1]]);
                    var c = mtx.MultiplyPoint3x4(verts[ix[t + 2]]);
                    var n = Vector3.Cross(b - a, c - a);
                    float len = n.magnitude;
                    // The cross product's length is twice the triangle's area, so faces under 1e-4
                    // square units are dropped before their normal is used.
                    if (len < 2e-4f) continue;
                    n /= len;
                    float d = Vector3.Dot(n, a);
                    // The normal is rounded in steps of 1/50. For example, a face with normal
                    // (0,1,0) at height 2.0 gets the key (0,50,0,500).
                    var key = (Mathf.RoundToInt(n.x * 50), Mathf.RoundToInt(n.y * 50),
                               Mathf.RoundToInt(n.z * 50), Mathf.FloorToInt(d / tolerance));
                    if (!planes.TryGetValue(key, out var l)) planes[key] = l = new();
                    l.Add((a, b, c, i, d));
                    tris++;
                }
            }

            var ByPair = new Dictionary<(string, string), Pair>();
            foreach (var kv in planes)
            {
                var (p1, p2, p3, p4) = kv.Key;
                var tr = new List<(Vector3 a, Vector3 b, Vector3 c, int r, float d)>(kv.Value);
                // Adding slab p4+1 catches planes that straddle a slab boundary, such as offsets
                // 0.0039 and 0.0041.
                if (planes.TryGetValue((p1, p2, p3, p4 + 1), out var near)) tr.AddRange(near);
                // Triangles from a single mesh cannot fight each other.
                if (tr.Select(x => x.r).Distinct().Count() < 2) continue;
                var nrm = new Vector3(p1, p2, p3).normalized;
                // Drops the axis with the largest normal component, so a triangle never collapses
                // when projected. A key of (0,50,0) drops y and keeps (x,z).
                int drop = Mathf.Abs(nrm.x) > Mathf.Abs(nrm.y) ? (Mathf.Abs(nrm.x) > Mathf.Abs(nrm.z) ? 0 : 2) : (Mathf.Abs(nrm.y) > Mathf.Abs(nrm.z) ? 1 : 2);
                static Vector2 P(Vector3 v, int d) => d == 0 ? new(v.y, v.z) : d == 1 ? new(v.x, v.z) : new(v.x, v.y);
                var q = new List<Tri>(tr.Count);
                foreach (var x in tr)
                    q.Add(new Tri { a = P(x.a, drop), b = P(x.b, drop), c = P(x.c, drop), r = x.r,
                        area = Mathf.Abs((P(x.b, drop).x - P(x.a, drop).x) * (P(x.c, drop).y - P(x.a, drop).y)
                                       - (P(x.c, drop).x - P(x.a, drop).x) * (P(x.b, drop).y - P(x.a, drop).y)) * 0.5f,
                        at = (x.a + x.b + x.c) / 3f });
                // Grid cells are one projected unit square.
                var grid = new Dictionary<(int, int), List<int>>();
                for (int i = 0; i < q.Count; i++)
                {
                    var x = q[i];
                    int x0 = Mathf.FloorToInt(Mathf.Min(x.a.x, Mathf.Min(x.b.x, x.c.x)));
                    int x1 = Mathf.FloorToInt(Mathf.Max(x.a.x, Mathf.Max(x.b.x, x.c.x)));
                    int y0 = Mathf.FloorToInt(Mathf.Min(x.a.y, Mathf.Min(x.b.y, x.c.y)));
                    int y1 = Mathf.FloorToInt(Mathf.Max(x.a.y, Mathf.Max(x.b.y, x.c.y)));
                    // A triangle whose bounds span more than 400 cells is registered only in the
                    // 20×20 block at its lower corner, which bounds the work per triangle.
                    if ((x1 - x0 + 1) * (y1 - y0 + 1) > 400) { x1 = x0 + 19; y1 = y0 + 19; }
                    for (int gx = x0; gx <= x1; gx++)
                        for (int gy = y0; gy <= y1; gy++)
                        {
                            if (!grid.TryGetValue((gx, gy), out var l)) grid[(gx, gy)] = l = new();
                            l.Add(i);
                        }
                }
                // Holds index pairs that were already tested, so a pair sharing several cells is
                // counted once.
                var seen = new HashSet<(int, int)>();
                foreach (var cell in grid.Values)
                    for (int i = 0; i < cell.Count; i++)
                        for (int j = i + 1; j < cell.Count; j++)
                        {
                            var p = q[cell[i]]; var r2 = q[cell[j]];
                            if (p.r == r2.r) continue;
                            var k2 = cell[i] < cell[j] ? (cell[i], cell[j]) : (cell[j], cell[i]);
                            if (!seen.Add(k2) || !Overlap(p, r2, 0.01f)) continue;
                            string ka = Kind(mfs[p.r]), kb = Kind(mfs[r2.r]);
                            // Ordinal ordering makes (A,B) and (B,A) share one entry.
                            var k = string.CompareOrdinal(ka, kb) <= 0 ? (ka, kb) : (kb, ka);
                            // The location comes from the first pair found for these kinds.
                            if (!ByPair.TryGetValue(k, out var pr)) ByPair[k] = pr = new Pair { a = k.Item1, b = k.Item2, at = p.at };
                            pr.count++;
                            // The smaller of the two areas is added instead of the exact
                            // intersection area.
                            pr.area += Mathf.Min(p.area, r2.area);
                        }
            }

            var report = new List<string> { $"zscan: {mfs.Count} meshes, {tris} triangles, {ByPair.Count} overlapping pairs of kinds" };
            // Keeps the 60 kind pairs with the largest summed area.
            foreach (var x in ByPair.Values.OrderByDescending(x => x.area).Take(60))
                report.Add($"  {x.area,8:0.00} m² in {x.count,5} faces  {x.a}  ×  {x.b}  near {x.at.ToString("F1")}");
            return report;
        }

        private sealed class Pair { public string a, b; public int count; public float area; public Vector3 at; public float gap; }
        private struct Tri { public Vector2 a, b, c; public int r; public float area; public Vector3 at; }

        /// <summary>
        /// Builds a label from up to three ancestor names. At a grouping ancestor it keeps only
        /// that ancestor's first word and stops. For example, "Wall 3" under "Module 12" becomes
        /// "Module/Wall #".
        /// </summary>
        static string Kind(MeshFilter mf)
        {
            var t = mf.transform;
            var name = t.name;
            for (int d = 0; d < 3 && t.parent != null; d++)
            {
                t = t.parent;
                if (t.name.StartsWith("Module ") || t.name == "House" || t.name == "Environment" || t.name == "Structure")
                { name = t.name.Split(' ')[0] + "/" + name; break; }
                name = t.name + "/" + name;
            }
            // Digit runs, including pairs such as "4,-2", become "#".
            return Regex.Replace(name, "[0-9]+(,-?[0-9]+)?", "#");
        }

        /// <summary>SAT overlap test with a small inward margin; shared edges and vertices do not count.</summary>
        static bool Overlap(Tri p, Tri q, float margin)
        {
            var pa = new[] { p.a, p.b, p.c };
            var qa = new[] { q.a, q.b, q.c };
            // Uses the separating-axis test on the six edge normals of the two triangles.
            foreach (var axes in new[] { pa, qa })
                for (int e = 0; e < 3; e++)
                {
                    var edge = axes[(e + 1) % 3] - axes[e];
                    var ax = new Vector2(-edge.y, edge.x);
                    float l = ax.magnitude;
                    // A degenerate edge counts as no overlap.
                    if (l < 1e-6f) return false;
                    ax /= l;
                    float p0 = float.MaxValue, p1 = float.MinValue, q0 = float.MaxValue, q1 = float.MinValue;
                    foreach (var v in pa) { float d = Vector2.Dot(v, ax); p0 = Mathf.Min(p0, d); p1 = Mathf.Max(p1, d); }
                    foreach (var v in qa) { float d = Vector2.Dot(v, ax); q0 = Mathf.Min(q0, d); q1 = Mathf.Max(q1, d); }
                    // The projections must overlap by at least the margin. For example, intervals
                    // [0,1] and [0.995,2] overlap by only 0.005, which is below 0.01, so the
                    // triangles are treated as separate.
                    if (Mathf.Min(p1, q1) - Mathf.Max(p0, q0) < margin) return false;
                }
            // No separating axis was found.
            return true;
        }
    }
}
