// Stand-in for the RCCP vehicle package: the engine, gearbox, clutch, stability aids and nitro the car controller reaches.
using UnityEngine;

/// <summary>
/// This stub only holds values, and the controller stub writes engineRPM into it; RCCP's engine
/// component works out its own revs.
/// </summary>
public class RCCP_Engine : MonoBehaviour
{
    public float minEngineRPM = 800f, maxEngineRPM = 7000f, engineRPM;
    public bool launchControlEnabled;
    public float launchControlMaxSpeed = 20f, launchControlMinThrottle = 0.5f;
}

public class RCCP_Gearbox : MonoBehaviour
{
    public enum TransmissionType { Manual, Automatic }

    public class CurrentGearState
    {
        public enum GearState { InForwardGear, InReverseGear }

        public GearState gearState;
    }

    public TransmissionType transmissionType = TransmissionType.Automatic;
    public float[] gearRatios = { 4.35f, 2.5f, 1.66f, 1.23f, 1f, 0.85f };
    public int currentGear;
    public CurrentGearState currentGearState = new CurrentGearState();
    public float shiftUpRPM = 6200f, shiftDownRPM = 2800f, shiftingTime = 0.2f;
    public bool shiftingNow;
    float shiftLeft;

    public void ShiftUp()
    {
        if (currentGearState.gearState == CurrentGearState.GearState.InReverseGear)
        {
            ShiftToGear(0);
        }
        else if (currentGear < gearRatios.Length - 1)
        {
            ShiftToGear(currentGear + 1);
        }
    }

    public void ShiftToGear(int gear) => Shift(Mathf.Clamp(gear, 0, gearRatios.Length - 1), CurrentGearState.GearState.InForwardGear);

    public void ShiftReverse() => Shift(0, CurrentGearState.GearState.InReverseGear);

    void Shift(int gear, CurrentGearState.GearState state)
    {
        currentGear = gear;
        currentGearState.gearState = state;
        shiftingNow = true;
        shiftLeft = shiftingTime;
    }

    void FixedUpdate()
    {
        if (shiftingNow && (shiftLeft -= Time.fixedDeltaTime) <= 0f)
        {
            shiftingNow = false;
        }
    }
}

public class RCCP_Clutch : MonoBehaviour
{
    public float clutchInput = 1f;
    bool overridden;

    public void OverrideInput(float value)
    {
        overridden = true;
        clutchInput = value;
    }

    public void DisableOverride() => overridden = false;

    internal void Set(float value)
    {
        if (!overridden)
        {
            clutchInput = value;
        }
    }
}

public class RCCP_Stability : MonoBehaviour
{
    public bool ABS = true, ESP = true, TCS = true;
}

public class RCCP_Nos : MonoBehaviour
{
    public float durationTime = 3f, timer = 3f;
}
