using Cyviro.Core;
using UnityEngine;
using Xunit;

namespace Vehicles.Tests;

/// <summary>What the vehicle part tests share: the arena with its match under way, and near-equal checks.</summary>
static class Rig
{
    public static ArenaScene.Built Playing()
    {
        var scene = ArenaScene.Build();
        scene.Arena.Session.Phase = MatchPhase.Playing;
        return scene;
    }

    public static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 1e-4f, $"expected {expected}, got {actual}");

    /// <summary>Two turns are the same when they carry forward and up alike.</summary>
    public static void Near(Quaternion expected, Quaternion actual)
    {
        Near(expected * Vector3.forward, actual * Vector3.forward);
        Near(expected * Vector3.up, actual * Vector3.up);
    }
}
