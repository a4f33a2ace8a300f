// A stand-in of the Unity engine for running the game here (not Unity itself): Resources reading
// from the Resources folder beside the app (a text file gives a TextAsset, an image a Texture2D,
// JSON a ScriptableObject), TextAsset and JsonUtility (on Newtonsoft.Json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Resources.Load turns a path into a file under Root, tries the files named like it in ordinal
    /// order, builds the first one whose kind suits the requested type in FromFile, and caches it
    /// per path. LoadAll repeats Load for each file under a folder. JsonUtility and JSON assets
    /// both go through Newtonsoft.Json, with FieldsResolver picking fields and the two converters
    /// handling object references and rectangles.
    /// </summary>
    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text
        {
            get
            {
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }
        public override string ToString() { return text; }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object loaded;
        public Object asset => loaded;
    }

    public static class Resources
    {
        static string root;
        static readonly Dictionary<string, List<Object>> cache = new Dictionary<string, List<Object>>();
        static readonly Dictionary<(string, Type), Object> builtins = new Dictionary<(string, Type), Object>();
        static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg", ".tga", ".psd", ".exr", ".bmp" };
        static readonly string[] audioExtensions = { ".wav", ".ogg", ".mp3", ".aif", ".aiff", ".flac" };
        static readonly string[] modelExtensions = { ".prefab", ".fbx", ".glb", ".gltf", ".obj", ".blend" };

        /// <summary>The Resources folder: beside the app unless the host sets another.</summary>
        internal static string Root
        {
            get { return root ?? Path.Combine(AppContext.BaseDirectory, "Resources"); }
            set { root = value; cache.Clear(); }
        }

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            string key = path.Replace('\\', '/').Trim('/');
            // The same asset comes back for the same path, whichever type it was asked as.
            if (!cache.TryGetValue(key, out var loaded)) cache[key] = loaded = new List<Object>();
            loaded.RemoveAll(o => o == null);
            foreach (var o in loaded) if (systemTypeInstance.IsInstanceOfType(o)) return o;
            foreach (var file in Candidates(key))
            {
                var asset = FromFile(file, systemTypeInstance);
                if (asset == null) continue;
                loaded.Add(asset);
                return asset;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object { return LoadAll(path, typeof(T)).Cast<T>().ToArray(); }
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string rel = (path ?? "").Replace('\\', '/').Trim('/');
            string dir = Path.Combine(Root, rel);
            var found = new List<Object>();
            if (Directory.Exists(dir))
            {
                foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                    string assetPath = Path.GetRelativePath(Root, file).Replace('\\', '/');
                    assetPath = assetPath.Substring(0, assetPath.Length - Path.GetExtension(assetPath).Length);
                    var a = Load(assetPath, systemTypeInstance);
                    if (a != null && !found.Contains(a)) found.Add(a);
                }
            }
            else
            {
                var a = Load(rel, systemTypeInstance);
                if (a != null) found.Add(a);
            }
            return found.ToArray();
        }

        public static ResourceRequest LoadAsync(string path) { return LoadAsync(path, typeof(Object)); }
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            // The asset is loaded at once and the request is finished before it is returned, so
            // the caller never sees it pending; in Unity a ResourceRequest completes in a later
            // frame.
            var r = new ResourceRequest { loaded = Load(path, type) };
            r.Finish();
            return r;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object { return (T)GetBuiltinResource(typeof(T), path); }
        public static Object GetBuiltinResource(Type type, string path)
        {
            var key = (path, type);
            if (builtins.TryGetValue(key, out var hit)) return hit;
            // This creates a new empty object of the asked type, named after the path, and caches
            // it per path and type, where Unity hands back one of the engine's own built-in
            // assets.
            Object o = type == typeof(Font) ? new Font(Path.GetFileNameWithoutExtension(path)) : (Object)Activator.CreateInstance(type, true);
            o.name = Path.GetFileNameWithoutExtension(path);
            builtins[key] = o;
            return o;
        }

        static IEnumerable<string> Candidates(string path)
        {
            string full = Path.Combine(Root, path);
            string dir = Path.GetDirectoryName(full), name = Path.GetFileName(full);
            if (dir == null || !Directory.Exists(dir)) yield break;
            foreach (var f in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                string fn = Path.GetFileName(f);
                if (fn == name || Path.GetFileNameWithoutExtension(f) == name) yield return f;
            }
        }

        static Object FromFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(file);
            bool image = imageExtensions.Contains(ext), audio = audioExtensions.Contains(ext), model = modelExtensions.Contains(ext);
            bool json = ext == ".json" || ext == ".asset";
            Object asset = null;
            if (type == typeof(TextAsset)) asset = image || audio || model ? null : new TextAsset(File.ReadAllBytes(file));
            else if (typeof(Texture).IsAssignableFrom(type) && type.IsAssignableFrom(typeof(Texture2D))) asset = image ? Texture2D.FromImageFile(file) : null;
            else if (type == typeof(AudioClip)) asset = audio ? AudioClip.FromFile(file) : null;
            else if (type == typeof(GameObject)) asset = model || json ? Model(file, name) : null;
            else if (type == typeof(Font)) asset = ext == ".ttf" || ext == ".otf" ? new Font(name) : null;
            else if (type == typeof(Material)) asset = ext == ".mat" || json ? Material.FromFile(file) : null;
            else if (type == typeof(Shader)) asset = ext == ".shader" ? Shader.Find(name) : null;
            else if (type == typeof(RuntimeAnimatorController)) asset = ext == ".controller" || json ? RuntimeAnimatorController.FromJson(name, File.ReadAllText(file)) : null;
            else if (type == typeof(AnimationClip)) asset = ext == ".anim" || json ? new AnimationClip { name = name } : null;
            else if (type == typeof(Video.VideoClip)) asset = ext == ".mp4" || ext == ".webm" || ext == ".mov" ? new Video.VideoClip { name = name } : null;
            else if (typeof(ScriptableObject).IsAssignableFrom(type)) asset = json ? ScriptableFromJson(File.ReadAllText(file), type) : null;
            else if (type == typeof(Object))
            {
                if (image) asset = Texture2D.FromImageFile(file);
                else if (audio) asset = AudioClip.FromFile(file);
                else if (model) asset = Model(file, name);
                else if (json && ScriptableTypeFor(file, name) is Type so) asset = ScriptableFromJson(File.ReadAllText(file), so);
                else asset = new TextAsset(File.ReadAllBytes(file));
            }
            else if (type.IsAssignableFrom(typeof(TextAsset))) asset = new TextAsset(File.ReadAllBytes(file));
            if (asset != null && string.IsNullOrEmpty(asset.name)) asset.name = name;
            return asset;
        }

        /// <summary>A model file as a prefab: an .obj brings its parts; other files are taken as empty.</summary>
        static GameObject Model(string file, string name)
        {
            return Path.GetExtension(file).ToLowerInvariant() == ".obj" ? Models.ReadObj(file, name) : GameObject.Prefab(name);
        }

        /// <summary>The ScriptableObject type of an untyped JSON asset: its "$type" entry, else the
        /// class named like the file.</summary>
        static Type ScriptableTypeFor(string file, string name)
        {
            string typeName = name;
            try { if (JToken.Parse(File.ReadAllText(file)) is JObject o && o["$type"] != null) typeName = (string)o["$type"]; }
            catch (JsonException) { return null; }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    if (typeof(ScriptableObject).IsAssignableFrom(t) && !t.IsAbstract && (t.Name == typeName || t.FullName == typeName)) return t;
            }
            return null;
        }

        internal static ScriptableObject ScriptableFromJson(string text, Type type)
        {
            var so = ScriptableObject.CreateInstance(type);
            JsonConvert.PopulateObject(text, so, JsonUtility.Settings);
            return so;
        }
    }

    /// <summary>Reads a string in JSON as the path of another resource, for fields that hold
    /// engine objects (textures, prefabs, clips...).</summary>
    internal sealed class ResourceReferenceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) { return typeof(Object).IsAssignableFrom(objectType); }
        public override bool CanWrite => true;
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            if (reader.TokenType == JsonToken.String) return Resources.Load((string)reader.Value, objectType);
            if (typeof(ScriptableObject).IsAssignableFrom(objectType) && reader.TokenType == JsonToken.StartObject)
            {
                var so = ScriptableObject.CreateInstance(objectType);
                serializer.Populate(reader, so);
                return so;
            }
            JToken.Load(reader);
            return null;
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var o = value as Object;
            // A reference is written as the object's name so ResourceReferenceConverter can load
            // it back as a path; Unity's JsonUtility writes an instance ID for object references
            // instead.
            if (o == null) writer.WriteNull(); else writer.WriteValue(o.name);
        }
    }

    /// <summary>A rectangle as {x, y, width, height}.</summary>
    internal sealed class RectConverter : JsonConverter<Rect>
    {
        public override Rect ReadJson(JsonReader reader, Type objectType, Rect existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var o = JObject.Load(reader);
            return new Rect((float?)o["x"] ?? 0f, (float?)o["y"] ?? 0f, (float?)o["width"] ?? 0f, (float?)o["height"] ?? 0f);
        }
        public override void WriteJson(JsonWriter writer, Rect value, JsonSerializer serializer)
        {
            new JObject { ["x"] = value.x, ["y"] = value.y, ["width"] = value.width, ["height"] = value.height }.WriteTo(writer);
        }
    }

    /// <summary>Writes and reads the public fields of an object (as Unity's serializer does).</summary>
    internal sealed class FieldsResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
    {
        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            if (objectType.IsPrimitive || objectType == typeof(string) || typeof(System.Collections.IEnumerable).IsAssignableFrom(objectType))
                return base.GetSerializableMembers(objectType);
            var list = new List<MemberInfo>();
            // Fields of any nested class are taken whether or not its type is marked Serializable,
            // and collection types such as dictionaries go to Newtonsoft's defaults, where Unity's
            // serializer skips both.
            for (var t = objectType; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) && f.GetCustomAttribute<NonSerializedAttribute>() == null && !f.IsInitOnly)
                        list.Add(f);
            return list;
        }
        protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var p = base.CreateProperty(member, memberSerialization);
            p.Readable = p.Writable = true;
            return p;
        }
    }

    public static class JsonUtility
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsResolver(),
            Converters = { new ResourceReferenceConverter(), new RectConverter() },
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };
        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var o = Activator.CreateInstance(type, true);
            JsonConvert.PopulateObject(json, o, Settings);
            return o;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
