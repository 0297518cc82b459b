/*
 * Destroys its own GameObject after time seconds once StartDestorySelf is called, treating a
 * negative time as zero.
 */
using UnityEngine;
using System.Collections;
public class AutoSelfDestory : MonoBehaviour
{
    public float time { get; set; }
    public void StartDestorySelf()
    {
        if (time < 0)
        {
            time = 0;
        }
        StartCoroutine(DestorySelf(time));
    }
    IEnumerator DestorySelf(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        Destroy(this.gameObject);
    }
}
