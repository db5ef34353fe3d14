using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Example;
using UnityEngine;
using Xunit;

namespace NightmareFredbear.Tests;

[Collection("Plugin")]
public class AssetTests(PluginFixture fixture)
{
    [Fact]
    public void ModelAndSoundsLoadFromThePluginFolder()
    {
        // Expected Loop flag per clip name: the search and sprint clips repeat, and the scream and
        // kill clips play once.
        var loops = new Dictionary<string, bool>
        {
            ["Search_Walk"] = true, ["Search_LookAround"] = true, ["Sprint"] = true,
            ["Spotted_Scream"] = false, ["Kill_Bite"] = false, ["Kill_Slam"] = false
        };
        Assert.All(loops, l => Assert.Equal(l.Value, FredAssets.Clips[l.Key].Loop));
        Transform[] bones = FredAssets.Template.GetComponentsInChildren<Transform>(true);
        Assert.Contains(bones, b => b.name == "Spine_jnt_04");
        SkinnedMeshRenderer smr = FredAssets.Template.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single();
        Assert.Contains(smr.bones, b => b.name == "Head_jnt_06");
        // The test model has eight vertices, each with one bone weight, and one bind pose per
        // bone.
        Assert.Equal(8, smr.sharedMesh.vertices.Length);
        Assert.Equal(8, smr.sharedMesh.boneWeights.Length);
        Assert.Equal(smr.bones.Length, smr.sharedMesh.bindposes.Length);
        Assert.Single(smr.sharedMaterials);
        // Each sound key must have exactly one clip, named fb_<key>_1, which matches the key=1
        // counts expected in the load log.
        Assert.All(FredAssets.SoundKeys, k => Assert.Equal("fb_" + k + "_1", Assert.Single(FredAssets.Sounds[k]).name));
        // The plugin's model, clips and sounds are tested, along with their playback on a live
        // entity and the GLB reader, through the shared plugin fixture. The first two tests read
        // FredAssets as the fixture loaded it. One checks loop flags, bones, mesh counts, sound
        // names and the load log. The other moves an entity frame by frame and times the sounds
        // its clips fire. LoadModel writes given bytes into a temporary folder, points Plugin.Dir
        // there and runs the first step of FredAssets.Load with the log captured, then restores
        // Plugin.Dir and FredAssets.Template. The last two tests feed it a non-GLB file and a
        // small GLB built byte by byte.
        Assert.Contains("Model loaded: 6 clips (", fixture.LoadLog);
        Assert.Contains("Sounds: " + string.Join(", ", FredAssets.SoundKeys.Select(k => k + "=1")), fixture.LoadLog);
    }

    [Fact]
    public void ClipsPlayByMovementAndFireTheirSoundsAtTheirTimes()
    {
        FredEntity e = FredEntity.Create(new Vector3(100f, 0f, 100f), Quaternion.identity);
        AudioSource[] sources = e.GetComponentsInChildren<AudioSource>();
        // This relies on the voice source coming before the feet source among the entity's
        // children.
        AudioSource voice = sources[0], feet = sources[1];
        // Moving at 1.5 units a second for 60 frames should fire footsteps on the feet source but
        // no servo sound on the voice.
        for (int i = 0; i < 60; i++) { e.transform.position += Vector3.forward * (1.5f * Host.Frame); Engine.RunFrame(Host.Frame); }
        Assert.Contains(feet.Played, p => p.clip.name == "fb_step_1");
        Assert.DoesNotContain(voice.Played, p => p.clip.name == "fb_servo_1");

        Host.Run(1f);   // standing: looking around, a servo at 0.5 s
        Assert.Contains(voice.Played, p => p.clip.name == "fb_servo_1");

        // Cleared so that heard only records sounds from the kill sequence.
        voice.Played.Clear();
        e.StartKill(0);
        var heard = new Dictionary<string, float>();
        for (float t = Host.Frame; t < 2.2f; t += Host.Frame)
        {
            Engine.RunFrame(Host.Frame);
            // Played keeps growing over the loop, so TryAdd keeps the first time each clip appears
            // and ignores later passes over the same entries.
            foreach (var p in voice.Played) heard.TryAdd(p.clip.name, t);
        }
        Assert.InRange(heard["fb_growl_1"], 0.45f, 0.5f);
        Assert.InRange(heard["fb_bite_1"], 1.52f, 1.56f);
        Assert.Equal(heard["fb_bite_1"], heard["fb_slam_1"]);
        Assert.InRange(heard["fb_crunch_1"], 1.92f, 1.96f);
        // Destroyed so the entity is not left among live objects for later tests in the
        // collection.
        UnityEngine.Object.Destroy(e.gameObject);
    }

    /// <summary>Loads a model file from a folder of its own, then puts the plugin's model back.</summary>
    static (GameObject template, string log) LoadModel(byte[] file)
    {
        string dir = Plugin.Dir, tmp = Directory.CreateTempSubdirectory().FullName;
        GameObject template = FredAssets.Template;
        File.WriteAllBytes(Path.Combine(tmp, "NightmareFredbear.glb"), file);
        try
        {
            // Set inside the try so that the finally puts Dir and Template back even when the load
            // throws.
            Plugin.Dir = tmp;
            GameObject loaded = null;
            // Only the model's part: the coroutine's first step.
            string log = PluginFixture.Capture(() => { FredAssets.Load().MoveNext(); loaded = FredAssets.Template; });
            return (loaded, log);
        }
        finally { Plugin.Dir = dir; FredAssets.Template = template; }
    }

    [Fact]
    public void AFileThatIsNotAGlbIsRefusedWithTheErrorLogged()
    {
        // Text has no GLB header, so the load must fail with an error logged, and the template
        // seen after it must be the same object as the one restored.
        var (template, log) = LoadModel(Encoding.ASCII.GetBytes("PNG? no, just text"));
        Assert.Contains("[Error:NightmareFredbear] Model load failed", log);
        Assert.Contains("not a GLB", log);
        Assert.Same(FredAssets.Template, template);
    }

    [Fact]
    public void GlbReaderMirrorsAboutXNormalizesOffsetsIndicesAndDropsStillTracks()
    {
        // Three vertices shared by two primitives; weights as normalized bytes; one node "B" with a
        // turning track one second long and a still translation track three seconds long.
        var bin = new MemoryStream();
        // Each block starts where the last ends, with its byte offset at the end of its line. Nine
        // floats take 36 bytes, and the buffer totals 200 bytes.
        var w = new BinaryWriter(bin);
        foreach (float f in new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }) w.Write(f);          // 0: positions and normals
        w.Write(new byte[12]);                                                               // 36: joints
        for (int i = 0; i < 3; i++) w.Write(new byte[] { 255, 0, 0, 0 });                   // 48: weights
        // Three index bytes plus one pad byte keep the bind matrix at offset 64, a multiple of 4.
        w.Write(new byte[] { 0, 1, 2, 0 });                                                  // 60: indices
        foreach (float f in new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }) w.Write(f);  // 64: bind matrix
        // Rotation keys at times 0 and 1 are both (0, 0.6, 0, 0.8), unlike B's rotation.
        // Translation keys at times 0 and 3 are both (1, 2, 3), B's own translation. Only the
        // rotation track is expected to remain.
        foreach (float f in new float[] { 0, 1, 0, 0.6f, 0, 0.8f, 0, 0.6f, 0, 0.8f }) w.Write(f);        // 128: times, rotations
        foreach (float f in new float[] { 0, 3, 1, 2, 3, 1, 2, 3 }) w.Write(f);                          // 168: times, translations
        // Builds one accessor over the single buffer view. In glTF, 5126 is float and 5121 is
        // unsigned byte, and norm makes bytes read as 0 to 1.
        string Acc(int offset, int ct, int count, string type, bool norm = false) =>
            $"{{\"bufferView\":0,\"byteOffset\":{offset},\"componentType\":{ct},\"count\":{count},\"type\":\"{type}\",\"normalized\":{(norm ? "true" : "false")}}}";
        // Both primitives use the same accessors, so the second's indices only come out right if
        // the reader offsets them by the first's vertices.
        string prim = "{\"attributes\":{\"POSITION\":0,\"NORMAL\":0,\"JOINTS_0\":1,\"WEIGHTS_0\":2},\"indices\":3}";
        string json = "{\"nodes\":[{\"name\":\"A\",\"mesh\":0,\"skin\":0},{\"name\":\"B\",\"translation\":[1,2,3],\"rotation\":[0.1,0.2,0.3,0.9]}]," +
            $"\"meshes\":[{{\"primitives\":[{prim},{prim}]}}],\"skins\":[{{\"joints\":[1],\"inverseBindMatrices\":4}}]," +
            "\"animations\":[{\"name\":\"T\",\"samplers\":[{\"input\":5,\"output\":6},{\"input\":7,\"output\":8}],\"channels\":[" +
            "{\"sampler\":0,\"target\":{\"node\":1,\"path\":\"rotation\"}},{\"sampler\":1,\"target\":{\"node\":1,\"path\":\"translation\"}}]}]," +
            "\"accessors\":[" + string.Join(",", Acc(0, 5126, 3, "VEC3"), Acc(36, 5121, 3, "VEC4"), Acc(48, 5121, 3, "VEC4", true),
                Acc(60, 5121, 3, "SCALAR"), Acc(64, 5126, 1, "MAT4"), Acc(128, 5126, 2, "SCALAR"), Acc(136, 5126, 2, "VEC4"),
                Acc(168, 5126, 2, "SCALAR"), Acc(176, 5126, 2, "VEC3")) +
            $"],\"bufferViews\":[{{\"buffer\":0,\"byteLength\":{bin.Length}}}],\"buffers\":[{{\"byteLength\":{bin.Length}}}]}}";
        // The JSON chunk is padded with spaces to a multiple of 4 bytes, as GLB chunks require.
        // The 200-byte binary chunk needs none.
        byte[] js = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        var glb = new MemoryStream();
        var g = new BinaryWriter(glb);
        // GLB header: magic, version 2 and total length, where 28 counts the 12-byte header plus
        // two 8-byte chunk headers.
        g.Write(0x46546C67u); g.Write(2u); g.Write((uint)(28 + js.Length + bin.Length));
        g.Write((uint)js.Length); g.Write(0x4E4F534Au); g.Write(js);
        g.Write((uint)bin.Length); g.Write(0x004E4942u); g.Write(bin.ToArray());

        GameObject template = LoadModel(glb.ToArray()).template;
        FredClip clip = FredAssets.Clips["T"];
        // Removed so that the shared clip table holds only the plugin's clips for the other tests.
        FredAssets.Clips.Remove("T");

        Transform b = template.GetComponentsInChildren<Transform>(true).Single(t => t.name == "B");
        // Mirroring about X negates the x of B's translation [1, 2, 3] and the y and z of its
        // rotation (0.1, 0.2, 0.3, 0.9).
        Assert.Equal((-1f, 2f, 3f), (b.localPosition.x, b.localPosition.y, b.localPosition.z));
        Assert.Equal((0.1f, -0.2f, -0.3f, 0.9f), (b.localRotation.x, b.localRotation.y, b.localRotation.z, b.localRotation.w));
        Mesh mesh = template.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single().sharedMesh;
        Assert.Equal(-1f, mesh.vertices[0].x);
        Assert.Equal(1f, mesh.boneWeights[0].weight0);
        // The second primitive's indices 0, 1, 2 come out as 3, 5, 4: offset by the first
        // primitive's three vertices, with the last two swapped.
        Assert.Equal(new[] { 3, 5, 4 }, mesh.GetTriangles(1));
        // The rotation track is left alone, with y mirrored from 0.6. A length of 1 shows that the
        // dropped three-second translation track does not count.
        Assert.Equal(-0.6f, Assert.Single(clip.Tracks).Rot[0].y);
        Assert.Equal(1f, clip.Length);
    }
}
