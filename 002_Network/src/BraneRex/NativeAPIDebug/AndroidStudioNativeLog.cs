/*
 * Parses one raw Logcat-style text line into a record of a native API call. The constructor caches
 * the public methods of INative2UnityBridge, then finds which method name appears in the line,
 * cuts out the brace-delimited parameter text after that name, and reads the leading date and time
 * into a DateTime and a millisecond stamp. The steps must run in that order because each one reads
 * fields set by the one before it. Any exception or missing piece leaves the record marked
 * unconverted, and GetConvertedLogString then returns the raw line unchanged.
 */
using System;
using System.Reflection;
using UnityEngine;
using BraneRex.Date;

namespace BraneRex.NativeAPIDebug
{
    // 用于记录一条调用原生 API 的记录(将本地储存的原生 APILog 转为 Debug 类型)
    public class AndroidStudioNativeLog : INativeLog
    {
        protected string originLog;

        protected DateTime date;

        protected double millTimeStamp;

        protected string apiName;

        protected string apiParamData;

        protected bool convertSuccess;

        protected MethodInfo[] interface_methodInfos;

        public AndroidStudioNativeLog(string originLog)
        {
            this.InitOriginLog(originLog);
        }

        private void InitOriginLog(string originLog)
        {
            try
            {
                // The names of all public methods on the bridge interface serve as the set of API
                // names searched for in the line.
                this.interface_methodInfos = typeof(INative2UnityBridge).GetMethods();
                this.originLog = originLog;
                this.InitAPIName();
                this.InitAPIParamData();
                this.InitDate();
                // Success needs all four pieces: a non-empty line, a matched name, non-empty
                // parameter text and a nonzero stamp.
                this.convertSuccess = !String.IsNullOrEmpty(originLog) && !String.IsNullOrEmpty(this.apiName) && !string.IsNullOrEmpty(this.apiParamData) && this.millTimeStamp != 0;
            }
            catch
            {
                this.convertSuccess = false;
            }
        }

        private void InitAPIName()
        {
            if (string.IsNullOrEmpty(this.originLog))
            {
                this.apiName = "";
                return;
            }

            // The first method whose name occurs anywhere in the line wins, so reflection order
            // decides when one name is contained in another. If nothing matches, apiName stays
            // null, and the later steps treat it as empty.
            for (int i = 0; i < this.interface_methodInfos.Length; i++)
            {
                var name = this.interface_methodInfos[i].Name;
                if (this.originLog.Contains(name))
                {
                    this.apiName = name;
                    return;
                }
            }
        }

        private void InitAPIParamData()
        {
            if (string.IsNullOrEmpty(this.apiName))
            {
                this.apiParamData = "";
                return;
            }

            // The text runs from the first '{' after the API name to the last '}' in the rest of
            // the line. If there is no '{', or the last '}' comes before it, Substring throws and
            // the constructor's catch marks the record unconverted.
            var apiSubContent = this.originLog.Substring(this.originLog.IndexOf(this.apiName));
            var jsonStartIndex = apiSubContent.IndexOf("{");
            var jsonEndIndex = apiSubContent.LastIndexOf("}");
            this.apiParamData = apiSubContent.Substring(jsonStartIndex, jsonEndIndex - jsonStartIndex + 1);
        }

        // 从 log 中的时间字符串获取时间
        private void InitDate()
        {
            if (string.IsNullOrEmpty(this.apiName))
            {
                this.date = new DateTime();
                this.millTimeStamp = 0;
                return;
            }

            try
            {
                // <-- AndroidStudio 自动生成的 LogCat 格式类型 -->
                // "09-02 21:51:55.595  4941  4941 I Unity   :   {"funType": "...", "functionName" : "...", "code" : "0", "message":"..."}"
                // [0, secondSpaceAfterDateIndex]： 日期和时间部分
                var firstSpaceAfterDateIndex = this.originLog.IndexOf(' ');
                var secondSpaceAfterDateIndex = this.originLog.IndexOf(' ', firstSpaceAfterDateIndex + 1);
                // The prefix up to and including the second space holds the date and time fields,
                // trailing space included.
                var dateStr = this.originLog.Substring(0, secondSpaceAfterDateIndex + 1);
                var convertSuccess = DateTime.TryParse(dateStr, out this.date);
                if (convertSuccess)
                {
                    this.millTimeStamp = DateExpansion.DateTimeToMillStamp(this.date);
                    return;
                }

                // 如果转化失败，尝试添加一个年份试试(例如， 09-02 21:51:55.595 => 2021-09-02 21:51:55.595)
                dateStr = DateTime.Now.Year + "-" + dateStr;
                convertSuccess = DateTime.TryParse(dateStr, out this.date);
                if (convertSuccess)
                {
                    this.millTimeStamp = DateExpansion.DateTimeToMillStamp(this.date);
                    return;
                }

                // Both parses failed, so the fields are reset to defaults; the zero stamp then
                // makes the record count as unconverted.
                this.date = new DateTime();
                this.millTimeStamp = 0;
            }
            catch
            {
                this.date = new DateTime();
                this.millTimeStamp = 0;
            }
        }

        public bool ConvertedSuccess()
        {
            return this.convertSuccess;
        }

        public string GetAPIName()
        {
            return this.apiName;
        }

        public string GetAPIParamData()
        {
            return this.apiParamData;
        }

        public DateTime GetDateTime()
        {
            return this.date;
        }

        public double GetMillTimeStamp()
        {
            return this.millTimeStamp;
        }

        public string GetConvertedLogString()
        {
            if (!this.convertSuccess)
            {
                return this.originLog;
            }

            // 路径转换一下
            var convertedParamData = this.apiParamData.Replace("/storage/emulated/0", Application.persistentDataPath + "/Debug");
            // The date is written as yyyy-MM-dd HH:mm:ss.fff, followed by the API name and the
            // parameter text with its storage paths rewritten.
            return $"{this.date.ToString("yyyy-MM-dd HH:mm:ss.fff")} {this.apiName}: {convertedParamData}";
        }
    }
}
