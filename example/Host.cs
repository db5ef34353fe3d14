// The loader's and the game's part, shared by the example run and the tests: load the plugin as
// BepInEx does, generate a level, and run frames at 60 a second.
using System.Collections.Generic;
using NightmareFredbear;
using Photon.Pun;
using UnityEngine;

namespace Example;

public static class Host
{
    public const float Frame = 1f / 60f;
    static GameObject _level;

    /// <summary>The plugin's object; its Awake runs as the component is added.</summary>
    public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    /// <summary>
    /// A generated level with a level point at each of the points and the local player with a camera at
    /// head height. The previous level is destroyed first.
    /// </summary>
    public static PlayerAvatar BuildLevel(Vector3 playerPosition, IEnumerable<Vector3> points)
    {
        if (_level != null)
        {
            Object.Destroy(_level);
            Engine.RunFrame(Frame);
        }
        _level = new GameObject("Level");
        foreach (Vector3 p in points)
        {
            var point = new GameObject("LevelPoint").AddComponent<LevelPoint>();
            point.transform.SetParent(_level.transform, false);
            point.transform.position = p;
        }
        var player = new GameObject("Player");
        player.transform.SetParent(_level.transform, false);
        player.transform.position = playerPosition;
        var avatar = player.AddComponent<PlayerAvatar>();
        avatar.isLocal = true;
        avatar.photonView = player.AddComponent<PhotonView>();
        avatar.photonView.ViewID = 1001;
        avatar.voiceChat = player.AddComponent<PlayerVoiceChat>();
        avatar.playerHealth = player.AddComponent<PlayerHealth>();
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.SetParent(player.transform, false);
        camera.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        _level.AddComponent<LevelGenerator>().Generated = true;
        return avatar;
    }

    public static void Run(float seconds)
    {
        for (int i = Mathf.RoundToInt(seconds * 60f); i > 0; i--) Engine.RunFrame(Frame);
    }
}
