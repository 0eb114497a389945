/*
 * Turns an RCCP car into one driven by a VehicleMotor's commands and adds handling the car
 * controller does not do itself. Feed translates the motor's throttle, steering, handbrake and
 * boost into RCCP input values and decides on burnouts, launch charge and drive direction.
 * FixedUpdate then chooses gears, adds launch and low-speed pushes, engages the clutch, caps
 * speed, rights a tipping car, damps yaw beyond what the steering asks for, and loosens a stopped
 * car's wheels. Start must run first, since it collects the car's parts and installs the input
 * override and friction hook that the rest relies on. Burnout state is entered and left through
 * Burn, which saves RCCP settings on entry and puts them back on exit.
 */
using System;
using Cyviro;
using Cyviro.Core;
using UnityEngine;

/// <summary>
/// Order 100 runs this component's callbacks after scripts left at the default order of 0.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class CyviroRccpDriver : MonoBehaviour, IManualGears
{
    /// <summary>
    /// Automatic shift points, on the normalized scale built in Shift, where 1 means top speed in
    /// top gear.
    /// </summary>
    const float UpAt = 0.9f, DownAt = 0.4f, LandAt = 0.7f, UpRoad = 0.45f;
    /// <summary>
    /// Shared buffer for CarComing; colliders past the 32nd in range are not seen.
    /// </summary>
    readonly Collider[] around = new Collider[32];

    const float ShiftTime = 0.05f, ShiftGap = 0.35f;

    const float HeldBelow = 1f;
    /// <summary>
    /// Radius in metres, closing speed in m/s, the token motor torque Loosen sets, and the largest
    /// tipping spin in rad/s a contact may add.
    /// </summary>
    const float ComingWithin = 9f, ComingAt = 1f, Asked = 0.001f, MostTip = 4f;
    const float SpinGrip = 0.2f;
    const float LeanFrom = 25f, LeanTo = 80f, LeanPush = 90f, TipDamping = 8f;
    const float TurnAroundBelow = 3f, Pressed = 0.5f;
    /// <summary>
    /// 4.166667 m/s is 15 km/h and 11.111112 m/s is 40 km/h: a burnout starts only below the first
    /// and, once on, lasts up to the second.
    /// </summary>
    const float BurnFrom = 4.166667f, BurnTo = 11.111112f, ClutchIn = 0.1f;
    const float DonutRate = 120f, DonutEase = 6f, RearSlideGrip = 0.15f, DonutKick = 0.35f;
    const float Assist = 6f, AssistTo = 30f, ChargeFor = 1.2f, LaunchPush = 9f, LaunchFor = 1.4f, PushRise = 0.25f, RestBelow = 1.5f;
    const float TopEase = 3.5f, TopPast = 1f, BrakeSteerEase = 0.6f;
    /// <summary>
    /// These bounds are 60 and 150 km/h for steering smoothing; the hold bounds below are 70 and
    /// 110 km/h.
    /// </summary>
    const float SteerFrom = 16.666668f, SteerBy = 41.666668f, SteerRise = 0.22f, SteerBack = 0.5f;
    const float HoldFrom = 19.444445f, HoldBy = 30.555557f, HoldPull = 20f, HoldGain = 6f, HoldAfter = 0.8f;

    /// <summary>
    /// Pairs of km/h and a least steering value for the slide curve, read by SlideShare in rising
    /// km/h order.
    /// </summary>
    static readonly (float, float)[] SlideShares = { (120f, 0.437f), (160f, 0.365f), (200f, 0.302f), (250f, 0.248f) };

    /// <summary>
    /// When set, the gearbox runs in manual mode and Shift makes no gear choice of its own.
    /// </summary>
    bool byHand;

    bool IManualGears.Manual { get => byHand; set => byHand = value; }

    /// <summary>
    /// Engine speed as a 0 to 1 share of its maximum; 0 when the engine is missing or its maximum
    /// is not positive.
    /// </summary>
    float IManualGears.Revs =>
        controller != null && controller.Engine != null && controller.Engine.maxEngineRPM > 0f
            ? Mathf.Clamp01(controller.Engine.engineRPM / controller.Engine.maxEngineRPM)
            : 0f;

    /// <summary>
    /// One-based gear number for display; reports 1 when there is no gearbox.
    /// </summary>
    int IManualGears.Gear =>
        controller == null || controller.Gearbox == null ? 1 : controller.Gearbox.currentGear + 1;

    int IManualGears.Gears =>
        controller == null || controller.Gearbox == null ? 1 : controller.Gearbox.gearRatios.Length;

    bool IManualGears.Shifting =>
        controller != null && controller.Gearbox != null && controller.Gearbox.shiftingNow;

    void IManualGears.ShiftUp()
    {
        if (controller != null && controller.Gearbox != null)
        {
            controller.Gearbox.ShiftUp();
        }
    }

    /// <summary>
    /// Starts at ShiftGap so the first automatic shift is not held back.
    /// </summary>
    float sinceShift = ShiftGap;

    void Shift()
    {
        var box = controller != null ? controller.Gearbox : null;
        var engine = controller != null ? controller.Engine : null;
        if (box == null || engine == null || box.gearRatios == null || box.gearRatios.Length == 0)
        {
            return;
        }

        // Reapplied every step: putting the gearbox's own shift points out of reach leaves gear
        // choice to the code below.
        box.transmissionType = byHand ? RCCP_Gearbox.TransmissionType.Manual : RCCP_Gearbox.TransmissionType.Automatic;
        box.shiftUpRPM = 2f * engine.maxEngineRPM;
        box.shiftDownRPM = 0f;
        box.shiftingTime = ShiftTime;

        // A shift in progress resets the timer, so the gap is counted from the end of the last
        // shift.
        sinceShift += Time.fixedDeltaTime;
        if (box.shiftingNow)
        {
            sinceShift = 0f;
        }
        var ratios = box.gearRatios;
        var current = box.currentGear;
        var topKmh = controller.maximumSpeed;

        var grounded = rearAxle != null ? rearAxle.isGrounded : controller.IsGrounded;
        if (byHand || holding || Burning || !grounded || sinceShift < ShiftGap || controller.reversingNow || topKmh <= 0f || current < 0 || current >= ratios.Length
            || box.currentGearState.gearState != RCCP_Gearbox.CurrentGearState.GearState.InForwardGear)
        {
            return;
        }

        // Ground speed in km/h over top speed times the top ratio: with top 200 km/h, ratios 3, 2,
        // 1.4, 1 and 100 km/h, road is 0.5 and Revs gives 1.5, 1.0, 0.7 and 0.5.
        var road = Vector3.ProjectOnPlane(motor.Body.linearVelocity, Vector3.up).magnitude * 3.6f / (topKmh * ratios[ratios.Length - 1]);
        float Revs(int gear) => road * ratios[gear];

        var target = current;
        // Up one gear only when the engine is near its limit, the clutch is mostly engaged and the
        // next gear would still turn the engine fast enough.
        if (current < ratios.Length - 1 && controller.engineRPM >= UpAt * engine.maxEngineRPM && controller.clutchInput_V < 0.3f && Revs(current + 1) >= UpRoad)
        {
            target = current + 1;
        }
        else if (current > 0 && Revs(current) < DownAt)
        {
            // Can drop several gears in one step: in top gear at 60 km/h with the ratios above,
            // Revs is 0.3, then 0.42 and 0.6 pass the 0.7 test while 0.9 does not, landing on the
            // second gear.
            while (target > 0 && Revs(target - 1) <= LandAt)
            {
                target--;
            }
        }
        if (target == current)
        {
            return;
        }

        box.ShiftToGear(target);
        sinceShift = 0f;
    }

    public float LaunchCharge => charge;

    public bool Burning { get; private set; }

    /// <summary>
    /// Puts the car and all its children, inactive ones too, on CarLayer, except parts with an RCCP
    /// wheel collider, which go to RCCP's wheel layer when that layer name exists.
    /// </summary>
    public static void OnCyviroLayers(RCCP_CarController car)
    {
        var wheels = RCCP_Settings.Instance.RCCPWheelColliderLayer;
        var wheelsLayer = LayerMask.NameToLayer(wheels);
        foreach (var transform in car.GetComponentsInChildren<Transform>(true))
        {
            transform.gameObject.layer = transform.GetComponent<RCCP_WheelCollider>() != null && wheelsLayer >= 0 ? wheelsLayer : CarLayer;
        }
    }

    /// <summary>
    /// CarComing only searches this layer, so other cars must have been placed on it by
    /// OnCyviroLayers.
    /// </summary>
    const int CarLayer = 6;

    RCCP_Input input;
    RCCP_CarController controller;
    RCCP_Nos nos;
    VehicleMotor motor;
    VehicleActor actor;
    RCCP_Axle frontAxle;
    RCCP_Axle rearAxle;

    readonly RCCP_Inputs inputs = new RCCP_Inputs();
    RCCP_WheelCollider[] wheels = Array.Empty<RCCP_WheelCollider>();
    WheelCollider[] contacts = Array.Empty<WheelCollider>();
    RCCP_Axle[] axles = Array.Empty<RCCP_Axle>();
    float[] brakeShares = Array.Empty<float>();
    bool abs, esp, tcs;
    bool launchControl;
    float launchMaxSpeed, launchMinThrottle;

    void Start()
    {
        input = GetComponentInChildren<RCCP_Input>(true);
        controller = GetComponent<RCCP_CarController>();
        nos = GetComponentInChildren<RCCP_Nos>(true);
        motor = GetComponent<VehicleMotor>();
        actor = GetComponent<VehicleActor>();
        if (input != null)
        {
            // Hands RCCP this driver's own input object, which Feed fills in.
            input.OverrideInputs(inputs);
        }
        gameObject.AddComponent<CyviroRccpInputs>().Driver = this;

        wheels = GetComponentsInChildren<RCCP_WheelCollider>(true);
        foreach (var wheel in wheels)
        {
            // Every wheel's friction passes through GiveWay; OnDestroy removes the handler again.
            wheel.frictionModifier += GiveWay;
        }
        contacts = GetComponentsInChildren<WheelCollider>(true);
        axles = GetComponentsInChildren<RCCP_Axle>(true);
        brakeShares = new float[axles.Length];
        // The first steering axle is taken as the front and the first non-steering axle as the
        // rear.
        frontAxle = Array.Find(axles, a => a != null && a.isSteer);
        rearAxle = Array.Find(axles, a => a != null && !a.isSteer);
    }

    void OnDestroy()
    {
        foreach (var wheel in wheels)
        {
            if (wheel != null)
            {
                wheel.frictionModifier -= GiveWay;
            }
        }
    }

    /// <summary>
    /// Multiplier on sideways wheel stiffness applied in GiveWay.
    /// </summary>
    public float Grip = 1f;
    /// <summary>
    /// Top speed in m/s replacing the tuning's when above 0; see MostSpeed.
    /// </summary>
    public float TopSpeed;
    bool charging;
    Vector3 lastPosition;
    bool holding;
    float charge, launching, launchShare, uptake;
    Vector3 spinBefore;
    bool flattens;

    /// <summary>
    /// Sideways stiffness is multiplied down in stages: Grip, 0.15 on rear wheels in a burnout,
    /// then one minus Slide and 0.2 in a spin-out; Grip 1, Slide 0.5 and a spin-out leave 0.1 of
    /// it.
    /// </summary>
    void GiveWay(RCCP_WheelCollider wheel, ref WheelFrictionCurve forward, ref WheelFrictionCurve sideways)
    {
        sideways.stiffness *= Grip;
        if (Burning && wheel.connectedAxle != null && !wheel.connectedAxle.isSteer)
        {
            sideways.stiffness *= RearSlideGrip;
        }
        if (motor == null)
        {
            return;
        }
        sideways.stiffness *= (1f - Mathf.Clamp01(motor.Slide)) * (motor.SpinOut ? SpinGrip : 1f);
    }

    void Loosen(Rigidbody body, float pace)
    {
        // Loosen runs last in FixedUpdate, so this is the spin just before the physics step whose
        // contacts HoldTip then measures against.
        spinBefore = body.angularVelocity;
        if (!flattens)
        {
            // Done once, guarded by flattens: the car body's solid colliders are marked for
            // contact modification.
            foreach (var collider in GetComponentsInChildren<Collider>(true))
            {
                if (collider is not WheelCollider && !collider.isTrigger)
                {
                    collider.hasModifiableContacts = true;
                }
            }
        }
        flattens = true;

        // Acts only near standstill, at 1 m/s or less, and only while sliding or with another car
        // closing in; brakes are cleared and idle wheels get a token torque so the car is not held
        // against the push.
        if (pace > HeldBelow || motor.Slide <= 0f && !CarComing(body))
        {
            return;
        }
        foreach (var contact in contacts)
        {
            if (contact.enabled)
            {
                if (contact.motorTorque == 0f)
                {
                    contact.motorTorque = Asked;
                }
                contact.brakeTorque = 0f;
            }
        }
    }

    bool CarComing(Rigidbody body)
    {
        var found = Physics.OverlapSphereNonAlloc(body.position, ComingWithin, around, 1 << CarLayer, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < found; i++)
        {
            var other = around[i].attachedRigidbody;
            if (other == null || other == body)
            {
                continue;
            }
            // Direction from the other car to this one; a positive relative speed along it above 1
            // m/s means the gap is closing.
            var away = (body.position - other.position).normalized;
            if (Vector3.Dot(other.linearVelocity - body.linearVelocity, away) > ComingAt)
            {
                return true;
            }
        }
        return false;
    }

    void OnCollisionEnter(Collision collision)
    {
        HoldTip(collision);
    }

    void OnCollisionStay(Collision collision)
    {
        HoldTip(collision);
    }

    /// <summary>
    /// Only contacts with rigidbodies count: the tipping part of the spin they add, about axes
    /// other than the car's up, is cut back to 4 rad/s, so a change of 6 rad/s is reduced to 4.
    /// </summary>
    void HoldTip(Collision collision)
    {
        if (collision.rigidbody == null || motor == null)
        {
            return;
        }
        var body = motor.Body;
        var spun = Vector3.ProjectOnPlane(body.angularVelocity - spinBefore, body.rotation * Vector3.up);
        if (spun.sqrMagnitude > MostTip * MostTip)
        {
            body.angularVelocity -= spun - spun.normalized * MostTip;
        }
    }

    void Charge(bool held, float line, bool braking, float gas, float pace)
    {
        var was = charging;
        // Charging continues while in a slow burnout or while the countdown throttle value is at
        // least half.
        charging = Burning && pace < BurnFrom || line >= Pressed;
        if (charging)
        {
            // Fills from 0 to 1 over 1.2 seconds of calls.
            charge = Mathf.Min(1f, charge + Time.deltaTime / ChargeFor);
            return;
        }
        // The launch fires on the call where charging stops, only if the driver is free, off the
        // brake, on the gas and held more than a tenth of a charge.
        if (was && !held && !braking && gas >= Pressed && charge > 0.1f)
        {
            launchShare = charge;
            launching = LaunchFor;
        }
        // A burnout faster than BurnFrom keeps its charge for a later launch.
        if (!Burning)
        {
            charge = 0f;
        }
    }

    void Push(Rigidbody body)
    {
        pushed = 0f;
        if (launching > 0f)
        {
            launching -= Time.fixedDeltaTime;
        }
        // A jump of more than 5 m in one step is taken as a reposition and cancels any launch and
        // charge.
        if ((body.position - lastPosition).sqrMagnitude > 5f * 5f)
        {
            launching = charge = 0f;
        }
        lastPosition = body.position;

        if (controller == null || holding || Burning || controller.reversingNow || !controller.IsGrounded || motor.PowerCut || motor.SpinOut)
        {
            if (holding || Burning || controller != null && controller.reversingNow)
            {
                uptake = 0f;
            }
            return;
        }
        var commands = motor.Commands;
        var ahead = Vector3.ProjectOnPlane(body.rotation * Vector3.forward, Vector3.up).normalized;
        var speed = Vector3.Dot(body.linearVelocity, ahead);
        // Launch push fades linearly over its 1.4 s: a full charge with 0.7 s left gives 9 times
        // 0.5, or 4.5 m/s².
        var push = launching > 0f ? LaunchPush * launchShare * launching / LaunchFor : 0f;
        var taking = commands.Throttle > 0f && !commands.Handbrake;
        // Uptake ramps over 0.25 s of throttle; off the throttle it drops to 0 below 1.5 m/s but
        // sits at 1 when moving, so throttle back on at speed gets full assist at once.
        uptake = taking ? Mathf.Min(1f, uptake + Time.fixedDeltaTime / PushRise) : speed < RestBelow ? 0f : 1f;
        if (taking && speed > -0.5f && speed < AssistTo)
        {
            // Assist falls to 0 at 30 m/s: full throttle at 15 m/s with full uptake adds 3 m/s².
            push += Assist * Mathf.Clamp01(commands.Throttle) * (1f - Mathf.Max(0f, speed) / AssistTo) * Mathf.SmoothStep(0f, 1f, uptake);
        }
        var most = MostSpeed(motor.Tuning, motor.Boosting) * motor.SpeedMultiplier;
        if (commands.Throttle > 0f && motor.AccelerationMultiplier > 1f && most > 1f)
        {
            // An acceleration multiplier above 1 adds its extra share of the tuning's
            // acceleration, fading to 0 at the top speed.
            push += motor.Tuning.Acceleration * (motor.AccelerationMultiplier - 1f) * Mathf.Clamp01(commands.Throttle) * Mathf.Clamp01(1f - speed / most);
        }
        pushed = push;
        if (push > 0f)
        {
            body.AddForce(ahead * push, ForceMode.Acceleration);
        }
    }

    void TakeUp(float pace)
    {
        var clutch = controller != null ? controller.Clutch : null;
        var box = controller != null ? controller.Gearbox : null;
        if (clutch == null || box == null)
        {
            return;
        }
        // Above 15 km/h, in a forward gear, on throttle and off the handbrake, a slipping clutch
        // is driven toward full engagement.
        var open = clutch.clutchInput > 0f && pace > BurnFrom && !holding && !Burning && !controller.shiftingNow
            && controller.throttleInput_P >= ClutchIn && controller.handbrakeInput_P < 0.75f && controller.handbrakeInput_V < 0.75f
            && box.currentGearState.gearState == RCCP_Gearbox.CurrentGearState.GearState.InForwardGear;
        if (open)
        {
            // At one unit per 0.1 s, a fully open clutch closes within 0.1 s.
            clutch.OverrideInput(Mathf.MoveTowards(clutch.clutchInput, 0f, Time.fixedDeltaTime / ClutchIn));
        }
        else if (takingUp)
        {
            // The override is dropped only when this code set it on the previous step.
            clutch.DisableOverride();
        }
        takingUp = open;
    }

    bool takingUp;

    void Burn(bool on)
    {
        // Acts only on a change, so the saved settings are not overwritten with burnout values by
        // repeated calls.
        if (on == Burning)
        {
            return;
        }
        Burning = on;
        for (var i = 0; i < axles.Length; i++)
        {
            if (axles[i] == null || axles[i].isSteer)
            {
                continue;
            }
            if (on)
            {
                // Rear brake shares are saved, then zeroed so the front brakes hold the car while
                // the rear wheels spin.
                brakeShares[i] = axles[i].brakeMultiplier;
            }
            axles[i].brakeMultiplier = on ? 0f : brakeShares[i];
        }

        var stability = controller.Stability;
        if (stability != null)
        {
            if (on)
            {
                abs = stability.ABS;
                esp = stability.ESP;
                tcs = stability.TCS;
            }
            stability.ABS = on ? false : abs;
            stability.ESP = on ? false : esp;
            stability.TCS = on ? false : tcs;
        }

        var engine = controller.Engine;
        if (engine == null)
        {
            return;
        }
        if (on)
        {
            launchControl = engine.launchControlEnabled;
            launchMaxSpeed = engine.launchControlMaxSpeed;
            launchMinThrottle = engine.launchControlMinThrottle;
        }
        // Launch control is forced on with a 40 limit and a half-throttle minimum during the
        // burnout, and the saved settings return afterward.
        engine.launchControlEnabled = on ? true : launchControl;
        engine.launchControlMaxSpeed = on ? 40f : launchMaxSpeed;
        engine.launchControlMinThrottle = on ? Pressed : launchMinThrottle;
    }

    void Donut(Rigidbody body)
    {
        if (frontAxle == null || rearAxle == null || frontAxle.leftWheelCollider == null || frontAxle.rightWheelCollider == null || rearAxle.leftWheelCollider == null || rearAxle.rightWheelCollider == null)
        {
            return;
        }

        var asked = motor.SpinOut ? 0f : Mathf.Clamp(motor.Commands.Steering, -1f, 1f);
        var spin = Vector3.Dot(body.angularVelocity, Vector3.up);
        // A stationary car asked to steer gets a starting yaw of 0.35 rad/s in that direction.
        if (Mathf.Abs(asked) > 0.1f && Mathf.Abs(spin) < DonutKick)
        {
            var kick = body.angularVelocity;
            kick.y = Mathf.Sign(asked) * DonutKick;
            body.angularVelocity = kick;
            spin = kick.y;
        }

        var front = (frontAxle.leftWheelCollider.transform.position + frontAxle.rightWheelCollider.transform.position) / 2f;
        var rear = (rearAxle.leftWheelCollider.transform.position + rearAxle.rightWheelCollider.transform.position) / 2f;
        var wheelbase = Vector3.Distance(front, rear);
        if (wheelbase < 0.5f)
        {
            return;
        }

        // Moment of inertia about the front axle: the body's own plus mass times the squared
        // distance from its centre of mass.
        var turning = body.inertiaTensor.y + body.mass * (front - body.worldCenterOfMass).sqrMagnitude;
        // Target yaw is steering times 120 °/s; at full lock and 1 rad/s of spin the wanted yaw
        // acceleration is (2.09 - 1) × 6, about 6.6 rad/s².
        var correction = (asked * DonutRate * Mathf.Deg2Rad - spin) * DonutEase;
        // That angular acceleration is produced by a sideways force at the rear axle with the
        // wheelbase as its lever, swinging the tail around the front.
        body.AddForceAtPosition(-transform.right * (turning * correction / wheelbase), rear, ForceMode.Force);
    }

    float limit;

    /// <summary>
    /// Throttle multiplier: 1 up to 3.5 m/s below the limit, falling to 0 at 1 m/s above it; a
    /// limit of 50 at 48 m/s gives 3/4.5, about 0.67, and a limit of 0 gives 1.
    /// </summary>
    float TopTaper(float pace) => limit > 0f ? Mathf.Clamp01((limit + TopPast - pace) / (TopEase + TopPast)) : 1f;

    void FixedUpdate()
    {
        if (motor == null || motor.Tuning == null)
        {
            return;
        }

        Shift();

        var body = motor.Body;
        if (Burning)
        {
            Donut(body);
        }
        Push(body);

        var ground = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        var pace = ground.magnitude;
        TakeUp(pace);
        // Limit and TopTaper share this value, which Feed reads between steps.
        limit = VehicleMotor.Eased(limit, MostSpeed(motor.Tuning, motor.Boosting) * motor.SpeedMultiplier, pace, Time.fixedDeltaTime);
        // Any speed above the limit is braked at twice the excess, so 3 m/s over gives 6 m/s²
        // against the ground velocity.
        var over = pace > limit && pace > 0.1f ? (pace - limit) * 2f : 0f;
        if (over > 0f)
        {
            body.AddForce(-ground / pace * over, ForceMode.Acceleration);
        }
        KeepUpright(body);
        HoldLine(body, pace);
        // Kept last so spinBefore is taken after this step's other torques.
        Loosen(body, pace);
        if (DriveTrace.Traces(body))
        {
            CyviroRccpTrace.Report(controller, contacts, pushed, over, upright, limit);
        }
    }

    void HoldLine(Rigidbody body, float pace)
    {
        if (motor.Commands.Handbrake)
        {
            handbrakeAt = Time.time;
        }

        // Fades in from 0 at 70 km/h to full strength at 110 km/h.
        var fadeIn = Mathf.InverseLerp(HoldFrom, HoldBy, pace);
        if (fadeIn <= 0f || frontAxle == null || rearAxle == null || frontAxle.leftWheelCollider == null || rearAxle.leftWheelCollider == null)
        {
            return;
        }
        // Stays off in burnouts, spin-outs, slides, reverse and for 0.8 s after the handbrake,
        // when yaw beyond the steering is wanted.
        if (Burning || motor.SpinOut || motor.Slide > 0.05f || controller.reversingNow || Time.time - handbrakeAt < HoldAfter)
        {
            return;
        }

        var grounded = 0;
        foreach (var contact in contacts)
        {
            if (contact.enabled && contact.isGrounded)
            {
                grounded++;
            }
        }
        if (grounded < 3)
        {
            return;
        }

        var wheelbase = Vector3.Distance(frontAxle.leftWheelCollider.transform.position, rearAxle.leftWheelCollider.transform.position);
        var bound = HoldPull / pace;
        // Yaw rate the steering angle asks for, speed times the tangent over the wheelbase of at
        // least 1 m, capped so it never implies more than 20 m/s² sideways.
        var bends = Mathf.Clamp(pace * Mathf.Tan(frontAxle.steerAngle * Mathf.Deg2Rad) / Mathf.Max(1f, wheelbase), -bound, bound);
        var up = body.rotation * Vector3.up;
        var turn = Vector3.Dot(body.angularVelocity, up);
        // Yaw between 0 and the asked rate is left alone; only the part past that band is damped.
        var outside = turn - Mathf.Clamp(turn, Mathf.Min(0f, bends), Mathf.Max(0f, bends));
        if (outside == 0f)
        {
            return;
        }
        // At 30 m/s with 0.2 rad/s asked and 0.5 rad/s turning, the 0.3 excess gets 1.8 rad/s²
        // against it at full strength.
        body.AddTorque(up * (-outside * HoldGain * fadeIn), ForceMode.Acceleration);
    }

    /// <summary>
    /// A set TopSpeed is scaled by the tuning's boost ratio: 40 with tuning 50 and boost 60 gives
    /// 48.
    /// </summary>
    float MostSpeed(VehicleTuning tuning, bool boosting) =>
        TopSpeed <= 0f ? (boosting ? tuning.BoostTopSpeed : tuning.TopSpeed)
            : !boosting ? TopSpeed : TopSpeed * tuning.BoostTopSpeed / Mathf.Max(0.1f, tuning.TopSpeed);

    /// <summary>
    /// RCCP's auto reverse is turned off and direction is chosen here: a clear request backward at
    /// low speed shifts to reverse, and a clear request forward while reversing shifts to first
    /// gear.
    /// </summary>
    public static void ChooseDirection(RCCP_CarController car, float asked)
    {
        if (car.Inputs != null)
        {
            car.Inputs.autoReverse = false;
        }
        var box = car.Gearbox;
        if (box == null || car.shiftingNow)
        {
            return;
        }
        if (asked <= -Pressed && car.speed <= TurnAroundBelow && !car.reversingNow)
        {
            box.ShiftReverse();
        }
        else if (asked >= Pressed && car.speed >= -TurnAroundBelow && car.reversingNow)
        {
            box.ShiftToGear(0);
        }
    }

    float handbrakeAt = float.NegativeInfinity;
    float hands;
    AnimationCurve roadSteering, slideSteering;

    float Hands(float asked, float pace, bool sliding)
    {
        // Smoothing grows from nothing at 60 km/h to a 0.22 s full sweep at 150 km/h.
        var rise = SteerRise * Mathf.InverseLerp(SteerFrom, SteerBy, pace);
        if (rise <= 0f || sliding)
        {
            return hands = asked;
        }

        // Returning toward centre or crossing over uses half the time, so at 150 km/h letting go
        // of full lock takes 0.11 s.
        var easingIn = Mathf.Abs(asked) < Mathf.Abs(hands) || asked * hands < 0f;
        return hands = Mathf.MoveTowards(hands, asked, Time.deltaTime / (easingIn ? rise * SteerBack : rise));
    }

    void SteerFor(bool sliding)
    {
        // Rebuilt whenever RCCP's curve is some other curve; each key is raised to at least the
        // slide share for its time, which SlideShare reads as km/h.
        if (input.steeringCurve != roadSteering && input.steeringCurve != slideSteering)
        {
            roadSteering = input.steeringCurve;
            var kept = roadSteering.keys;
            for (var i = 0; i < kept.Length; i++)
            {
                kept[i] = new Keyframe(kept[i].time, Mathf.Max(kept[i].value, SlideShare(kept[i].time)));
            }
            slideSteering = new AnimationCurve(kept);
        }
        input.steeringCurve = sliding ? slideSteering : roadSteering;
    }

    static float SlideShare(float kmh)
    {
        // Linear between the two bracketing pairs and flat beyond the ends: 140 km/h gives 0.401,
        // below 120 gives 0.437 and above 250 gives 0.248.
        for (var i = 1; i < SlideShares.Length; i++)
        {
            if (kmh <= SlideShares[i].Item1)
            {
                return Mathf.Lerp(SlideShares[i - 1].Item2, SlideShares[i].Item2,
                    Mathf.InverseLerp(SlideShares[i - 1].Item1, SlideShares[i].Item1, kmh));
            }
        }
        return SlideShares[SlideShares.Length - 1].Item2;
    }

    internal void Feed()
    {
        if (motor == null || input == null)
        {
            return;
        }

        var commands = motor.Commands;
        // Without a session, input is handled as in normal play.
        var phase = actor != null && actor.Arena != null && actor.Arena.Session != null ? actor.Arena.Session.Phase : MatchPhase.Playing;
        var frozen = phase == MatchPhase.Countdown || phase == MatchPhase.Lobby;
        if (!input.overridePlayerInputs)
        {
            input.OverrideInputs(inputs);
        }

        var inputSet = input.inputs ?? inputs;
        // Ground speed in m/s, the same as pace in FixedUpdate.
        var pace = Vector3.ProjectOnPlane(motor.Body.linearVelocity, Vector3.up).magnitude;
        // Under a power cut, throttle is cut off entirely above the allowed share of top speed.
        var eased = motor.PowerCut && pace > motor.Tuning.TopSpeed * motor.PowerShare;
        inputSet.throttleInput = (motor.SpinOut || eased ? 0f : Mathf.Clamp01(commands.Throttle) * (motor.PowerCut ? motor.PowerShare : 1f)) * TopTaper(pace);
        inputSet.brakeInput = Mathf.Clamp01(-commands.Throttle);
        var sliding = commands.Handbrake || Time.time - handbrakeAt < HoldAfter;
        SteerFor(sliding);
        inputSet.steerInput = Hands(motor.SpinOut ? 0f : Mathf.Clamp(commands.Steering, -1f, 1f), pace, sliding);
        inputSet.handbrakeInput = commands.Handbrake || frozen ? 1 : 0;
        inputSet.nosInput = motor.Boosting || launching > 0f ? 1 : 0;

        var gas = commands.BothPedals ? 1f : Mathf.Clamp01(commands.Throttle);
        var brake = commands.Handbrake || commands.BothPedals;
        // Burnout needs both handbrake or both pedals and at least half gas, grounded, going
        // forward and not frozen; the speed test uses BurnTo once burning.
        Burn(controller != null && !frozen && !motor.SpinOut && !motor.PowerCut && controller.IsGrounded && !controller.reversingNow
            && brake && gas >= Pressed && pace < (Burning ? BurnTo : BurnFrom));

        // throttle held during the countdown builds a launch charge.
        var holdingLine = frozen && phase == MatchPhase.Countdown && actor != null && actor.Arena != null && actor.Arena.Session != null && actor.Arena.Session.Rules.Mode != GameMode.Training ? motor.HeldThrottle : 0f;
        // Passing frozen as held stops a launch until the countdown ends; the first free call with
        // gas held then fires it.
        Charge(frozen, holdingLine, brake, gas, pace);
        if (launching > 0f && (brake || gas < Pressed))
        {
            launching = 0f;
        }
        motor.LaunchCharge = launching > 0f ? launchShare * launching / LaunchFor : charge;
        holding = frozen;
        if (Burning)
        {
            // Full gas against full brake with the handbrake off; the rear brakes are zeroed by
            // Burn, so the rear wheels spin.
            inputSet.throttleInput = gas;
            inputSet.brakeInput = 1f;
            inputSet.handbrakeInput = 0;
        }
        else if (controller != null)
        {
            ChooseDirection(controller, inputSet.throttleInput - inputSet.brakeInput);
            // while driving forward, the brake eases off as the wheel is turned.
            if (!controller.reversingNow)
            {
                // Brake falls off to 0.4 of its value at full lock.
                inputSet.brakeInput *= 1f - BrakeSteerEase * Mathf.Abs(inputSet.steerInput);
            }
        }
        if (nos != null)
        {
            // The NOS timer is refilled every call, so boost length is governed by the motor's
            // Boosting flag.
            nos.timer = nos.durationTime;
        }

        // RCCP's own keyboard map would sit over what it is handed each frame.
        var actions = RCCP_Singleton<RCCP_InputManager>.Instance.inputActionsInstance;
        if (actions != null)
        {
            foreach (var map in actions.actionMaps)
            {
                if (map.enabled)
                {
                    map.Disable();
                }
            }
        }
    }

    float pushed;

    float upright;

    /// <summary>
    /// Averages the ground normals under touching wheels and pushes back against lean between 25°
    /// and 80°; a car off the ground, or past 80°, is left alone.
    /// </summary>
    void KeepUpright(Rigidbody body)
    {
        upright = 0f;
        var up = Vector3.zero;
        foreach (var contact in contacts)
        {
            if (contact.enabled && contact.GetGroundHit(out var hit))
            {
                up += hit.normal;
            }
        }
        if (up == Vector3.zero)
        {
            return;
        }

        var ahead = body.rotation * Vector3.forward;
        var leaning = Vector3.SignedAngle(Vector3.ProjectOnPlane(up, ahead), body.rotation * Vector3.up, ahead);
        var roll = Mathf.Abs(leaning) - LeanFrom;
        if (roll <= 0f || Mathf.Abs(leaning) > LeanTo)
        {
            return;
        }
        var spin = Mathf.Max(0f, Vector3.Dot(body.angularVelocity, ahead) * Mathf.Sign(leaning));
        // Torque grows with lean past 25° and with roll speed toward the lean: 35° with no roll
        // speed gives 10 × 90 × 0.01745, about 15.7 rad/s².
        var torque = roll * LeanPush * Mathf.Deg2Rad + spin * TipDamping;
        upright = torque;
        body.AddTorque(ahead * (-Mathf.Sign(leaning) * torque), ForceMode.Acceleration);
    }
}
