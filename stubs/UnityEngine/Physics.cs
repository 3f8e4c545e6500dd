// Stand-in for Unity physics (not the real one): colliders with world AABBs, queries against them, rigidbodies that only keep state, joints.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
/// <summary>
/// Only Interpolate is defined in this stub, while Unity also has None (0) and Extrapolate (2).
/// </summary>
public enum RigidbodyInterpolation { Interpolate = 1 }

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
}

public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);
    internal abstract Bounds LocalBox();
    public virtual Bounds bounds => Physics.WorldBox(transform, LocalBox());
}

public class BoxCollider : Collider
{
    /// <summary>
    /// Unity lets center be set, as it does the radius, height and direction of the sphere and
    /// capsule colliders, but these stub properties are read-only.
    /// </summary>
    public Vector3 center { get; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override Bounds LocalBox() => new Bounds(center, size);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; }
    public float radius { get; } = 0.5f;
    internal override Bounds LocalBox() => new Bounds(center, Vector3.one * radius * 2f);
    public override Bounds bounds
    {
        get { Vector3 s = transform.lossyScale; return new Bounds(transform.TransformPoint(center), Vector3.one * radius * 2f * Mathf.Max(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))); }
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; }
    public float radius { get; } = 0.5f;
    public float height { get; } = 2f;
    public int direction { get; } = 1; // 0 x, 1 y, 2 z
    internal override Bounds LocalBox() { Vector3 s = Vector3.one * radius * 2f; s[direction] = Math.Max(height, radius * 2f); return new Bounds(center, s); }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    public bool convex { get; set; }
    internal override Bounds LocalBox() => sharedMesh != null ? sharedMesh.bounds : default;
}

// Keeps its state; forces only change the velocity, nothing is simulated.
public class Rigidbody : Component
{
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public float mass { get; set; } = 1f;
    public float drag { get; set; }
    public float angularDrag { get; set; } = 0.05f;
    public bool isKinematic { get; set; }
    public RigidbodyInterpolation interpolation { get; set; }
    public Vector3 centerOfMass { get; }
    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    public Vector3 position { get => transform.position; set => transform.position = value; }

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) velocity += Delta(force, mode); }
    private Vector3 Delta(Vector3 f, ForceMode mode)
    {
        float m = mass > 0f ? mass : 1f;
        return mode == ForceMode.VelocityChange ? f : mode == ForceMode.Impulse ? f / m
            : mode == ForceMode.Acceleration ? f * Time.fixedDeltaTime : f / m * Time.fixedDeltaTime;
    }

    // Pushes away from the point (lowered by upwardsModifier), falling off linearly to zero at the radius (0: no falloff).
    public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
    {
        Vector3 c = worldCenterOfMass;
        float dist = Vector3.Distance(c, explosionPosition);
        if (explosionRadius > 0f && dist > explosionRadius) return;
        Vector3 dir = (c - (explosionPosition - Vector3.up * upwardsModifier)).normalized;
        AddForce((dir == Vector3.zero ? Vector3.up : dir) * explosionForce * (explosionRadius > 0f ? 1f - dist / explosionRadius : 1f), mode);
    }
}

public class Joint : Component
{
    public float breakForce { get; set; } = float.PositiveInfinity;
    public float breakTorque { get; set; } = float.PositiveInfinity;
    // What the host (the game stand-in) puts on the joint; nothing computes it.
    public Vector3 currentForce { get; set; }
}

public class FixedJoint : Joint { }

public static class Physics
{
    public const int DefaultRaycastLayers = -5, AllLayers = -1;
    /// <summary>
    /// This value is fixed at true in the stub, while in Unity it is a settable project setting.
    /// </summary>
    public static bool queriesHitTriggers { get; } = true;

    private static readonly bool[,] _ignoreLayers = new bool[32, 32];
    private static readonly HashSet<(int, int)> _ignorePairs = new HashSet<(int, int)>();

    internal static void ResetPhysics() { Array.Clear(_ignoreLayers, 0, _ignoreLayers.Length); _ignorePairs.Clear(); }

    public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) => _ignoreLayers[layer1, layer2] = _ignoreLayers[layer2, layer1] = ignore;
    public static bool GetIgnoreLayerCollision(int layer1, int layer2) => _ignoreLayers[layer1, layer2];

    private static (int, int) Pair(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
    public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
    {
        if (a == null || b == null) return;
        if (ignore) _ignorePairs.Add(Pair(a, b)); else _ignorePairs.Remove(Pair(a, b));
    }

    // World AABB of a local box under a transform.
    internal static Bounds WorldBox(Transform t, Bounds local)
    {
        Vector3 c = local.center, e = local.extents;
        var b = new Bounds(t.TransformPoint(c), Vector3.zero);
        for (int i = 0; i < 8; i++)
            b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
        return b;
    }

    // Enabled colliders on active objects, in the layer mask, triggers as asked.
    private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
    {
        bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        return Object.Live<Collider>(false).Where(c => c.enabled && ((1 << c.gameObject.layer) & layerMask) != 0 && (triggers || !c.isTrigger));
    }

    private static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var hits = new List<RaycastHit>();
        if (ray.direction == Vector3.zero) return hits;
        foreach (Collider c in Candidates(layerMask, q))
        {
            Bounds b = c.bounds;
            // Every collider is hit at its world bounding box, so a sphere or capsule is reported
            // where the box is entered, not at its surface as Unity does.
            if (!b.IntersectRay(ray, out float d) || d > maxDistance) continue;
            Vector3 p = ray.GetPoint(d);
            hits.Add(new RaycastHit { point = p, distance = d, collider = c });
        }
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction).Count > 0;
    public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => new Il2CppStructArray<RaycastHit>(Cast(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction).ToArray());
    public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => new Il2CppReferenceArray<Collider>(Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray());
}
