/*
 * Stand-in for Unity's engine (UnityEngine): shaders, materials with named texture and float
 * properties, renderers with material slots and property blocks, meshes, box colliders with
 * Physics.Raycast, keys pressed for one frame, and JsonUtility through Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Shader.Find gives null for a shader name it doesn't know; this stub always returns a
    /// new Shader with that name.
    /// </summary>
    public sealed class Shader : Object { public static Shader Find(string name) => new Shader { name = name }; }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>A copy with the source's name, shader and properties.</summary>
        public Material(Material source) { name = source.name; shader = source.shader; _textures = new Dictionary<string, Texture>(source._textures); _floats = new Dictionary<string, float>(source._floats); }
        /// <summary>
        /// Unity checks the shader's declared properties here, but this stub counts only properties
        /// set on this material, and GetTexturePropertyNames lists only those as well.
        /// </summary>
        public bool HasProperty(string name) => _textures.ContainsKey(name) || _floats.ContainsKey(name);
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var texture) ? texture : null;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var value) ? value : 0;
        public string[] GetTexturePropertyNames() => _textures.Keys.ToArray();
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        public bool isEmpty => _textures.Count == 0;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var texture) ? texture : null;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        internal MaterialPropertyBlock CopyFrom(MaterialPropertyBlock other) { _textures.Clear(); if (other != null) foreach (var pair in other._textures) _textures[pair.Key] = pair.Value; return this; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block;
        private readonly Dictionary<int, MaterialPropertyBlock> _slotBlocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool enabled { get; set; } = true;
        /// <summary>The getter returns a copy: edits reach the renderer only when assigned back.</summary>
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; } }
        public Material material { set => sharedMaterial = value; }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => properties.CopyFrom(_slotBlocks.GetValueOrDefault(materialIndex));
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties == null ? null : new MaterialPropertyBlock().CopyFrom(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { if (properties == null) _slotBlocks.Remove(materialIndex); else _slotBlocks[materialIndex] = new MaterialPropertyBlock().CopyFrom(properties); }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public sealed class Mesh : Object { }

    public class Collider : Component { }
    /// <summary>An axis-aligned box around the object's position.</summary>
    public sealed class BoxCollider : Collider { public Vector3 size { get; set; } = new Vector3(1, 1, 1); }
    public struct RaycastHit { public Collider collider { get; internal set; } }

    public static class Physics
    {
        /// <summary>The nearest active box that the ray meets within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            // Unlike Unity, the box ignores rotation, scale and a centre offset. A ray that starts
            // inside a box hits it at distance zero, where Unity reports no hit for that box. Only
            // collider is filled in hitInfo.
            hitInfo = default; var best = maxDistance; direction = direction.normalized;
            foreach (var box in GameObject.All.Where(x => x.activeInHierarchy).SelectMany(x => x.components.OfType<BoxCollider>()))
            {
                float near = 0, far = best; var low = box.transform.position - box.size * 0.5f; var high = low + box.size;
                for (var axis = 0; axis < 3 && near <= far; axis++)
                {
                    if (Math.Abs(direction[axis]) < 1e-6f) { if (origin[axis] < low[axis] || origin[axis] > high[axis]) far = -1; continue; }
                    float a = (low[axis] - origin[axis]) / direction[axis], b = (high[axis] - origin[axis]) / direction[axis];
                    near = Math.Max(near, Math.Min(a, b)); far = Math.Min(far, Math.Max(a, b));
                }
                if (near <= far) { best = near; hitInfo.collider = box; }
            }
            return hitInfo.collider != null;
        }
    }

    public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Next = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        /// <summary>True in the frame after the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static void Press(KeyCode key) => Next.Add(key);
        internal static void BeginFrame() { Down.Clear(); Down.UnionWith(Next); Next.Clear(); }
    }

    public static class JsonUtility
    {
        /// <summary>Public fields; [NonSerialized] ones are left out.</summary>
        public static string ToJson(object obj, bool prettyPrint = false) => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None);
        /// <summary>
        /// Newtonsoft also writes public properties and dictionaries, and it throws its own
        /// exception types on bad JSON. Unity's JsonUtility writes neither of those and throws
        /// ArgumentException.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
