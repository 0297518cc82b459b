using System;
using UnityEngine;

/// <summary>
/// Shared callback signatures, so components can pass typed events without declaring their own
/// delegates.
/// </summary>
public static class DelegateE
{
    public delegate void VoidDelegate();
    public delegate void BoolDelegate(bool data);
    public delegate void IntDelegate(int data);
    public delegate void GameObjectDelegate(GameObject data);
    public delegate void QuaternionDelegate(Quaternion data);
    public delegate void Vector2Delegate(Vector2 data);
    public delegate void Vector3Delegate(Vector3 data);
    public delegate void Vector3ArrayDelegate(Vector3[] data);
    public delegate void FloatArrayDelegate(float[] data);

    /// <summary>
    /// True when handler is in the invocation list of source (false for a null source).
    /// </summary>
    public static bool HasDelegate<T>(this T source, T handler) where T : Delegate
    {
        return source != null && Array.IndexOf(source.GetInvocationList(), handler) >= 0;
    }
}
