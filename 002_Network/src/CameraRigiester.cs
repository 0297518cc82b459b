/*
 * Component with a public camera field and empty Awake and OnDestroy methods.
 */
using UnityEngine;

public class CameraRigiester : MonoBehaviour
{
    //获取相机
    public Camera camera;
    void Awake()
    {
    }
    void OnDestroy()
    {
    }
}
