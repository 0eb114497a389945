using Cyviro;
using UnityEngine;
using Xunit;

namespace Vehicles.Tests;

public class BikeTests
{
    [Fact]
    public void LeansTheFrameIntoTheTurnTurnsTheBarsAndSpinsTheWheels()
    {
        var bike = Rig.Playing().Bike;
        var ride = bike.GetComponent<VehicleMotor>().Commands;
        ride.Throttle = 1f;
        Host.Step(100);
        ride.Steering = 0.05f;
        Host.Step(40);
        var spun = bike.FrontWheel.localRotation;
        Host.Step();

        // A right turn leans the frame right by Lean about its forward axis.
        Assert.InRange(bike.Lean, 5f, CyviroRccpBike.MostLean);
        Rig.Near(Quaternion.AngleAxis(-bike.Lean, Vector3.forward), bike.Frame.localRotation);
        Rig.Near(Quaternion.AngleAxis(bike.Front.WheelCollider.steerAngle * bike.SteerShare, Vector3.up), bike.Steering.localRotation);
        Rig.Near(spun * Quaternion.Euler(bike.Front.WheelCollider.rpm * 6f * Time.fixedDeltaTime, 0f, 0f), bike.FrontWheel.localRotation);
    }

    [Fact]
    public void LeanEasesToTheBalanceAngleClampedAndOnlyOnTheGround()
    {
        var bike = ArenaScene.Build().Bike;
        Host.Step(3);
        var body = bike.GetComponent<Rigidbody>();
        // Kinematic, the body keeps the speed and yaw rate given it.
        body.isKinematic = true;
        float Lean(float yawRate, int frames)
        {
            body.linearVelocity = bike.transform.forward * 15f;
            body.angularVelocity = bike.transform.up * yawRate;
            Host.Step(frames);
            return bike.Lean;
        }

        // atan(15 × 0.5 / 9.81) ≈ 37.4°; a 0.02 s frame closes 1 - e^(-7 × 0.02) of the gap.
        var balance = Mathf.Atan2(7.5f, 9.81f) * Mathf.Rad2Deg;
        Assert.Equal(balance * (1f - Mathf.Exp(-0.14f)), Lean(0.5f, 1), 3);
        Assert.Equal(balance, Lean(0.5f, 150), 3);
        // atan(15 / 9.81) ≈ 57° is held at 40°, either way.
        Assert.Equal(-40f, Lean(-1f, 150), 3);
        bike.Front.WheelCollider.isGrounded = false;
        Assert.Equal(-40f, Lean(-1f, 150), 3);
        bike.Rear.WheelCollider.isGrounded = false;
        Assert.Equal(0f, Lean(-1f, 150), 3);
    }

    [Theory]
    [InlineData(0.12f, 0f, 0f)]
    // (0.2 - 0.14) × 6 × 0.3 = 0.108 rad/s back toward upright.
    [InlineData(0.2f, 0f, -0.108f)]
    [InlineData(-0.2f, 0f, 0.108f)]
    // Within the camber only 0.3 of the roll rate is taken back.
    [InlineData(0.12f, 1f, 0.7f)]
    public void RightingActsOnlyPastTheCamber(float lean, float rollRate, float after)
    {
        var bike = ArenaScene.Build().Bike;
        Host.Step(3);
        var body = bike.GetComponent<Rigidbody>();
        bike.transform.rotation = Quaternion.AngleAxis(lean * Mathf.Rad2Deg, Vector3.forward);
        body.angularVelocity = bike.transform.forward * rollRate;
        Host.Step();
        Assert.Equal(after, Vector3.Dot(body.angularVelocity, bike.transform.forward), 4);
    }
}
