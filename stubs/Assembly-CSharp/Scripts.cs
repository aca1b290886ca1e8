// Stand-in for the game's own scripts (its Assembly-CSharp.dll), which the patchers edit: only the
// methods that they patch.
using UnityEngine;

public class Saviour : MonoBehaviour
{
    private void Start()
    {
    }
}

public class PlayerControl : MonoBehaviour
{
    // Kept so that the patched sign shows.
    public float mouseX;

    private void FixedUpdate()
    {
        mouseX = Input.GetAxis("mouseX");
    }
}

public class CameraControl : MonoBehaviour
{
    private void Start()
    {
    }
}
