using UnityEngine;

/// <summary>
/// Feeds our <see cref="Driver"/> into RCCP's input layer just before RCCP reads it.
/// </summary>
[DefaultExecutionOrder(-20)]
public sealed class CyviroRccpInputs : MonoBehaviour
{
    /// <summary>The driver whose state the input source reads each frame.</summary>
    public CyviroRccpDriver Driver;

    private void Update()
    {
        if (Driver != null && Driver.isActiveAndEnabled)
        {
            Driver.Feed();
        }
    }
}
