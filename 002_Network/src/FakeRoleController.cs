using UnityEngine;

/// <summary>
/// Marks the stand-in role object of a room; FakeRoleCamera turns its transform.
/// </summary>
public class FakeRoleController : MonoBehaviour
{
}
