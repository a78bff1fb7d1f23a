// Stand-in for Unity's physics (UnityEngine): queries answered from the live colliders by world bounding boxes,
// rigidbodies moved by their velocities in Engine.Step, joints as plain settings. No simulation of contacts.
using System;
using System.Collections.Generic;
using System.Linq;
using static UnityEngine.QueryTriggerInteraction;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
[Flags]
public enum RigidbodyConstraints
{
    None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
    FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
}
public enum ConfigurableJointMotion { Locked, Limited, Free }

public partial struct RaycastHit
{
    internal Collider c;
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider => c;
    public Rigidbody rigidbody => c ? c.attachedRigidbody : null;
    public Transform transform => rigidbody is Rigidbody body && body ? body.transform : c ? c.transform : null;
}

public partial class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    /// <summary>World-space bounding box; physics queries treat the collider as this box.</summary>
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        var b = bounds;
        // The ray is tested against the world bounding box, so a sphere, capsule or mesh is hit
        // where its box is, unlike Unity, which tests the collider's real shape.
        if (b.Contains(ray.origin) || !b.Cast(ray, out float distance, out Vector3 normal) || distance > maxDistance) return false;
        hitInfo = new RaycastHit { c = this, point = ray.GetPoint(distance), normal = normal, distance = distance };
        return true;
    }
    public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
}

public partial class BoxCollider : Collider
{
    public Vector3 center, size = Vector3.one;
    public override Bounds bounds => Engine.WorldBox(transform, center, size * 0.5f);
}

public partial class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    public override Bounds bounds
    {
        get { Vector3 s = transform.lossyScale; float r = radius * Mathf.Max(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r)); }
    }
}

public partial class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f, height = 2f;
    public int direction = 1;
    public override Bounds bounds
    {
        get { var e = Vector3.one * radius; e[direction] = Math.Max(radius, height * 0.5f); return Engine.WorldBox(transform, center, e); }
    }
}

public partial class MeshCollider : Collider
{
    public Mesh sharedMesh;
    public override Bounds bounds => sharedMesh ? Engine.WorldBox(transform, sharedMesh.bounds.center, sharedMesh.bounds.extents) : base.bounds;
}

public static partial class Physics
{
    public const int DefaultRaycastLayers = -5, AllLayers = -1;
    private static readonly HashSet<(int, int)> Ignored = new();

    private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
    {
        // UseGlobal counts triggers here with no global setting behind it, where Unity reads
        // Physics.queriesHitTriggers, which is true by default.
        bool triggers = q != Ignore;
        var list = new List<Collider>();
        foreach (var c in Engine.Live)
            if (c is Collider col && !col.destroyed && col.enabled && (triggers || !col.isTrigger) && (layerMask & 1 << col.go.layer) != 0 && col.go.activeInHierarchy)
                list.Add(col);
        return list;
    }

    private static List<RaycastHit> Cast(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var hits = new List<RaycastHit>();
        foreach (var c in Candidates(layerMask, q))
        {
            if (radius <= 0f) { if (c.Raycast(ray, out var hit, maxDistance)) hits.Add(hit); continue; }
            var b = c.bounds;
            b.Expand(radius * 2f);
            if (b.Contains(ray.origin)) hits.Add(new RaycastHit { c = c, point = c.bounds.ClosestPoint(ray.origin), normal = -ray.direction });
            else if (b.Cast(ray, out float d, out Vector3 n) && d <= maxDistance)
                hits.Add(new RaycastHit { c = c, point = ray.GetPoint(d) - n * radius, normal = n, distance = d });
        }
        return hits;
    }

    private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
    {
        hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
        return hits.Count > 0;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = UseGlobal)
        => Cast(new Ray(origin, direction), 0f, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = UseGlobal)
        => Nearest(Cast(new Ray(origin, direction), 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = UseGlobal)
        => Nearest(Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = UseGlobal)
        => Cast(new Ray(origin, direction), 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = UseGlobal)
        => Cast(new Ray(origin, direction), radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = UseGlobal)
        => Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
    public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = UseGlobal)
        => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = UseGlobal)
    {
        if (orientation.w == 0 && orientation.x == 0 && orientation.y == 0 && orientation.z == 0) orientation = Quaternion.identity;
        Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        // The query box is widened to the axis-aligned box around the rotated one, so a turned box
        // matches more colliders than in Unity, which tests the oriented box.
        var box = new Bounds(center, 2f * (Abs(orientation * new Vector3(halfExtents.x, 0, 0)) + Abs(orientation * new Vector3(0, halfExtents.y, 0)) + Abs(orientation * new Vector3(0, 0, halfExtents.z))));
        return Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray();
    }
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = UseGlobal)
        => Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = UseGlobal)
    {
        // The capsule is sampled as spheres at no more than 257 points along its segment rather
        // than tested exactly as in Unity.
        int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(point0, point1) / Math.Max(radius * 0.25f, 0.01f)), 1, 256);
        return Candidates(layerMask, queryTriggerInteraction).Where(c =>
        {
            var b = c.bounds;
            for (int i = 0; i <= steps; i++) if (b.SqrDistance(Vector3.Lerp(point0, point1, i / (float)steps)) <= radius * radius) return true;
            return false;
        }).ToArray();
    }
    private static int Fill(Collider[] found, Collider[] results)
    {
        int n = Math.Min(found.Length, results.Length);
        Array.Copy(found, results, n);
        return n;
    }

    private static (int, int) Pair(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (ignore) Ignored.Add(Pair(collider1, collider2)); else Ignored.Remove(Pair(collider1, collider2));
    }
    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => Ignored.Contains(Pair(collider1, collider2));
}

public partial class Rigidbody : Component
{
    public float mass = 1f, linearDamping, angularDamping = 0.05f, maxAngularVelocity = 7f;
    public Vector3 linearVelocity, angularVelocity, centerOfMass;
    public bool isKinematic, useGravity = true;
    public RigidbodyConstraints constraints;
    [NonSerialized] private bool sleeping;

    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public void Sleep() { sleeping = true; linearVelocity = angularVelocity = Vector3.zero; }

    private Vector3 Change(Vector3 f, ForceMode mode) => mode == ForceMode.Force ? f * (Time.fixedDeltaTime / mass)
        : mode == ForceMode.Acceleration ? f * Time.fixedDeltaTime : mode == ForceMode.Impulse ? f / mass : f;
    /// <summary>
    /// Torque is divided by mass, not by the inertia tensor that Unity uses.
    /// </summary>
    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) { angularVelocity += Change(torque, mode); sleeping = false; } }

    internal void Integrate(float dt)
    {
        // useGravity and centerOfMass are never read, so no gravity is added to the velocity,
        // unlike Unity, which applies gravity each step to bodies that use it.
        if (isKinematic || sleeping) return;
        for (int i = 0; i < 3; i++)
        {
            if (((int)constraints & 2 << i) != 0) linearVelocity[i] = 0;
            if (((int)constraints & 16 << i) != 0) angularVelocity[i] = 0;
        }
        linearVelocity *= Math.Max(0f, 1f - dt * linearDamping);
        angularVelocity = Vector3.ClampMagnitude(angularVelocity * Math.Max(0f, 1f - dt * angularDamping), maxAngularVelocity);
        transform.position += linearVelocity * dt;
        float w = angularVelocity.magnitude;
        if (w > 0f) transform.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w) * transform.rotation;
    }
}

public partial struct JointMotor { public float targetVelocity, force; public bool freeSpin; }
public partial struct SoftJointLimit { public float limit; }

public partial class Joint : Component
{
    public Rigidbody connectedBody;
    public Vector3 anchor, connectedAnchor, axis = Vector3.right;
    public float breakForce = float.PositiveInfinity;
    public bool autoConfigureConnectedAnchor = true;
}
public partial class HingeJoint : Joint
{
    public JointMotor motor;
    public bool useMotor;
}
public partial class ConfigurableJoint : Joint
{
    public ConfigurableJointMotion xMotion, yMotion, zMotion;
    public SoftJointLimit linearLimit;
}
