/*
 * Serializable response with a numeric code, a message and a string payload; the constructor
 * starts with 0 and empty strings, so no field is null.
 */
using System;
using UnityEngine;

namespace Network.ZENDALOR.Model
{
    [Serializable]
    public class DownloadFeedback
    {
        [SerializeField] public int code;
        [SerializeField] public string message;
        [SerializeField] public string data;

        public DownloadFeedback()
        {
            this.code = 0;
            this.message = "";
            this.data = "";
        }
    }
}
