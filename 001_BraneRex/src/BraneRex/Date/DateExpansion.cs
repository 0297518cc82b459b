/*
 * Time helpers: a formatted local timestamp string and conversions of a DateTime to seconds or
 * milliseconds since the Unix epoch.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;

namespace BraneRex.Date
{
    /// <summary>
    /// 时间相关
    /// </summary>
    public static class DateExpansion
    {
        /// <summary>
        /// 获取当前时间字符串
        /// </summary>
        /// <returns></returns>
        public static string GetNowDateString()
        {
            // Uses hyphens and underscores instead of colons and spaces; ffff appends
            // ten-thousandths of a second.
            return DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss_ffff");
        }

        /// <summary>
        /// 获取当前时间戳
        /// </summary>
        /// <returns></returns>
        public static int GetNowDateStamp()
        {
            return DateTimeToStamp(DateTime.Now);
        }

        ///<summary>
        /// 将c# DateTime时间格式转换为Unix时间戳格式
        ///</summary>
        ///<param name="time">时间</param>
        ///<returns>int</returns>
        public static int DateTimeToStamp(this System.DateTime time)
        {
            // The epoch is converted to local time, so subtracting it from a local time gives the
            // time elapsed since the epoch. The int cast drops the fraction, so 90.7 seconds
            // becomes 90.
            System.DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            return (int)(time - startTime).TotalSeconds;
        }

        ///<summary>
        /// 将c# DateTime时间格式转换为Unix时间戳格式
        ///</summary>
        ///<param name="time">时间</param>
        ///<returns>double</returns>
        public static double DateTimeToMillStamp(this System.DateTime time)
        {
            System.DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            // Same as DateTimeToStamp, but the fraction is kept, in milliseconds.
            return (time - startTime).TotalMilliseconds;
        }
    }
}
