using System.Collections.Generic;
using UnityEngine;
using Cyviro;

/// <summary>
/// Poses the drawn bodywork of the vehicle as one: it leans, noses and rises with the weight transfer
/// and the styling's stance, about the wheels' contact points.
///
/// It takes the parts under the drawn root the wheel models sit in, except those holding a wheel
/// model, plus the parts <c>CyviroRccpLamps</c> keeps on the body. Their colliders are moved onto
/// still copies under the car, so moving a part carries no collider with it.
/// </summary>
[DefaultExecutionOrder(120)]
public sealed class CyviroRccpBodyLean : MonoBehaviour
{
    private RCCP_CarController controller;
    private Rigidbody body;
    private readonly WeightTransfer weight = new WeightTransfer();
    private readonly List<(Transform part, Vector3 at, Quaternion aim)> parts =
        new List<(Transform part, Vector3 at, Quaternion aim)>();
    private Vector3 pivot;
    private VehicleStyling styling;

    private void Start()
    {
        controller = GetComponent<RCCP_CarController>();
        body = GetComponent<Rigidbody>();
        var wheels = GetComponentsInChildren<RCCP_WheelCollider>(true);
        var models = new List<Transform>();
        var contact = Vector3.zero;
        foreach (var wheel in wheels)
        {
            if (wheel.wheelModel != null) models.Add(wheel.wheelModel);
            // Every wheel, with or without a model, counts in the mean contact point.
            contact += transform.InverseTransformPoint(wheel.transform.position) / wheels.Length;
        }
        // The drawn root is taken from the first wheel model only; wheel models under another root
        // are not searched.
        var drawn = models.Count > 0 ? TopBelowCar(models[0]) : null;
        // Without a drawn root or a body no part is gathered, so the physics and late steps do
        // nothing.
        if (drawn == null || body == null) return;

        // The parts turn about the wheels' mean position, on the car's centre line.
        pivot = new Vector3(0f, contact.y, contact.z);
        // Only direct children of the drawn root are posed; their children follow as part of them.
        foreach (Transform part in drawn)
        {
            if (models.Exists(model => model.IsChildOf(part))) continue; // a part that holds a wheel model
            // Colliders are moved before the pose is stored; a moving collider on a part would
            // fight the physics body it belongs to.
            foreach (var collider in part.GetComponentsInChildren<Collider>(true)) KeepStill(collider);
            // Position and rotation are stored relative to the car so they can be reapplied after
            // the car moves.
            parts.Add((part, transform.InverseTransformPoint(part.position),
                Quaternion.Inverse(transform.rotation) * part.rotation));
        }

        // The parts the lamps component keeps on the body follow as well.
        var lamps = GetComponent<CyviroRccpLamps>();
        // Lamp parts keep their own colliders and may also be direct children already listed
        // above.
        if (lamps != null)
            foreach (var part in lamps.OnBody)
                parts.Add((part, transform.InverseTransformPoint(part.position),
                    Quaternion.Inverse(transform.rotation) * part.rotation));
    }

    /// <summary>
    /// The ancestor of this transform that sits directly under the car, or null when there is none.
    /// </summary>
    private Transform TopBelowCar(Transform t)
    {
        while (t != null && t.parent != transform) t = t.parent;
        return t;
    }

    /// <summary>
    /// Replaces a collider with a copy of it on a new object under the car, at the same pose and
    /// scale — a <c>MeshCollider</c>, a <c>BoxCollider</c>, a <c>SphereCollider</c> or a
    /// <c>CapsuleCollider</c> — so it stays put while the part moves. Wheel colliders are left alone;
    /// other kinds are not copied and kept where they are.
    /// </summary>
    private void KeepStill(Collider collider)
    {
        // Wheel colliders stay on their object, so a part holding one still carries it as it
        // moves.
        if (collider is WheelCollider) return;
        var still = new GameObject(collider.name + " collider") { layer = collider.gameObject.layer };
        still.transform.SetParent(transform, false);
        still.transform.SetPositionAndRotation(collider.transform.position, collider.transform.rotation);
        // Dividing by the car's scale gives the copy the same world scale under the car: a part
        // scaled 2 under a car scaled 2 gets a local scale of 1.
        still.transform.localScale = Vector3.Scale(collider.transform.lossyScale,
            new Vector3(1f / transform.lossyScale.x, 1f / transform.lossyScale.y, 1f / transform.lossyScale.z));
        Collider kept;
        switch (collider)
        {
            case MeshCollider mesh:
                var m = still.AddComponent<MeshCollider>();
                m.cookingOptions = mesh.cookingOptions;
                m.convex = mesh.convex;
                m.sharedMesh = mesh.sharedMesh;
                kept = m;
                break;
            case BoxCollider box:
                var b = still.AddComponent<BoxCollider>();
                b.center = box.center;
                b.size = box.size;
                kept = b;
                break;
            case SphereCollider sphere:
                var s = still.AddComponent<SphereCollider>();
                s.center = sphere.center;
                s.radius = sphere.radius;
                kept = s;
                break;
            case CapsuleCollider capsule:
                var c = still.AddComponent<CapsuleCollider>();
                c.center = capsule.center;
                c.radius = capsule.radius;
                c.height = capsule.height;
                c.direction = capsule.direction;
                kept = c;
                break;
            default:
                // Other collider kinds get no copy, and the original is kept on the part.
                Object.Destroy(still);
                return;
        }
        kept.sharedMaterial = collider.sharedMaterial;
        kept.isTrigger = collider.isTrigger;
        kept.enabled = collider.enabled;
        // Destroy takes effect at the end of the frame, so the original and its copy both exist
        // until then.
        Object.Destroy(collider);
    }

    /// <summary>
    /// Steps the weight transfer on the physics step, treating the car as grounded when there is no
    /// controller.
    /// </summary>
    private void FixedUpdate()
    {
        if (parts.Count > 0)
            weight.Step(body, controller == null || controller.IsGrounded, Time.fixedDeltaTime);
    }

    /// <summary>
    /// Places every part about the pivot by the weight transfer's pitch and roll, raised by its heave
    /// and the styling's stance, relative to the car's current pose.
    /// </summary>
    private void LateUpdate()
    {
        if (parts.Count == 0) return;
        // The x component pitches the nose with its sign reversed, and y rolls about forward.
        var aim = Quaternion.Euler(-weight.Lean.x, 0f, weight.Lean.y);
        // Styling is looked up lazily here, since it may be added after Start.
        if (styling == null) styling = GetComponent<VehicleStyling>();
        var rise = Vector3.up * (weight.Heave + (styling != null ? styling.Stance : 0f));
        foreach (var (part, at, pose) in parts)
            if (part != null)
                part.SetPositionAndRotation(
                    transform.TransformPoint(pivot + rise + aim * (at - pivot)),
                    transform.rotation * aim * pose);
    }
}
