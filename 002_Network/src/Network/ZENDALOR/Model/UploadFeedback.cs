/*
 * Serializable upload response with a type, a code, a message and a FeedbackData payload carrying
 * a task id; the constructor sets every field to an empty or zero value and creates a new payload.
 */
using System;
using UnityEngine;

namespace Network.ZENDALOR.Model
{
    [Serializable]
    public class UploadFeedback
    {
        [SerializeField] public string type;

        [SerializeField] public int code;

        [SerializeField] public string message;

        [SerializeField] public FeedbackData data;

        public UploadFeedback()
        {
            this.type = "";
            this.code = 0;
            this.message = "";
            this.data = new FeedbackData();
        }
    }
}
