// Stand-in for the RCCP vehicle package: the car controller, which drives its body from its inputs each fixed step.
using UnityEngine;

public class RCCP_CarController : MonoBehaviour
{
    const float Push = 9f, Brake = 10f, Handbrake = 6f, MaxSteer = 40f, Wheelbase = 2.5f, TurnRate = 10f;
    static readonly RCCP_Inputs None = new RCCP_Inputs();

    public bool engineRunning = true;
    public float maximumSpeed = 220f;
    public float speed, engineRPM;
    public float throttleInput_P, brakeInput_V, handbrakeInput_P, handbrakeInput_V, clutchInput_V, steerInput_P;
    public bool IsGrounded { get; private set; }
    public bool reversingNow => Gearbox.currentGearState.gearState == RCCP_Gearbox.CurrentGearState.GearState.InReverseGear;
    public bool shiftingNow => Gearbox.shiftingNow;
    public int direction => reversingNow ? -1 : 1;

    RCCP_Engine engine;
    RCCP_Gearbox gearbox;
    RCCP_Clutch clutch;
    RCCP_Stability stability;
    RCCP_Input inputs;
    Rigidbody rigid;
    RCCP_Nos nos;
    RCCP_Axle[] axles = new RCCP_Axle[0];
    RCCP_WheelCollider[] wheels = new RCCP_WheelCollider[0];
    float wheelbase = Wheelbase;

    public RCCP_Engine Engine => Part(ref engine);
    public RCCP_Gearbox Gearbox => Part(ref gearbox);
    public RCCP_Clutch Clutch => Part(ref clutch);
    public RCCP_Stability Stability => Part(ref stability);
    public RCCP_Input Inputs => Part(ref inputs);
    public Rigidbody Rigid => Part(ref rigid);

    // A part is found among the car's children; one that is missing is added to the car with its defaults.
    T Part<T>(ref T part) where T : Component
    {
        if (part == null)
        {
            part = GetComponentInChildren<T>(true);
            if (part == null)
            {
                part = gameObject.AddComponent<T>();
            }
        }
        return part;
    }

    void Start()
    {
        _ = Engine; _ = Gearbox; _ = Clutch; _ = Stability; _ = Inputs; _ = Rigid;
        nos = GetComponentInChildren<RCCP_Nos>(true);
        axles = GetComponentsInChildren<RCCP_Axle>(true);
        wheels = GetComponentsInChildren<RCCP_WheelCollider>(true);
        RCCP_Axle front = null, rear = null;
        foreach (var axle in axles)
        {
            foreach (var wheel in new[] { axle.leftWheelCollider, axle.rightWheelCollider })
            {
                if (wheel != null)
                {
                    wheel.connectedAxle = axle;
                }
            }
            if (axle.isSteer && front == null) front = axle;
            if (!axle.isSteer && rear == null) rear = axle;
        }
        if (front != null && rear != null && front.leftWheelCollider != null && rear.leftWheelCollider != null)
        {
            wheelbase = Mathf.Max(0.5f, Vector3.Distance(front.leftWheelCollider.transform.position, rear.leftWheelCollider.transform.position));
        }
        RCCP_Events.Spawned(this);
    }

    /// <summary>
    /// This stub moves the car by pushing its Rigidbody directly, with fixed push, brake and turn
    /// rates; RCCP drives a car through motor and brake torque on its WheelColliders.
    /// </summary>
    void FixedUpdate()
    {
        var body = Rigid;
        var box = Gearbox;
        var e = Engine;
        var set = Inputs.inputs ?? None;
        var dt = Time.fixedDeltaTime;
        var forward = transform.forward;
        var along = Vector3.Dot(body.linearVelocity, forward);
        speed = along * 3.6f;

        if (Inputs.autoReverse && !box.shiftingNow)
        {
            if (!reversingNow && set.brakeInput >= 0.5f && speed < 1f)
            {
                box.ShiftReverse();
            }
            else if (reversingNow && set.throttleInput >= 0.5f && speed > -1f)
            {
                box.ShiftToGear(0);
            }
        }

        // In reverse gear the brake pedal drives backwards and the throttle pedal brakes.
        var back = reversingNow;
        throttleInput_P = back ? -Mathf.Clamp01(set.brakeInput) : Mathf.Clamp01(set.throttleInput);
        brakeInput_V = Mathf.Clamp01(back ? set.throttleInput : set.brakeInput);
        handbrakeInput_P = handbrakeInput_V = Mathf.Clamp01(set.handbrakeInput);
        steerInput_P = Mathf.Clamp(set.steerInput, -1f, 1f);
        var gas = engineRunning ? Mathf.Abs(throttleInput_P) : 0f;

        // The clutch is in while shifting and at a standstill off the gas, and out once the car rolls past 15 km/h.
        Clutch.Set(box.shiftingNow ? 1f : Mathf.Clamp01(1f - gas - Mathf.Abs(speed) / 15f));
        clutchInput_V = Clutch.clutchInput;

        // Road revs reach the limit in top gear at the top speed; a lower gear turns the engine faster.
        var ratios = box.gearRatios;
        var ratio = ratios[Mathf.Clamp(box.currentGear, 0, ratios.Length - 1)];
        var road = Mathf.Abs(speed) / Mathf.Max(1f, maximumSpeed) * ratio / ratios[ratios.Length - 1] * e.maxEngineRPM;
        var free = e.minEngineRPM + gas * (e.maxEngineRPM - e.minEngineRPM);
        e.engineRPM = engineRunning ? Mathf.Clamp(Mathf.Lerp(road, free, clutchInput_V), e.minEngineRPM, e.maxEngineRPM) : 0f;
        engineRPM = e.engineRPM;

        if (box.transmissionType == RCCP_Gearbox.TransmissionType.Automatic && !box.shiftingNow && !back)
        {
            if (engineRPM >= box.shiftUpRPM && box.currentGear < ratios.Length - 1)
            {
                box.ShiftUp();
            }
            else if (engineRPM <= box.shiftDownRPM && box.currentGear > 0)
            {
                box.ShiftToGear(box.currentGear - 1);
            }
        }

        var angle = steerInput_P * MaxSteer * Inputs.steeringCurve.Evaluate(Mathf.Abs(speed));
        var brakes = 0f;
        foreach (var axle in axles)
        {
            brakes += axle.brakeMultiplier / axles.Length;
            if (axle.isSteer)
            {
                axle.steerAngle = angle;
                foreach (var wheel in new[] { axle.leftWheelCollider, axle.rightWheelCollider })
                {
                    if (wheel != null && wheel.WheelCollider != null)
                    {
                        wheel.WheelCollider.steerAngle = angle;
                    }
                }
            }
        }
        if (axles.Length == 0)
        {
            brakes = 1f;
        }

        var grip = 0f;
        var grounded = 0;
        foreach (var wheel in wheels)
        {
            wheel.Step(along);
            if (wheel.isGrounded)
            {
                grounded++;
                grip += Mathf.Clamp01(wheel.WheelCollider.sidewaysFriction.stiffness);
            }
        }
        IsGrounded = grounded > 0;
        if (!IsGrounded)
        {
            return;
        }

        var boost = nos != null && set.nosInput >= 0.5f && nos.timer > 0f;
        if (boost)
        {
            nos.timer -= dt;
        }
        // The handbrake holds the driven wheels, so its share of the drive does not reach the road.
        var push = road < e.maxEngineRPM ? Push * gas * (1f - clutchInput_V) * (1f - handbrakeInput_V) * ratio / ratios[0] * (boost ? 1.5f : 1f) : 0f;
        body.AddForce(forward * (back ? -push : push), ForceMode.Acceleration);
        var stop = (Brake * brakeInput_V * brakes + Handbrake * handbrakeInput_V) * dt;
        body.AddForce(-forward * Mathf.Clamp(along, -stop, stop), ForceMode.VelocityChange);

        // The wheels' sideways grip, as the friction curves came back, holds the travel to the body's line and turns
        // the body with the steering, both within the grip's share of gravity.
        var most = grip / grounded * Physics.gravity.magnitude;
        var right = transform.right;
        var up = transform.up;
        var slip = Vector3.Dot(body.linearVelocity, right);
        body.AddForce(-right * Mathf.Clamp(slip, -most * dt, most * dt), ForceMode.VelocityChange);
        var bound = most / Mathf.Max(1f, Mathf.Abs(along));
        var yaw = Mathf.Clamp(along * Mathf.Tan(angle * Mathf.Deg2Rad) / wheelbase, -bound, bound);
        body.AddTorque(up * ((yaw - Vector3.Dot(body.angularVelocity, up)) * Mathf.Clamp01(TurnRate * dt)), ForceMode.VelocityChange);
    }
}
