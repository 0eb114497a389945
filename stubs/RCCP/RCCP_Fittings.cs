// Stand-in for the RCCP vehicle package: its audio, lights, events and settings.
using System;
using UnityEngine;

/// <summary>
/// This stub only holds the sound settings and plays nothing; RCCP's audio component creates and
/// plays the car's sound sources.
/// </summary>
public class RCCP_Audio : MonoBehaviour
{
    [Serializable]
    public class Sound
    {
        public AudioClip audioClips;
        public float maxVolume = 1f;
    }

    [Serializable]
    public class Sounds
    {
        public AudioClip[] audioClips;
    }

    public Sound brakeSound = new Sound(), reverseSound = new Sound(), windSound = new Sound(), turboSound = new Sound(), limiterSound = new Sound();
    public Sounds crashSound = new Sounds(), gearboxSound = new Sounds(), blowSound = new Sounds(), exhaustFlameSound = new Sounds();
    public bool engineSounds = true;

    public void DisableEngineSounds() => engineSounds = false;
}

public class RCCP_Lights : MonoBehaviour
{
}

public class RCCP_LightCones : MonoBehaviour
{
}

public static class RCCP_Events
{
    public static event Action<RCCP_CarController> OnRCCPSpawned;
#pragma warning disable CS0067 // no AI car is spawned here
    public static event Action<RCCP_CarController> OnRCCPAISpawned;
#pragma warning restore CS0067

    internal static void Spawned(RCCP_CarController car) => OnRCCPSpawned?.Invoke(car);
}

public class RCCP_Settings : ScriptableObject
{
    static RCCP_Settings instance;
    public string RCCPWheelColliderLayer = "RCCP_WheelCollider";

    public static RCCP_Settings Instance
    {
        get
        {
            if (instance == null)
            {
                instance = Resources.Load<RCCP_Settings>("RCCP_Settings");
            }
            if (instance == null)
            {
                instance = CreateInstance<RCCP_Settings>();
            }
            return instance;
        }
    }
}
