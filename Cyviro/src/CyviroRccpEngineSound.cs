using Cyviro;
using SkrilStudio;
using System;
using System.IO;
using UnityEngine;

/// <summary>The RES2 engine for every RCCP vehicle: the package's own RealisticEngineSound for its class.</summary>
/// <remarks>
/// The engine plays from outside, or from the driver's seat while the in-vehicle view is on. RCCP's own engine
/// clips are silenced, and the engine is fed the car's RPM, speed, gear shifts and throttle.
/// </remarks>
[DefaultExecutionOrder(110)]
public sealed class CyviroRccpEngineSound : MonoBehaviour
{
    /// <summary>
    /// Resources subfolder holding one CyviroRccpEngineSoundSet per engine, loaded by the engine's
    /// name as "EngineSounds/&lt;engine&gt;".
    /// </summary>
    public const string Folder = "EngineSounds";
    /// <summary>
    /// Throttle below this counts as released, so a resting stick does not hold the gas sound on;
    /// reverse uses the negative of it.
    /// </summary>
    private const float Pressed = 0.01f;

    /// <summary>What each vehicle group's class with no engine of its own plays.</summary>
    public static readonly (string group, string engine)[] GroupEngines =
    {
        ("Free", "V8 American Classic Supercharged"),
        ("Racing/B Class", "i4 Japanese"),
        ("Racing/A Class", "i6 German Turbo"),
        ("Racing/S Class", "V8 Italian"),
        ("Racing/R Class", "Rotary Turbo"),
        ("Racing/X Class", "V10 Italian"),
        ("Urban/Police", "V8 American Modern Supercharged"),
        ("Military", "Diesel German Turbo"),
    };

    /// <summary>The package engine a vehicle plays: its own if it has one, else its class's.</summary>
    public static string EngineFor(VehicleEntry entry)
    {
        if (entry != null && !string.IsNullOrEmpty(entry.EngineSound))
        {
            return entry.EngineSound;
        }

        // With no entry at all the vehicle is treated as the "Free" group, so it gets the first
        // engine in the table.
        var group = entry != null ? entry.Group : "Free";
        foreach (var (itsGroup, engine) in GroupEngines)
        {
            if (itsGroup == group)
            {
                return engine;
            }
        }

        // An unknown group falls back to the first pair, so this always returns a name and never
        // null while the table has entries.
        return GroupEngines[0].engine;
    }

    private RCCP_CarController car;
    private RealisticEngineSound outside;
    private RealisticEngineSound inside;
    private float nextListenerLook;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Install()
    {
        // Removing before adding keeps a single subscription when this runs again, such as after a
        // domain reload with Enter Play Mode options.
        RCCP_Events.OnRCCPSpawned -= Fit;
        RCCP_Events.OnRCCPSpawned += Fit;
        RCCP_Events.OnRCCPAISpawned -= Fit;
        RCCP_Events.OnRCCPAISpawned += Fit;
    }

    public static void Fit(RCCP_CarController car)
    {
        // An existing component means this car was already fitted; a second one would stack
        // another engine and halve the skid volume again.
        if (car == null || car.GetComponent<CyviroRccpEngineSound>() != null)
        {
            return;
        }

        // Skid and crash clips are swapped even when no engine set is found below, so a car
        // without a set still gets them.
        FitSounds(car);
        var set = Resources.Load<CyviroRccpEngineSoundSet>(Folder + "/" + EngineFor(EntryOf(car)));
        // A set without a usable exterior engine leaves the car with no component, and its RCCP
        // engine clips are not silenced.
        if (set == null || set.Exterior == null || set.Exterior.GetComponent<RealisticEngineSound>() == null)
        {
            return;
        }

        car.gameObject.AddComponent<CyviroRccpEngineSound>().Build(car, set);
    }

    /// <summary>The RCCP drivetrain sounds we rework to match: the house skid, and the crunches of a real crash.</summary>
    private static void FitSounds(RCCP_CarController car)
    {
        var audio = car.GetComponentInChildren<RCCP_Audio>(true);
        if (audio == null)
        {
            return;
        }

        var skid = Resources.Load<AudioClip>("Audio/brake_scrub");
        // Comparing with the clip already set keeps the volume halving from applying twice to the
        // same sound.
        if (skid != null && audio.brakeSound != null && audio.brakeSound.audioClips != skid)
        {
            audio.brakeSound.audioClips = skid;
            audio.brakeSound.maxVolume *= 0.5f;
        }

        // Only the impact clips that exist are kept; when none load, RCCP's own crash clips stay.
        var crunches = Array.FindAll(new[] { "impact", "impact_1", "impact_2" }, name =>
            Resources.Load<AudioClip>("Audio/" + name) != null);
        if (crunches.Length > 0 && audio.crashSound != null)
        {
            audio.crashSound.audioClips = Array.ConvertAll(crunches, name =>
                Resources.Load<AudioClip>("Audio/" + name));
        }
    }

    /// <summary>The database entry of a spawned RCCP vehicle: matched by the clone's name, the player's otherwise.</summary>
    private static VehicleEntry EntryOf(RCCP_CarController car)
    {
        var database = VehicleDatabase.Load();
        if (database == null)
        {
            return null;
        }

        // Spawned copies carry Unity's "(Clone)" suffix, so "Car(Clone)" is matched against an
        // entry whose Drivable file name is "Car".
        var name = car.name.Replace("(Clone)", "").Trim();
        foreach (var entry in database.Vehicles)
        {
            if (entry != null && !string.IsNullOrEmpty(entry.Drivable) && Path.GetFileName(entry.Drivable) == name)
            {
                return entry;
            }
        }

        // No name matches, so the player's chosen vehicle is assumed, as long as it names a
        // drivable.
        var chosen = VehicleChoice.Entry;
        return chosen != null && !string.IsNullOrEmpty(chosen.Drivable) ? chosen : null;
    }

    private void Build(RCCP_CarController owner, CyviroRccpEngineSoundSet set)
    {
        car = owner;

        // The package's engine replaces the RCCP one, RCCP's clips silenced.
        var audio = car.GetComponentInChildren<RCCP_Audio>(true);
        if (audio != null)
        {
            // These clips are set to null rather than muted, so RCCP has nothing to play once the
            // package engine takes over.
            audio.DisableEngineSounds();
            audio.gearboxSound.audioClips = null;
            audio.reverseSound.audioClips = null;
            audio.windSound.audioClips = null;
            audio.turboSound.audioClips = null;
            audio.blowSound.audioClips = null;
            audio.exhaustFlameSound.audioClips = null;
            audio.limiterSound.audioClips = null;
        }

        var holder = new GameObject("RES2 Engine Sound").transform;
        holder.SetParent(transform, false);
        outside = Make(set.Exterior, set.Effects, holder);
        // The interior engine runs only while its view does.
        inside = set.Interior != null ? Make(set.Interior, set.InteriorEffects, holder) : null;
        if (inside != null)
        {
            // Starts inactive; Update turns it on only in the in-vehicle view.
            inside.gameObject.SetActive(false);
        }
    }

    private RealisticEngineSound Make(GameObject prefab, GameObject[] effects, Transform holder)
    {
        var engine = UnityEngine.Object.Instantiate(prefab, holder, false).GetComponent<RealisticEngineSound>();
        if (engine == null)
        {
            return null;
        }

        if (car.Engine != null)
        {
            // Matching the package's limit to the car's top RPM keeps its RPM curve aligned with
            // what RCCP reports.
            engine.maxRPMLimit = car.Engine.maxEngineRPM;
        }

        foreach (var effect in effects)
        {
            if (effect != null)
            {
                UnityEngine.Object.Instantiate(effect, engine.transform, false);
            }
        }

        return engine;
    }

    private void Update()
    {
        if (car == null || outside == null)
        {
            return;
        }

        // Without an interior engine the outside one keeps playing in the cockpit view too.
        var interior = inside != null && ChaseCamera.Mode == ChaseCamera.View.InVehicle;
        var running = car.engineRunning;
        Show(outside, running && !interior);
        if (inside != null)
        {
            Show(inside, running && interior);
        }

        if (running)
        {
            // Only the audible engine is fed; the silent one keeps its last values until it is
            // shown again.
            Feed(interior ? inside : outside);
        }
    }

    private static void Show(RealisticEngineSound engine, bool on)
    {
        // Calling SetActive only on a change avoids the activation work every frame.
        if (engine.gameObject.activeSelf != on)
        {
            engine.gameObject.SetActive(on);
        }
    }

    private void Feed(RealisticEngineSound engine)
    {
        // carMaxSpeed feeds the engine's load, so it has to be the car's own.
        if (car.maximumSpeed > 0f)
        {
            engine.carMaxSpeed = car.maximumSpeed;
        }

        engine.engineCurrentRPM = car.engineRPM;
        // Speed is made positive because RCCP reports reverse speed as negative.
        engine.carCurrentSpeed = Mathf.Abs(car.speed);
        var shifting = car.Gearbox != null && car.Gearbox.shiftingNow;
        var reversing = car.direction == -1;
        engine.isShifting = shifting;
        // No gas is heard mid-shift; in reverse, a throttle held either way counts as pressed.
        engine.gasPedalPressing = !shifting && (car.throttleInput_P >= Pressed || reversing && car.throttleInput_P <= -Pressed);
        engine.isReversing = reversing && engine.enableReverseGear;

        // The engine needs the scene's audio listener, looked up at most once a second while it has none.
        if (engine.audioListener == null && Time.unscaledTime >= nextListenerLook)
        {
            // The one-second wait spans every engine of this car, since the timestamp is held per
            // component.
            nextListenerLook = Time.unscaledTime + 1f;
            engine.audioListener = FindFirstObjectByType<AudioListener>();
        }
    }
}

/// <summary>The engine a RCCP vehicle plays: the package's engine prefabs and the effect prefabs placed under them.</summary>
[CreateAssetMenu(menuName = "Cyviro/RCCP Engine Sound", fileName = "EngineSound")]
public sealed class CyviroRccpEngineSoundSet : ScriptableObject
{
    [Tooltip("The engine from outside: a RealisticEngineSound prefab of the package.")]
    public GameObject Exterior;

    [Tooltip("The same engine from the driver's seat, the package's interior recording; none keeps the outside one there.")]
    public GameObject Interior;

    [Tooltip("The package's effect prefabs under the outside engine.")]
    public GameObject[] Effects = Array.Empty<GameObject>();

    [Tooltip("The effects under the inside engine, one for each outside one: its interior version where the package has one.")]
    public GameObject[] InteriorEffects = Array.Empty<GameObject>();
}
