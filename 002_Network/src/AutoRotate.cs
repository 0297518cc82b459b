/*
 * Spins the object about its local Y axis by speed degrees every physics step.
 */
using UnityEngine;

public class AutoRotate : MonoBehaviour
{
    public float speed = 1;

    private void FixedUpdate()
    {
        transform.Rotate(new Vector3(0.0f, speed, 0.0f), Space.Self);
    }
}
