using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// <summary>
    /// Road sounds made by code, each once: a second of rumble that loops without a seam.
    /// </summary>
    public static class ProceduralSounds
    {
        private const int Rate = 22050;
        private static AudioClip setts, paving;

        /// <summary>Tyres over setts: a knock at each stone's edge over a rough rumble.</summary>
        public static AudioClip Setts => setts != null ? setts : setts = Rumble("Setts", 14, 0.6f, 1f);

        /// <summary>Tyres over paving: fewer, softer joints over a finer grit.</summary>
        public static AudioClip Paving => paving != null ? paving : paving = Rumble("Paving", 6, 0.3f, 0.5f);

        private static AudioClip Rumble(string name, int knocks, float knock, float grit)
        {
            var samples = new float[Rate];
            var seed = 1u;
            var low = 0f;
            for (var i = 0; i < samples.Length; i++)
            {
                low += (2f * Next(ref seed) - 1f - low) * 0.08f;
                // A whole number of knocks a second, so the loop's end meets its start.
                var since = i * knocks % Rate / (float)(Rate * knocks);
                var thud = Mathf.Sin(2f * Mathf.PI * 70f * since) * Mathf.Exp(-40f * since);
                samples[i] = Mathf.Clamp(knock * thud + 2f * grit * low, -1f, 1f);
            }
            var clip = AudioClip.Create(name, Rate, 1, Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>The next of a fixed series of numbers from 0 to 1, so the same seed makes the same sound or rain.</summary>
        internal static float Next(ref uint seed)
        {
            seed = seed * 1664525u + 1013904223u;
            return (seed >> 8) / 16777216f;
        }
    }

    /// <summary>
    /// The optional graphics layers, on or off by the player's settings.
    /// </summary>
    public static class GraphicsLayers
    {
        public enum Layer
        {
            /// <summary>The headlight beams drawn in the air.</summary>
            LitAir
        }

        /// <summary>The layers that are on.</summary>
        public static readonly HashSet<Layer> Shown = new HashSet<Layer> { Layer.LitAir };

        public static bool On(Layer layer) => Shown.Contains(layer);
    }

    public static class HeadlightCookie
    {
        private const int Size = 64;
        private static Texture2D lowBeam;

        /// <summary>
        /// A dipped beam: lit below a cut-off just under the middle, which steps up on the kerb side
        /// (right), dark above it, and dark at the rim so the clamped edge shows nothing.
        /// </summary>
        public static Texture2D LowBeam()
        {
            if (lowBeam != null)
            {
                return lowBeam;
            }
            var pixels = new Color[Size * Size];
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    float u = (x + 0.5f) / Size * 2f - 1f, v = (y + 0.5f) / Size * 2f - 1f;
                    var cut = -0.05f + Mathf.Max(0f, u) * 0.25f;
                    var lit = Mathf.Clamp01((cut - v) / 0.08f) * Mathf.Clamp01((1f - Mathf.Max(Mathf.Abs(u), Mathf.Abs(v))) / 0.1f);
                    pixels[y * Size + x] = new Color(lit, lit, lit, lit);
                }
            }
            lowBeam = new Texture2D(Size, Size) { name = "Low beam", wrapMode = TextureWrapMode.Clamp };
            lowBeam.SetPixels(pixels);
            lowBeam.Apply();
            return lowBeam;
        }
    }

    /// <summary>
    /// Points of light that catch the eye on a lit lens.
    /// </summary>
    public static class Glints
    {
        /// <summary>The glint's width, m, and the depth of a headlight lens's front, m.</summary>
        private const float Size = 0.35f, Depth = 0.08f;

        public static bool For(WorldLook look) => look != null && look.Glinting;

        /// <summary>A glint under the car at a place, showing its face toward where it faces.</summary>
        public static Renderer Attach(Transform car, Vector3 at, Vector3 facing, Material material)
        {
            var glint = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.DestroyImmediate(glint.GetComponent<Collider>());
            glint.name = "Glint";
            glint.transform.SetParent(car, false);
            // A quad shows its face along its -z.
            glint.transform.SetPositionAndRotation(at, Quaternion.LookRotation(-facing, car.up));
            glint.transform.localScale = Vector3.one * Size;
            var renderer = glint.GetComponent<Renderer>();
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return renderer;
        }

        /// <summary>
        /// A headlight lens's box: only its points within <see cref="Depth"/> of the frontmost one, so a
        /// lens that wraps round the wing still gives the glass the light shines through.
        /// </summary>
        public static Bounds Headlight(List<Vector3> points)
        {
            var ahead = points[0];
            foreach (var p in points)
            {
                if (p.z > ahead.z) ahead = p;
            }
            var box = new Bounds(ahead, Vector3.zero);
            foreach (var p in points)
            {
                if (p.z >= ahead.z - Depth) box.Encapsulate(p);
            }
            return box;
        }
    }

    /// <summary>
    /// Streaks of the tail lights drawn behind a fast car.
    /// </summary>
    public static class LightTrails
    {
        /// <summary>The trails' material, under Resources.</summary>
        public const string MaterialPath = "Materials/LightTrail";

        /// <summary>The share of top speed where the trails begin; they are full at top speed.</summary>
        private const float From = 0.3f;

        public static bool For(WorldLook look) => look != null && look.LightTrail > 0f;

        /// <summary>A trail from each lens, lasting that many seconds, as tall as the lens; none drawn yet.</summary>
        public static TrailRenderer[] Attach(Transform car, List<Renderer> lenses, float time)
        {
            var material = Resources.Load<Material>(MaterialPath);
            var trails = new TrailRenderer[lenses.Count];
            for (var i = 0; i < trails.Length; i++)
            {
                var trail = new GameObject("Light trail", typeof(TrailRenderer)).GetComponent<TrailRenderer>();
                trail.transform.SetParent(lenses[i].transform, false);
                trail.time = time;
                trail.startWidth = lenses[i].transform.lossyScale.y;
                trail.endWidth = 0f;
                trail.minVertexDistance = 0.1f;
                trail.startColor = new Color(1f, 0.08f, 0.04f, 1f);
                trail.endColor = new Color(1f, 0.08f, 0.04f, 0f);
                trail.widthMultiplier = 0f;
                trail.emitting = false;
                trail.sharedMaterial = material;
                trail.shadowCastingMode = ShadowCastingMode.Off;
                trails[i] = trail;
            }
            return trails;
        }

        /// <summary>Draws the trails by speed: none below <see cref="From"/> of top speed, full width at it.</summary>
        public static void Update(TrailRenderer[] trails, float speed, float topSpeed)
        {
            var share = topSpeed > 0f ? Mathf.InverseLerp(From * topSpeed, topSpeed, speed) : 0f;
            foreach (var trail in trails)
            {
                if (trail == null) continue;
                trail.emitting = share > 0f;
                trail.widthMultiplier = share;
            }
        }
    }

    /// <summary>
    /// Rain falling through the headlight beams, shown while they shine: streaks in a box ahead of
    /// the lamps, falling and coming back in at the top.
    /// </summary>
    public sealed class HeadlightRain : MonoBehaviour
    {
        /// <summary>The streaks' material, under Resources; its shader lights them by the beams.</summary>
        public const string MaterialPath = "Materials/HeadlightRain";

        private const int Drops = 160;
        /// <summary>Metres: ahead of the lamps, to each side of them, over them; a streak's length and width; fall in m/s.</summary>
        private const float Reach = 18f, Spread = 1.5f, Rise = 2.5f, Length = 0.25f, Width = 0.01f, Fall = 9f;

        private MeshRenderer streaks;
        private Mesh mesh;
        private float height, fallen;

        public static bool For(WorldLook look) => look != null && look.Raining;

        public bool Shining
        {
            get => streaks.enabled;
            set => streaks.enabled = value;
        }

        /// <summary>Rain ahead of the lamps at left and right (the car's space), from the ground up.</summary>
        public static HeadlightRain Attach(Transform car, Vector3 left, Vector3 right, float ground)
        {
            var holder = new GameObject("Headlight rain", typeof(MeshFilter), typeof(MeshRenderer));
            holder.transform.SetParent(car, false);
            var rain = holder.AddComponent<HeadlightRain>();
            rain.height = Mathf.Max(left.y, right.y) + Rise - ground;
            float side = Mathf.Min(left.x, right.x) - Spread, across = Mathf.Abs(right.x - left.x) + 2f * Spread, front = Mathf.Max(left.z, right.z);

            var seed = 7u;
            float Next() => ProceduralSounds.Next(ref seed);
            // Each drop is drawn twice, one height apart, so the box stays full as the streaks fall.
            var vertices = new Vector3[Drops * 8];
            var triangles = new int[Drops * 12];
            int[] quad = { 0, 2, 3, 0, 3, 1 };
            for (var i = 0; i < Drops * 2; i++)
            {
                var at = i % 2 == 0 ? new Vector3(side + Next() * across, ground + Next() * rain.height, front + Next() * Reach) : vertices[4 * i - 4] + Vector3.up * rain.height;
                for (var k = 0; k < 4; k++) vertices[4 * i + k] = at + new Vector3((k & 1) * Width, (k >> 1) * Length, 0f);
                for (var k = 0; k < 6; k++) triangles[6 * i + k] = 4 * i + quad[k];
            }
            rain.mesh = new Mesh { name = "Headlight rain", vertices = vertices, triangles = triangles };
            rain.mesh.RecalculateBounds();
            holder.GetComponent<MeshFilter>().sharedMesh = rain.mesh;
            rain.streaks = holder.GetComponent<MeshRenderer>();
            rain.streaks.sharedMaterial = Resources.Load<Material>(MaterialPath);
            rain.streaks.shadowCastingMode = ShadowCastingMode.Off;
            return rain;
        }

        private void Update()
        {
            fallen = Mathf.Repeat(fallen + Fall * Time.deltaTime, height);
            transform.localPosition = Vector3.down * fallen;
        }

        private void OnDestroy() => Destroy(mesh);
    }
}
