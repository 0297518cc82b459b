using System;
using System.Collections;
using System.Threading;
using UnityEngine;

namespace BraneRex.CustomThread
{
    /// <summary>
    /// Runs work on a thread-pool thread; an exception is logged, not thrown.
    /// </summary>
    public static class Asyncer
    {
        public static void RunAsync(Action action)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    action();
                }
                catch (Exception _exp)
                {
                    Debug.LogException(_exp);
                }
            });
        }

        /// <summary>
        /// Coroutine that starts action on a worker thread and yields frames until it has finished.
        /// </summary>
        public static IEnumerator RunAsyncCoroutine(Action action)
        {
            ManualResetEventSlim done = new ManualResetEventSlim(false);
            RunAsync(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    done.Set();
                }
            });
            while (!done.IsSet)
            {
                yield return null;
            }
            done.Dispose();
        }
    }
}
