/*
 * Wraps a dynamic value so callers can chain key lookups like obj["a"]["b"] and turn the result
 * into a number, date or string by implicit cast, without exceptions for missing keys or wrong
 * shapes. The indexer calls ContainsKey first. On a miss it returns a wrapper holding
 * KEY_NOT_SUPPORT, while a present key with a null value gives a wrapper that Unknown() reports.
 * Each conversion tests Unknown() and then NotSupport() before calling Convert. It maps those
 * cases, and any conversion exception, to a fixed fallback, and logs the exception through MyLog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using com.Eldeto.Log;

namespace com.Eldeto.JsonObject
{
    /** 20210605. Add JsonObject
    */
    public class JsonObject
    {
        /**
         * N/A: 底层没有這個Property
         * Unknown: Property有，但是值為null(A.B.C A有B,B沒有C)
         */
        public const string KEY_NOT_SUPPORT = "N/A";
        public const string KEY_UNKNOWN = "Unknown";
        /// <summary>
        /// The wrapped value, which may be null, a scalar, or anything that answers ContainsKey and
        /// a string indexer at runtime.
        /// </summary>
        private dynamic drecord;

        /** 
         * @function: 初始化Json_Dynamic
         * @return: 无
         */
        public JsonObject(dynamic d)
        {
            try
            {
                if (d == null)
                    drecord = KEY_UNKNOWN;

                // drecord ends up as exactly the argument, so wrapping null gives an object whose
                // Unknown() is true.
                drecord = d;
            }
            catch (Exception e)
            {
                MyLog.writeLog("JsonObject: ", e.Message);
            }
        }

        /** 
         * @function: 檢查某个特定的Name是否存在
         * @return: dynamic
         */
        public dynamic ContainsKey(string key)
        {
            //檢查drecord是否為空
            if (drecord == null)
                return false;

            //檢查key是否存在
            try
            {
                // This is bound at runtime, so a value with no ContainsKey method, such as a
                // string or number, raises RuntimeBinderException and reports false.
                return drecord.ContainsKey(key);
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                return false;
            }
        }

        /** 
         * @function: 比較值是否等於key
         * @return: bool
         */
        public bool Equals(string key)
        {
            //檢查drecord是否為空
            if (drecord == null)
                return false;

            try
            {
                // Compares the wrapped value with the given string. It is a separate overload
                // taking a string, not an override of object.Equals.
                return drecord.Equals(key);
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                return false;
            }
        }

        /** 
         * @function: 返回Object(ExpandoObject),比如用在JSON.Show繼承
         * @return: Json_Dynamic
         */
        public dynamic toDynamic()
        {
            return drecord;
        }

        /** 
         * @function: 访问某个特定的Name
         * @return: Json_Dynamic
         */
        public JsonObject this[string key]
        {
            get
            {
                //檢查key是否存在
                if (!ContainsKey(key))
                    return new JsonObject(KEY_NOT_SUPPORT);

                // Every lookup makes a new wrapper, so a chain keeps working after a miss.
                // Indexing a KEY_NOT_SUPPORT wrapper again calls ContainsKey on a string, which
                // fails to bind, returns false and yields another KEY_NOT_SUPPORT wrapper.
                return new JsonObject(drecord[key]);
            }
        }

        /** 
         * @function: 按照json的Name順序，將值返回JSonObject
         * @return: Json_Dynamic
         */
        public IEnumerator<JsonObject> GetEnumerator()
        {
            // A public GetEnumerator is enough for foreach to walk a JsonObject directly, and a
            // null value yields no elements.
            if (drecord == null)
                yield break;

            //符合ExpandObject和繼承於IEnumerable的型別才可以使用
            foreach (dynamic d in drecord)
            {
                // Each element is wrapped as it comes, so for a dictionary the wrapper holds a
                // key/value pair rather than the bare value.
                yield return new JsonObject(d);
            }

            yield break;
        }

        /** 
         * @function: 此JSONObject是否支持此元素
         * @return: bool
         */
        public bool NotSupport()
        {
            // Null counts as not supported as well as unknown. Each conversion checks Unknown()
            // first, so that check decides the fallback for null. Otherwise only the exact string
            // KEY_NOT_SUPPORT matches.
            if (drecord == null || (drecord.GetType() == typeof(string) && drecord.Equals(KEY_NOT_SUPPORT)))
            {
                return true;
            }
            else
                return false;
        }

        /** 
         * @function: 此JSONObject是否未知
         * @return: bool
         */
        public bool Unknown()
        {
            // Only null is unknown, so a stored string equal to KEY_UNKNOWN is treated as an
            // ordinary value.
            if (drecord == null)
            {
                return true;
            }
            else
                return false;
        }

        /** 
         * @function: 轉成DateTime的隱式轉換
         * @param jsonObject: JSON_Dynamic
         * @return: System.DateTime
         */
        public static implicit operator DateTime(JsonObject jsonObject)
        {
            if (jsonObject.Unknown())
                return DateTime.MinValue;

            if (jsonObject.NotSupport())
                return DateTime.MinValue;

            try
            {
                // A string is parsed as a date, so text that is not a date lands in the catch and
                // gives DateTime.MinValue.
                return Convert.ToDateTime(jsonObject.drecord); ;
            }
            catch (Exception e)
            {
                MyLog.writeLog("JsonObject.ConvertDateTime: ", e.Message);
                return DateTime.MinValue;
            }
        }
        /** 
         * @function: 转成Int的隐式转换
         * @param jsonObject: JSON_Dynamic
         * @return: Int
         */
        public static implicit operator Int32(JsonObject jsonObject)
        {
            if (jsonObject.Unknown())
                return -1;

            if (jsonObject.NotSupport())
                return -1;

            try
            {
                // Convert rounds fractions to even, so 2.5 gives 2 and 3.5 gives 4. The text "12"
                // gives 12, while "abc" throws and returns -1, the same result as a missing value
                // or a stored -1.
                return Convert.ToInt32(jsonObject.drecord); ;
            }
            catch (Exception e)
            {
                MyLog.writeLog("JsonObject.ConvertInt: ", e.Message);
                return -1;
            }
        }

        /** 
         * @function: 转成Int64的隐式转换
         * @param jsonObject: JSON_Dynamic
         * @return: Int64
         */
        public static implicit operator Int64(JsonObject jsonObject)
        {
            if (jsonObject.Unknown())
                return -1;

            if (jsonObject.NotSupport())
                return -1;

            try
            {
                return Convert.ToInt64(jsonObject.drecord); ;
            }
            catch (Exception e)
            {
                MyLog.writeLog("JsonObject.ConvertLong: ", e.Message);
                return -1;
            }
        }

        /** 
         * @function: 转成Double的隐式转换
         * @param jsonObject: JSON_Dynamic
         * @return: Double
         */
        public static implicit operator Double(JsonObject jsonObject)
        {
            if (jsonObject.Unknown())
                return -1;

            if (jsonObject.NotSupport())
                return -1;

            try
            {
                // A numeric string such as "1.5" converts, while a dictionary or other
                // non-convertible value throws and falls back to -1.
                return Convert.ToDouble(jsonObject.drecord); ;
            }
            catch (Exception e)
            {
                MyLog.writeLog("JsonObject.ConvertDouble: ", e.Message);
                return -1;
            }
        }

        /** 
         * @function: 转成string的隐式转换
         * @param jsonObject: JSON_Dynamic
         * @return: string
         */
        public static implicit operator string(JsonObject jsonObject)
        {
            if (jsonObject.Unknown())
                return KEY_UNKNOWN;

            if (jsonObject.NotSupport())
                return KEY_NOT_SUPPORT;

            try
            {
                // Null and KEY_NOT_SUPPORT are already handled above, so the fallback strings can
                // also come from a stored string with the same text.
                return Convert.ToString(jsonObject.drecord); ;
            }
            catch (Exception e)
            {
                MyLog.writeLog("JsonObject.ConvertString: ", e.Message);
                return KEY_UNKNOWN;
            }
        }
    }
}
