/*
 * Serializable token response with a code, a message and a GetTokenFeedbackData payload; the
 * constructor creates the payload so data is not null on a new instance.
 */
using System;
using UnityEngine;

namespace Network.ZENDALOR.Model
{
    [Serializable]
    public class GetTokenFeedback
    {
        [SerializeField] public int code;

        [SerializeField] public string message;

        [SerializeField] public GetTokenFeedbackData data;

        public GetTokenFeedback()
        {
            this.code = 0;
            this.message = "";
            this.data = new GetTokenFeedbackData();
        }
    }
}
