using System;
using Example;
using UnityEngine;

namespace NightmareFredbear.Tests;

/// <summary>Levels built as the example builds them, and frames run until something happens.</summary>
static class World
{
    public static FredEntity Fred => UnityEngine.Object.FindAnyObjectByType<FredEntity>();

    /// <summary>A level whose only level point is spot; he appears there after SpawnDelaySeconds.</summary>
    public static PlayerAvatar Spawn(Vector3 spot, Vector3 player = default)
    {
        PlayerAvatar p = Host.BuildLevel(player, new[] { spot });
        Host.Run(Plugin.SpawnDelay.Value + 0.05f);
        return p;
    }

    /// <summary>A new object in the player's level, so the next level takes it away.</summary>
    public static T Add<T>(PlayerAvatar level, Vector3 at) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(level.transform.root, false);
        go.transform.position = at;
        return go.AddComponent<T>();
    }

    public static BoxCollider Wall(PlayerAvatar level, Vector3 at, Vector3 size)
    {
        BoxCollider wall = Add<BoxCollider>(level, at);
        wall.size = size;
        return wall;
    }

    /// <summary>Seconds of frames until done, or float.MaxValue when max seconds pass first.</summary>
    public static float RunUntil(Func<bool> done, float max)
    {
        for (float t = 0f; t < max; t += Host.Frame)
        {
            Engine.RunFrame(Host.Frame);
            if (done()) return t + Host.Frame;
        }
        return float.MaxValue;
    }
}
