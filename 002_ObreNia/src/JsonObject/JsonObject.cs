/*
 * Wraps a dynamically typed value so callers can look up nested keys, enumerate items and convert
 * to DateTime, int, long, double or string without handling exceptions. A missing key gives a
 * wrapper around the "N/A" sentinel, so chained lookups go on instead of throwing. Each conversion
 * operator checks Unknown, then NotSupport, then tries Convert. When any of these steps fails, it
 * returns a sentinel and logs conversion errors through MyLog.
 */
using System;
using System.Collections.Generic;
using com.Eldeto.Log;
using Microsoft.CSharp.RuntimeBinder;

namespace com.Eldeto.JsonObject
{
    public class JsonObject
    {
        /// <summary>
        /// The indexer wraps this sentinel when a key is absent, and NotSupport and the string
        /// conversion recognize it by value.
        /// </summary>
        public const string KEY_NOT_SUPPORT = "N/A";
        /// <summary>
        /// The string conversion returns this when the value is null or cannot be converted.
        /// </summary>
        public const string KEY_UNKNOWN = "Unknown";

        // constructor 
        dynamic drecord;
        public JsonObject(dynamic d)
        {
            try
            {
                if (d == null)
                {
                    drecord = KEY_UNKNOWN;
                }
                drecord = d;
            }
            catch (Exception e)
            {
                MyLog.writeLog("JsonObject: ", e.Message);
            }
        }

        /// <summary>
        /// Asks the wrapped value itself through dynamic binding. A null value, or one with no
        /// ContainsKey method such as a string or number, gives false instead of an exception.
        /// </summary>
        public dynamic ContainsKey(string key)
        {
            if (drecord == null)
            {
                return false;
            }
            try
            {
                return drecord.ContainsKey(key);
            }
            catch (RuntimeBinderException)
            {
                return false;
            }
        }

        /// <summary>
        /// This is an overload, not an override of object.Equals, so == and collections do not use
        /// it.
        /// </summary>
        public bool Equals(string key)
        {
            if (drecord == null)
            {
                return false;
            }
            try
            {
                return drecord.Equals(key);
            }
            catch (RuntimeBinderException)
            {
                return false;
            }
        }

        public dynamic toDynamic()
        {
            return drecord;
        }

        // Implement the indexer
        public JsonObject this[string key]
        {
            get
            {
                // For obj["a"]["b"] with no "a", the first lookup wraps "N/A". The second calls
                // ContainsKey on that string, binding fails, and it wraps "N/A" again, so the
                // chain ends without an exception.
                if (!ContainsKey(key))
                {
                    return new JsonObject(KEY_NOT_SUPPORT);
                }
                else
                {
                    // A key that is present but holds null gives a wrapper whose Unknown() is
                    // true.
                    return new JsonObject(drecord[key]);
                }
            }
        }

        /// <summary>
        /// Lets foreach work on the wrapper by pattern, wrapping each element of the underlying
        /// collection in turn. A null value yields nothing.
        /// </summary>
        public IEnumerator<JsonObject> GetEnumerator()
        {
            if (drecord == null)
            {
                yield break;
            }
            else
            {
                foreach (var item in drecord)
                {
                    yield return new JsonObject(item);
                }
            }
        }

        public bool NotSupport()
        {
            var key = drecord == null;
            // Null counts as not supported as well as unknown. Otherwise only a string equal to
            // "N/A" matches.
            if (key || (drecord.GetType() == typeof(string) && drecord.Equals(KEY_NOT_SUPPORT)))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool Unknown()
        {
            if (drecord == null)
            {
                return true;
            }
            return false;
        }

        public static implicit operator DateTime(JsonObject jsonObject)
        {
            // DateTime.MinValue is the single result for missing, unsupported and unconvertible
            // values.
            if (jsonObject.Unknown())
            {
                return DateTime.MinValue;
            }
            if (jsonObject.NotSupport())
            {
                return DateTime.MinValue;
            }
            try
            {
                return Convert.ToDateTime(jsonObject.drecord);
            }
            catch (Exception e)
            {
                MyLog.writeLog("JsonObject.ConvertDateTime: ", e.Message);
                return DateTime.MinValue;
            }
        }

        public static implicit operator int(JsonObject jsonObject)
        {
            if (jsonObject.Unknown())
            {
                // A returned -1 cannot be told apart from a stored -1.
                return -1;
            }
            if (jsonObject.NotSupport())
            {
                return -1;
            }
            try
            {
                // Convert.ToInt32 rounds ties to even, so 2.5 gives 2. Text such as "abc", or a
                // value beyond the int range, throws and is logged, giving -1.
                return Convert.ToInt32(jsonObject.drecord);
            }
            catch (Exception e)
            {
                MyLog.writeLog("JsonObject.ConvertInt: ", e.Message);
                return -1;
            }
        }

        public static implicit operator long(JsonObject jsonObject)
        {
            if (jsonObject.Unknown())
            {
                return -1;
            }
            if (jsonObject.NotSupport())
            {
                return -1;
            }
            try
            {
                // Values outside the long range or non-numeric text throw here and end as -1.
                return Convert.ToInt64(jsonObject.drecord);
            }
            catch (Exception e)
            {
                MyLog.writeLog("JsonObject.ConvertLong: ", e.Message);
                return -1;
            }
        }

        public static implicit operator double(JsonObject jsonObject)
        {
            if (jsonObject.Unknown())
            {
                return -1;
            }
            if (jsonObject.NotSupport())
            {
                return -1;
            }
            try
            {
                return Convert.ToDouble(jsonObject.drecord);
            }
            catch (Exception e)
            {
                MyLog.writeLog("JsonObject.ConvertDouble: ", e.Message);
                return -1;
            }
        }

        public static implicit operator string(JsonObject jsonObject)
        {
            // Unknown is tested first because null also satisfies NotSupport, so null maps to
            // "Unknown" rather than "N/A".
            if (jsonObject.Unknown())
            {
                return KEY_UNKNOWN;
            }
            if (jsonObject.NotSupport())
            {
                return KEY_NOT_SUPPORT;
            }
            try
            {
                return Convert.ToString(jsonObject.drecord);
            }
            catch (Exception e)
            {
                MyLog.writeLog("JsonObject.ConvertString: ", e.Message);
                // A failed conversion reports "Unknown", the same as a null value.
                return KEY_UNKNOWN;
            }
        }
    }
}
