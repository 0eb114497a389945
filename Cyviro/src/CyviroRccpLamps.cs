using System.Collections.Generic;
using Cyviro;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Cuts a car body's lamp lenses into their own materials and drives the
/// headlights, tail, brake and reversing lights that go with them.
/// </summary>
/// <remarks>
/// The controller's own RCCP_Lights, its light cones and any lens flares are
/// turned off in Fit. The body's emission submesh is split by where each
/// triangle sits in the atlas: head lamp, tail lamp, indicator or the rest.
/// Each lens becomes its own material, glowing only when its lamp is on. At
/// night each head lamp gets a spot light with a low-beam cookie.
/// </remarks>
[DefaultExecutionOrder(110)]
public sealed class CyviroRccpLamps : MonoBehaviour
{
    public enum Lens
    {
        Head,
        Tail,
        Indicator,
        Other
    }

    private readonly Dictionary<Lens, Material> lenses = new Dictionary<Lens, Material>();
    private readonly Dictionary<Lens, Bounds[]> sides = new Dictionary<Lens, Bounds[]>();
    private readonly List<Light> headlights = new List<Light>();
    private readonly List<Renderer> glints = new List<Renderer>();
    private Light[] tailGlows = new Light[0];
    private Light[] reverses = new Light[0];

    private RCCP_CarController controller;
    private VehicleMotor motor;
    private PrototypeArena arena;
    private Renderer beam;
    private HeadlightRain rain;
    private TrailRenderer[] trails;
    private Mesh split;
    private Mesh airBox;
    private Material air;
    private Renderer bodyRenderer;

    private bool night, dark;
    private float head, tail, glow, back, seed;

    private static readonly Color HeadGlass = new Color(0.78f, 0.80f, 0.84f),
        TailGlass = new Color(0.32f, 0.02f, 0.02f), AmberGlass = new Color(0.42f, 0.20f, 0.02f);
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor"),
        BaseColor = Shader.PropertyToID("_BaseColor"), Smoothness = Shader.PropertyToID("_Smoothness");

    /// <summary>
    /// A lens material is named after its lamp, and a carved mesh after the
    /// body it came from, so a carved body can be recognised again.
    /// </summary>
    public const string LensPrefix = "Lamp ", SplitSuffix = " (lamps)";
    public const string HeadMark = "Lamp mark Head", TailMark = "Lamp mark Tail";

    private const float HeadNight = 7f, HeadDay = 1.4f, TailNight = 1.8f, BrakeLens = 10f;
    private const float HeadShare = 1.4f;     // of HeadlightIntensity, per lamp
    private const float HeadPitch = 0.5f, HeadAngle = 82f, HeadInner = 64f;
    private const float TailGlow = 1.4f, BrakeGlow = 5f, TailReach = 4.5f;
    private const float ReverseGlow = 5f, ReverseReach = 9f;
    private const float AirHalfWidth = 6f, AirReach = 20f, AirHeadroom = 0.8f, DryAir = 0.022f;
    private const float Ease = 30f;

    /// <summary>
    /// Splits the car's Body into its lamps and turns off the controller's own
    /// lights, cones and lens flares. If the body cannot be split, the car is
    /// left with its own lights.
    /// </summary>
    public static void Fit(RCCP_CarController car)
    {
        foreach (LensFlareComponentSRP flare in car.GetComponentsInChildren<LensFlareComponentSRP>(true))
            flare.enabled = false;

        var lamps = car.gameObject.AddComponent<CyviroRccpLamps>();
        // The body is split before the controller's lights are touched, so a car that cannot be
        // split keeps them. Lens flares are already off by then in either case.
        if (!lamps.Split(car.transform))
        {
            Object.DestroyImmediate(lamps);
            return;
        }

        RCCP_Lights rccp = car.GetComponentInChildren<RCCP_Lights>(true);
        if (rccp != null) rccp.gameObject.SetActive(false);
        foreach (RCCP_LightCones cones in car.GetComponentsInChildren<RCCP_LightCones>(true))
            Object.DestroyImmediate(cones);
    }

    private static Lens LensAt(Vector2 uv)
    {
        // The atlas is read as quadrants: lower left is tail, lower right is other, upper left is
        // head and upper right is indicator.
        if (uv.y < 0.5f) return uv.x < 0.5f ? Lens.Tail : Lens.Other;
        return uv.x < 0.5f ? Lens.Head : Lens.Indicator;
    }

    private bool Split(Transform root)
    {
        MeshFilter body = null;
        foreach (MeshFilter candidate in root.GetComponentsInChildren<MeshFilter>(true))
            if (candidate.name == "Body") body = candidate;
        MeshRenderer renderer = body != null ? body.GetComponent<MeshRenderer>() : null;
        // The mesh must be readable, because UVs, vertices and triangles are read from it.
        if (renderer == null || body.sharedMesh == null || !body.sharedMesh.isReadable) return false;

        // A body already carved is recognised by its mesh name and never split a second time.
        if (SplitAhead(root, body, renderer)) return true;

        if (body.sharedMesh.subMeshCount < 2) return false;
        Mesh mesh = body.sharedMesh;
        Material[] materials = renderer.sharedMaterials;
        // Only a second material whose name starts with AFRC_Emission is taken as the lamp atlas.
        if (materials.Length < 2 || materials[1] == null || !materials[1].name.StartsWith("AFRC_Emission")) return false;

        bodyRenderer = renderer;
        Vector2[] uv = mesh.uv;
        Vector3[] vertices = mesh.vertices;
        int[] triangles = mesh.GetTriangles(1);
        var groups = new Dictionary<Lens, List<int>>();
        foreach (Lens lens in System.Enum.GetValues(typeof(Lens))) groups[lens] = new List<int>();

        for (int i = 0; i < triangles.Length; i += 3)
        {
            Vector2 centre = (uv[triangles[i]] + uv[triangles[i + 1]] + uv[triangles[i + 2]]) / 3f;
            // A whole triangle goes to the lens under its UV centroid, so a triangle straddling
            // two quadrants is never cut. With centroid (0.3, 0.7) it joins Head.
            groups[LensAt(centre)].AddRange(new[] { triangles[i], triangles[i + 1], triangles[i + 2] });
        }

        // Splitting works on a copy, so the shared mesh asset stays untouched. The copy is
        // destroyed in OnDestroy.
        split = Object.Instantiate(mesh);
        split.name = mesh.name + SplitSuffix;
        var used = new List<Lens>();
        foreach (KeyValuePair<Lens, List<int>> kv in groups)
            if (kv.Value.Count > 0) used.Add(kv.Key);

        // Submesh 0 keeps the first material, each non-empty lens gets one submesh after it,
        // in enum order, and the submeshes after the atlas follow with their own materials.
        int rest = System.Math.Min(mesh.subMeshCount, materials.Length) - 2;
        split.subMeshCount = 1 + used.Count + rest;
        var built = new Material[1 + used.Count + rest];
        built[0] = materials[0];
        for (int i = 0; i < used.Count; i++)
        {
            Lens lens = used[i];
            split.SetTriangles(groups[lens], 1 + i);
            built[1 + i] = lenses[lens] = Lamp(materials[1], lens);
            sides[lens] = Sides(root, body.transform, vertices, groups[lens], lens == Lens.Head);
        }
        for (int i = 0; i < rest; i++)
        {
            split.SetTriangles(mesh.GetTriangles(2 + i), 1 + used.Count + i);
            built[1 + used.Count + i] = materials[2 + i];
        }

        body.sharedMesh = split;
        renderer.sharedMaterials = built;
        return true;
    }

    /// <summary>
    /// A Body a previous pass already carved. Its lens submeshes are found
    /// again by their material names and given fresh materials and sides.
    /// </summary>
    private bool SplitAhead(Transform root, MeshFilter body, MeshRenderer renderer)
    {
        Mesh mesh = body.sharedMesh;
        if (!mesh.name.EndsWith(SplitSuffix)) return false;

        var materials = renderer.sharedMaterials;
        Vector3[] vertices = mesh.vertices;
        for (int i = 0; i < materials.Length && i < mesh.subMeshCount; i++)
        {
            string name = materials[i] != null ? materials[i].name : "";
            // Only materials named LensPrefix plus a Lens value are taken. Any other name is left
            // as it is.
            if (!name.StartsWith(LensPrefix) || !System.Enum.TryParse(name.Substring(LensPrefix.Length), out Lens lens)) continue;
            // A fresh copy is made of the lens material from the earlier pass. For Other, that
            // material's emission is carried over.
            materials[i] = lenses[lens] = Lamp(materials[i], lens);
            sides[lens] = Sides(root, body.transform, vertices, mesh.GetTriangles(i), lens == Lens.Head);
        }

        // The body bounds are moved into the car root's space, the same space the lamp boxes use.
        Bounds bounds = new Bounds(root.InverseTransformPoint(body.transform.TransformPoint(mesh.bounds.min)), Vector3.zero);
        bounds.Encapsulate(root.InverseTransformPoint(body.transform.TransformPoint(mesh.bounds.max)));

        // A lamp without its own lens stands at its mark, if the car has one,
        // and otherwise at the corners of the body.
        foreach ((Lens lens, string name) in new[] { (Lens.Head, HeadMark), (Lens.Tail, TailMark) })
        {
            Transform mark = root.Find(name);
            if (mark != null && !sides.ContainsKey(lens))
                sides[lens] = new[] { new Bounds(root.InverseTransformPoint(mark.position), new Vector3(0.16f, 0.1f, 0.04f)) };
        }
        if (!sides.ContainsKey(Lens.Head)) sides[Lens.Head] = Corners(bounds, true);
        if (!sides.ContainsKey(Lens.Tail)) sides[Lens.Tail] = Corners(bounds, false);

        bodyRenderer = renderer;
        renderer.sharedMaterials = materials;
        return true;
    }

    /// <summary>
    /// Two lamps near the front or rear corners of the body's bounds.
    /// </summary>
    private static Bounds[] Corners(Bounds body, bool front)
    {
        float depth = front ? body.max.z - 0.05f : body.min.z + 0.05f;
        float height = body.min.y + body.size.y * 0.4f;
        float half = body.extents.x * 0.66f;
        var flat = new Vector3(0.18f, 0.10f, 0.04f);
        return new[]
        {
            new Bounds(new Vector3(body.center.x - half, height, depth), flat),
            new Bounds(new Vector3(body.center.x + half, height, depth), flat)
        };
    }

    private static Material Lamp(Material atlas, Lens lens)
    {
        var material = new Material(atlas) { name = LensPrefix + lens };
        material.EnableKeyword("_EMISSION");
        material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        material.SetColor(BaseColor, lens == Lens.Indicator ? AmberGlass : lens == Lens.Tail ? TailGlass : lens == Lens.Head ? HeadGlass : Color.white);
        material.SetFloat(Smoothness, 0.9f);
        // Head, tail and indicator lenses start black and only glow through Apply. Other keeps the
        // atlas emission.
        material.SetColor(EmissionColor, lens == Lens.Other ? atlas.GetColor(EmissionColor) : Color.black);
        return material;
    }

    /// <summary>
    /// Where each lamp stands, as one box for each side of the car instead of
    /// one over both.
    /// </summary>
    private static Bounds[] Sides(Transform root, Transform body, Vector3[] vertices, IEnumerable<int> indices, bool headlight)
    {
        // A headlight's box comes from Glints.Headlight; any other lens is the
        // box around its points.
        Bounds Box(List<Vector3> points)
        {
            if (headlight) return Glints.Headlight(points);
            var bounds = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points) bounds.Encapsulate(p);
            return bounds;
        }

        var left = new List<Vector3>();
        var right = new List<Vector3>();
        foreach (int i in indices)
        {
            // Points go into the car root's space, and x = 0 there separates the left side from
            // the right.
            Vector3 p = root.InverseTransformPoint(body.TransformPoint(vertices[i]));
            (p.x < 0f ? left : right).Add(p);
        }
        // A lens with points on one side only yields a single box.
        return left.Count > 0 && right.Count > 0 ? new[] { Box(left), Box(right) } : new[] { Box(left.Count > 0 ? left : right) };
    }

    private void Start()
    {
        controller = GetComponent<RCCP_CarController>();
        motor = GetComponent<VehicleMotor>();
        arena = GetComponentInParent<PrototypeArena>();
        seed = Random.value * 100f;

        WorldLook look = arena != null ? arena.Look : null;
        night = look != null && look.HeadlightIntensity > 0f;

        // Without both head and tail boxes, no lights are made. Apply still drives whatever lens
        // materials exist.
        if (!sides.TryGetValue(Lens.Head, out Bounds[] heads) || !sides.TryGetValue(Lens.Tail, out Bounds[] tails)) return;

        if (night)
        {
            foreach (Bounds lamp in heads)
            {
                Light light = new GameObject("Headlight", typeof(Light)).GetComponent<Light>();
                light.transform.SetParent(transform, false);
                // The spot sits 4 cm ahead of the lens's front face, so it is not hidden inside
                // the glass.
                light.transform.localPosition = new Vector3(lamp.center.x, lamp.center.y, lamp.max.z + 0.04f);
                light.transform.localRotation = Quaternion.Euler(HeadPitch, 0f, 0f);
                light.type = LightType.Spot;
                light.color = new Color(1f, 0.95f, 0.87f);
                light.intensity = look.HeadlightIntensity * HeadShare;
                // Range is at least 36 whatever the look asks for.
                light.range = Mathf.Max(look.HeadlightRange, 36f);
                light.spotAngle = HeadAngle;
                light.innerSpotAngle = HeadInner;
                light.cookie = HeadlightCookie.LowBeam();
                light.shadows = LightShadows.None;
                light.renderMode = LightRenderMode.ForcePixel;
                headlights.Add(light);
            }
            if (GraphicsLayers.On(GraphicsLayers.Layer.LitAir)) beam = LitAir(heads, look);
            if (HeadlightRain.For(look))
                rain = HeadlightRain.Attach(transform, Front(heads[0]), Front(heads[heads.Length - 1]), Ground());
        }

        if (Glints.For(look))
        {
            Material point = arena.GlintMaterial(new Color(1f, 0.93f, 0.8f), 0f, 0.5f);
            foreach (Bounds lamp in heads)
                glints.Add(Glints.Attach(transform, transform.TransformPoint(new Vector3(lamp.center.x, lamp.center.y, lamp.max.z + 0.1f)), transform.forward, point));
        }

        // All rear lamps take their depth from the first tail box.
        float rear = tails[0].min.z, ground = Ground();
        tailGlows = new Light[tails.Length];
        reverses = new Light[tails.Length];
        for (int i = 0; i < tails.Length; i++)
        {
            float x = tails[i].center.x;
            tailGlows[i] = Lamp("Tail glow", new Vector3(x, ground + 0.28f, rear + 0.08f), Quaternion.Euler(68f, 180f, 0f), LightType.Spot, new Color(1f, 0.08f, 0.04f), TailReach);
            tailGlows[i].spotAngle = 125f;
            tailGlows[i].innerSpotAngle = 50f;
            reverses[i] = Lamp("Reversing lamp", new Vector3(x, tails[i].center.y, rear - 0.10f), Quaternion.Euler(18f, 180f, 0f), LightType.Spot, new Color(0.95f, 0.97f, 1f), ReverseReach);
            reverses[i].spotAngle = 110f;
            reverses[i].innerSpotAngle = 60f;
        }

        if (LightTrails.For(look))
        {
            var tailLenses = new List<Renderer>();
            foreach (Bounds lamp in tails)
            {
                GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The collider is removed at once, so the quad never collides with the car.
                Object.DestroyImmediate(disc.GetComponent<Collider>());
                disc.name = "Tail lens";
                disc.transform.SetParent(transform, false);
                disc.transform.localPosition = lamp.center;
                disc.transform.localScale = new Vector3(lamp.size.x, lamp.size.y, 1f);
                Renderer screen = disc.GetComponent<Renderer>();
                // The quads are never drawn. They only give the trails a shape to follow.
                screen.forceRenderingOff = true;
                screen.shadowCastingMode = ShadowCastingMode.Off;
                tailLenses.Add(screen);
            }
            trails = LightTrails.Attach(transform, tailLenses, look.LightTrail);
        }

        Apply(true);
    }

    /// <summary>
    /// A box of air in front of the car in which the headlight volume shader
    /// draws the beams.
    /// </summary>
    private Renderer LitAir(Bounds[] heads, WorldLook look)
    {
        // Without its shader there is no volume.
        Shader shader = Resources.Load<Shader>("Shaders/HeadlightVolume");
        if (shader == null)
        {
            return null;
        }

        float front = heads[0].max.z;
        var min = new Vector3(-AirHalfWidth, Ground() - 0.05f, front - 0.05f);
        var max = new Vector3(AirHalfWidth, heads[0].center.y + AirHeadroom, front + AirReach);

        var holder = new GameObject("Headlight volume", typeof(MeshFilter), typeof(MeshRenderer));
        holder.transform.SetParent(transform, false);
        holder.GetComponent<MeshFilter>().sharedMesh = airBox = Box(min, max);

        air = new Material(shader) { name = "Headlight volume" };
        air.SetVector("_BoxMin", min);
        air.SetVector("_BoxMax", max);
        air.SetVector("_LampLeft", Front(heads[0]));
        air.SetVector("_LampRight", Front(heads[heads.Length - 1]));
        air.SetFloat("_Pitch", HeadPitch * Mathf.Deg2Rad);
        // Beam strength is the headlight intensity scaled down by 70.
        air.SetFloat("_Strength", look.HeadlightIntensity / 70f);
        air.SetFloat("_Air", DryAir);
        Color tinted = new Color(1f, 0.93f, 0.8f).linear;
        air.SetVector("_Color", new Vector4(tinted.r, tinted.g, tinted.b, 1f));

        MeshRenderer target = holder.GetComponent<MeshRenderer>();
        target.sharedMaterial = air;
        target.shadowCastingMode = ShadowCastingMode.Off;
        target.receiveShadows = false;
        target.lightProbeUsage = LightProbeUsage.Off;
        target.reflectionProbeUsage = ReflectionProbeUsage.Off;
        return target;
    }

    /// <summary>
    /// The middle of a side's front face, where the headlight shines from.
    /// </summary>
    private static Vector3 Front(Bounds lens) => new Vector3(lens.center.x, lens.center.y, lens.max.z);

    /// <summary>
    /// A closed box mesh over the eight corners between min and max.
    /// </summary>
    private static Mesh Box(Vector3 min, Vector3 max)
    {
        var mesh = new Mesh { name = "Headlight volume box", hideFlags = HideFlags.DontSave };
        var vertices = new Vector3[8];
        // Bit 0 of the index picks x, bit 1 picks y and bit 2 picks z, from min or max.
        for (int i = 0; i < 8; i++) vertices[i] = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
        mesh.vertices = vertices;
        mesh.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// The lowest point of the wheels in the car's own space, never above its
    /// origin.
    /// </summary>
    private float Ground()
    {
        var ground = 0f;
        foreach (WheelCollider wheel in GetComponentsInChildren<WheelCollider>(true))
            ground = Mathf.Min(ground, transform.InverseTransformPoint(wheel.transform.position).y - wheel.radius);
        return ground;
    }

    private Light Lamp(string title, Vector3 at, Quaternion facing, LightType type, Color colour, float reach)
    {
        Light light = new GameObject(title, typeof(Light)).GetComponent<Light>();
        light.transform.SetParent(transform, false);
        light.transform.localPosition = at;
        light.transform.localRotation = facing;
        light.type = type;
        light.color = colour;
        light.range = reach;
        // Tail and reversing lights start off at zero and are only lit through Set.
        light.intensity = 0f;
        light.shadows = LightShadows.None;
        light.enabled = false;
        return light;
    }

    /// <summary>
    /// The headlights, glints and beam volume this added to the car.
    /// </summary>
    public IEnumerable<Transform> OnBody
    {
        get
        {
            foreach (Light light in headlights) if (light != null) yield return light.transform;
            foreach (Renderer glint in glints) if (glint != null) yield return glint.transform;
            if (beam != null) yield return beam.transform;
        }
    }

    private void LateUpdate() => Apply(false);

    private void Apply(bool now)
    {
        // Nothing is driven before Start has found the controller.
        if (controller == null) return;

        // Dark while the power is cut, flickering, or while the body is hidden.
        bool dark = (motor != null && motor.PowerCut && Mathf.PerlinNoise(Time.time * 23f, seed) <= 0.93f)
            || (bodyRenderer != null && !bodyRenderer.enabled);
        bool braking = !dark && controller.brakeInput_V > 0.1f;
        // A direction of −1 counts as reversing. It never applies while the car is dark.
        var reversing = !dark && controller.direction == -1;

        // The first Apply passes now so the lamps start at their target with no fade-in. After
        // that the easing does not depend on frame rate: with Ease 30 at 60 fps, dt = 1 − e^−0.5 ≈
        // 0.39 of the remaining gap per frame.
        float dt = now ? 1f : 1f - Mathf.Exp(-Ease * Time.deltaTime);
        head = Mathf.Lerp(head, dark ? 0f : night ? HeadNight : HeadDay, dt);
        // Braking overrides the night tail level. Braking is already false while the car is dark.
        tail = Mathf.Lerp(tail, braking ? BrakeLens : !dark && night ? TailNight : 0f, dt);
        glow = Mathf.Lerp(glow, braking ? BrakeGlow : !dark && night ? TailGlow : 0f, dt);
        back = Mathf.Lerp(back, reversing ? ReverseGlow : 0f, dt);

        if (lenses.TryGetValue(Lens.Head, out Material headLens)) headLens.SetColor(EmissionColor, Color.white * head);
        if (lenses.TryGetValue(Lens.Tail, out Material tailLens)) tailLens.SetColor(EmissionColor, Color.white * tail);

        // Lights, glints, beam and rain are switched only when darkness changes, not every frame.
        // this.dark starts false, so nothing is switched until the first dark frame.
        if (dark != this.dark)
        {
            this.dark = dark;
            foreach (Light lamp in headlights) lamp.enabled = !dark;
            foreach (Renderer glint in glints) if (glint != null) glint.enabled = !dark;
            if (beam != null) beam.enabled = !dark;
            if (rain != null) rain.Shining = !dark;
        }

        // The total glow is shared among the lamps, so a car with one rear box shines as bright in
        // sum as a car with two.
        foreach (Light light in tailGlows) Set(light, glow / tailGlows.Length);
        foreach (Light light in reverses) Set(light, back / reverses.Length);

        if (trails != null && motor != null) LightTrails.Update(trails, dark ? 0f : motor.Speed, motor.Tuning.TopSpeed);
    }

    private static void Set(Light light, float intensity)
    {
        if (light == null) return;
        light.intensity = intensity;
        // An eased-out light below 0.02 is disabled instead of drawing at near zero.
        light.enabled = intensity > 0.02f;
    }

    private void OnDestroy()
    {
        // Everything this created at runtime is destroyed here: lens materials, the split mesh,
        // and the beam box and its material.
        foreach (Material material in lenses.Values) if (material != null) Destroy(material);
        if (split != null) Destroy(split);
        if (airBox != null) Destroy(airBox);
        if (air != null) Destroy(air);
    }
}
