/*
 * Checks that ground zones change each wheel's grip, easing it over time, play a drum sound for
 * the surface under the car and shake the chase camera. Setts set grip to 0.92 forward and 0.88
 * sideways, paving to 0.97 and 0.96, and asphalt to 1. A wheel off the ground keeps its last grip,
 * and a muted arena keeps the grip but adds no audio.
 */
using System;
using System.Linq;
using Cyviro;
using UnityEngine;
using Xunit;

namespace Vehicles.Tests;

public class GroundTests
{
    static WheelCollider Wheel(ArenaScene.Built scene, string name) =>
        scene.Car.transform.Find(name).GetComponent<WheelCollider>();

    [Fact]
    public void SettsCutTheGripRollTheDrumAndShakeTheCamera()
    {
        var scene = Rig.Playing();
        var car = scene.Car.transform;
        // Setts lie right of x 3 and paving left of x -3, from z 0 on.
        car.position = new Vector3(10f, 0f, 10f);
        scene.Motor.Commands.Throttle = 1f;
        var camera = scene.Arena.ChaseCamera.transform;
        var shaken = 0f;
        // The camera's largest sideways offset in the car's own frame over 60 frames measures the
        // shake.
        for (var i = 0; i < 60; i++)
        {
            Host.Step();
            shaken = Mathf.Max(shaken, Mathf.Abs(car.InverseTransformPoint(camera.position).x));
        }

        var setts = car.Find("Setts").GetComponent<AudioSource>();
        Assert.True(setts.isPlaying && setts.volume > 0.05f, $"volume {setts.volume}");
        Assert.False(car.Find("Paving").GetComponent<AudioSource>().isPlaying);
        // The range allows for grip still easing toward the setts' 0.88 after 60 frames.
        Assert.InRange(Wheel(scene, "Front axle/Front left").sidewaysFriction.stiffness, 0.88f, 0.9f);
        Assert.True(shaken > 0.001f, $"shaken {shaken}");
    }

    [Fact]
    public void GripEasesWheelByWheelAndAnAirborneWheelKeepsItsOwn()
    {
        var scene = ArenaScene.Build();
        Host.Step(3);
        var wheels = Array.ConvertAll(new[] { "Front axle/Front left", "Rear axle/Rear left", "Front axle/Front right", "Rear axle/Rear right" },
            name => Wheel(scene, name));
        // Forward and sideways grip of each wheel, to 4 places.
        float[] Grips() => wheels.SelectMany(w => new[] { w.forwardFriction.stiffness, w.sidewaysFriction.stiffness }).Select(g => MathF.Round(g, 4)).ToArray();

        // The right wheels on setts, the left ones on asphalt: each step closes 1 - e^(-0.02 / 0.12) of the gap.
        scene.Car.transform.position = new Vector3(3.5f, 0f, 10f);
        Host.Step(2);
        // The gap to the setts' targets is taken after 2 frames. One more 0.02 s frame should
        // shrink it by e^(-1/6), about 0.846.
        var (forward, sideways) = (wheels[2].forwardFriction.stiffness - 0.92f, wheels[2].sidewaysFriction.stiffness - 0.88f);
        Host.Step();
        Assert.True(forward > 0.01f && sideways > 0.01f);
        Assert.Equal(forward * Mathf.Exp(-1f / 6f), wheels[2].forwardFriction.stiffness - 0.92f, 5);
        Assert.Equal(sideways * Mathf.Exp(-1f / 6f), wheels[2].sidewaysFriction.stiffness - 0.88f, 5);
        Host.Step(100);
        // The grips run front left, rear left, front right, rear right, each as forward then
        // sideways. The left wheels are on asphalt and the right ones on setts.
        Assert.Equal(new[] { 1f, 1f, 1f, 1f, 0.92f, 0.88f, 0.92f, 0.88f }, Grips());

        // Lifted, the front right keeps the setts' grip as the car moves over: left on paving, right on asphalt.
        wheels[2].isGrounded = false;
        scene.Car.transform.position = new Vector3(-3.5f, 0f, 10f);
        Host.Step(100);
        // The left wheels now reach paving, the rear right reaches asphalt, and the lifted front
        // right holds the setts' 0.92 and 0.88.
        Assert.Equal(new[] { 0.97f, 0.96f, 0.97f, 0.96f, 0.92f, 0.88f, 1f, 1f }, Grips());
    }

    [Fact]
    public void AMutedArenaMakesNoDrumsButKeepsTheGrip()
    {
        PrototypeArena.Muted = true;
        try
        {
            var scene = Rig.Playing();
            scene.Car.transform.position = new Vector3(10f, 0f, 10f);
            scene.Motor.Commands.Throttle = 1f;
            Host.Step(60);
            // No AudioSource is created at all, not even an inactive one.
            Assert.Empty(scene.Car.GetComponentsInChildren<AudioSource>(true));
            Assert.InRange(Wheel(scene, "Front axle/Front left").sidewaysFriction.stiffness, 0.88f, 0.9f);
        }
        finally
        {
            // PrototypeArena.Muted is static, so it is cleared even if an assertion fails.
            PrototypeArena.Muted = false;
        }
    }
}
