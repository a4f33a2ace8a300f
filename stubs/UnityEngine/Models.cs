// A stand-in of the Unity engine for running the game here (not Unity itself): a model file read
// as the importer gives it, a prefab whose parts are child objects with a mesh and a renderer. It
// reads Wavefront .obj text: "o" starts a part, "usemtl" names the material of the faces after it
// (a sub-mesh each), "v" is a vertex and "f" a face; everything else is passed over.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    static class Models
    {
        sealed class Part
        {
            public string name;
            public readonly List<(string material, List<int> faces)> subs = new List<(string, List<int>)>();
        }

        /// <summary>The model as a prefab asset; each part's pivot is the middle of its base, as a
        /// modeller's object origin stands.</summary>
        internal static GameObject ReadObj(string file, string name)
        {
            var root = GameObject.Prefab(name);
            var points = new List<Vector3>();
            var parts = new List<Part>();
            Part part = null;
            foreach (var raw in File.ReadAllLines(file))
            {
                var words = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                switch (words[0])
                {
                    case "o":
                        parts.Add(part = new Part { name = words.Length > 1 ? string.Join(" ", words.Skip(1)) : name });
                        break;
                    case "v":
                        points.Add(new Vector3(Number(words[1]), Number(words[2]), Number(words[3])));
                        break;
                    case "usemtl":
                        if (part == null) parts.Add(part = new Part { name = name });
                        part.subs.Add((words[1], new List<int>()));
                        break;
                    case "f":
                        if (part == null) parts.Add(part = new Part { name = name });
                        if (part.subs.Count == 0) part.subs.Add(("Default", new List<int>()));
                        var corners = words.Skip(1).Select(w => int.Parse(w.Split('/')[0], CultureInfo.InvariantCulture))
                            .Select(i => i < 0 ? points.Count + i : i - 1).ToArray();
                        // A polygon becomes a fan of triangles.
                        for (int i = 2; i < corners.Length; i++) part.subs[part.subs.Count - 1].faces.AddRange(new[] { corners[0], corners[i - 1], corners[i] });
                        break;
                }
            }
            var materials = new Dictionary<string, Material>();
            foreach (var p in parts)
            {
                var used = p.subs.SelectMany(s => s.faces).Distinct().ToList();
                if (used.Count == 0) continue;
                var b = new Bounds(points[used[0]], Vector3.zero);
                foreach (var i in used) b.Encapsulate(points[i]);
                var pivot = new Vector3(b.center.x, b.min.y, b.center.z);
                var mesh = new Mesh { name = p.name };
                mesh.vertices = used.Select(i => points[i] - pivot).ToArray();
                mesh.subMeshCount = p.subs.Count;
                for (int s = 0; s < p.subs.Count; s++) mesh.SetTriangles(p.subs[s].faces.Select(i => used.IndexOf(i)).ToArray(), s);
                mesh.RecalculateNormals();
                var go = new GameObject(p.name, false);
                go.transform.SetParentRaw(root.transform);
                go.transform.localPosition = pivot;
                var filter = new MeshFilter { sharedMesh = mesh };
                go.AttachClone(filter);
                var renderer = new MeshRenderer();
                go.AttachClone(renderer);
                renderer.sharedMaterials = p.subs.Select(s => materials.TryGetValue(s.material, out var m) ? m
                    : materials[s.material] = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = s.material }).ToArray();
            }
            return root;
        }

        static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
    }
}
