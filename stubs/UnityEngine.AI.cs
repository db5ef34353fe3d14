// Stand-in for Unity's navigation: the walkable surface is the ground plane y = 0, and an agent walks
// straight to its destination at its speed, stopping stoppingDistance short of it.
namespace UnityEngine.AI;

public enum ObstacleAvoidanceType { NoObstacleAvoidance }

public struct NavMeshHit
{
    public Vector3 position;
    public float distance;
}

public static class NavMesh
{
    public const int AllAreas = -1;

    /// <summary>Projects the point onto the ground plane when that lies within maxDistance.</summary>
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z), distance = Mathf.Abs(sourcePosition.y) };
        return hit.distance <= maxDistance;
    }
}

public sealed class NavMeshAgent : Behaviour
{
    const float OnMesh = 0.01f;

    public int agentTypeID { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public float stoppingDistance { get; set; }
    public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
    public bool updateRotation { get; set; } = true;
    public float acceleration { get; set; } = 8f;
    public float angularSpeed { get; set; } = 120f;
    public float speed { get; set; } = 3.5f;
    public bool isStopped { get; set; }
    public Vector3 destination { get; private set; }
    // Paths are straight lines, ready at once.
    public bool pathPending => false;
    public float remainingDistance => Vector3.Distance(transform.position, destination);
    public bool isOnNavMesh => enabled && NavMesh.SamplePosition(transform.position, out _, OnMesh, NavMesh.AllAreas);

    /// <summary>A destination off the surface is taken at the point of the surface below it.</summary>
    public bool SetDestination(Vector3 target)
    {
        NavMesh.SamplePosition(target, out NavMeshHit hit, float.MaxValue, NavMesh.AllAreas);
        destination = hit.position;
        return isOnNavMesh;
    }

    public bool Warp(Vector3 newPosition)
    {
        transform.position = newPosition;
        destination = newPosition;
        return isOnNavMesh;
    }

    internal void Step(float dt)
    {
        if (!isOnNavMesh || isStopped) return;
        Vector3 to = destination - transform.position;
        float step = Mathf.Min(speed * dt, Mathf.Max(0f, to.magnitude - stoppingDistance));
        if (step > 0f) transform.position += to.normalized * step;
    }
}
