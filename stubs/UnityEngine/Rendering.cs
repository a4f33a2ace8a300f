// A stand-in of the Unity engine for running the game here (not Unity itself): renderers, meshes,
// materials, shaders, lights, render settings, text meshes, LOD groups and particle systems, as
// data holders that keep what is set and give it back; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        Shader(string name) { this.name = name; }
        /// <summary>
        /// Any non-empty name yields a shader here, created on first request and then reused,
        /// whereas Unity's Shader.Find returns null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!byName.TryGetValue(name, out var s)) byName[name] = s = new Shader(name);
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { id = idNames.Count; ids[name] = id; idNames.Add(name); }
            return id;
        }
        internal static string NameOf(int id) { return id >= 0 && id < idNames.Count ? idNames[id] : "#" + id; }
    }

    /// <summary>A material: a shader and named properties.</summary>
    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueueValue = source.renderQueueValue;
            props = new Dictionary<string, object>(source.props); keywords = new HashSet<string>(source.keywords);
            enableInstancing = source.enableInstancing;
        }
        internal override Object StandInClone()
        {
            var m = (Material)base.StandInClone();
            m.props = new Dictionary<string, object>(props); m.keywords = new HashSet<string>(keywords);
            return m;
        }
        internal static Material FromFile(string file)
        {
            return new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = Path.GetFileNameWithoutExtension(file) };
        }

        public Shader shader { get; set; }
        int renderQueueValue = -1;
        /// <summary>
        /// A stored value of -1 reads back as 2000 in this stub, whereas Unity reports the shader's
        /// own render queue in that case.
        /// </summary>
        public int renderQueue { get { return renderQueueValue < 0 ? 2000 : renderQueueValue; } set { renderQueueValue = value; } }
        public bool enableInstancing { get; set; }

        string MainColorName => props.ContainsKey("_BaseColor") || !props.ContainsKey("_Color") ? "_BaseColor" : "_Color";
        string MainTexName => props.ContainsKey("_BaseMap") || !props.ContainsKey("_MainTex") ? "_BaseMap" : "_MainTex";
        public Color color { get { return GetColor(MainColorName); } set { SetColor("_BaseColor", value); SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture(MainTexName); } set { SetTexture("_BaseMap", value); SetTexture("_MainTex", value); } }

        T Get<T>(string key, T fallback) { return props.TryGetValue(key, out var v) && v is T t ? t : fallback; }
        /// <summary>
        /// Always true in this stub, whereas Unity returns false when the material's shader has no
        /// property of that name or ID.
        /// </summary>
        public bool HasProperty(string name) { return true; }
        public bool HasProperty(int nameID) { return true; }
        public void SetFloat(string name, float value) { props[name] = value; }
        public void SetFloat(int nameID, float value) { props[Shader.NameOf(nameID)] = value; }
        public float GetFloat(string name) { return props.TryGetValue(name, out var v) ? v is float f ? f : v is int i ? i : 0f : 0f; }
        public float GetFloat(int nameID) { return GetFloat(Shader.NameOf(nameID)); }
        public void SetInt(string name, int value) { props[name] = (float)value; }
        public void SetColor(string name, Color value) { props[name] = value; }
        public void SetColor(int nameID, Color value) { props[Shader.NameOf(nameID)] = value; }
        public Color GetColor(string name) { return props.TryGetValue(name, out var v) ? v is Color c ? c : v is Vector4 w ? (Color)w : Color.white : Color.white; }
        public Color GetColor(int nameID) { return GetColor(Shader.NameOf(nameID)); }
        public void SetVector(int nameID, Vector4 value) { props[Shader.NameOf(nameID)] = value; }
        public void SetTexture(string name, Texture value) { props[name] = value; }
        public void SetTexture(int nameID, Texture value) { props[Shader.NameOf(nameID)] = value; }
        public Texture GetTexture(string name) { return Get<Texture>(name, null); }
        public void SetTextureScale(string name, Vector2 value) { props[name + "_ST.scale"] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public void SetOverrideTag(string tag, string value) { props["tag:" + tag] = value; }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public void Clear() { props.Clear(); }
        public void SetFloat(string name, float value) { props[name] = value; }
        public void SetFloat(int nameID, float value) { props[Shader.NameOf(nameID)] = value; }
        public void SetColor(string name, Color value) { props[name] = value; }
        public void SetColor(int nameID, Color value) { props[Shader.NameOf(nameID)] = value; }
        public void SetTexture(string name, Texture value) { props[name] = value; }
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); foreach (var p in props) b.props[p.Key] = p.Value; return b; }
        internal void CopyTo(MaterialPropertyBlock b) { b.props.Clear(); foreach (var p in props) b.props[p.Key] = p.Value; }
    }

    /// <summary>A renderer: materials, bounds and flags; nothing is drawn.</summary>
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool[] instanced = new bool[0];
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Here this only checks that the renderer is enabled and its object is active in the
        /// hierarchy, whereas Unity reports whether any camera currently sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return shared.Length > 0 ? shared[0] : null; }
            set { if (shared.Length == 0) { shared = new[] { value }; instanced = new bool[1]; } else { shared = (Material[])shared.Clone(); shared[0] = value; instanced = (bool[])instanced.Clone(); instanced[0] = false; } }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])shared.Clone(); }
            set { shared = value != null ? (Material[])value.Clone() : new Material[0]; instanced = new bool[shared.Length]; }
        }
        public Material[] materials
        {
            get { for (int i = 0; i < shared.Length; i++) Instance(i); return (Material[])shared.Clone(); }
            set { sharedMaterials = value; for (int i = 0; i < instanced.Length; i++) instanced[i] = true; }
        }
        void Instance(int i)
        {
            if (i >= shared.Length || instanced[i] || shared[i] == null) return;
            var copy = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
            shared = (Material[])shared.Clone(); shared[i] = copy;
            instanced = (bool[])instanced.Clone(); instanced[i] = true;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { SetPropertyBlock(properties, -1); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) blocks.Remove(materialIndex); else blocks[materialIndex] = properties.Copy();
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { GetPropertyBlock(dest, -1); }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (blocks.TryGetValue(materialIndex, out var b)) b.CopyTo(dest); else dest.Clear();
        }

        internal virtual Bounds StandInLocalBounds() { return new Bounds(Vector3.zero, Vector3.zero); }
        public Bounds localBounds { get { return localOverride ?? StandInLocalBounds(); } set { localOverride = value; } }
        Bounds? localOverride;
        public Bounds bounds
        {
            get { return boundsOverride ?? Physics.WorldBounds(localBounds, transform.localToWorldMatrix); }
            set { boundsOverride = value; }
        }
        Bounds? boundsOverride;
        internal override Object StandInClone()
        {
            var r = (Renderer)base.StandInClone();
            r.shared = (Material[])shared.Clone(); r.instanced = new bool[shared.Length];
            return r;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds StandInLocalBounds()
        {
            var f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.StandInLocalBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public float GetBlendShapeWeight(int index) { return weights.TryGetValue(index, out float w) ? w : 0f; }
        public void SetBlendShapeWeight(int index, float value) { weights[index] = value; }
        public void BakeMesh(Mesh mesh) { BakeMesh(mesh, false); }
        /// <summary>
        /// This stub copies the shared mesh unchanged and ignores useScale, whereas Unity bakes the
        /// skinned and blend-shaped pose into the target mesh.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale) { if (sharedMesh != null) mesh.CopyFrom(sharedMesh); }
        internal override Bounds StandInLocalBounds() { return sharedMesh != null ? sharedMesh.bounds : base.StandInLocalBounds(); }
        internal override Object StandInClone()
        {
            var r = (SkinnedMeshRenderer)base.StandInClone();
            typeof(SkinnedMeshRenderer).GetField("weights", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(r, new Dictionary<int, float>(weights));
            return r;
        }
    }

    public class MeshFilter : Component
    {
        Mesh meshValue;
        public Mesh sharedMesh { get { return meshValue; } set { meshValue = value; } }
    }

    namespace Rendering
    {
        public enum IndexFormat { UInt16, UInt32 }
        public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
        public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
        public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
        public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    /// <summary>A mesh: vertex data, sub-mesh index lists and bounds.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector4[] tangentsValue = new Vector4[0];
        Vector2[][] uvs = new Vector2[8][];
        Color[] cols = new Color[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        List<MeshTopology> topo = new List<MeshTopology> { MeshTopology.Triangles };
        List<(string name, Vector3[] delta)> shapes = new List<(string, Vector3[])>();
        Bounds boundsValue;

        public Mesh() { name = ""; }
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true here, whereas Unity reports false for meshes imported without read/write
        /// access.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public int subMeshCount
        {
            get { return subs.Count; }
            set { while (subs.Count < value) { subs.Add(new int[0]); topo.Add(MeshTopology.Triangles); } while (subs.Count > value && subs.Count > 1) { subs.RemoveAt(subs.Count - 1); topo.RemoveAt(topo.Count - 1); } }
        }
        public Bounds bounds { get { return boundsValue; } set { boundsValue = value; } }
        public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { verts = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get { return (Vector3[])norms.Clone(); } set { norms = (Vector3[])(value ?? new Vector3[0]).Clone(); } }
        public Vector2[] uv { get { return UV(0); } set { uvs[0] = Copy(value); } }
        Vector2[] UV(int c) { return uvs[c] != null ? (Vector2[])uvs[c].Clone() : new Vector2[0]; }
        static Vector2[] Copy(Vector2[] v) { return v != null ? (Vector2[])v.Clone() : null; }
        public int[] triangles
        {
            get { return subs.SelectMany(s => s).ToArray(); }
            set { subs = new List<int[]> { (int[])(value ?? new int[0]).Clone() }; topo = new List<MeshTopology> { MeshTopology.Triangles }; }
        }
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int blendShapeCount => shapes.Count;
        public string GetBlendShapeName(int index) { return shapes[index].name; }
        public int GetBlendShapeIndex(string blendShapeName) { return shapes.FindIndex(s => s.name == blendShapeName); }

        public int[] GetTriangles(int submesh) { return (int[])subs[submesh].Clone(); }
        public uint GetIndexCount(int submesh) { return (uint)subs[submesh].Length; }
        public void SetTriangles(int[] tris, int submesh) { SetTriangles(tris, submesh, true); }
        /// <summary>
        /// The calculateBounds argument is ignored and the submesh count grows to fit the index,
        /// whereas Unity recalculates bounds when calculateBounds is true and logs an error for an
        /// out-of-range submesh.
        /// </summary>
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            subs[submesh] = (int[])tris.Clone(); topo[submesh] = MeshTopology.Triangles;
        }

        public void Clear() { Clear(true); }
        /// <summary>
        /// The keepVertexLayout argument is ignored, and bone weights, bind poses and blend shapes
        /// are left in place, whereas Unity's Clear removes all vertex data and indices.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tangentsValue = new Vector4[0]; cols = new Color[0]; uvs = new Vector2[8][];
            subs = new List<int[]> { new int[0] }; topo = new List<MeshTopology> { MeshTopology.Triangles }; boundsValue = default;
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { boundsValue = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            boundsValue = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int s = 0; s < subs.Count; s++)
            {
                if (topo[s] != MeshTopology.Triangles) continue;
                var t = subs[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        internal void CopyFrom(Mesh m)
        {
            verts = (Vector3[])m.verts.Clone(); norms = (Vector3[])m.norms.Clone(); tangentsValue = (Vector4[])m.tangentsValue.Clone();
            cols = (Color[])m.cols.Clone(); uvs = m.uvs.Select(u => u != null ? (Vector2[])u.Clone() : null).ToArray();
            subs = m.subs.Select(s => (int[])s.Clone()).ToList(); topo = new List<MeshTopology>(m.topo);
            shapes = new List<(string, Vector3[])>(m.shapes); boundsValue = m.boundsValue;
            boneWeights = (BoneWeight[])m.boneWeights.Clone(); bindposes = (Matrix4x4[])m.bindposes.Clone(); indexFormat = m.indexFormat;
        }
        internal override Object StandInClone() { var c = new Mesh(); c.CopyFrom(this); return c; }
        /// <summary>
        /// Only positions, normals, the first UV channel and indices are combined here, whereas
        /// Unity also carries colors, tangents and the other UV channels into the result.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>(); var subsOut = new List<List<int>>();
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                int start = v.Count;
                var m = ci.mesh;
                v.AddRange(m.verts.Select(p => useMatrices ? ci.transform.MultiplyPoint3x4(p) : p));
                n.AddRange(m.norms.Select(p => useMatrices ? ci.transform.MultiplyVector(p).normalized : p));
                u.AddRange(m.uvs[0] ?? new Vector2[m.verts.Length]);
                var tris = m.subs[Mathf.Clamp(ci.subMeshIndex, 0, m.subs.Count - 1)].Select(i => i + start);
                if (mergeSubMeshes) { if (subsOut.Count == 0) subsOut.Add(new List<int>()); subsOut[0].AddRange(tris); }
                else subsOut.Add(tris.ToList());
            }
            Clear();
            vertices = v.ToArray(); normals = n.Count == v.Count ? n.ToArray() : new Vector3[0]; uv = u.Count == v.Count ? u.ToArray() : null;
            subMeshCount = Math.Max(1, subsOut.Count);
            for (int i = 0; i < subsOut.Count; i++) SetTriangles(subsOut[i].ToArray(), i);
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    /// <summary>The meshes CreatePrimitive gives (Unity's sizes: a unit cube, a sphere of diameter 1,
    /// a capsule and a cylinder 2 high, a 10 x 10 plane, a unit quad).</summary>
    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMaterial;
        internal static Material DefaultMaterial => defaultMaterial ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
        internal static Mesh Get(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var m)) return m;
            m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var n in new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left })
                    {
                        var a = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                        var b = Vector3.Cross(n, a);
                        int s = v.Count;
                        v.Add((n - a - b) * 0.5f); v.Add((n + a - b) * 0.5f); v.Add((n + a + b) * 0.5f); v.Add((n - a + b) * 0.5f);
                        uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
                        t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
                    }
                    break;
                case PrimitiveType.Quad:
                    v.AddRange(new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) });
                    uv.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) });
                    t.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
                    break;
                case PrimitiveType.Plane:
                    for (int z = 0; z <= 10; z++) for (int x = 0; x <= 10; x++) { v.Add(new Vector3(5 - x, 0, 5 - z)); uv.Add(new Vector2(x / 10f, z / 10f)); }
                    for (int z = 0; z < 10; z++) for (int x = 0; x < 10; x++) { int i = z * 11 + x; t.AddRange(new[] { i, i + 11, i + 1, i + 1, i + 11, i + 12 }); }
                    break;
                default:
                    // Rings around the y axis: a sphere of radius 0.5, a capsule (its halves 0.5 apart) or
                    // a cylinder.
                    const int rings = 12, sides = 16;
                    for (int r = 0; r <= rings; r++)
                    {
                        float f = r / (float)rings, a = f * Mathf.PI;
                        float y = -Mathf.Cos(a) * 0.5f, radius = Mathf.Sin(a) * 0.5f;
                        if (type == PrimitiveType.Capsule) y += f < 0.5f ? -0.5f : 0.5f;
                        if (type == PrimitiveType.Cylinder) { y = f * 2f - 1f; radius = 0.5f; }
                        for (int s = 0; s <= sides; s++)
                        {
                            float b = s / (float)sides * Mathf.PI * 2f;
                            v.Add(new Vector3(Mathf.Cos(b) * radius, y, Mathf.Sin(b) * radius)); uv.Add(new Vector2(s / (float)sides, f));
                        }
                    }
                    for (int r = 0; r < rings; r++) for (int s = 0; s < sides; s++)
                        {
                            int i = r * (sides + 1) + s;
                            t.AddRange(new[] { i, i + sides + 1, i + 1, i + 1, i + sides + 1, i + sides + 2 });
                        }
                    break;
            }
            m.vertices = v.ToArray(); m.uv = uv.ToArray(); m.triangles = t.ToArray(); m.RecalculateNormals();
            meshes[type] = m;
            return m;
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public Texture cookie { get; set; }
    }

    namespace Rendering
    {
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static Color subtractiveShadowColor { get; set; } = new Color(0.42f, 0.478f, 0.627f, 1f);
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; } = 16;
        public Material material { get; set; }
        /// <summary>
        /// Always true in this stub, whereas Unity checks whether the font actually contains the
        /// character.
        /// </summary>
        public bool HasCharacter(char c) { return true; }
    }

    public class TextMesh : Component
    {
        // As in the engine, a TextMesh brings the MeshRenderer that draws it.
        internal override void StandInAdded() { if (gameObject.GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() { return (LOD[])lods.Clone(); }
    }
}
