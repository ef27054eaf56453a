/*
 * Converts database field values, which may be DBNull.Value, into .NET types with fixed defaults,
 * and back. Each To* method first maps DBNull.Value to a default: an empty string,
 * DateTime.MinValue, 0 or 0.0. The numeric methods try System.Convert first and fall back to casts
 * by exact runtime type when it throws. ToDBValue turns null into DBNull.Value for storing.
 * ToSmallDateTime clamps a DateTime into the range the class summary gives, so a DateTime.MinValue
 * from ToDateTime can still be stored.
 */
using System;

namespace PeldeRia.Utility
{
    /// <summary>
    /// Summary description for DBConvert.
    /// SQL Server datetime type ranges from 1753/1/1 12:00:00 AM to 
    /// 9999/12/31 23:59:59 PM with an accuracy of 3.33 milliseconds
    /// </summary>
    public class DBConvert
    {
        /// <summary>
        /// A field holding anything other than DBNull or a string makes the cast throw
        /// InvalidCastException; a null reference passes through as null.
        /// </summary>
        public static string ToString(object o)
        {
            if (o == DBNull.Value) return "";
            return (string)o;
        }
        /// <summary>
        /// Convert.ToDateTime parses strings with the current culture; any failure, such as
        /// unparseable text, is swallowed and gives DateTime.MinValue, the same value a DBNull
        /// field gives.
        /// </summary>
        public static DateTime ToDateTime(object o)
        {
            if (o == DBNull.Value) return DateTime.MinValue;
            try
            {
                return Convert.ToDateTime(o);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
        public static int ToInt(object o)
        {
            if (o == DBNull.Value) return 0;
            try
            {
                // Convert.ToInt32 rounds fractional values to the nearest even integer, so 2.5
                // gives 2 and 3.5 gives 4; a null reference gives 0.
                return Convert.ToInt32(o);
            }
            catch
            {
                // Reached when Convert throws: an empty string raises FormatException there and is
                // mapped to 0 below, while other unparseable text throws again from Int32.Parse.
                if (o.GetType() == Type.GetType("System.String"))
                {
                    string s = (string)o;
                    if (s == "") return 0;
                    return Int32.Parse(s);
                }
                else if (o.GetType() == Type.GetType("System.Decimal"))
                {
                    double d = (double)(decimal)o;
                    return (int)d;
                }
                else if (o.GetType() == Type.GetType("System.Double"))
                {
                    double d = (double)o;
                    return (int)d;
                }
                else if (o.GetType() == Type.GetType("System.Single"))
                {
                    float f = (float)o;
                    return (int)f;
                }
                else if (o.GetType() == Type.GetType("System.Int16"))
                    return (short)o;
                else if (o.GetType() == Type.GetType("System.Byte"))
                    return (byte)o;
                else
                    return (int)o;
            }
        }
        public static double ToDouble(object o)
        {
            if (o == DBNull.Value) return 0.0;
            try
            {
                return Convert.ToDouble(o);
            }
            catch
            {
                if (o.GetType() == Type.GetType("System.Double"))
                    return (double)o;
                else if (o.GetType() == Type.GetType("System.Single"))
                    return (float)o;
                else if (o.GetType() == Type.GetType("System.String"))
                {
                    string s = (string)o;
                    if (s == "") return 0.0;
                    return Double.Parse(s);
                }
                else if (o.GetType() == Type.GetType("System.Int32"))
                    return (int)o;
                else if (o.GetType() == Type.GetType("System.Int16"))
                    return (short)o;
                else if (o.GetType() == Type.GetType("System.Int64"))
                    return (long)o;
                else
                    return (double)(decimal)o;
            }
        }
        public static object ToDBValue(object o)
        {
            if (o == null) return DBNull.Value;
            else return o;
        }
        /// <summary>
        /// Unlike ToString, this keeps non-DBNull values as objects of their own type and only
        /// replaces DBNull with an empty string.
        /// </summary>
        public static object ToObject(object o)
        {
            if (o == DBNull.Value) return "";
            else return o;
        }
        static DateTime _dMin = new DateTime(1753,1,1);
        static DateTime _dMax = new DateTime(9999,12,31,23,59,59);
        /// <summary>
        /// Clamps into the range held by _dMin and _dMax, so DateTime.MinValue comes back as _dMin
        /// and in-range values are returned unchanged.
        /// </summary>
        public static DateTime ToSmallDateTime(DateTime d)
        {
            if (d < _dMin)
                return _dMin;
            else if (d > _dMax)
                return _dMax;
            else
                return d;
        }
    }
}
