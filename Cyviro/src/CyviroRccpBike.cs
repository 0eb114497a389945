using UnityEngine;

/// <summary>
/// Drives a drawn bike from the hidden <c>RCCP_WheelCollider</c>s RCCP rides on: the frame leans into
/// the turn, the bars follow the front wheel's steering and the drawn wheels spin at the hidden
/// wheels' rate. The hidden wheels' own models are not drawn.
///
/// <para>On the physics step it also pulls the body back toward upright once it leans past the
/// camber the ground allows, and takes back part of its roll rate.</para>
/// </summary>
[DefaultExecutionOrder(130)]
public sealed class CyviroRccpBike : MonoBehaviour
{
    [Tooltip("What leans: the frame, which carries the fork and the rear wheel; its pivot is where the " +
             "tyres meet the road.")]
    public Transform Frame;

    [Tooltip("The fork and bars, turning about their own up (the head's rake).")]
    public Transform Steering;

    public Transform FrontWheel;
    public Transform RearWheel;

    [Tooltip("How far the bars turn, as a share of the hidden front wheels' steering.")]
    public float SteerShare = 0.7f;

    [Tooltip("The hidden wheels RCCP drives on whose spin and steering the drawn ones take, front and " +
             "rear; their renderers are not drawn.")]
    public RCCP_WheelCollider Front;

    [Tooltip("The hidden wheels RCCP drives on whose spin and steering the drawn ones take, front and " +
             "rear; their renderers are not drawn.")]
    public RCCP_WheelCollider Rear;

    /// <summary>The most the frame rolls, degrees.</summary>
    public const float MostLean = 40f;

    /// <summary>How quickly it leans on to the turn, per second.</summary>
    private const float LeanEase = 7f;

    /// <summary>The lean the righting torque leaves alone (rad).</summary>
    private const float Camber = 0.14f;

    /// <summary>The righting torque's pull, per radian of it leaning past its camber.</summary>
    private const float UprightRate = 6f;

    /// <summary>The share of the correction applied each physics step: enough to stop the wobble,
    /// not enough to pin it.</summary>
    private const float UprightGrip = 0.3f;

    /// <summary>How far the frame is rolled into its turn (deg); zero while neither wheel is grounded.</summary>
    public float Lean { get; private set; }

    private Rigidbody body;

    private Quaternion frameRest;
    private Quaternion steeringRest;
    private Quaternion frontRest;
    private Quaternion rearRest;
    private float frontSpin;
    private float rearSpin;

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        if (Frame != null) frameRest = Frame.localRotation;
        if (Steering != null) steeringRest = Steering.localRotation;
        if (FrontWheel != null) frontRest = FrontWheel.localRotation;
        if (RearWheel != null) rearRest = RearWheel.localRotation;
        var models = GetComponentsInChildren<RCCP_WheelCollider>(true);
        foreach (var wheel in models)
        {
            if (wheel.wheelModel == null) continue;
            foreach (var renderer in wheel.wheelModel.GetComponentsInChildren<Renderer>(true))
                renderer.forceRenderingOff = true;
        }
    }

    /// <summary>
    /// Reads the body's roll from how far its right axis tilts, and pushes back on whatever lies past
    /// the camber, less the roll rate it already has, as a change of angular velocity about forward.
    /// </summary>
    private void FixedUpdate()
    {
        if (body == null) return;
        // The roll comes from the right axis's height: upright gives 0, a quarter turn onto a side
        // gives ±π/2; the clamp keeps rounding past ±1 from making Asin return NaN.
        float leaning = Mathf.Asin(Mathf.Clamp(transform.right.y, -1f, 1f));
        // Only the lean beyond the camber counts: at 0.20 rad this is 0.06, and within ±0.14 rad
        // it is zero, so gentle leans are left free.
        float overLean = Mathf.Sign(leaning) * Mathf.Max(Mathf.Abs(leaning) - Camber, 0f);
        float rollRate = Vector3.Dot(body.angularVelocity, transform.forward);
        // As a velocity change the pull ignores mass and inertia: 0.06 rad past camber with no
        // roll rate takes 0.06 × 6 × 0.3 ≈ 0.11 rad/s off the roll each step.
        body.AddTorque(transform.forward *
            ((-overLean * UprightRate - rollRate) * UprightGrip), ForceMode.VelocityChange);
    }

    /// <summary>
    /// Leans the frame by the balance angle of its forward speed and yaw rate against gravity, eased in
    /// over time, and turns the bars and spins the drawn wheels from the hidden wheels.
    /// </summary>
    private void LateUpdate()
    {
        float delta = Time.deltaTime;
        if (body != null && Frame != null)
        {
            float travel = Vector3.Dot(body.linearVelocity, transform.forward);
            // The angular velocity about the body's up axis is the yaw rate that sets the balance
            // lean.
            float yaw = Vector3.Dot(body.angularVelocity, transform.up);
            bool onGround = (Front != null && Front.isGrounded) || (Rear != null && Rear.isGrounded);
            float gravity = Physics.gravity.magnitude;
            // The balance angle is atan(v·ω / g): at 15 m/s and 0.5 rad/s, atan(7.5 / 9.81) ≈ 37°,
            // inside the 40° clamp.
            float inclination = onGround ? Mathf.Clamp(Mathf.Atan2(travel * yaw, gravity) * Mathf.Rad2Deg,
                -MostLean, MostLean) : 0f;
            // Frame-rate independent easing: at 60 fps each frame closes about 11% of the gap, and
            // a second closes all but e⁻⁷ of it.
            Lean = Mathf.Lerp(Lean, inclination, 1f - Mathf.Exp(-LeanEase * delta));
            // The lean is applied before the rest rotation, so the frame rolls about its parent's
            // forward axis rather than its own.
            Frame.localRotation = Quaternion.AngleAxis(-Lean, Vector3.forward) * frameRest;
        }

        if (Front != null && Front.WheelCollider != null)
        {
            if (Steering != null)
                Steering.localRotation = steeringRest *
                    Quaternion.AngleAxis(Front.WheelCollider.steerAngle * SteerShare, Vector3.up);
            // Spin is kept even when the drawn wheel is missing, so assigning it later picks up a
            // current angle.
            frontSpin = Spun(frontSpin, Front.WheelCollider.rpm, delta);
            if (FrontWheel != null) FrontWheel.localRotation = frontRest * Quaternion.Euler(frontSpin, 0, 0);
        }

        if (Rear != null && Rear.WheelCollider != null)
        {
            rearSpin = Spun(rearSpin, Rear.WheelCollider.rpm, delta);
            if (RearWheel != null) RearWheel.localRotation = rearRest * Quaternion.Euler(rearSpin, 0, 0);
        }
    }

    /// <summary>A roll angle advanced at the wheel's own rate, kept within a turn.</summary>
    private static float Spun(float angle, float rpm, float dt) =>
        Mathf.Repeat(angle + rpm * 360f / 60f * dt, 360f);
}
