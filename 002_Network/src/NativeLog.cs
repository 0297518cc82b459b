/*
 * Parses one native log line into a timestamp, a function name and a JSON payload. It records
 * success in convertSuccess and never throws.
 */
using System;

public class NativeLog
{
    private const string mark0 = "-->Unity:";

    public DateTime date { get; private set; }
    public double millTimeStamp { get; private set; }
    public string funcName { get; private set; }
    public string jsonString { get; private set; }
    public bool convertSuccess { get; private set; }

    public NativeLog(string oneLog)
    {
        try
        {
            // A line without the marker is rejected here. A null line throws here as well and is
            // caught.
            if (!oneLog.Contains(mark0))
            {
                throw new Exception("格式不对");
            }

            string temp = oneLog;
            // The line must start with a 23-character date-time that DateTime.Parse accepts. A
            // shorter or badly formed line throws, and the exception is caught.
            date = DateTime.Parse(temp.Substring(0, 23));
            millTimeStamp = BraneRex.Date.DateExpansion.DateTimeToMillStamp(date);

            temp = temp.Substring(temp.IndexOf(mark0) + mark0.Length);
            // The name is the text after the marker up to the next colon, with spaces removed. If
            // there is no colon, IndexOf returns -1, Substring throws, and parsing fails.
            funcName = temp.Substring(0, temp.IndexOf(":")).Replace(" ", "");

            int jsonStart = temp.IndexOf("{");
            // The payload runs from the first '{' to the last '}', both included; "a {x} b" gives
            // "{x}". A missing brace makes the length invalid, so parsing fails.
            jsonString = temp.Substring(jsonStart, temp.LastIndexOf("}") - jsonStart + 1);

            if (string.IsNullOrEmpty(funcName) || string.IsNullOrEmpty(jsonString))
            {
                throw new Exception("格式不对");
            }

            convertSuccess = true;
        }
        catch (Exception)
        {
            // Properties set before the failure keep their values, so a failed log may still carry
            // a date or name; check convertSuccess first.
            convertSuccess = false;
        }
    }
}
