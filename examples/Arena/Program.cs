/*
 * Runs the arena scene through a fixed script of drive stages and prints one line per stage. It
 * builds the scene, holds the throttle through the countdown, then starts play. After that it
 * weaves, brakes to a stop and into reverse, does a burnout, shifts by hand, cuts the power,
 * switches the camera view and rides the bike. Each stage sets the motor's Commands, advances
 * frames with Host.Step and reads state off the car, its lamps, wheels, camera and engine sound.
 * The stages share one car, and each starts from what the previous one left: reverse, for
 * instance, relies on the braking loop having stopped the car.
 */
using System;
using Cyviro;
using Cyviro.Core;
using SkrilStudio;
using UnityEngine;

// The host's part: the scene as the editor would load it, then the frames, with the player's commands.
var scene = ArenaScene.Build();
var car = scene.Car;
var motor = scene.Motor;
var commands = motor.Commands;
// The first frames: the arena fits the car and the bike, and their parts start.
Host.Step(3);
var driver = car.GetComponent<CyviroRccpDriver>();
// The driver is used through IManualGears for the gear number, manual mode and shifting; the
// explicit cast throws if the driver component does not implement that interface.
var gears = (IManualGears)driver;
var camera = scene.Arena.ChaseCamera.transform;
var keys = RCCP_Singleton<RCCP_InputManager>.Instance.inputActionsInstance.actionMaps[0];
var body = car.transform.Find("Drawn/Body");
// The lamp lenses are materials on the body mesh, so the Lens helper looks them up by name among
// these shared materials.
var lenses = body.GetComponent<MeshRenderer>().sharedMaterials;
var emission = Shader.PropertyToID("_EmissionColor");
// Reads the red channel of the lens material's emission colour; Array.Find gives null when no
// material is named LensPrefix plus the lens, and GetColor then throws.
float Lens(string lens) => Array.Find(lenses, m => m.name == CyviroRccpLamps.LensPrefix + lens).GetColor(emission).r;
Light Lamp(string name) => car.transform.Find(name).GetComponent<Light>();
WheelCollider Wheel(string name) => car.transform.Find(name).GetComponent<WheelCollider>();
// Pitch in degrees of the rotated forward vector in the y-z plane: identity gives 0, and a forward
// vector of (0, 0.0349, 0.9994) gives about +2, nose up.
float Nose(Quaternion aim) => Mathf.Atan2((aim * Vector3.forward).y, (aim * Vector3.forward).z) * Mathf.Rad2Deg;
// Roll about the x axis, taken from where the up vector ends: identity gives 0 and a quarter turn
// forward gives 90; results wrap within ±180.
float Turned(Quaternion aim) => Mathf.Atan2((aim * Vector3.up).z, (aim * Vector3.up).y) * Mathf.Rad2Deg;
// Formats with the invariant culture so decimals print with a point on any machine.
void Say(FormattableString line) => Console.WriteLine(FormattableString.Invariant(line));

// The throttle is held before the phase turns to Playing, so this stage shows what the motor does
// with throttle during the countdown.
commands.Throttle = 1f;
Host.Step(75);
Say($"countdown: throttle held 1.5 s, launch charge {motor.LaunchCharge:F2}, speed {car.speed:F1} km/h, keyboard map on {keys.enabled}");

scene.Arena.Session.Phase = MatchPhase.Playing;
Host.Step(10);
// One step of the game's own drive trace: the driver's push (launch and assist) in it.
DriveTrace.Traced.Add(motor.Body);
Host.Step();
// Removing the body right after a single step limits the trace to one frame.
DriveTrace.Traced.Remove(motor.Body);
Host.Step(40);
Say($"go: speed {car.speed:F1} km/h, gear {gears.Gear}, launch charge left {motor.LaunchCharge:F2}");

commands.Throttle = 0.6f;
commands.Steering = 0.3f;
Host.Step(40);
commands.Steering = -0.3f;
Host.Step(40);
commands.Steering = 0f;
// Largest sideways offset, in metres, of the camera from the car in the car's own frame over 50
// straight frames; it is printed in centimetres, so 0.012 prints as 1.2.
var shake = 0f;
for (var i = 0; i < 50; i++)
{
    Host.Step();
    shake = Mathf.Max(shake, Mathf.Abs(car.transform.InverseTransformPoint(camera.position).x));
}
var setts = car.transform.Find("Setts").GetComponent<AudioSource>();
Say($"setts: under {scene.Arena.SurfaceAt(car.transform.position)}, grip {Wheel("Front axle/Front left").sidewaysFriction.stiffness:F2}, rolling volume {setts.volume:F2} (playing {setts.isPlaying}), camera shaken {shake * 100f:F1} cm");

commands.Throttle = -1f;
Host.Step(15);
// Tail lens, tail glow and body pitch are read after 15 frames of full negative throttle.
Say($"braking: speed {car.speed:F1} km/h, tail lens {Lens("Tail"):F1}, tail glow {Lamp("Tail glow").intensity:F2}, body pitch {Nose(body.localRotation):F2} deg");
// Starts at 15 to count the frames already stepped under the brake. The loop ends at 0.5 km/h or
// below (a negative speed also ends it) or at 500 frames. At a 0.02 s step, 100 frames print as
// 2.00 s.
var braked = 15;
for (; car.speed > 0.5f && braked < 500; braked++)
{
    Host.Step();
}
Say($"stop: after {braked * Time.fixedDeltaTime:F2} s of braking, speed {car.speed:F1} km/h");
Host.Step(40);
// Throttle is still -1 here, 40 frames after the stop; the gear prints as R while reversingNow
// holds.
Say($"reverse: gear {(car.reversingNow ? "R" : gears.Gear.ToString())}, speed {car.speed:F1} km/h, reversing lamp {Lamp("Reversing lamp").intensity:F2}, tail lens {Lens("Tail"):F1}");

commands.Throttle = 1f;
// Full throttle until the car no longer reads as reversing, capped at 200 frames, so the burnout
// starts from a forward gear.
for (var i = 0; car.reversingNow && i < 200; i++)
{
    Host.Step();
}
commands.BothPedals = true;
Host.Step(10);
commands.Steering = 1f;
Host.Step(40);
// angularVelocity is in radians per second, so Rad2Deg turns it into the donut's yaw rate in
// degrees per second.
Say($"burnout: burning {driver.Burning}, rear grip {Wheel("Rear axle/Rear left").sidewaysFriction.stiffness:F2}, speed {car.speed:F1} km/h, donut yaw rate {motor.Body.angularVelocity.y * Mathf.Rad2Deg:F0} deg/s");

commands.BothPedals = false;
commands.Steering = 0f;
Host.Step(100);
gears.Manual = true;
// The gear before ShiftUp is kept so the line can show the change one frame later.
var gear = gears.Gear;
gears.ShiftUp();
Host.Step();
Say($"manual: gear {gear} -> {gears.Gear} of {gears.Gears}, shifting {gears.Shifting}, revs {gears.Revs:F2}");

motor.PowerCut = true;
motor.PowerShare = 0.5f;
Host.Step(25);
Say($"power cut: headlights on {Lamp("Headlight").enabled}, head lens {Lens("Head"):F1}, rain lit {car.GetComponentInChildren<HeadlightRain>().Shining}");
motor.PowerCut = false;
Host.Step(25);

// includeInactive finds the engine sound objects that are switched off too; the lines below take
// index 0 as exterior and index 1 as interior.
var engines = car.GetComponentsInChildren<RealisticEngineSound>(true);
Say($"engine sound: rpm {engines[0].engineCurrentRPM:F0} of car {car.engineRPM:F0}, speed {engines[0].carCurrentSpeed:F1} km/h, gas {engines[0].gasPedalPressing}");
// Mode is static, so it switches the chase camera's view without going through the scene instance.
ChaseCamera.Mode = ChaseCamera.View.InVehicle;
Host.Step(2);
Say($"in-vehicle view: interior engine active {engines[1].gameObject.activeSelf}, exterior {engines[0].gameObject.activeSelf}, interior rpm {engines[1].engineCurrentRPM:F0}");

var bike = scene.Bike;
var ride = bike.GetComponent<VehicleMotor>().Commands;
ride.Throttle = 1f;
Host.Step(100);
ride.Steering = 0.05f;
Host.Step(40);
// The wheel's roll is taken one frame apart, so the printed pair shows how far it turns in a
// single frame.
var spun = Turned(bike.FrontWheel.localRotation);
Host.Step();
Say($"bike: speed {bike.GetComponent<RCCP_CarController>().speed:F1} km/h, lean {bike.Lean:F1} deg, bars {bike.Front.WheelCollider.steerAngle:F1} deg, front wheel turned {spun:F0} -> {Turned(bike.FrontWheel.localRotation):F0} deg in a frame");
