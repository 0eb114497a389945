// Stand-in for the Unity engine: meshes, materials, textures, renderers and lights as the data the scripts set and
// read; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] points = Array.Empty<Vector3>();
        Vector2[] uvs = Array.Empty<Vector2>();
        List<int[]> parts = new List<int[]> { Array.Empty<int>() };

        /// <summary>Whether scripts may read the mesh's data: the host sets it, as the import settings would.</summary>
        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])points.Clone(); set => points = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public int[] triangles { get => parts.SelectMany(p => p).ToArray(); set => parts = new List<int[]> { (int[])value.Clone() }; }

        public int subMeshCount
        {
            get => parts.Count;
            set
            {
                while (parts.Count < value) parts.Add(Array.Empty<int>());
                if (parts.Count > value) parts.RemoveRange(value, parts.Count - value);
            }
        }

        public int[] GetTriangles(int submesh) => (int[])parts[submesh].Clone();
        /// <summary>
        /// Unlike Unity, whose SetTriangles recalculates the bounds by default, these overloads
        /// only store a copy of the indices and leave bounds as they were until RecalculateBounds
        /// runs.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) => parts[submesh] = (int[])triangles.Clone();
        public void SetTriangles(List<int> triangles, int submesh) => parts[submesh] = triangles.ToArray();

        public void RecalculateBounds()
        {
            var box = new Bounds(points.Length > 0 ? points[0] : Vector3.zero, Vector3.zero);
            foreach (var p in points) box.Encapsulate(p);
            bounds = box;
        }

        internal override Object Duplicate()
        {
            var copy = (Mesh)base.Duplicate();
            copy.parts = new List<int[]>(parts);
            return copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        Shader() { }

        /// <summary>A stable number for each property name.</summary>
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        /// <summary>
        /// Any name gives a shader here, made on first use and kept, whereas Unity returns null for
        /// a name it has no shader for.
        /// </summary>
        public static Shader Find(string name) =>
            shaders.TryGetValue(name, out var shader) ? shader : shaders[name] = new Shader { name = name };
    }

    /// <summary>A shader and the property values and keywords set on it, kept by property id.</summary>
    public sealed class Material : Object
    {
        static Material fallback;
        Dictionary<int, object> values = new Dictionary<int, object>();
        HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader is not null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            globalIlluminationFlags = source.globalIlluminationFlags;
            values = new Dictionary<int, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        internal static Material Default => fallback ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? t : default;

        public void SetColor(int id, Color value) => values[id] = (Vector4)value;
        public Color GetColor(int id) => Get<Vector4>(id);
        public void SetVector(int id, Vector4 value) => values[id] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int id) => Get<Vector4>(id);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int id) => Get<float>(id);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        internal override Object Duplicate() => new Material(this);
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A grid of colours, row by row from the bottom.</summary>
    public sealed class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);

        /// <summary>Hands the pixels to the graphics card: nothing to do without one.</summary>
        public void Apply() { }
    }

    public class Renderer : Component
    {
        Material[] materialsHeld = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material[] sharedMaterials
        {
            get => (Material[])materialsHeld.Clone();
            set => materialsHeld = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => materialsHeld.Length > 0 ? materialsHeld[0] : null;
            set
            {
                var held = materialsHeld.Length > 0 ? sharedMaterials : new Material[1];
                held[0] = value;
                sharedMaterials = held;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }

    public enum LightShadows { None, Hard, Soft }

    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public Texture cookie { get; set; }
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }

    public class LensFlareComponentSRP : MonoBehaviour
    {
    }
}
