using UnityEngine;

/// <summary>
/// This is an empty component; it does nothing at runtime.
/// </summary>
public class SkinColor : MonoBehaviour
{
    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }
}
