using System;
using System.Collections.Generic;
using Cyviro.Core;
using Cyviro.World;
using UnityEngine;

namespace Cyviro.World
{
    public enum RoadSurface
    {
        Asphalt,
        Setts,
        Paving
    }

    /// <summary>
    /// A stretch of road surface: a rectangle on the ground, in the arena's own space, from the
    /// smaller corner (x, z) to the larger one.
    /// </summary>
    [Serializable]
    public sealed class SurfaceArea
    {
        public RoadSurface Surface;
        public Vector2 From, To;

        public bool Holds(Vector3 point) =>
            point.x >= From.x && point.x <= To.x && point.z >= From.y && point.z <= To.y;
    }
}

namespace Cyviro
{
    /// <summary>
    /// How the arena looks: its time of day and the optional touches it shows.
    /// </summary>
    [Serializable]
    public sealed class WorldLook
    {
        /// <summary>The headlights' strength; above 0 it is night and the cars light their way.</summary>
        public float HeadlightIntensity;
        public float HeadlightRange = 40f;

        /// <summary>How long a tail light's trail lasts, s; 0 draws none.</summary>
        public float LightTrail;
        public bool Glinting;
        public bool Raining;
    }

    /// <summary>
    /// The arena: its look, its camera, its match and its road surfaces by place.
    /// </summary>
    public sealed class PrototypeArena : MonoBehaviour
    {
        /// <summary>No sound is made for the cars.</summary>
        public static bool Muted;

        /// <summary>Free cruising: the road does not shake the camera.</summary>
        public static bool Cruising;

        /// <summary>The shader of the glint material, under Resources.</summary>
        public const string GlintShader = "Shaders/Glint";

        public WorldLook Look = new WorldLook();
        public ChaseCamera ChaseCamera;
        public MatchSession Session = new MatchSession();

        /// <summary>The areas not of asphalt; where they overlap the first one listed counts.</summary>
        public List<SurfaceArea> Surfaces = new List<SurfaceArea>();

        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor"),
            Twinkle = Shader.PropertyToID("_Twinkle"), Softness = Shader.PropertyToID("_Softness");
        private readonly Dictionary<(Color, float, float), Material> glints = new Dictionary<(Color, float, float), Material>();

        public RoadSurface SurfaceAt(Vector3 point)
        {
            var local = transform.InverseTransformPoint(point);
            foreach (var area in Surfaces)
            {
                if (area.Holds(local))
                {
                    return area.Surface;
                }
            }
            return RoadSurface.Asphalt;
        }

        /// <summary>
        /// The material of a glint of this colour, made once for each colour, twinkle and softness and
        /// shared by every glint that asks for the same; null without the glint shader.
        /// </summary>
        public Material GlintMaterial(Color colour, float twinkle, float softness)
        {
            if (glints.TryGetValue((colour, twinkle, softness), out var material))
            {
                return material;
            }
            var shader = Resources.Load<Shader>(GlintShader);
            if (shader == null)
            {
                return null;
            }
            material = new Material(shader) { name = "Glint" };
            material.SetColor(BaseColor, colour);
            material.SetFloat(Twinkle, twinkle);
            material.SetFloat(Softness, softness);
            return glints[(colour, twinkle, softness)] = material;
        }

        /// <summary>Fits each RCCP car the arena holds with the game's parts.</summary>
        private void Start()
        {
            foreach (var car in GetComponentsInChildren<RCCP_CarController>(true))
            {
                car.gameObject.AddComponent<VehicleActor>().Arena = this;
                car.gameObject.AddComponent<CyviroRccpDriver>();
                car.gameObject.AddComponent<CyviroRccpBodyLean>();
                car.gameObject.AddComponent<CyviroRccpGround>().Initialize(this);
                CyviroRccpLamps.Fit(car);
                CyviroRccpDriver.OnCyviroLayers(car);
            }
        }
    }

    /// <summary>
    /// The camera following the player's vehicle, from behind it or from the driver's seat.
    /// </summary>
    public sealed class ChaseCamera : MonoBehaviour
    {
        public enum View
        {
            Behind,
            InVehicle
        }

        /// <summary>The view in use.</summary>
        public static View Mode = View.Behind;

        public Transform Target;

        /// <summary>Metres behind, above and from the seat; the shake in metres at strength 1; its fading rate per s and its noise rate.</summary>
        private const float Back = 6f, Above = 2.2f, Seat = 1.1f, Shake = 0.05f, Fade = 4f, Jitter = 25f;

        private float shake;
        private Vector3 shaken;

        /// <summary>Shakes the camera by this strength, 1 being a full shudder; it fades when not renewed.</summary>
        public void Rumble(float strength) => shake = Mathf.Max(shake, strength);

        private void LateUpdate()
        {
            var at = transform.position - shaken;
            var aim = transform.rotation;
            if (Target != null)
            {
                var inside = Mode == View.InVehicle;
                at = Target.position + Target.up * (inside ? Seat : Above) - Target.forward * (inside ? 0f : Back);
                aim = inside ? Target.rotation : Quaternion.LookRotation(Target.position + Target.up - at, Vector3.up);
            }
            var t = Time.time * Jitter;
            shaken = aim * new Vector3(Mathf.PerlinNoise(t, 0f) - 0.5f, Mathf.PerlinNoise(0f, t) - 0.5f, 0f) * (2f * Shake * shake);
            transform.SetPositionAndRotation(at + shaken, aim);
            shake *= Mathf.Exp(-Fade * Time.deltaTime);
        }
    }
}
