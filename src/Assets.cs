/*
 * Builds a hidden, reusable character from a binary glTF file in the plugin folder and then loads
 * its sound clips, all from the coroutine Load. Parse splits the file into a JSON document and a
 * binary buffer held in the static fields _j and _bin. LoadModel, BuildSkinnedMesh, MakeMaterial,
 * LoadTexture and ReadClip all read them through Floats. Every position is mirrored by negating X,
 * and every rotation by negating the quaternion's Y and Z. LoadModel clears both fields at its
 * end, so these readers work only while it runs. Its results are left in Template, Clips and
 * Sounds.
 */
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
 
namespace NightmareFredbear
{
    /// <summary>An animation clip read from glTF keyframes and mirrored into Unity space.</summary>
    internal sealed class FredClip
    {
        /// <summary>
        /// Key in Clips; a later clip with the same name replaces an earlier one.
        /// </summary>
        public string Name;
        /// <summary>
        /// Largest last keyframe time over the kept tracks; stays 0 when every channel is skipped
        /// or dropped.
        /// </summary>
        public float Length;
        /// <summary>
        /// False for clips whose name starts with "Kill" or equals "Spotted_Scream"; true
        /// otherwise.
        /// </summary>
        public bool Loop;
        public readonly List<Track> Tracks = new();
 
        internal sealed class Track
        {
            public string Bone;
            public bool Rotation;        // else translation
            /// <summary>
            /// One time per keyframe, parallel to Rot for rotation tracks or Pos for translation
            /// tracks; the other array stays null.
            /// </summary>
            public float[] Times;
            public Quaternion[] Rot;
            public Vector3[] Pos;
        }
    }
 
    /// <summary>
    /// Loads the replacement model (a .glb with skin and animations) and all sounds from the plugin
    /// folder. The glTF right-handed +Z-forward frame is mirrored about X into Unity left-handed
    /// +Z-forward.
    /// </summary>
    internal static class FredAssets
    {
        /// <summary>Animation name to clip.</summary>
        public static readonly Dictionary<string, FredClip> Clips = new();
 
        /// <summary>
        /// Filled by LoadSounds with a list for every entry of SoundKeys, even when no file
        /// matches.
        /// </summary>
        public static readonly Dictionary<string, List<AudioClip>> Sounds = new();
        public static readonly string[] SoundKeys = { "step", "stomp", "servo", "hum", "aggro", "laugh",
                                                      "growl", "bite", "crunch", "slam", "scream", "spotted", "run" };
 
        /// <summary>
        /// A model failure is logged and not rethrown, so sounds still load and Template stays
        /// null.
        /// </summary>
        public static IEnumerator Load()
        {
            try
            {
                // The search is recursive through subfolders; only the first match is used.
                var glb = Find("NightmareFredbear.glb").FirstOrDefault()
                          ?? throw new FileNotFoundException("NightmareFredbear.glb not found under " + Plugin.Dir);
                LoadModel(glb);
            }
            catch (Exception e) { Plugin.Log.LogError("Model load failed: " + e); }
 
            yield return LoadSounds();
        }
 
        // ------------------------------- GLB binary container ---------------------------------
 
        static byte[] _bin; static JObject _j;
        /// <summary>
        /// Reads a 12-byte header, then the JSON chunk's length at byte 12 and its text from byte
        /// 20; the binary chunk follows with its own 8-byte header. With jsonLen 1000, the binary
        /// length is read at 1020 and the data copied from 1028.
        /// </summary>
        static void Parse(string path)
        {
            var b = File.ReadAllBytes(path);
            // Rejects files whose first four bytes are not the expected container magic.
            if (BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(0, 4)) != 0x46546C67u) throw new Exception("not a GLB");
            int jsonLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(12, 4));
            _j = JObject.Parse(System.Text.Encoding.UTF8.GetString(b, 20, jsonLen));
            int off = 20 + jsonLen;
            _bin = new byte[(int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(off, 4))];
            Buffer.BlockCopy(b, off + 8, _bin, 0, _bin.Length);
        }
 
        static void LoadModel(string path)
        {
            Parse(path);
            var nodes = (JArray)_j["nodes"];
            var root = new GameObject("NightmareFredbear"); root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            // Indexed by node number, so child and joint references in the JSON map straight into
            // this array.
            var t = new Transform[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                // All objects are made before any parenting, because a node may list children with
                // higher indices.
                t[i] = new GameObject((string)nodes[i]["name"] ?? "node" + i).transform;
                t[i].SetParent(root.transform, false);
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                if (n["children"] != null) foreach (var c in (JArray)n["children"]) t[(int)c].SetParent(t[i], false);
                if (n["translation"] is JArray p) t[i].localPosition = new Vector3(-(float)p[0], (float)p[1], (float)p[2]);
                // Mirroring about X keeps a quaternion's X and W and negates Y and Z: a 90° turn
                // about Y, (0, 0.707, 0, 0.707), becomes (0, -0.707, 0, 0.707), the opposite turn.
                if (n["rotation"] is JArray q) t[i].localRotation = new Quaternion((float)q[0], -(float)q[1], -(float)q[2], (float)q[3]);
                if (n["scale"] is JArray s) t[i].localScale = new Vector3((float)s[0], (float)s[1], (float)s[2]);
            }
 
            // Runs after the whole hierarchy exists, because skins refer to bones by node index.
            for (int i = 0; i < nodes.Count; i++)
                if (nodes[i]["mesh"] != null) BuildSkinnedMesh(nodes[i], t);
 
            // A file without animations gives an empty loop.
            foreach (var a in (JArray)_j["animations"] ?? new JArray())
            {
                var clip = ReadClip(a, nodes);
                Clips[clip.Name] = clip;
            }
            // The root stays inactive and survives scene loads through DontDestroyOnLoad.
            Template = root;
            // Frees the parsed data; any later Floats or LoadTexture call would have nothing to
            // read.
            _j = null; _bin = null;
            Plugin.Log.LogInfo($"Model loaded: {Clips.Count} clips ({string.Join(", ", Clips.Keys)})");
        }
 
        /// <summary>
        /// Merges all primitives of one glTF mesh into one Unity mesh, with one submesh and one
        /// material per primitive.
        /// </summary>
        static void BuildSkinnedMesh(JToken node, Transform[] t)
        {
            var prims = (JArray)_j["meshes"][(int)node["mesh"]]["primitives"];
            var verts = new List<Vector3>(); var norms = new List<Vector3>();
            var uvs = new List<Vector2>(); var weights = new List<BoneWeight>();
            var idx = new List<int[]>(); var mats = new List<Material>();
 
            foreach (var prim in prims)
            {
                var att = prim["attributes"];
                // Offsets this primitive's indices into the merged vertex list: if the first
                // primitive has 500 vertices, index 0 of the second becomes 500.
                int baseV = verts.Count;
                var p = Floats((int)att["POSITION"], out _);
                var nrm = Floats((int)att["NORMAL"], out _);
                var uv = att["TEXCOORD_0"] != null ? Floats((int)att["TEXCOORD_0"], out _) : null;
                var jn = Floats((int)att["JOINTS_0"], out _);
                var w = Floats((int)att["WEIGHTS_0"], out _);
                int n = p.Length / 3;
                for (int v = 0; v < n; v++)
                {
                    verts.Add(new Vector3(-p[v * 3], p[v * 3 + 1], p[v * 3 + 2]));
                    norms.Add(new Vector3(-nrm[v * 3], nrm[v * 3 + 1], nrm[v * 3 + 2]));
                    // Flips V between glTF's top-left texture origin and Unity's bottom-left: v
                    // 0.2 becomes 0.8. Missing UVs become zero.
                    uvs.Add(uv != null ? new Vector2(uv[v * 2], 1f - uv[v * 2 + 1]) : Vector2.zero);
                    weights.Add(new BoneWeight
                    {
                        boneIndex0 = (int)jn[v * 4], weight0 = w[v * 4],
                        boneIndex1 = (int)jn[v * 4 + 1], weight1 = w[v * 4 + 1],
                        boneIndex2 = (int)jn[v * 4 + 2], weight2 = w[v * 4 + 2],
                        boneIndex3 = (int)jn[v * 4 + 3], weight3 = w[v * 4 + 3]
                    });
                }
                var src = Floats((int)prim["indices"], out _);
                var tri = new int[src.Length];
                // A mirror flips handedness; restoring outward winding keeps normals and culling correct.
                for (int i = 0; i < src.Length; i += 3) { tri[i] = baseV + (int)src[i]; tri[i + 1] = baseV + (int)src[i + 2]; tri[i + 2] = baseV + (int)src[i + 1]; }
                idx.Add(tri);
                mats.Add(MakeMaterial(prim["material"] != null ? (int)prim["material"] : -1));
            }
 
            // 32-bit indices let the merged mesh exceed 65535 vertices.
            var mesh = new Mesh { name = (string)node["name"] + "Mesh", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts); mesh.SetNormals(norms); mesh.SetUVs(0, uvs);
            mesh.subMeshCount = idx.Count;
            for (int i = 0; i < idx.Count; i++) mesh.SetTriangles(idx[i], i);
            mesh.boneWeights = weights.ToArray();
 
            var go = new GameObject((string)node["name"] ?? "Mesh");
            // Attached under the hidden root, beside the bone hierarchy rather than inside it.
            go.transform.SetParent(t[0].root, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
 
            var skin = _j["skins"][(int)node["skin"]];
            var jointNodes = (JArray)skin["joints"];
            var ib = Floats((int)skin["inverseBindMatrices"], out _);
            var bones = new Transform[jointNodes.Count]; var bind = new Matrix4x4[jointNodes.Count];
            for (int j = 0; j < jointNodes.Count; j++)
            {
                bones[j] = t[(int)jointNodes[j]];
                // Conjugating by the X mirror negates exactly the elements where one of row and
                // column is 0: [0,3] (X translation) flips, while [0,0] and [1,1] stay.
                var m = new Matrix4x4();
                for (int col = 0; col < 4; col++) for (int row = 0; row < 4; row++)
                        // Matrix elements are stored column-major: element [row, col].
                        m[row, col] = ib[j * 16 + col * 4 + row] * (row == 0 != (col == 0) ? -1f : 1f);
                bind[j] = m;
            }
            mesh.bindposes = bind; mesh.RecalculateBounds();
            smr.sharedMesh = mesh; smr.bones = bones; smr.rootBone = bones[0];
            smr.sharedMaterials = mats.ToArray();
            // Keeps bounds updated as bones move the mesh away from its bind pose.
            smr.updateWhenOffscreen = true;
            smr.shadowCastingMode = ShadowCastingMode.On;
        }
 
        /// <summary>
        /// Creates a new material per call; index -1, a primitive without a material, gives an
        /// untextured white one.
        /// </summary>
        static Material MakeMaterial(int index)
        {
            var mat = new Material(FindShader()) { name = "FredbearSkin" };
            var mm = index >= 0 ? _j["materials"][index] : null;
            var pbr = mm?["pbrMetallicRoughness"];
            if (pbr?["baseColorTexture"] != null)
                mat.mainTexture = LoadTexture((int)pbr["baseColorTexture"]["index"]);
            // Fixed values replace any glTF color or metal/roughness factors; white leaves the
            // texture untinted.
            mat.color = Color.white; mat.SetFloat("_Metallic", 0.25f); mat.SetFloat("_Glossiness", 0.35f);
            if (mm?["emissiveTexture"] != null) { mat.EnableKeyword("_EMISSION"); mat.SetTexture("_EmissionMap", LoadTexture((int)mm["emissiveTexture"]["index"])); mat.SetColor("_EmissionColor", new Color(2.5f, 0.25f, 0.2f)); }
            return mat;
        }
 
        static Shader FindShader()
        {
            var s = Shader.Find("Standard");
            if (s != null) return s;
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                if (r.sharedMaterial != null && r.sharedMaterial.shader != null) return r.sharedMaterial.shader;
            return Shader.Find("Sprites/Default");
        }
 
        /// <summary>
        /// Copies the image bytes out of _bin and decodes them; LoadImage resizes the 2×2
        /// placeholder. Each call decodes a fresh texture, even for an index already loaded.
        /// </summary>
        static Texture2D LoadTexture(int texIndex)
        {
            int img = (int)_j["textures"][texIndex]["source"];
            var bv = _j["bufferViews"][(int)_j["images"][img]["bufferView"]];
            int off = (int)(bv["byteOffset"] ?? 0); int len = (int)bv["byteLength"];
            var data = new byte[len]; Buffer.BlockCopy(_bin, off, data, 0, len);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            ImageConversion.LoadImage(tex, data);
            tex.wrapMode = TextureWrapMode.Repeat;
            return tex;
        }
 
        // ------------------------------- raw accessor reads -----------------------------------
 
        static float[] Floats(int accessor, out int comps)
        {
            // Returns count × comps floats, one after another: a float VEC3 accessor with count 10
            // and no stride gives 30 values.
            var a = _j["accessors"][accessor];
            int count = (int)a["count"]; comps = TypeSize((string)a["type"]);
            int ct = (int)a["componentType"];
            // 5126 is read as a float and 5125 as a 32-bit unsigned integer (4 bytes); 5123 and
            // 5122 are 16-bit (2 bytes); the rest are single bytes.
            int size = ct == 5126 || ct == 5125 ? 4 : ct == 5123 || ct == 5122 ? 2 : 1;
            var bv = _j["bufferViews"][(int)a["bufferView"]];
            int off = (int)(bv["byteOffset"] ?? 0) + (int)(a["byteOffset"] ?? 0);
            // Without a byteStride, elements are packed tight: 3 components × 4 bytes = 12.
            int stride = (int)(bv["byteStride"] ?? comps * size);
            bool norm = (bool?)a["normalized"] ?? false;
            var result = new float[count * comps];
            for (int i = 0; i < count; i++)
                for (int c = 0; c < comps; c++)
                {
                    int o = off + i * stride + c * size;
                    // Normalized unsigned values are divided by their maximum; signed ones are
                    // clamped at -1, since the lowest value divided by its maximum falls just
                    // below -1.
                    float v = ct switch
                    {
                        5126 => BitConverter.ToSingle(_bin, o),
                        5125 => BitConverter.ToUInt32(_bin, o),
                        5123 => norm ? BitConverter.ToUInt16(_bin, o) / 65535f : BitConverter.ToUInt16(_bin, o),
                        5122 => norm ? Mathf.Max(BitConverter.ToInt16(_bin, o) / 32767f, -1f) : BitConverter.ToInt16(_bin, o),
                        5121 => norm ? _bin[o] / 255f : _bin[o],
                        _ => norm ? Mathf.Max((sbyte)_bin[o] / 127f, -1f) : (sbyte)_bin[o]
                    };
                    result[i * comps + c] = v;
                }
            return result;
        }
 
        /// <summary>
        /// Any other type counts as 16 components, as the 4×4 inverse bind matrices need.
        /// </summary>
        static int TypeSize(string t) => t switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 16 };
 
        static FredClip ReadClip(JToken a, JArray nodes)
        {
            var clip = new FredClip { Name = (string)a["name"], Loop = !((string)a["name"]).StartsWith("Kill") && (string)a["name"] != "Spotted_Scream" };
            var samplers = (JArray)a["samplers"];
            foreach (var ch in (JArray)a["channels"])
            {
                var target = ch["target"]; string path = (string)target["path"];
                // Only rotation and translation channels are kept; scale and other channels are
                // ignored.
                if (path != "rotation" && path != "translation") continue;
                var sampler = samplers[(int)ch["sampler"]];
                var times = Floats((int)sampler["input"], out _);
                var output = Floats((int)sampler["output"], out _);
                // Tracks name their bone rather than holding a node index.
                var trk = new FredClip.Track { Bone = (string)nodes[(int)target["node"]]["name"], Rotation = path == "rotation", Times = times };
                if (trk.Rotation)
                {
                    trk.Rot = new Quaternion[times.Length];
                    for (int i = 0; i < times.Length; i++)
                        trk.Rot[i] = new Quaternion(output[i * 4], -output[i * 4 + 1], -output[i * 4 + 2], output[i * 4 + 3]);
                }
                else
                {
                    trk.Pos = new Vector3[times.Length];
                    bool constant = true;
                    for (int i = 0; i < times.Length; i++)
                    {
                        trk.Pos[i] = new Vector3(-output[i * 3], output[i * 3 + 1], output[i * 3 + 2]);
                        // A key counts as moved when it lies more than 0.001 units from the first
                        // key.
                        if (i > 0 && (trk.Pos[i] - trk.Pos[0]).sqrMagnitude > 1e-6f) constant = false;
                    }
                    // Translation tracks that never move are dropped.
                    if (constant) continue;
                }
                // Uses the final time as the track's end, so keyframe times are taken to be
                // ascending.
                clip.Tracks.Add(trk); clip.Length = Mathf.Max(clip.Length, times[^1]);
            }
            return clip;
        }
 
        /// <summary>
        /// Loads files one at a time, yielding once per request, for every key in SoundKeys.
        /// </summary>
        static IEnumerator LoadSounds()
        {
            foreach (var key in SoundKeys)
            {
                var list = Sounds[key] = new List<AudioClip>();
                foreach (var path in Find("fb_" + key + "_*.ogg"))
                {
                    // Builds a file URI, with backslashes turned into slashes so Windows paths
                    // form a valid URL.
                    using var req = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), AudioType.OGGVORBIS);
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        // The file name without extension becomes the clip name.
                        var clip = DownloadHandlerAudioClip.GetContent(req); clip.name = Path.GetFileNameWithoutExtension(path);
                        list.Add(clip);
                    }
                    else Plugin.Log.LogWarning($"Sound {path}: {req.error}");
                }
            }
            // Logs how many clips each key received, including zeros.
            Plugin.Log.LogInfo("Sounds: " + string.Join(", ", SoundKeys.Select(k => $"{k}={Sounds[k].Count}")));
        }
 
        /// <summary>
        /// Matches the pattern in the plugin folder and every subfolder.
        /// </summary>
        static string[] Find(string pattern) =>
            Directory.GetFiles(Plugin.Dir, pattern, SearchOption.AllDirectories);
 
        /// <summary>
        /// Returns a uniformly chosen clip, or null when the key is unknown or its list is empty.
        /// </summary>
        public static AudioClip Random(string key)
        {
            return Sounds.TryGetValue(key, out var list) && list.Count > 0
                ? list[UnityEngine.Random.Range(0, list.Count)] : null;
        }
 
        /// <summary>
        /// Inactive root built by LoadModel; null until loading succeeds.
        /// </summary>
        public static GameObject Template;
    }
}
