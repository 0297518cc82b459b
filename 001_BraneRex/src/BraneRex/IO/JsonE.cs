/*
 * Extension methods around Newtonsoft.Json serialization. Any exception is logged to the Unity
 * console and returned as null or default(T) instead of being thrown.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

namespace BraneRex.IO
{
    public static class JsonE
    {
        public static string ObjToJson(this object _obj)
        {
            try
            {
                return JsonConvert.SerializeObject(_obj);
            }
            catch (Exception _exp)
            {
                UnityEngine.Debug.LogException(_exp);
                return null;
            }
        }

        public static T JsonToObj<T>(this string context)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(context);
            }
            catch (Exception _exp)
            {
                UnityEngine.Debug.LogException(_exp);
                // For value types this is the zero value, so a failed parse looks the same as a
                // real zero.
                return default(T);
            }
        }
    }
}
