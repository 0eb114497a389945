/*
 * Checks that a car built in the arena drives its own lamps in place of the RCCP lights: two spot
 * headlights, rear glows and lens materials that glow at set levels. The helpers read a lens's
 * glow from the red channel of its material's emission, collect lights by name, and carve lamp
 * triangles into the body mesh's second submesh at chosen UVs so the lamps can sort them into lens
 * submeshes. Each test steps the host clock before checking, since the lamps build and update over
 * frames.
 */
using System.Collections.Generic;
using System.Linq;
using Cyviro;
using UnityEngine;
using Xunit;

namespace Vehicles.Tests;

public class LampsTests
{
    static readonly int Emission = Shader.PropertyToID("_EmissionColor");

    static MeshRenderer Body(RCCP_CarController car) => car.transform.Find("Drawn/Body").GetComponent<MeshRenderer>();

    /// <summary>
    /// Matches the material named by the lamp prefix plus the lens name; if none matches,
    /// Array.Find gives null and the GetColor call throws.
    /// </summary>
    static float Lens(RCCP_CarController car, string lens) =>
        System.Array.Find(Body(car).sharedMaterials, m => m.name == CyviroRccpLamps.LensPrefix + lens).GetColor(Emission).r;

    /// <summary>
    /// Passing true takes in inactive children, so lights on switched-off objects are still
    /// counted.
    /// </summary>
    static Light[] Lights(RCCP_CarController car, string name) =>
        System.Array.FindAll(car.GetComponentsInChildren<Light>(true), l => l.name == name);

    /// <summary>Gives the body's lamp atlas one triangle per UV (u, v), each corner at that UV, ahead where v is high.</summary>
    static int[] Carve(RCCP_CarController car, params (float u, float v)[] lamps)
    {
        var mesh = car.transform.Find("Drawn/Body").GetComponent<MeshFilter>().sharedMesh;
        var points = new List<Vector3>(mesh.vertices);
        var uv = new List<Vector2>(mesh.uv);
        // Starts empty, so the carved triangles replace everything submesh 1 held.
        var triangles = new List<int>();
        foreach (var (u, v) in lamps)
        {
            for (var k = -1; k <= 1; k++)
            {
                // New vertices go after the existing ones, so the other submeshes keep valid
                // indices.
                triangles.Add(points.Count);
                // Corners sit at x -0.6, 0 and 0.6; a lamp with v above 0.5 goes ahead at z 2.3
                // and any other behind at -2.3, so (0.5, 0.5) lands behind.
                points.Add(new Vector3(0.6f * k, 0.7f, v > 0.5f ? 2.3f : -2.3f));
                uv.Add(new Vector2(u, v));
            }
        }
        // Vertices and UVs are set before SetTriangles so the new indices are in range.
        mesh.vertices = points.ToArray();
        mesh.uv = uv.ToArray();
        mesh.SetTriangles(triangles, 1);
        // Lamp i owns t[3i..3i+3], which the tests use to see which lens each lamp joined.
        return triangles.ToArray();
    }

    [Fact]
    public void AtNightTheCarShinesItsOwnLampsInPlaceOfRccps()
    {
        var car = ArenaScene.Build().Car;
        Host.Step(3);
        Assert.False(car.GetComponentInChildren<RCCP_Lights>(true).gameObject.activeSelf);
        var heads = Lights(car, "Headlight");
        Assert.Equal(2, heads.Length);
        // The arena's headlight intensity 3, times 1.4 for each lamp, one at each side.
        Assert.All(heads, light => Assert.Equal((true, LightType.Spot, 4.2f), (light.enabled, light.type, light.intensity)));
        // A negative product puts the two headlights on opposite sides of the car's centre.
        Assert.True(heads[0].transform.localPosition.x * heads[1].transform.localPosition.x < 0f);
        // Night levels: the head lens glows 7, the tail lens 1.8, and the indicator stays dark.
        Assert.Equal((7f, 1.8f, 0f), (Lens(car, "Head"), Lens(car, "Tail"), Lens(car, "Indicator")));
    }

    [Fact]
    public void TheAtlasSplitsByQuadrantAndACarvedBodyIsKnownAgain()
    {
        var car = ArenaScene.Build().Car;
        var filter = car.transform.Find("Drawn/Body").GetComponent<MeshFilter>();
        var atlas = filter.sharedMesh;
        // Material 1 belongs to the lamp atlas; its 0.5 glow is what the Other lens should
        // inherit.
        Body(car).sharedMaterials[1].SetColor(Emission, Color.white * 0.5f);
        // Lower right, the middle (upper right), upper left and lower left.
        var t = Carve(car, (0.8f, 0.2f), (0.5f, 0.5f), (0.2f, 0.8f), (0.3f, 0.3f));
        Host.Step(2);
        var carved = filter.sharedMesh;
        var lenses = Body(car).sharedMaterials;

        // The original atlas mesh still has 2 submeshes, so the lamps build a new mesh, not edit
        // the shared one.
        Assert.Equal(("Coupe body (lamps)", 2), (carved.name, atlas.subMeshCount));
        Assert.Equal(new[] { "Paint", "Lamp Head", "Lamp Tail", "Lamp Indicator", "Lamp Other" }, System.Array.ConvertAll(lenses, m => m.name));
        // Upper left (lamp 2) becomes Head, lower left (lamp 3) Tail, the middle (lamp 1)
        // Indicator and lower right (lamp 0) Other.
        Assert.Equal(new[] { t[6..9], t[9..12], t[3..6], t[0..3] }, new[] { carved.GetTriangles(1), carved.GetTriangles(2), carved.GetTriangles(3), carved.GetTriangles(4) });
        // Other keeps the atlas's glow.
        Assert.Equal((7f, 0.5f), (Lens(car, "Head"), Lens(car, "Other")));

        CyviroRccpLamps.Fit(car);
        Host.Step(2);
        var again = Body(car).sharedMaterials;
        // A second fit reuses the carved mesh as it is, yet makes fresh lens materials with the
        // same names and glow.
        Assert.Same(carved, filter.sharedMesh);
        Assert.Equal(2, car.GetComponentsInChildren<CyviroRccpLamps>().Length);
        Assert.Equal(System.Array.ConvertAll(lenses, m => m.name), System.Array.ConvertAll(again, m => m.name));
        Assert.All(new[] { 1, 2, 3, 4 }, i => Assert.NotSame(lenses[i], again[i]));
        Assert.Equal((7f, 0.5f), (Lens(car, "Head"), Lens(car, "Other")));
    }

    [Fact]
    public void SubmeshesAfterTheAtlasKeepTheirTrianglesAndMaterials()
    {
        var car = ArenaScene.Build().Car;
        var filter = car.transform.Find("Drawn/Body").GetComponent<MeshFilter>();
        // Adds a third submesh with one triangle and, below, a matching last material.
        filter.sharedMesh.subMeshCount = 3;
        filter.sharedMesh.SetTriangles(new[] { 0, 1, 2 }, 2);
        var glass = new Material(Shader.Find("Standard")) { name = "Glass" };
        Body(car).sharedMaterials = [.. Body(car).sharedMaterials, glass];
        Host.Step(2);
        var built = Body(car).sharedMaterials;

        // The lens submeshes go in before it, so Glass and its triangle both move to the last
        // index.
        Assert.Same(glass, built[^1]);
        Assert.Equal(new[] { 0, 1, 2 }, filter.sharedMesh.GetTriangles(built.Length - 1));
        Assert.Equal(built.Length, filter.sharedMesh.subMeshCount);
    }

    [Fact]
    public void BrakeTailAndReverseLevelsAreSharedByTheRearLamps()
    {
        var scene = Rig.Playing();
        var car = scene.Car;
        // The tail glows and reversing lamps, left and right, as lit.
        float[] Rear() => System.Array.ConvertAll(Lights(car, "Tail glow").Concat(Lights(car, "Reversing lamp")).ToArray(),
            l => l.enabled ? System.MathF.Round(l.intensity, 3) : 0f);
        scene.Motor.Commands.Throttle = 1f;
        Host.Step(50);
        // At night the tail lens holds 1.8 and the tail glow's 1.4 is split over the two rear lamps.
        Assert.Equal(1.8f, Lens(car, "Tail"), 3);
        Assert.Equal(new[] { 0.7f, 0.7f, 0f, 0f }, Rear());

        // Reverse throttle while rolling forward brakes, raising the tail lens to 10 and each rear
        // glow to 2.5.
        scene.Motor.Commands.Throttle = -1f;
        Host.Step(20);
        Assert.True(car.speed > 5f);
        Assert.Equal(10f, Lens(car, "Tail"), 3);
        Assert.Equal(new[] { 2.5f, 2.5f, 0f, 0f }, Rear());

        // Brakes until the car reports reversing, with a 300-step cap so the loop ends even if it
        // never does.
        for (var i = 0; !car.reversingNow && i < 300; i++) Host.Step();
        Host.Step(40);
        Assert.True(car.speed < -3f);
        Assert.Equal(1.8f, Lens(car, "Tail"), 3);
        Assert.Equal(new[] { 0.7f, 0.7f, 2.5f, 2.5f }, Rear());
    }

    [Fact]
    public void APowerCutDarkensTheLampsEvenUnderBraking()
    {
        var scene = Rig.Playing();
        var car = scene.Car;
        scene.Motor.Commands.Throttle = 1f;
        Host.Step(50);
        scene.Motor.Commands.Throttle = -1f;
        scene.Motor.PowerCut = true;
        Host.Step(25);
        // The car is still rolling under braking, so the brake would light the rear without the
        // cut.
        Assert.True(car.speed > 3f);
        Assert.Equal(0f, Lens(car, "Head"), 3);
        Assert.Equal(0f, Lens(car, "Tail"), 3);
        Assert.All(car.GetComponentsInChildren<Light>(true), light => Assert.False(light.enabled, light.name));
        Assert.False(car.GetComponentInChildren<HeadlightRain>().Shining);
        Assert.False(car.transform.Find("Glint").GetComponent<Renderer>().enabled);
        Assert.False(car.transform.Find("Headlight volume").GetComponent<Renderer>().enabled);

        // Restoring power lights the head lens, headlights and rain again.
        scene.Motor.PowerCut = false;
        Host.Step(25);
        Assert.Equal(7f, Lens(car, "Head"), 3);
        Assert.All(Lights(car, "Headlight"), light => Assert.True(light.enabled));
        Assert.True(car.GetComponentInChildren<HeadlightRain>().Shining);
    }

    [Theory]
    [InlineData(0.8f, "Head", 7f)]
    [InlineData(0.2f, "Tail", 1.8f)]
    public void WithoutBothHeadAndTailLensesNoLightsAreMade(float v, string lens, float night)
    {
        var car = ArenaScene.Build().Car;
        // u 0.2 carves one lamp on the left, upper (Head) for v 0.8 or lower (Tail) for v 0.2.
        Carve(car, (0.2f, v));
        Host.Step(40);
        // With only one of the head and tail lenses, no lights and no headlight rain are made.
        Assert.Empty(car.GetComponentsInChildren<Light>(true));
        Assert.Null(car.GetComponentInChildren<HeadlightRain>(true));
        // The one lens it has still shines at its night level.
        Assert.Equal(night, Lens(car, lens), 3);
    }
}
