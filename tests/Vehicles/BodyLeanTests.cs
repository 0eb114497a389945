/*
 * Checks that the drawn car parts pitch under power and braking about the wheels' mean contact
 * point, raised by the styling stance. It also checks that part colliders are moved onto unmoving
 * copies directly under the car, while a WheelCollider among the parts stays put. Every test
 * starts from Rig.Playing and drives with Motor.Commands.
 */
using Cyviro;
using UnityEngine;
using Xunit;

namespace Vehicles.Tests;

public class BodyLeanTests
{
    /// <summary>How far a part's nose points up, degrees.</summary>
    static float Nose(Transform part) =>
        Mathf.Atan2((part.localRotation * Vector3.forward).y, (part.localRotation * Vector3.forward).z) * Mathf.Rad2Deg;

    [Fact]
    public void TheBodyNosesUpUnderPowerAndDownUnderBraking()
    {
        var scene = Rig.Playing();
        var body = scene.Car.transform.Find("Drawn/Body");
        scene.Motor.Commands.Throttle = 1f;
        Host.Step(20);
        // Twenty frames of full throttle must lift the nose by more than a degree, and twenty of
        // full reverse throttle must push it more than a degree below level.
        Assert.True(Nose(body) > 1f, $"nose {Nose(body)}");
        scene.Motor.Commands.Throttle = -1f;
        Host.Step(20);
        Assert.True(Nose(body) < -1f, $"nose {Nose(body)}");
    }

    [Fact]
    public void PartsTurnAboutTheWheelsContactRaisedByTheStance()
    {
        var scene = Rig.Playing();
        var car = scene.Car.transform;
        Host.Step(3);
        var parts = new[] { car.Find("Drawn/Body"), car.Find("Drawn/Bumper"), car.Find("Headlight") };
        // The rest pose is captured before the styling is added and before any throttle, so it is
        // the unpitched reference.
        var rest = System.Array.ConvertAll(parts, p => (at: p.localPosition, aim: p.localRotation));
        // The styling is found even when it comes after the start.
        car.gameObject.AddComponent<VehicleStyling>().Stance = 0.05f;
        scene.Motor.Commands.Throttle = 1f;
        Host.Step(20);

        // The wheels' mean contact, on the centre line: y 0.34, z (1.3 - 1.25) / 2. On the flat
        // the body does not heave, so the stance is the whole rise.
        var pivot = new Vector3(0f, 0.34f, 0.025f);
        var aim = parts[0].localRotation;
        Assert.True(Nose(parts[0]) > 1f);
        for (var i = 0; i < parts.Length; i++)
        {
            // Each part's rest offset from the pivot is turned by the body's pitch and then lifted
            // by the 0.05 stance. The headlight sits outside Drawn yet follows the same rule.
            Rig.Near(pivot + Vector3.up * 0.05f + aim * (rest[i].at - pivot), parts[i].localPosition);
            Rig.Near(aim * rest[i].aim, parts[i].localRotation);
        }
    }

    [Fact]
    public void PartCollidersMoveToStillCopiesButWheelCollidersStay()
    {
        var scene = Rig.Playing();
        var car = scene.Car.transform;
        var bumper = car.Find("Drawn/Bumper");
        var box = bumper.GetComponent<BoxCollider>();
        // Non-default centre, size and trigger flag, so the test can see they are carried over to
        // the copy.
        box.center = Vector3.up * 0.1f;
        box.size = new Vector3(1.8f, 0.3f, 0.2f);
        box.isTrigger = true;
        // A WheelCollider placed under Drawn must be left where it is rather than copied.
        var guard = new GameObject("Guard", typeof(WheelCollider)).transform;
        guard.SetParent(car.Find("Drawn"), false);
        guard.localPosition = new Vector3(0.8f, 0.6f, 1.3f);
        Host.Step(3);
        // The copy is found as "<part> collider" directly under the car.
        var still = car.Find("Bumper collider").GetComponent<BoxCollider>();
        scene.Motor.Commands.Throttle = 1f;
        Host.Step(20);

        Assert.Null(bumper.GetComponent<Collider>());
        Assert.Equal((Vector3.up * 0.1f, new Vector3(1.8f, 0.3f, 0.2f), true, bumper.gameObject.layer),
            (still.center, still.size, still.isTrigger, still.gameObject.layer));
        // The bumper pitches with the body; its collider stays where it stood.
        Assert.True((bumper.localPosition - new Vector3(0f, 0.5f, 2.2f)).magnitude > 0.01f);
        // The copy stays at the bumper's rest position, (0, 0.5, 2.2), while the bumper itself
        // moves more than a centimetre away from it.
        Rig.Near(new Vector3(0f, 0.5f, 2.2f), still.transform.localPosition);
        Assert.NotNull(guard.GetComponent<WheelCollider>());
        Assert.Null(car.Find("Guard collider"));
        // The guard keeps its WheelCollider and gets no copy, yet it still pitches with the body
        // like the other parts.
        Rig.Near(car.Find("Drawn/Body").localRotation, guard.localRotation);
    }
}
