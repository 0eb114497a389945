/*
 * Checks how CyviroRccpDriver turns Motor.Commands into RCCP_Inputs and car settings every frame.
 * The areas covered are tapering and easing the pedals, holding the handbrake before play,
 * automatic and manual gears, burnout, launch nitro, the speed limit, righting, capping collision
 * spin, loosening the wheels, choosing direction and collider layers. Playing and Go build the
 * arena, let it fit its parts over three frames, and then return the pieces that each test reads
 * after Host.Step.
 */
using System;
using Cyviro.Core;
using UnityEngine;
using Xunit;

namespace Vehicles.Tests;

public class DriverTests
{
    // The arena fitted, the race started; a kinematic body keeps the velocity a test sets.
    static (ArenaScene.Built, CyviroRccpDriver, RCCP_Inputs) Playing(bool still = true)
    {
        // The arena needs three frames to fit the driver and RCCP parts before they can be looked
        // up.
        var s = Rig.Playing();
        Host.Step(3);
        s.Motor.Body.isKinematic = still;
        // One more frame lets the kinematic switch take hold before a test sets velocities.
        Host.Step(1);
        return (s, s.Car.GetComponent<CyviroRccpDriver>(), s.Car.GetComponentInChildren<RCCP_Input>().inputs);
    }

    [Fact]
    public void ThrottleDrivesTheCarAndTheBoxShiftsUp()
    {
        var (s, driver, _) = Playing(false);
        s.Motor.Commands.Throttle = 1f;
        Host.Step(150);
        // Full throttle maps to a throttle input of 1 with no brake or handbrake. After 150 frames
        // the car is past 40 km/h and in gear 2 or higher.
        Assert.Equal((1f, 0f, 0f), (s.Car.throttleInput_P, s.Car.brakeInput_V, s.Car.handbrakeInput_P));
        Assert.True(s.Car.speed > 40f, $"{s.Car.speed} km/h");
        Assert.True(((IManualGears)driver).Gear >= 2);
    }

    [Fact]
    public void CommandsReachTheInputsTaperedEasedAndHeld()
    {
        var (s, _, io) = Playing();
        var c = s.Motor.Commands;
        var body = s.Motor.Body;
        // Braking at 10 m/s, under the 16.7 m/s where steering is smoothed: full lock keeps 1 - 0.6 of it.
        c.Throttle = -1f;
        c.Steering = 1f;
        body.linearVelocity = Vector3.forward * 10f;
        Host.Step(1);
        Assert.Equal(0.4f, io.brakeInput, 4);
        // At a standstill the brake pedal engages reverse; backing up, it is not eased.
        body.linearVelocity = Vector3.zero;
        Host.Step(10);
        // At rest the brake pedal flips the car into reverse, and while reversing the input is no
        // longer cut by steering.
        Assert.True(s.Car.reversingNow);
        Assert.Equal(1f, io.brakeInput);

        // Top speed 40 m/s: full gas to 3.5 under it, fading to none at 1 over it.
        c.Throttle = 1f;
        c.Steering = 0f;
        // The fade runs linearly from 36.5 to 41 m/s: at 38.75 m/s, (41 - 38.75) / 4.5 leaves 0.5
        // of the gas.
        foreach (var (pace, gas) in new[] { (36.5f, 1f), (38.75f, 0.5f), (41f, 0f) })
        {
            body.linearVelocity = Vector3.forward * pace;
            Host.Step(1);
            Assert.Equal(gas, io.throttleInput, 4);
        }

        c.Throttle = 0f;
        body.linearVelocity = Vector3.zero;
        // The handbrake stays fully on in Lobby and Countdown and is released only once the phase
        // is Playing.
        foreach (var (phase, held) in new[] { (MatchPhase.Lobby, 1f), (MatchPhase.Countdown, 1f), (MatchPhase.Playing, 0f) })
        {
            s.Arena.Session.Phase = phase;
            Host.Step(1);
            Assert.Equal(held, io.handbrakeInput);
        }
    }

    [Fact]
    public void AutomaticBoxShiftsUpAtTheRedlineAndDownSkippingGears()
    {
        var (s, driver, _) = Playing();
        var box = s.Car.Gearbox;
        var gears = (IManualGears)driver;
        // Road revs of gear g at v km/h: v / 100 × ratio g; the engine sits at them with the clutch out.
        box.gearRatios = new[] { 5f, 2f, 1.5f, 1.2f, 1f };
        s.Car.maximumSpeed = 100f;
        // Taken together, the rows check this rule. The box shifts up from 0.9 of top revs only if
        // the next gear still gives at least 0.45. It shifts down from under 0.4 to the lowest
        // gear whose revs stay within 0.7.
        int After(int gear, float kmh)
        {
            // Each case first rests in gear 0 for 25 frames, so the previous case's speed and revs
            // do not carry over.
            box.currentGear = 0;
            s.Motor.Body.linearVelocity = Vector3.zero;
            Host.Step(25);
            box.currentGear = gear;
            s.Motor.Body.linearVelocity = Vector3.forward * (kmh / 3.6f);
            Host.Step(1);
            return box.currentGear;
        }

        Assert.Equal(0, After(0, 19f)); // 0.95, but the next gear would give 0.38 < 0.45
        Assert.Equal(1, After(0, 24f)); // 1.2 (engine at its most), next 0.48
        Assert.Equal(1, After(1, 44f)); // 0.88, short of 0.9
        Assert.Equal(2, After(1, 46f)); // 0.92, next 0.69
        Assert.Equal(1, After(4, 34f)); // 0.34 < 0.4: 0.41, 0.51 and 0.68 stay within 0.7, the first gear's 1.7 not

        // In manual mode the same 24 km/h that caused an automatic upshift leaves the gear alone.
        gears.Manual = true;
        Assert.Equal(0, After(0, 24f));
        gears.ShiftUp();
        Assert.Equal(2, gears.Gear);
    }

    [Fact]
    public void BurnoutSavesAndGivesBackBrakesAidsAndLaunchControl()
    {
        var (s, driver, _) = Playing();
        var axles = s.Car.GetComponentsInChildren<RCCP_Axle>();
        var front = Array.Find(axles, a => a.isSteer);
        var rear = Array.Find(axles, a => !a.isSteer);
        var aids = s.Car.Stability;
        var engine = s.Car.Engine;
        // These non-default settings let the test see the burnout save them and then give them
        // back.
        rear.brakeMultiplier = 0.7f;
        aids.ESP = false;
        engine.launchControlMaxSpeed = 25f;
        engine.launchControlMinThrottle = 0.3f;

        s.Motor.Commands.BothPedals = true;
        Host.Step(3);
        Assert.True(driver.Burning);
        // During a burnout the front brakes are at full, the rear brakes are off, all three aids
        // are off, and launch control is forced on at 40 and 0.5.
        Assert.Equal((1f, 0f, false, false, false), (front.brakeMultiplier, rear.brakeMultiplier, aids.ABS, aids.ESP, aids.TCS));
        Assert.Equal((true, 40f, 0.5f), (engine.launchControlEnabled, engine.launchControlMaxSpeed, engine.launchControlMinThrottle));

        s.Motor.Commands.BothPedals = false;
        Host.Step(1);
        Assert.False(driver.Burning);
        // Releasing the pedals restores what was there before, including the ESP that was switched
        // off beforehand.
        Assert.Equal((1f, 0.7f, true, false, true), (front.brakeMultiplier, rear.brakeMultiplier, aids.ABS, aids.ESP, aids.TCS));
        Assert.Equal((false, 25f, 0.3f), (engine.launchControlEnabled, engine.launchControlMaxSpeed, engine.launchControlMinThrottle));
    }

    // Throttle held through `held` frames of a race's countdown, then the go with these pedals; the launch feeds nitro.
    static (ArenaScene.Built, RCCP_Inputs) Go(int held, float gas = 1f, bool brake = false)
    {
        var s = ArenaScene.Build();
        Host.Step(3);
        var c = s.Motor.Commands;
        // Throttle held during the countdown builds the launch charge at 0.02 / 1.2 per frame.
        c.Throttle = 1f;
        Host.Step(held);
        c.Throttle = gas;
        c.Handbrake = brake;
        // The go comes when the phase turns to Playing, with the pedals set just before it.
        s.Arena.Session.Phase = MatchPhase.Playing;
        Host.Step(2);
        return (s, s.Car.GetComponentInChildren<RCCP_Input>().inputs);
    }

    [Theory]
    [InlineData(75, 1f, false, true)]
    [InlineData(75, 0.4f, false, false)]
    [InlineData(75, 1f, true, false)]
    [InlineData(5, 1f, false, false)] // charge 5 × 0.02 / 1.2 = 0.083
    [InlineData(7, 1f, false, true)] // 0.117
    public void LaunchIsReleasedOnlyWithGasNoBrakeAndACharge(int held, float gas, bool brake, bool launched)
    {
        // Nitro fires only with full gas, no handbrake, and a charge between 0.083 and 0.117 or
        // more.
        var (_, io) = Go(held, gas, brake);
        Assert.Equal(launched ? 1f : 0f, io.nosInput);
    }

    [Fact]
    public void AJumpOfOverFiveMetresCancelsTheLaunch()
    {
        var (s, io) = Go(75);
        var body = s.Motor.Body;
        // A 4.5 m jump in position keeps the launch going, while a 5.5 m one ends it and clears
        // LaunchCharge.
        body.position += Vector3.right * 4.5f;
        Host.Step(1);
        Assert.Equal(1f, io.nosInput);
        body.position += Vector3.right * 5.5f;
        Host.Step(1);
        Assert.Equal((0f, 0f), (io.nosInput, s.Motor.LaunchCharge));
    }

    [Fact]
    public void OverTheLimitTheCarIsBrakedAtTwiceTheExcess()
    {
        var (s, _, _) = Playing(false);
        var body = s.Motor.Body;
        // A limit of 40 × 0.25 = 10 m/s, taking hold at once while the car stands.
        s.Motor.SpeedMultiplier = 0.25f;
        Host.Step(1);
        // 12 m/s is 2 over the 10 m/s limit, so the brake works at 2 × 2 = 4 m/s² and takes 0.08
        // m/s off in one 0.02 s step, leaving 11.92. 9.5 m/s is left alone.
        foreach (var (pace, after) in new[] { (9.5f, 9.5f), (12f, 12f - 2f * 2f * 0.02f) })
        {
            body.linearVelocity = Vector3.forward * pace;
            Host.Step(1);
            Assert.Equal(after, body.linearVelocity.z, 4);
        }
    }

    [Theory]
    [InlineData(20f, 0f)]
    [InlineData(35f, -0.31416f)] // (35 - 25) × 90 degrees/s² in rad/s, for one 0.02 s step
    [InlineData(-35f, 0.31416f)]
    [InlineData(85f, 0f)]
    public void KeepUprightRightsOnlyBetween25And80Degrees(float lean, float rollRate)
    {
        // 10° past 25 at 90°/s² for 0.02 s gives 1.8°/s, which is 0.0314 rad/s, against the lean.
        // Rows at 20° and 85° lie outside the band and get nothing.
        var (s, _, _) = Playing(false);
        s.Car.transform.rotation = Quaternion.Euler(0f, 0f, lean);
        Host.Step(1);
        Assert.Equal(rollRate, Vector3.Dot(s.Motor.Body.angularVelocity, s.Car.transform.forward), 3);
    }

    [Fact]
    public void HoldTipCapsTheSpinACollisionAddsInTheGroundPlane()
    {
        var (s, _, _) = Playing();
        var body = s.Motor.Body;
        body.angularVelocity = new Vector3(3f, 0f, 0f);
        // This first step records a spin of 3 rad/s about x as the baseline that collision gains
        // are measured from.
        Host.Step(1);
        var hit = new Collision { rigidbody = s.Bike.GetComponent<Rigidbody>() };
        void Hit(float x, Collision with)
        {
            body.angularVelocity = new Vector3(x, 3f, 0f);
            s.Car.gameObject.SendMessage("OnCollisionEnter", with);
        }

        // The gain over the 3 rad/s baseline is capped at 4 rad/s, so 9 becomes 7 and the yaw of 3
        // is untouched. A collision with no rigidbody is not capped at all.
        Hit(6f, hit); // 3 rad/s gained
        Rig.Near(new Vector3(6f, 3f, 0f), body.angularVelocity);
        Hit(9f, hit); // 6 gained, cut to 4; the yaw kept
        Rig.Near(new Vector3(7f, 3f, 0f), body.angularVelocity);
        Hit(20f, new Collision());
        Rig.Near(new Vector3(20f, 3f, 0f), body.angularVelocity);
    }

    [Fact]
    public void LooseningFreesTheWheelsOnlyWhenSlowAndSlidingOrACarCloses()
    {
        var (s, _, _) = Playing();
        var wheels = s.Car.GetComponentsInChildren<WheelCollider>();
        // The other car sits 5 m to the right on layer 6, and its velocity sets the closing speed.
        var other = new GameObject("Other", typeof(Rigidbody), typeof(BoxCollider)) { layer = 6 }.GetComponent<Rigidbody>();
        other.isKinematic = true;
        other.position = Vector3.right * 5f;
        bool Freed(float pace, float slide, float closing)
        {
            foreach (var w in wheels)
            {
                w.motorTorque = 0f;
                // Every wheel is braked and only wheel 0 is driven. A freed wheel loses its brake,
                // an undriven one gets a token 0.001 motor torque, and the driven torque stays as
                // it was.
                w.brakeTorque = 50f;
            }
            wheels[0].motorTorque = 5f;
            s.Motor.Body.linearVelocity = Vector3.forward * pace;
            s.Motor.Slide = slide;
            other.linearVelocity = Vector3.right * -closing;
            Host.Step(1);
            var freed = wheels[1].brakeTorque == 0f;
            Assert.Equal((5f, freed ? 0.001f : 0f), (wheels[0].motorTorque, wheels[1].motorTorque));
            return freed;
        }

        // A negative closing speed means the car is drawing away. Freeing needs a closing car or a
        // slide while slow, and 1.1 m/s is too fast even with a car closing.
        Assert.False(Freed(0f, 0f, -2f)); // the other car draws away
        Assert.True(Freed(0f, 0f, 2f));
        Assert.True(Freed(0.9f, 0.3f, 0f));
        Assert.False(Freed(1.1f, 0.3f, 2f));
    }

    [Fact]
    public void ChooseDirectionFlipsOnlyNearStandstill()
    {
        var car = ArenaScene.Build().Car;
        bool Back(float kmh, float asked)
        {
            car.speed = kmh;
            car.Gearbox.shiftingNow = false;
            CyviroRccpDriver.ChooseDirection(car, asked);
            return car.reversingNow;
        }

        // Reverse engages only under 3.5 km/h and only with a firm enough request: -0.4 at rest is
        // not enough. The way back to forward likewise needs the car under 3.5 km/h.
        Assert.False(Back(3.5f, -1f));
        Assert.False(Back(0f, -0.4f));
        Assert.True(Back(2.5f, -1f));
        // The driver chooses the direction itself, so RCCP's own auto-reverse is off.
        Assert.False(car.Inputs.autoReverse);
        Assert.True(Back(-3.5f, 1f));
        Assert.False(Back(-2.5f, 1f));
    }

    [Fact]
    public void LayersPutWheelCollidersOnThePackagesLayerAndTheRestOnSix()
    {
        var s = ArenaScene.Build();
        // The parts the arena fits in its first frame (the engine sound comes later, on its own).
        var parts = s.Car.GetComponentsInChildren<Transform>(true);
        Host.Step(1);
        var settings = RCCP_Settings.Instance;
        var named = settings.RCCPWheelColliderLayer;
        try
        {
            // The stand-in's layer table holds RCCP_WheelCollider at 8.
            Assert.All(parts, t => Assert.Equal(t.GetComponent<RCCP_WheelCollider>() != null ? 8 : 6, t.gameObject.layer));
            // An unknown layer name leaves every collider on layer 6.
            settings.RCCPWheelColliderLayer = "Missing";
            CyviroRccpDriver.OnCyviroLayers(s.Car);
            Assert.All(parts, t => Assert.Equal(6, t.gameObject.layer));
        }
        finally
        {
            // RCCP_Settings.Instance is shared, so the layer name is put back even if an assertion
            // fails.
            settings.RCCPWheelColliderLayer = named;
        }
    }
}
