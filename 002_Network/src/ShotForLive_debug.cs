/*
 * An empty component that adds no behaviour to its GameObject.
 */
using Live;
using UnityEngine;

public class ShotForLive_debug : MonoBehaviour
{


}
