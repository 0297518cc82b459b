/*
 * Counts Escape presses and quits the application on the second press. Each press starts a
 * coroutine that sets the count back to zero two seconds later, so presses spaced far apart do not
 * quit.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AndroidQuit : MonoBehaviour {
    int quitState = 0;
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            StopCoroutine(ResetQuit());
            StartCoroutine(ResetQuit());
            quitState += 1;
            if (quitState >= 2)
            {
                Debug.Log("Application.Quit()");
                Application.Quit();
            }
        }
    }

    IEnumerator ResetQuit()
    {
        yield return new WaitForSeconds(2);
        quitState = 0;
    }
}
