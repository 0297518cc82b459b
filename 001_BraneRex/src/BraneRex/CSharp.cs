/*
 * Static extension helpers covering enum and string conversion, deep copy through a binary
 * serialization round trip, and equality of one reflected field across two objects. CompareSame
 * reads the field from both objects and chooses a comparison by the field's declared type: Equals
 * for value types and strings, element-wise IsSame for float and byte arrays, and IsJsonSame for
 * other serializable types. IsJsonSame compares the JSON text produced by
 * BraneRex.IO.JsonE.ObjToJson. CanCompareSame accepts exactly the type groups that CompareSame
 * handles before its final fallback.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace BraneRex
{
    public static class CSharp
    {
        public static string convertToString(this Enum eff)
        {
            // Enum.GetName returns null when the value matches no single named member, for example
            // a combination of flags.
            return Enum.GetName(eff.GetType(), eff);
        }
        public static T convertToEnum<T>(this string str) where T : Enum
        {
            // Enum.Parse throws ArgumentException when the text names no member of T.
            return (T)Enum.Parse(typeof(T), str);
        }
        /// <summary>
        /// Every type in the object graph must be marked serializable or BinaryFormatter throws.
        /// The result is a newly built graph, separate from the input.
        /// </summary>
        public static T DeepCopyByBinaryFormatter<T>(this T obj)
        {
            object retval;
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();
                //序列化成流  
                bf.Serialize(ms, obj);
                // Rewinds to the start so Deserialize reads back what Serialize just wrote.
                ms.Seek(0, SeekOrigin.Begin);
                //反序列化成对象  
                retval = bf.Deserialize(ms);
                ms.Close();
            }
            return (T)retval;
        }

        /// <summary>
        /// 判断该 field 的类型是否可以用 CompareSame 比较
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <returns></returns>
        public static bool CanCompareSame(this FieldInfo fieldInfo)
        {
            var targetType = fieldInfo.FieldType;
            return targetType.IsValueType || targetType == typeof(string) || targetType == typeof(float[]) || targetType == typeof(byte[]) || targetType.IsSerializable;
        }

        public static bool CompareSame(this FieldInfo fieldInfo, object self, object target)
        {
            var selfValue = fieldInfo.GetValue(self);
            var targetValue = fieldInfo.GetValue(target);
            var targetType = fieldInfo.FieldType;
            // A null on exactly one side counts as different, and nulls on both sides count as
            // equal.
            if (selfValue == null && targetValue != null || selfValue != null && targetValue == null)
            {
                //一个是null 一个不是null
                return false;
            }
            else if (selfValue == null && targetValue == null)
            {
                //都为 null 认为相同
                return true;
            }

            // GetValue boxes value-type fields, so Equals compares their contents rather than the
            // boxes.
            if (targetType.IsValueType || targetType == typeof(string))
            {
                return selfValue.Equals(targetValue);
            }
            else if (targetType == typeof(float[]))
            {
                return IsSame((float[])selfValue, (float[])targetValue);
            }
            else if (targetType == typeof(byte[]))
            {
                return IsSame((byte[])selfValue, (byte[])targetValue);
            }
            else if (targetType.IsSerializable)
            {
                return IsJsonSame(selfValue, targetValue);
            }
            else
            {
                // Fallback for non-serializable reference types; any exception thrown by Equals is
                // treated as not equal.
                try
                {
                    return selfValue.Equals(targetValue);
                }
                catch(Exception e)
                {
                    return false;
                }
            }
        }

        #region 数组值比较
		
        /// <summary>
        /// 两个数组各项数值比较
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static bool IsSame(this float[] origin, float[] target)
        {
            if (origin == null && target == null) return true;
            if (origin == null && target != null) return false;
            if (origin != null && target == null) return false;
            // Both arrays are non-null by this point. Arrays of different lengths differ;
            // otherwise elements are compared with !=, so a NaN entry never matches.
            if (origin.Length != target.Length) return false;
            for (int i = 0; i < origin.Length; i++)
            {
                if (origin[i] != target[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// 两个数组各项数值比较
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static bool IsSame(this byte[] origin, byte[] target)
        {
            if (origin == null && target == null) return true;
            if (origin == null && target != null) return false;
            if (origin != null && target == null) return false;
            if (origin.Length != target.Length) return false;
            for (int i = 0; i < origin.Length; i++)
            {
                if (origin[i] != target[i]) return false;
            }
            return true;
        }
        #endregion

        #region JsonSetialobj比较


        /// <summary>
        /// 比较两个可序列化对象的JSON数据是否相同
        /// </summary>
        /// <typeparam name="T">类型</typeparam>
        /// <param name="origin">原始数据</param>
        /// <param name="target">目标数据</param>
        /// <returns></returns>
        public static bool IsJsonSame<T>(this T origin, T target)
        {
            if (origin == null && target == null) return true;
            if (origin == null && target != null) return false;
            if (origin != null && target == null) return false;
            // Two objects are equal only when their serialized JSON strings match exactly. A
            // serialization error is logged and reported as not equal.
            try
            {
                var originJson = BraneRex.IO.JsonE.ObjToJson(origin);
                var targetJson = BraneRex.IO.JsonE.ObjToJson(target);
                return originJson == targetJson;
            }
            catch (Exception e)
            {
                DebugE.LogException(e);
                return false;
            }
        }
        #endregion
    }
}
