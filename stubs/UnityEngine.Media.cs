// Stand-in for Unity's mesh, renderer, material, shader, texture, light and audio objects. Nothing is
// drawn or heard: each holds what it is given, and an audio source keeps what it played.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        readonly List<int[]> _triangles = new();
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; private set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; private set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; private set; } = Array.Empty<Vector2>();
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
        public Bounds bounds { get; private set; }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Channels other than 0 are dropped here, while Unity keeps up to eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }

        public int subMeshCount
        {
            get => _triangles.Count;
            set { while (_triangles.Count < value) _triangles.Add(Array.Empty<int>()); _triangles.RemoveRange(value, _triangles.Count - value); }
        }
        /// <summary>
        /// The array is stored as given. Bounds wait for RecalculateBounds and indices are not
        /// checked against the vertices, whereas Unity by default recalculates bounds and rejects
        /// out-of-range indices with an error.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) => _triangles[submesh] = triangles;
        public int[] GetTriangles(int submesh) => _triangles[submesh];

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (Vector3 v in vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
        public ShadowCastingMode shadowCastingMode { get; set; }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
        public bool updateWhenOffscreen;
    }

    public sealed class Shader : Object
    {
        // The shaders this stand-in engine has built in.
        static readonly Dictionary<string, Shader> BuiltIn = new()
        {
            ["Standard"] = new Shader { name = "Standard" },
            ["Sprites/Default"] = new Shader { name = "Sprites/Default" }
        };
        public static Shader Find(string name) => BuiltIn.GetValueOrDefault(name);
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> _properties = new();
        readonly HashSet<string> _keywords = new();

        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => (Color)_properties.GetValueOrDefault("_Color", Color.white); set => _properties["_Color"] = value; }

        public void SetFloat(string name, float value) => _properties[name] = value;
        public void SetColor(string name, Color value) => _properties[name] = value;
        public void SetTexture(string name, Texture value) => _properties[name] = value;
        public Texture GetTexture(string name) => _properties.GetValueOrDefault(name) as Texture;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The format and mip chain are ignored and only the size is kept, unlike Unity, which
        /// keeps the format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        static readonly byte[] Png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes a PNG's size from its IHDR header; pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted. JPEG, which Unity also loads, gives false here.
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(Png)) return false;
            tex.width = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(16, 4));
            tex.height = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(20, 4));
            return true;
        }
    }

    public enum LightType { Spot, Point }
    public enum LightShadows { None }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float range { get; set; }
        public float spotAngle { get; set; }
        public float innerSpotAngle { get; set; }
        public LightShadows shadows { get; set; }
        public float intensity { get; set; }
    }

    public enum AudioType { OGGVORBIS = 14 }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>Every clip started here, by Play or PlayOneShot, in order, with its volume.</summary>
        public readonly List<(AudioClip clip, float volume)> Played = new();

        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float dopplerLevel { get; set; }
        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop, since nothing plays the clip out, whereas in Unity it
        /// turns false when a non-looping clip ends.
        /// </summary>
        public void Play() { isPlaying = clip != null; if (isPlaying) Played.Add((clip, volume)); }
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale) => Played.Add((clip, volumeScale));
    }
}
