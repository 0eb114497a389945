/*
 * Checks that CyviroRccpEngineSound fits a car with the engine sound for its class, as outside and
 * interior RealisticEngineSound clones, and switches off RCCP's own engine sounds. It then feeds
 * the active clone the car's RPM, speed, pedals, reverse and shifting each frame, and swaps in the
 * brake and crash clips. EngineFor picks the sound name. Fit does nothing a second time, and does
 * nothing when no sound set loads.
 */
using Cyviro;
using SkrilStudio;
using UnityEngine;
using Xunit;

namespace Vehicles.Tests;

public class EngineSoundTests
{
    [Fact]
    public void ACarPlaysItsClassEngineFedByTheCar()
    {
        var scene = Rig.Playing();
        var car = scene.Car;
        scene.Motor.Commands.Throttle = 1f;
        Host.Step(40);
        var engines = car.GetComponentsInChildren<RealisticEngineSound>(true);
        var audio = car.GetComponentInChildren<RCCP_Audio>();

        // The Coupe is listed in Racing/A Class, whose engine is the i6; the inside one waits for its view.
        Assert.Equal(new[] { "i6 German Turbo(Clone)", "i6 German Turbo interior(Clone)" }, System.Array.ConvertAll(engines, e => e.name));
        // Only the outside clone starts active, and RCCP's engine sounds are off, so a single
        // engine is heard.
        Assert.Equal((true, false, false), (engines[0].gameObject.activeSelf, engines[1].gameObject.activeSelf, audio.engineSounds));
        // The clone's RPM, speed, RPM limit and top speed are copied straight from the car.
        Assert.Equal((car.engineRPM, car.speed, true, car.Engine.maxEngineRPM, car.maximumSpeed),
            (engines[0].engineCurrentRPM, engines[0].carCurrentSpeed, engines[0].gasPedalPressing, engines[0].maxRPMLimit, engines[0].carMaxSpeed));
        Assert.True(car.speed > 10f);
        Assert.NotNull(engines[0].audioListener);
        Assert.Equal(("brake_scrub", 0.5f), (audio.brakeSound.audioClips.name, audio.brakeSound.maxVolume));
        Assert.Equal(new[] { "impact", "impact_1", "impact_2" }, System.Array.ConvertAll(audio.crashSound.audioClips, c => c.name));
    }

    [Fact]
    public void EngineForTakesTheOwnEngineElseTheGroupsElseTheFirst()
    {
        // The entry's own EngineSound wins, then its group's sound. An unknown group or a null
        // entry falls back to the same V8.
        Assert.Equal("V12", CyviroRccpEngineSound.EngineFor(new VehicleEntry { Group = "Military", EngineSound = "V12" }));
        Assert.Equal("Diesel German Turbo", CyviroRccpEngineSound.EngineFor(new VehicleEntry { Group = "Military" }));
        Assert.Equal("V8 American Classic Supercharged", CyviroRccpEngineSound.EngineFor(new VehicleEntry { Group = "Boats" }));
        Assert.Equal("V8 American Classic Supercharged", CyviroRccpEngineSound.EngineFor(null));
    }

    [Fact]
    public void ASecondFitAddsNothing()
    {
        var car = ArenaScene.Build().Car;
        Host.Step(3);
        // The arena already fitted the car, so this call must add no second component or clone,
        // and must not halve the brake volume again.
        CyviroRccpEngineSound.Fit(car);
        Host.Step();
        Assert.Single(car.GetComponentsInChildren<CyviroRccpEngineSound>());
        Assert.Equal(2, car.GetComponentsInChildren<RealisticEngineSound>(true).Length);
        Assert.Equal(0.5f, car.GetComponentInChildren<RCCP_Audio>().brakeSound.maxVolume);
    }

    [Fact]
    public void WithoutASetRccpKeepsItsClipsAndTheSkidIsHalvedOnce()
    {
        var scene = ArenaScene.Build();
        // With the i6 set destroyed, the Coupe's sound set can no longer be loaded.
        UnityEngine.Object.DestroyImmediate(Resources.Load<CyviroRccpEngineSoundSet>(CyviroRccpEngineSound.Folder + "/i6 German Turbo"));
        var audio = scene.Car.GetComponentInChildren<RCCP_Audio>();
        var reverse = audio.reverseSound.audioClips = AudioClip.Create("Reverse", 1, 1, 22050, false);
        Host.Step(3);
        CyviroRccpEngineSound.Fit(scene.Car);
        // With no set loaded, no component is added, RCCP's engine stays on and its reverse clip
        // is kept. The brake scrub is still fitted at 0.5.
        Assert.Null(scene.Car.GetComponent<CyviroRccpEngineSound>());
        Assert.Empty(scene.Car.GetComponentsInChildren<RealisticEngineSound>(true));
        Assert.True(audio.engineSounds);
        Assert.Same(reverse, audio.reverseSound.audioClips);
        Assert.Equal(("brake_scrub", 0.5f), (audio.brakeSound.audioClips.name, audio.brakeSound.maxVolume));
    }

    [Fact]
    public void FeedsTheReverseTheShiftAndTheViewFromInside()
    {
        var scene = Rig.Playing();
        var car = scene.Car;
        var commands = scene.Motor.Commands;
        commands.Throttle = -1f;
        Host.Step(40);
        var engines = car.GetComponentsInChildren<RealisticEngineSound>(true);
        var (outside, inside) = (engines[0], engines[1]);
        // Backing up, the engine hears a positive speed and the brake pedal as gas.
        Assert.True(car.speed < -3f);
        // The brake pedal drives the car backward, and the engine hears the negated speed, the
        // reverse flag and gas pressed.
        Assert.Equal((-car.speed, true, true), (outside.carCurrentSpeed, outside.isReversing, outside.gasPedalPressing));

        commands.Throttle = 1f;
        Host.Step(150);
        car.Gearbox.ShiftUp();
        Host.Step();
        Assert.True(car.throttleInput_P > 0.5f);
        // While the box shifts, the gas reads as not pressed even with throttle above 0.5.
        Assert.Equal((true, false, false), (outside.isShifting, outside.gasPedalPressing, outside.isReversing));

        ChaseCamera.Mode = ChaseCamera.View.InVehicle;
        try
        {
            Host.Step(10);
            // In the in-vehicle view the interior clone becomes the active one and is the one fed.
            // The outside clone's RPM drifts from the car's.
            Assert.Equal((true, false), (inside.gameObject.activeSelf, outside.gameObject.activeSelf));
            Assert.Equal((car.engineRPM, car.speed, true, false), (inside.engineCurrentRPM, inside.carCurrentSpeed, inside.gasPedalPressing, inside.isShifting));
            Assert.NotEqual(car.engineRPM, outside.engineCurrentRPM);
        }
        finally
        {
            // ChaseCamera.Mode is static, so it is reset for the tests that follow.
            ChaseCamera.Mode = ChaseCamera.View.Behind;
        }
    }
}
