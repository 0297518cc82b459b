/*
 * Serializable token payload with an access token string and an integer expiry value; its fields
 * keep their default values until set.
 */
using System;
using UnityEngine;


namespace Network.ZENDALOR.Model
{
    [Serializable]
    public class GetTokenFeedbackData
    {
        [SerializeField] public string access_token;
        [SerializeField] public int expirein;
    }
}
