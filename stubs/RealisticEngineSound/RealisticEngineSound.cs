// Stand-in for the RealisticEngineSound package: the engine's values as the car feeds them; it plays nothing.
using UnityEngine;

namespace SkrilStudio
{
    public class RealisticEngineSound : MonoBehaviour
    {
        public AudioListener audioListener;
        public float maxRPMLimit = 7000f, engineCurrentRPM, carMaxSpeed = 250f, carCurrentSpeed;
        public bool gasPedalPressing, isShifting, isReversing, enableReverseGear = true;
    }
}
