/*
 * Gives a RCCP car per-wheel grip, rolling sounds and camera shake from the arena's road surface.
 * Initialize hooks Grip into each wheel's friction modifier, and OnDestroy removes it. FixedUpdate
 * asks the arena for the surface under each grounded wheel, eases that wheel's grip factors toward
 * the surface's values, and eases the shares of wheels on setts and on paving. Update turns those
 * shares and the car's speed into the volume and pitch of two looping sources and a chase-camera
 * rumble. Until Initialize sets the arena, FixedUpdate does nothing and every factor stays at 1.
 */
using Cyviro;
using Cyviro.World;
using System;
using UnityEngine;

/// <summary>The road surface under a RCCP car's wheels: its grip, its rolling sound and its shudder.</summary>
/// <remarks>
/// Setts and paving lower the wheels' friction, eased in as the wheels move onto them, and play a rolling
/// sound with the car's speed. While the player's camera follows the car, they shake it as well.
/// </remarks>
public sealed class CyviroRccpGround : MonoBehaviour
{
    private const float SettsForward = 0.92f, SettsSideways = 0.88f;
    private const float PavingForward = 0.97f, PavingSideways = 0.96f;
    private const float SurfaceEase = 0.12f;
    private const float QuietSpeed = 2f, LoudSpeed = 25f;
    private const float SettsVolume = 0.5f;
    private const float PavingVolume = 0.22f;
    private const float LowestPitch = 0.55f, HighestPitch = 1.7f;
    private const float PavingShudder = 0.3f;
    private PrototypeArena arena;
    private RCCP_CarController car;
    private RCCP_WheelCollider[] wheels;
    private float[] forward;
    private float[] sideways;
    private float settsShare;
    private float pavingShare;
    private AudioSource setts;
    private AudioSource paving;

    public void Initialize(PrototypeArena owner)
    {
        arena = owner;
        car = GetComponent<RCCP_CarController>();
        wheels = GetComponentsInChildren<RCCP_WheelCollider>(true);
        forward = new float[wheels.Length];
        sideways = new float[wheels.Length];
        for (var i = 0; i < wheels.Length; i++)
        {
            // Factors start at 1, so friction is unchanged until a surface has been sampled.
            forward[i] = sideways[i] = 1f;
            wheels[i].frictionModifier += Grip;
        }

        // When muted, no sources are made; Play then skips the null drums.
        if (PrototypeArena.Muted)
        {
            return;
        }

        setts = Drum(ProceduralSounds.Setts);
        paving = Drum(ProceduralSounds.Paving);
    }

    private void OnDestroy()
    {
        if (wheels == null)
        {
            return;
        }

        foreach (var wheel in wheels)
        {
            if (wheel != null)
            {
                wheel.frictionModifier -= Grip;
            }
        }
    }

    /// <summary>Scales the wheel's friction by the eased grip of the surface under it.</summary>
    private void Grip(RCCP_WheelCollider wheel, ref WheelFrictionCurve forwardFriction,
        ref WheelFrictionCurve sidewaysFriction)
    {
        // The modifier passes the wheel itself, so its slot is found by a linear search; a wheel
        // outside this array is left alone.
        var i = Array.IndexOf(wheels, wheel);
        if (i < 0)
        {
            return;
        }

        forwardFriction.stiffness *= forward[i];
        sidewaysFriction.stiffness *= sideways[i];
    }

    private void FixedUpdate()
    {
        if (arena == null)
        {
            return;
        }

        // Exponential easing with a time constant of SurfaceEase seconds; at a 0.02 s step, ease =
        // 1 - exp(-0.02/0.12) ≈ 0.154 of the gap per step.
        var ease = 1f - Mathf.Exp(-Time.fixedDeltaTime / SurfaceEase);
        var hereSetts = 0;
        var herePaving = 0;
        for (var i = 0; i < wheels.Length; i++)
        {
            var wheel = wheels[i];
            // An airborne wheel keeps its last factors and counts toward neither surface, though
            // it still counts in the divisor below.
            if (wheel == null || !wheel.isGrounded)
            {
                continue;
            }

            var surface = arena.SurfaceAt(wheel.wheelHit.point);
            if (surface == RoadSurface.Setts)
            {
                hereSetts++;
            }
            if (surface == RoadSurface.Paving)
            {
                herePaving++;
            }

            // Any other surface eases the wheel back to full grip.
            var f = 1f;
            var s = 1f;
            if (surface == RoadSurface.Setts)
            {
                f = SettsForward;
                s = SettsSideways;
            }
            else if (surface == RoadSurface.Paving)
            {
                f = PavingForward;
                s = PavingSideways;
            }

            forward[i] += ease * (f - forward[i]);
            sideways[i] += ease * (s - sideways[i]);
        }

        // Max(1, ...) keeps the division defined for a car with no wheels.
        var count = Mathf.Max(1, wheels.Length);
        settsShare += ease * (hereSetts / (float)count - settsShare);
        pavingShare += ease * (herePaving / (float)count - pavingShare);
    }

    /// <summary>The cobbles speak with the speed, and shake the car while the player is the one driving it.</summary>
    private void Update()
    {
        if (car == null || car.Rigid == null || Time.timeScale <= 0f || AudioListener.pause)
        {
            return;
        }

        var speed = car.Rigid.linearVelocity.magnitude;
        // Zero at or below 2 m/s and 1 at 25 m/s or above; for example, 13.5 m/s gives 0.5.
        var roll = Mathf.InverseLerp(QuietSpeed, LoudSpeed, speed);
        // For example, 6 m/s gives 0.5, clamped up to 0.55; 24 m/s gives 2, clamped down to 1.7.
        var pitch = Mathf.Clamp(speed / 12f, LowestPitch, HighestPitch);
        Play(setts, SettsVolume * settsShare * roll, pitch);
        Play(paving, PavingVolume * pavingShare * roll, pitch);

        // Paving shakes at 0.3 of the setts' strength; all wheels on setts at full roll gives 1.
        var shudder = (settsShare + PavingShudder * pavingShare) * roll;
        var camera = arena.ChaseCamera;
        if (shudder > 0.01f && !PrototypeArena.Cruising && camera != null && camera.Target == transform)
        {
            camera.Rumble(shudder);
        }
    }

    private static void Play(AudioSource drum, float volume, float pitch)
    {
        if (drum == null)
        {
            return;
        }

        drum.volume = volume;
        drum.pitch = pitch;
        // Below the 0.005 threshold the loop pauses rather than stops, so it resumes where it left
        // off.
        if (volume > 0.005f && !drum.isPlaying)
        {
            drum.Play();
        }
        else if (volume <= 0.005f && drum.isPlaying)
        {
            drum.Pause();
        }
    }

    private AudioSource Drum(AudioClip clip)
    {
        var source = new GameObject(clip.name).AddComponent<AudioSource>();
        source.transform.SetParent(transform, false);
        source.clip = clip;
        source.loop = true;
        source.playOnAwake = false;
        // A spatial blend of 0 plays the loop as 2D, at the same volume wherever the listener is.
        source.spatialBlend = 0f;
        source.dopplerLevel = 0f;
        source.volume = 0f;
        return source;
    }
}
