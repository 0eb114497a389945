// Stand-in for the RCCP vehicle package: axles and the wheels riding on their WheelColliders.
using UnityEngine;

public class RCCP_Axle : MonoBehaviour
{
    public RCCP_WheelCollider leftWheelCollider, rightWheelCollider;
    public bool isSteer;
    public float brakeMultiplier = 1f;
    public float steerAngle;
    public bool isGrounded => leftWheelCollider != null && leftWheelCollider.isGrounded || rightWheelCollider != null && rightWheelCollider.isGrounded;
}

public class RCCP_WheelCollider : MonoBehaviour
{
    public delegate void FrictionModifier(RCCP_WheelCollider wheel, ref WheelFrictionCurve forwardFriction, ref WheelFrictionCurve sidewaysFriction);

    public event FrictionModifier frictionModifier;
    public Transform wheelModel;
    public RCCP_Axle connectedAxle;
    WheelCollider wheelCollider;
    WheelFrictionCurve forward, sideways;
    bool kept;

    public WheelCollider WheelCollider => wheelCollider != null ? wheelCollider : wheelCollider = GetComponent<WheelCollider>();
    public bool isGrounded => WheelCollider != null && WheelCollider.isGrounded;

    public WheelHit wheelHit
    {
        get
        {
            var hit = new WheelHit();
            if (WheelCollider != null)
            {
                WheelCollider.GetGroundHit(out hit);
            }
            return hit;
        }
    }

    // Spins the wheel with the car's speed (m/s) and hands copies of its own friction curves to the modifiers.
    internal void Step(float along)
    {
        var collider = WheelCollider;
        if (collider == null)
        {
            return;
        }
        if (!kept)
        {
            forward = collider.forwardFriction;
            sideways = collider.sidewaysFriction;
            kept = true;
        }
        // In Unity a WheelCollider's rpm can only be read and comes from the physics; this stub
        // sets it from the car's speed and the wheel's radius.
        collider.rpm = along / (2f * Mathf.PI * Mathf.Max(0.01f, collider.radius)) * 60f;
        var f = forward;
        var s = sideways;
        frictionModifier?.Invoke(this, ref f, ref s);
        collider.forwardFriction = f;
        collider.sidewaysFriction = s;
    }
}
