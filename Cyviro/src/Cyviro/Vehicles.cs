using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// A vehicle taking part in an arena's match.
    /// </summary>
    public sealed class VehicleActor : MonoBehaviour
    {
        public PrototypeArena Arena;
    }

    /// <summary>
    /// What the player asks of the vehicle, set by whoever controls it.
    /// </summary>
    public sealed class VehicleCommands
    {
        /// <summary>Gas forward up to 1; below 0 brakes, then reverses.</summary>
        public float Throttle;

        /// <summary>-1 full left to 1 full right.</summary>
        public float Steering;

        public bool Handbrake;

        /// <summary>Gas and brake held together, for a burnout.</summary>
        public bool BothPedals;
    }

    /// <summary>
    /// Speeds in m/s, acceleration in m/s².
    /// </summary>
    [Serializable]
    public sealed class VehicleTuning
    {
        public float TopSpeed = 50f;
        public float BoostTopSpeed = 60f;
        public float Acceleration = 8f;
    }

    /// <summary>
    /// The vehicle's body, the commands it is given and the states the match puts it in.
    /// </summary>
    public sealed class VehicleMotor : MonoBehaviour
    {
        /// <summary>How fast a lowered speed limit comes down, m/s².</summary>
        private const float LimitFall = 3f;

        private Rigidbody body;

        public Rigidbody Body
        {
            get
            {
                if (body == null) body = GetComponent<Rigidbody>();
                return body;
            }
        }

        public VehicleCommands Commands = new VehicleCommands();
        public VehicleTuning Tuning = new VehicleTuning();

        /// <summary>0 holds the road; at 1 the tyres have no sideways grip left.</summary>
        public float Slide;
        public bool SpinOut;

        /// <summary>The power is cut to <see cref="PowerShare"/> of the throttle and of the top speed.</summary>
        public bool PowerCut;
        public float PowerShare = 1f;
        public bool Boosting;
        public float SpeedMultiplier = 1f;
        public float AccelerationMultiplier = 1f;

        /// <summary>The launch charge shown to the player, 0 to 1.</summary>
        public float LaunchCharge;

        public float HeldThrottle => Mathf.Clamp01(Commands.Throttle);

        public float Speed => Body != null ? Body.linearVelocity.magnitude : 0f;

        /// <summary>
        /// The speed limit one step on toward its target. A raised limit takes hold at once. A lowered
        /// one starts no higher than 1 m/s over the car's pace, where its throttle has faded out, and
        /// comes down from there at <see cref="LimitFall"/>, so losing a boost slows the car gently
        /// instead of braking it at twice the whole excess.
        /// </summary>
        public static float Eased(float current, float target, float pace, float dt) =>
            target >= current ? target : Mathf.Max(target, Mathf.Min(current, pace + 1f) - LimitFall * dt);
    }

    /// <summary>
    /// How the body sways on its springs: pitch, roll and heave from how the body's velocity changes
    /// between physics steps, eased, settling back to rest while off the ground.
    /// </summary>
    public sealed class WeightTransfer
    {
        /// <summary>Degrees and metres per m/s² felt, the most of each, and the easing time in s.</summary>
        private const float PitchPer = 0.35f, RollPer = 0.4f, HeavePer = 0.004f, MostLean = 5f, MostHeave = 0.06f, Settle = 0.15f;

        private Vector3 before;
        private bool stepped;
        private float pitch, roll;

        /// <summary>x: pitch, nose up; y: roll, right side up; degrees.</summary>
        public Vector2 Lean => new Vector2(pitch, roll);

        /// <summary>Rise of the body, m; it sinks when pushed up.</summary>
        public float Heave { get; private set; }

        public void Step(Rigidbody body, bool grounded, float dt)
        {
            var velocity = body.linearVelocity;
            // Off the ground, and on the first step, nothing is felt and the body settles.
            var felt = stepped && grounded && dt > 0f ? Quaternion.Inverse(body.rotation) * ((velocity - before) / dt) : Vector3.zero;
            before = velocity;
            stepped = true;
            var ease = 1f - Mathf.Exp(-dt / Settle);
            pitch = Mathf.Lerp(pitch, Mathf.Clamp(felt.z * PitchPer, -MostLean, MostLean), ease);
            roll = Mathf.Lerp(roll, Mathf.Clamp(felt.x * RollPer, -MostLean, MostLean), ease);
            Heave = Mathf.Lerp(Heave, Mathf.Clamp(-felt.y * HeavePer, -MostHeave, MostHeave), ease);
        }
    }

    /// <summary>
    /// The styling put on a vehicle.
    /// </summary>
    public sealed class VehicleStyling : MonoBehaviour
    {
        /// <summary>The ride height the styling gives, m over the standard.</summary>
        public float Stance;
    }

    [Serializable]
    public sealed class VehicleEntry
    {
        /// <summary>The vehicle's prefab path; its file name is the spawned car's name.</summary>
        public string Drivable = "";

        /// <summary>Its class, such as "Racing/A Class".</summary>
        public string Group = "";

        /// <summary>Its own engine sound, or empty for its class's.</summary>
        public string EngineSound = "";
    }

    /// <summary>
    /// The game's vehicle list, an asset under Resources.
    /// </summary>
    public sealed class VehicleDatabase : ScriptableObject
    {
        public const string Path = "VehicleDatabase";

        public List<VehicleEntry> Vehicles = new List<VehicleEntry>();

        public static VehicleDatabase Load() => Resources.Load<VehicleDatabase>(Path);
    }

    public static class VehicleChoice
    {
        /// <summary>The vehicle the player chose.</summary>
        public static VehicleEntry Entry;
    }
}
