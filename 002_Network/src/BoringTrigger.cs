/*
 * Raises onBoring once a stopwatch has run longer than boringTime seconds. Setting boringTime
 * above zero activates counting, and zero or below stops it. SetActive restarts the stopwatch only
 * on an inactive-to-active change, and Update compares elapsed milliseconds against boringTime
 * each frame. Callers push the moment back with RestartStopwatch, optionally after a delay.
 */
using System.Diagnostics;
using System.Collections;
using UnityEngine;

public class BoringTrigger : MonoBehaviour
{
    private Stopwatch stopwatch = new Stopwatch();

    public DelegateE.VoidDelegate onBoring;

    private float _boringTime = 0;
    public float boringTime 
    {
        get
        {
            return _boringTime;
        }
        set
        {
            _boringTime = value;
            // Example: setting 0 or a negative value stops and zeroes the stopwatch; setting 5
            // while already active leaves the running count untouched.
            SetActive(_boringTime > 0);
        }
    }
    public bool active { get; private set; }
    public bool isInTimeCounting { get; private set; }

    /// <summary> 返回以秒为单位的计时时间 </summary>
    public float timeCount { get { return stopwatch.ElapsedMilliseconds / 1000f; } }

    /// <summary>
    /// 设置是否激活计时
    /// </summary>
    /// <param name="active">是否激活计时</param>
    public void SetActive(bool active)
    {
        //停止计时
        if (!active)
        {
            StopBoring();
        }
        //从false变为true的时候，重新进行计时
        else if (this.active != active)
        {
            RestartStopwatch();
        }

        this.active = active;
    }

    /// <summary>
    /// 开始计时
    /// </summary>
    public void StartBoring()
    {
        // Stopwatch.Start resumes from the current elapsed time without zeroing it, which is why
        // RestartStopwatch stops and resets first.
        stopwatch.Start();
    }

    /// <summary>
    /// 停止计时
    /// </summary>
    public void StopBoring()
    {
        // This also cancels a pending RestartStopwatchAsync, so a delayed restart cannot start the
        // stopwatch after a stop.
        base.StopAllCoroutines();
        stopwatch.Stop();
        stopwatch.Reset();
    }

    /// <summary>
    /// 重置计时，到达规定时间后触发onBoring
    /// </summary>
    public void RestartStopwatch()
    {
        StopBoring();
        StartBoring();
    }

    /// <summary>
    /// 延时重置计时，到达规定时间后触发onBoring
    /// </summary>
    /// <param name="secends">延时（秒）</param>
    public void RestartStopwatch(float secends)
    {
        // Between this call and the end of the delay the stopwatch reads zero, so Update cannot
        // raise onBoring during the delay.
        StopBoring();
        StartCoroutine(RestartStopwatchAsync(secends));
    }

    IEnumerator RestartStopwatchAsync(float secends)
    {
        yield return new WaitForSeconds(secends);
        RestartStopwatch();
    }

    void Update()
    {
        if (!this.active)
        {
            return;
        }

        if (boringTime <= 0)
        {
            return;
        }

        if (onBoring == null)
        {
            return;
        }
        
        // The check repeats every frame. With boringTime 5, onBoring is invoked on each frame
        // after 5000 ms until the stopwatch is stopped or restarted.
        if (stopwatch.ElapsedMilliseconds > boringTime * 1000)
        {
            onBoring.Invoke();
        }
    }
}
