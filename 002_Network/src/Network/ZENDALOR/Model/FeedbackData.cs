/*
 * Serializable payload holding only a task id, which starts as an empty string rather than null.
 */
using System;
using UnityEngine;


namespace Network.ZENDALOR.Model
{
    [Serializable]
    public class FeedbackData
    {
        [SerializeField] public string taskid;

        public FeedbackData()
        {
            this.taskid = "";
        }
    }
}
