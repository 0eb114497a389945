using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Which vehicles have their drive traced to the log, by body.
    /// </summary>
    public static class DriveTrace
    {
        public static readonly HashSet<Rigidbody> Traced = new HashSet<Rigidbody>();

        public static bool Traces(Rigidbody body) => Traced.Contains(body);
    }
}

/// <summary>
/// One log line for each traced physics step of a RCCP car's drive.
/// </summary>
public static class CyviroRccpTrace
{
    /// <summary>
    /// Time, speed (km/h), gear, revs, throttle, brake and handbrake as RCCP took them, the wheels on
    /// the ground, then the driver's push and over-limit braking (m/s²), its righting (rad/s²) and its
    /// speed limit (m/s).
    /// </summary>
    public static void Report(RCCP_CarController car, WheelCollider[] wheels, float pushed, float over, float upright, float limit)
    {
        var grounded = 0;
        foreach (var wheel in wheels)
        {
            if (wheel != null && wheel.enabled && wheel.isGrounded)
            {
                grounded++;
            }
        }
        var gear = car.Gearbox != null ? car.Gearbox.currentGear + 1 : 0;
        Debug.Log(FormattableString.Invariant(
            $"drive {car.name} t={Time.time:F2} kmh={car.speed:F1} gear={(car.reversingNow ? "R" : gear.ToString())} rpm={car.engineRPM:F0} throttle={car.throttleInput_P:F2} brake={car.brakeInput_V:F2} handbrake={car.handbrakeInput_V:F2} grounded={grounded}/{wheels.Length} pushed={pushed:F2} over={over:F2} upright={upright:F2} limit={limit:F2}"));
    }
}
