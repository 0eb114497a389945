/*
 * Builds an arena scene entirely in code. Build first resets Host, then registers the vehicle
 * database, engine sound sets, silent clips and the headlight shader under Resources before any
 * vehicle exists. It then makes the arena (look, surfaces, match, camera, input), the camera's car
 * and the bike. Every object is made through Part, and Radius sets both the wheel size and the
 * axle height.
 */
using System;
using System.Collections.Generic;
using Cyviro;
using Cyviro.Core;
using Cyviro.World;
using SkrilStudio;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>What the editor would load for the arena: the scene and the assets under Resources.</summary>
public static class ArenaScene
{
    public const string CarName = "Coupe";
    /// <summary>
    /// The wheel radius, also used as the axles' height above the vehicle root, so each wheel's
    /// centre sits one radius up; the bike's rear wheel uses the same height.
    /// </summary>
    const float Radius = 0.34f;

    public sealed class Built
    {
        public PrototypeArena Arena;
        public RCCP_CarController Car;
        public VehicleMotor Motor;
        public CyviroRccpBike Bike;
    }

    /// <summary>A fresh start: the assets, the arena, the car the camera follows and the bike.</summary>
    public static Built Build()
    {
        Host.Reset();
        Assets();
        var arena = Arena();
        // The name matches the file name of the database entry's "Vehicles/Coupe" path, which is
        // how a spawned car is named.
        var car = Car(arena, CarName);
        arena.ChaseCamera.Target = car.transform;
        return new Built { Arena = arena, Car = car, Motor = car.GetComponent<VehicleMotor>(), Bike = Bike(arena) };
    }

    public static void Assets()
    {
        var database = ScriptableObject.CreateInstance<VehicleDatabase>();
        database.Vehicles.Add(new VehicleEntry { Drivable = "Vehicles/" + CarName, Group = "Racing/A Class" });
        Resources.Put(VehicleDatabase.Path, database);
        // Each group engine gets a set with an exterior and an interior engine, stored under the
        // sound folder by the engine's name.
        foreach (var (_, engine) in CyviroRccpEngineSound.GroupEngines)
        {
            var set = ScriptableObject.CreateInstance<CyviroRccpEngineSoundSet>();
            set.Exterior = Engine(engine);
            set.Interior = Engine(engine + " interior");
            Resources.Put(CyviroRccpEngineSound.Folder + "/" + engine, set);
        }
        // One-second mono clips at 22050 Hz that are never given sample data.
        foreach (var clip in new[] { "brake_scrub", "impact", "impact_1", "impact_2" })
        {
            Resources.Put("Audio/" + clip, Silence(clip));
        }
        Resources.Put("Shaders/HeadlightVolume", Shader.Find("HeadlightVolume"));
    }

    /// <summary>Night and rain; setts right of the start, paving left of it; a race counting down.</summary>
    public static PrototypeArena Arena()
    {
        var arena = new GameObject("Arena").AddComponent<PrototypeArena>();
        arena.Look = new WorldLook { HeadlightIntensity = 3f, LightTrail = 0.5f, Glinting = true, Raining = true };
        // The areas are in the arena's own space: x from 3 to 80 is setts and x from -80 to -3 is
        // paving, both for z from 0 to 800. So a point at (10, 0, 50) reads as setts, while
        // anything between x = -3 and 3, or behind the start (z < 0), falls back to asphalt.
        arena.Surfaces.Add(new SurfaceArea { Surface = RoadSurface.Setts, From = new Vector2(3f, 0f), To = new Vector2(80f, 800f) });
        arena.Surfaces.Add(new SurfaceArea { Surface = RoadSurface.Paving, From = new Vector2(-80f, 0f), To = new Vector2(-3f, 800f) });
        // Race mode is set because, in Training, the countdown builds no launch charge.
        arena.Session.Phase = MatchPhase.Countdown;
        arena.Session.Rules.Mode = GameMode.Race;
        // The camera carries the scene's AudioListener, so sound is heard from where it follows.
        arena.ChaseCamera = Part("Camera", arena.transform, Vector3.zero, typeof(AudioListener), typeof(ChaseCamera)).GetComponent<ChaseCamera>();
        // An empty "Keyboard" map, enabled, is given to RCCP's input manager so it has an action
        // asset to read.
        var keys = ScriptableObject.CreateInstance<InputActionAsset>();
        keys.AddActionMap("Keyboard").Enable();
        RCCP_Singleton<RCCP_InputManager>.Instance.inputActionsInstance = keys;
        return arena;
    }

    /// <summary>A car with its RCCP parts and its drawn parts; the lamp-lit Body unless <paramref name="body"/> is false.</summary>
    public static RCCP_CarController Car(PrototypeArena arena, string name, bool body = true)
    {
        var car = Vehicle(arena, name, Vector3.zero);
        // This overrides the default tuning, with a top speed of 40 m/s and 48 m/s when boosting.
        car.gameObject.AddComponent<VehicleMotor>().Tuning = new VehicleTuning { TopSpeed = 40f, BoostTopSpeed = 48f, Acceleration = 8f };
        var audio = Part("Audio", car, Vector3.zero, typeof(RCCP_Audio)).GetComponent<RCCP_Audio>();
        audio.brakeSound.audioClips = Silence("Skid");
        audio.crashSound.audioClips = new[] { Silence("Crash") };
        Part("Nos", car, Vector3.zero, typeof(RCCP_Nos));
        Part("Lights", car, Vector3.zero, typeof(RCCP_Lights));
        var drawn = Part("Drawn", car, Vector3.zero);
        // The front axle (z 1.3 > 0) steers and the rear one (z -1.25) does not. With a half-width
        // of 0.8, their wheels sit at x = ±0.8.
        Axle(car, drawn, "Front", 1.3f, 0.8f);
        Axle(car, drawn, "Rear", -1.25f, 0.8f);
        Part("Bumper", drawn, new Vector3(0f, 0.5f, 2.2f), typeof(BoxCollider));
        if (body)
        {
            Body(drawn);
        }
        return car.GetComponent<RCCP_CarController>();
    }

    public static CyviroRccpBike Bike(PrototypeArena arena)
    {
        // At x = -30 the bike stands inside the paving area (x -80 to -3).
        var root = Vehicle(arena, "Bike", new Vector3(-30f, 0f, 0f));
        root.gameObject.AddComponent<VehicleMotor>();
        // Built inactive, so the bike wakes with its fields set, as a loaded scene does.
        root.gameObject.SetActive(false);
        var bike = root.gameObject.AddComponent<CyviroRccpBike>();
        bike.Frame = Part("Frame", root, Vector3.zero);
        bike.Steering = Part("Steering", bike.Frame, new Vector3(0f, 0.8f, 0.7f));
        bike.FrontWheel = Part("Front wheel", bike.Steering, new Vector3(0f, -0.46f, 0f));
        bike.RearWheel = Part("Rear wheel", bike.Frame, new Vector3(0f, Radius, -0.7f));
        // With a half-width of 0, each axle has one middle wheel named just "Front" or "Rear" and
        // no drawn model. The bike keeps that wheel.
        bike.Front = Axle(root, null, "Front", 0.7f, 0f);
        bike.Rear = Axle(root, null, "Rear", -0.7f, 0f);
        root.gameObject.SetActive(true);
        return bike;
    }

    static Transform Vehicle(PrototypeArena arena, string name, Vector3 at)
    {
        // Gravity is off on the body.
        var root = Part(name, arena.transform, at, typeof(Rigidbody), typeof(RCCP_CarController));
        var body = root.GetComponent<Rigidbody>();
        body.useGravity = false;
        body.mass = 1200f;
        body.inertiaTensor = new Vector3(1800f, 2000f, 500f);
        Part("Inputs", root, Vector3.zero, typeof(RCCP_Input));
        return root;
    }

    /// <summary>An axle with a grounded wheel at each side, or one in the middle; gives the left or middle one.</summary>
    static RCCP_WheelCollider Axle(Transform car, Transform drawn, string name, float z, float half)
    {
        var axle = Part(name + " axle", car, new Vector3(0f, Radius, z), typeof(RCCP_Axle)).GetComponent<RCCP_Axle>();
        axle.isSteer = z > 0f;
        // The left wheel is named "left" only when there is also a right one; a lone middle wheel
        // takes the axle's name.
        axle.leftWheelCollider = Wheel(axle.transform, drawn, half > 0f ? name + " left" : name, -half);
        if (half > 0f)
        {
            axle.rightWheelCollider = Wheel(axle.transform, drawn, name + " right", half);
        }
        return axle.leftWheelCollider;
    }

    static RCCP_WheelCollider Wheel(Transform axle, Transform drawn, string name, float x)
    {
        var at = Part(name, axle, new Vector3(x, 0f, 0f), typeof(WheelCollider), typeof(RCCP_WheelCollider));
        var collider = at.GetComponent<WheelCollider>();
        collider.radius = Radius;
        // Marked grounded, so code that counts wheels on the ground, as the drive trace does,
        // counts this one.
        collider.isGrounded = true;
        var wheel = at.GetComponent<RCCP_WheelCollider>();
        if (drawn != null)
        {
            // The model hangs under the drawn parts, not under the axle. It is placed at the
            // collider's position converted into the drawn parts' space, so the two line up.
            wheel.wheelModel = Part(name + " model", drawn, drawn.InverseTransformPoint(at.position));
        }
        return wheel;
    }

    /// <summary>Paint, and lamps on the emission atlas: at both sides, heads and indicators ahead, tails behind.</summary>
    static void Body(Transform drawn)
    {
        // Four corners, low at the rear (z -2.3) and high at the front (z 2.3). Submesh 0's two
        // triangles, 0-2-1 and 1-2-3, make one painted quad from them.
        var points = new List<Vector3>
        {
            new Vector3(-0.9f, 0.5f, -2.3f), new Vector3(0.9f, 0.5f, -2.3f), new Vector3(-0.9f, 1.3f, 2.3f), new Vector3(0.9f, 1.3f, 2.3f)
        };
        var uv = new List<Vector2> { default, default, default, default };
        var lamps = new List<int>();
        // Each lamp is one triangle 0.2 m wide and 0.1 m tall: k = 0 is (x - 0.1, y), k = 1 is (x
        // + 0.1, y) and k = 2 is (x - 0.1, y + 0.1). Its UVs step 0.1 across the atlas from (u,
        // v), and its indices go to the lamp submesh.
        void Lamp(float x, float y, float z, float u, float v)
        {
            for (var k = 0; k < 3; k++)
            {
                lamps.Add(points.Count);
                points.Add(new Vector3(x + 0.2f * (k & 1) - 0.1f, y + 0.1f * (k >> 1), z));
                uv.Add(new Vector2(u + 0.1f * (k & 1), v + 0.1f * (k >> 1)));
            }
        }
        // Each side (x = ±0.6) gets a headlight at the front, a tail light at the back and an
        // indicator further out at x = ±0.78. That makes six lamps, 18 vertices after the 4
        // corners.
        foreach (var side in new[] { -0.6f, 0.6f })
        {
            Lamp(side, 0.7f, 2.3f, 0.2f, 0.7f);
            Lamp(side, 0.8f, -2.3f, 0.2f, 0.2f);
            Lamp(side * 1.3f, 0.6f, 2.2f, 0.7f, 0.7f);
        }
        var mesh = new Mesh { name = "Coupe body", vertices = points.ToArray(), uv = uv.ToArray(), subMeshCount = 2 };
        mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
        mesh.SetTriangles(lamps, 1);
        mesh.RecalculateBounds();
        var body = Part("Body", drawn, Vector3.zero, typeof(MeshFilter), typeof(MeshRenderer));
        body.GetComponent<MeshFilter>().sharedMesh = mesh;
        // The materials follow submesh order: paint for the body quad, then the emission atlas for
        // the lamps.
        body.GetComponent<MeshRenderer>().sharedMaterials = new[]
        {
            new Material(Shader.Find("Standard")) { name = "Paint" }, new Material(Shader.Find("Standard")) { name = "AFRC_Emission_Atlas" }
        };
    }

    static GameObject Engine(string name)
    {
        var engine = new GameObject(name, typeof(RealisticEngineSound));
        Host.MakeAsset(engine);
        return engine;
    }

    static AudioClip Silence(string name) => AudioClip.Create(name, 22050, 1, 22050, false);

    static Transform Part(string name, Transform parent, Vector3 at, params Type[] kinds)
    {
        var part = new GameObject(name, kinds).transform;
        // The part is parented without keeping its world position, then placed in the parent's
        // space at the given point.
        part.SetParent(parent, false);
        part.localPosition = at;
        return part;
    }
}
