// Stand-in for UnityEngine.AI (not the real one): nav-mesh data handles handed out and taken back, agents, obstacles and links as plain holders.
using System.Collections.Generic;

namespace UnityEngine.AI;

public enum NavMeshObstacleShape { Capsule, Box }

public struct NavMeshHit
{
    public Vector3 position { get; set; }
}

public sealed class NavMeshData : Object
{
    public NavMeshData() { }
    public Vector3 position { get; set; }
    public Quaternion rotation { get; } = Quaternion.identity;
    public Bounds sourceBounds { get; set; }
}

public static class NavMesh
{
    public const int AllAreas = -1;
    private static readonly Dictionary<int, (NavMeshData data, Vector3 position, Quaternion rotation)> _instances = new Dictionary<int, (NavMeshData, Vector3, Quaternion)>();
    private static int _nextHandle;

    internal static void ResetNavMesh() { _instances.Clear(); _nextHandle = 0; }

    public static int AddNavMeshDataTransformedInternal(NavMeshData navMeshData, Vector3 position, Quaternion rotation)
    {
        if (navMeshData == null) return 0;
        int handle = ++_nextHandle;
        _instances[handle] = (navMeshData, position, rotation);
        return handle;
    }
    public static void RemoveNavMeshDataInternal(int handle) => _instances.Remove(handle);

    // No walkable surface is modelled: the point itself counts as on the mesh.
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = new NavMeshHit { position = sourcePosition };
        return true;
    }
}

/// <summary>
/// Always moves the transform and returns true in this stub; Unity's Warp returns false and leaves
/// the agent where it was when no nav mesh is near the point.
/// </summary>
public class NavMeshAgent : Behaviour
{
    public bool Warp(Vector3 newPosition)
    {
        transform.position = newPosition;
        return true;
    }
}

public class NavMeshObstacle : Behaviour
{
    public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    public bool carving { get; set; }
    public bool carveOnlyStationary { get; set; } = true;
}

public class OffMeshLink : Behaviour
{
    public Transform startTransform { get; set; }
    public Transform endTransform { get; set; }
    public bool biDirectional { get; set; } = true;
    public bool autoUpdatePositions { get; set; }
    public bool activated { get; set; } = true;
    public int updateCount { get; private set; }
    /// <summary>
    /// Only counts calls in updateCount, which Unity's OffMeshLink lacks; Unity's UpdatePositions
    /// moves the link ends to the current transforms.
    /// </summary>
    public void UpdatePositions() => updateCount++;
}
