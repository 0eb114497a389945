// Stand-in for the Unity engine: bodies, colliders and wheels as data, with plain motion (no contacts, no tyres).
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>The enabled colliders on the mask's layers whose object's position lies inside the sphere.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Only each collider's object position is tested against the sphere, not the
            // collider's shape, so a large collider whose shape reaches into the sphere is missed
            // when its pivot lies outside.
            var n = 0;
            foreach (var c in Host.InScene<Collider>(true))
            {
                if (n == results.Length) break;
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if ((c.transform.position - position).sqrMagnitude <= radius * radius) results[n++] = c;
            }
            return n;
        }

        /// <summary>One fixed step: each free body falls, moves by its velocity and turns about its centre of mass.</summary>
        internal static void Simulate(float dt)
        {
            // There is no damping here; Unity applies angular damping by default, so spins keep
            // their speed forever in this stub.
            foreach (var body in Host.InScene<Rigidbody>(false))
            {
                if (body.isKinematic) continue;
                if (body.useGravity) body.linearVelocity += gravity * dt;
                var t = body.transform;
                var centre = body.worldCenterOfMass;
                var w = body.angularVelocity;
                var spin = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w);
                t.SetPositionAndRotation(centre + body.linearVelocity * dt + spin * (t.position - centre), spin * t.rotation);
            }
        }
    }

    /// <summary>A body whose pose is its transform's; forces change its velocities at once, by their mode.</summary>
    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 centerOfMass { get; set; }
        /// <summary>
        /// Both the centre of mass and the tensor keep whatever value they were given. Unity
        /// computes them from the attached colliders and the mass unless they are set explicitly.
        /// </summary>
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            linearVelocity += Change(force / (mode == ForceMode.Force || mode == ForceMode.Impulse ? mass : 1f), mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            if (mode == ForceMode.Force || mode == ForceMode.Impulse)
            {
                var local = Quaternion.Inverse(rotation) * torque;
                var i = inertiaTensor;
                torque = rotation * new Vector3(local.x / i.x, local.y / i.y, local.z / i.z);
            }
            angularVelocity += Change(torque, mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        static Vector3 Change(Vector3 v, ForceMode mode) =>
            mode == ForceMode.Force || mode == ForceMode.Acceleration ? v * Time.fixedDeltaTime : v;
    }

    public sealed class PhysicsMaterial : Object
    {
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public bool hasModifiableContacts { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    [System.Flags]
    public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = (MeshColliderCookingOptions)30;
    }

    public struct WheelFrictionCurve
    {
        public float extremumSlip, extremumValue, asymptoteSlip, asymptoteValue, stiffness;
    }

    public struct WheelHit
    {
        public Vector3 point, normal;
    }

    /// <summary>A wheel's data; whoever grounds it sets <see cref="isGrounded"/>.</summary>
    public sealed class WheelCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Unity's rpm is read-only and comes from the wheel's simulation; here it stays at
        /// whatever value was last set.
        /// </summary>
        public float rpm { get; set; }
        public float steerAngle { get; set; }
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }
        public bool isGrounded { get; set; }

        public WheelFrictionCurve forwardFriction { get; set; } = new WheelFrictionCurve
            { extremumSlip = 0.4f, extremumValue = 1f, asymptoteSlip = 0.8f, asymptoteValue = 0.5f, stiffness = 1f };
        public WheelFrictionCurve sidewaysFriction { get; set; } = new WheelFrictionCurve
            { extremumSlip = 0.2f, extremumValue = 1f, asymptoteSlip = 0.5f, asymptoteValue = 0.75f, stiffness = 1f };

        /// <summary>On the ground: the point under the wheel, the world's up as its normal.</summary>
        public bool GetGroundHit(out WheelHit hit)
        {
            hit = isGrounded ? new WheelHit { point = transform.position - Vector3.up * radius, normal = Vector3.up } : default;
            return isGrounded;
        }
    }

    /// <summary>What the physics engine hands OnCollisionEnter and OnCollisionStay: what was hit.</summary>
    public class Collision
    {
        public Collider collider { get; set; }
        public Rigidbody rigidbody { get; set; }
        public GameObject gameObject => collider is not null ? collider.gameObject : rigidbody?.gameObject;
    }
}
