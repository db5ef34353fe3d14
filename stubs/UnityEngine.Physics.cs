// Stand-in for Unity's physics: colliders with world bounds, a ray test that returns the nearest hit,
// layers by name, moving bodies, and OnTriggerEnter sent once when a trigger starts to overlap.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public static class LayerMask
{
    static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "HideTriggers" };
    public static int GetMask(params string[] layerNames) =>
        layerNames.Select(n => Array.IndexOf(Names, n)).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
}

public struct RaycastHit
{
    public Vector3 point;
    public Collider collider;
    public Transform transform => collider.transform;
}

public abstract class Collider : Component
{
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    public abstract Bounds bounds { get; }

    /// <summary>World box around a local box, turned and scaled with the transform.</summary>
    protected Bounds WorldBox(Vector3 center, Vector3 half)
    {
        Vector3 e = Vector3.Scale(transform.lossyScale, half);
        Quaternion r = transform.rotation;
        Vector3 ax = r * new Vector3(e.x, 0f, 0f), ay = r * new Vector3(0f, e.y, 0f), az = r * new Vector3(0f, 0f, e.z);
        var ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                              Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                              Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
        return new Bounds(transform.TransformPoint(center), ext * 2f);
    }
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    public override Bounds bounds => WorldBox(center, size * 0.5f);
}

/// <summary>Upright capsule; its bounds are the box around it.</summary>
public sealed class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public override Bounds bounds => WorldBox(center, new Vector3(radius, Math.Max(height * 0.5f, radius), radius));
}

public sealed class Rigidbody : Component
{
    public float mass { get; set; } = 1f;
    public Vector3 linearVelocity { get; set; }
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
}

public static class Physics
{
    static readonly HashSet<(Collider, Collider)> Touching = new();

    static IEnumerable<Collider> Live() =>
        Object.FindObjectsByType<Collider>(FindObjectsSortMode.None);

    /// <summary>The nearest collider in the layer mask that the ray enters within maxDistance.</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        Vector3 dir = direction.normalized;
        float best = maxDistance;
        foreach (Collider c in Live())
        {
            if ((layerMask & 1 << c.gameObject.layer) == 0) continue;
            if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
            // Hits are tested against each collider's world-aligned bounds, so a capsule or a
            // turned box can be hit where Unity's exact shape test would miss.
            if (c.bounds.IntersectRay(origin, dir, out float d) && d <= best)
            {
                best = d;
                hitInfo = new RaycastHit { point = origin + dir * d, collider = c };
            }
        }
        return hitInfo.collider != null;
    }

    /// <summary>Moves free bodies by their velocity, then sends OnTriggerEnter to both sides of each new overlap.</summary>
    internal static void Step(float dt)
    {
        foreach (Rigidbody rb in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            if (!rb.isKinematic) rb.transform.position += rb.linearVelocity * dt;

        var cols = Live().Select(c => (c, b: c.bounds, body: c.attachedRigidbody != null)).ToList();
        var now = new HashSet<(Collider, Collider)>();
        for (int i = 0; i < cols.Count; i++)
            for (int j = i + 1; j < cols.Count; j++)
            {
                var (a, b) = (cols[i].c, cols[j].c);
                if (!(a.isTrigger || b.isTrigger) || a.gameObject == b.gameObject) continue;
                if (!cols[i].body && !cols[j].body) continue;
                if (!cols[i].b.Intersects(cols[j].b)) continue;
                now.Add((a, b));
                if (Touching.Contains((a, b))) continue;
                Send(a, b);
                Send(b, a);
            }
        // Only entry is reported. OnTriggerStay and OnTriggerExit, which Unity also sends, never
        // are.
        Touching.Clear();
        Touching.UnionWith(now);
    }

    static void Send(Collider to, Collider other)
    {
        foreach (MonoBehaviour m in to.gameObject.Components.OfType<MonoBehaviour>().ToList())
            if (m.enabled && !m.destroyed && !other.destroyed) Engine.Invoke(m, "OnTriggerEnter", other);
    }
}
