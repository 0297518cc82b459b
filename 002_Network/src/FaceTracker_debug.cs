/*
 * A component whose Update calls an empty private Debug method every frame, so it has no effect.
 */
using UnityEngine;

public class FaceTracker_debug : MonoBehaviour
{

    void Update()
    {
        Debug();
    }

    private void Debug()
    {

    }




}
