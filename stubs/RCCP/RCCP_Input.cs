// Stand-in for the RCCP vehicle package: the inputs a car reads, and the input manager holding the action asset.
using UnityEngine;
using UnityEngine.InputSystem;

public class RCCP_Inputs
{
    public float throttleInput, brakeInput, steerInput, handbrakeInput, nosInput;
}

public class RCCP_Input : MonoBehaviour
{
    public RCCP_Inputs inputs = new RCCP_Inputs();
    public bool overridePlayerInputs;
    public bool autoReverse = true;
    // Share of the steering kept at a speed in km/h.
    public AnimationCurve steeringCurve = new AnimationCurve(new[] { new Keyframe(0f, 1f), new Keyframe(100f, 0.4f), new Keyframe(200f, 0.3f) });

    public void OverrideInputs(RCCP_Inputs overriding)
    {
        overridePlayerInputs = true;
        inputs = overriding;
    }
}

public class RCCP_Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    static T instance;

    public static T Instance
    {
        get
        {
            if (instance == null)
            {
                instance = FindFirstObjectByType<T>();
            }
            if (instance == null)
            {
                instance = new GameObject(typeof(T).Name).AddComponent<T>();
            }
            return instance;
        }
    }
}

public class RCCP_InputManager : RCCP_Singleton<RCCP_InputManager>
{
    public InputActionAsset inputActionsInstance;
}
