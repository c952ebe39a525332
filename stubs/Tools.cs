// Stand-in of the host ERP (not part of the plug-in): values, collections and the VB-style
// functions of the host. Only the members the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace dorrador.Sys.Tools
{
    public class DynamicProperty
    {
        public string sName;
        public object vntValue;
    }

    /// <summary>
    /// Ordered named values; the typed getters convert what was stored.
    /// </summary>
    public class DynamicObject
    {
        private List<DynamicProperty> mcolProps = new List<DynamicProperty>();

        private DynamicProperty moFind(string sName)
        {
            return mcolProps.Find(o => string.Equals(o.sName, sName, StringComparison.OrdinalIgnoreCase));
        }

        public void set_Prop(string sName, object vntValue)
        {
            DynamicProperty oProp = moFind(sName);
            if (oProp == null)
                mcolProps.Add(new DynamicProperty { sName = sName, vntValue = vntValue });
            else
                oProp.vntValue = vntValue;
        }

        public bool bPropExists(string sName) { return moFind(sName) != null; }

        public bool gbRemoveProperty(string sName) { return mcolProps.Remove(moFind(sName)); }

        public int lPropertyCount { get { return mcolProps.Count; } }

        public DynamicProperty get_oProperty(int lIndex) { return mcolProps[lIndex]; }

        public object get_vntProp(string sName, object vntDefault = null)
        {
            DynamicProperty oProp = moFind(sName);
            return oProp == null ? vntDefault : oProp.vntValue;
        }

        public string get_sProp(string sName, string sDefault = "")
        {
            DynamicProperty oProp = moFind(sName);
            return oProp == null ? sDefault : DataTypeFunctions.gsCStr(oProp.vntValue);
        }

        public int get_lProp(string sName, int lDefault = 0)
        {
            decimal cValue;
            DynamicProperty oProp = moFind(sName);
            if (oProp == null || !DataTypeFunctions.mbTryDecimal(oProp.vntValue, out cValue))
                return lDefault;
            return DataTypeFunctions.glCInt(cValue);
        }

        public decimal get_cProp(string sName, decimal cDefault = 0)
        {
            decimal cValue;
            DynamicProperty oProp = moFind(sName);
            return oProp != null && DataTypeFunctions.mbTryDecimal(oProp.vntValue, out cValue) ? cValue : cDefault;
        }

        public double get_dProp(string sName, double dDefault = 0)
        {
            return (double)get_cProp(sName, (decimal)dDefault);
        }

        public bool get_bProp(string sName, bool bDefault = false)
        {
            DynamicProperty oProp = moFind(sName);
            return oProp == null || oProp.vntValue == null || oProp.vntValue is DBNull ? bDefault : DataTypeFunctions.gbCBool(oProp.vntValue);
        }

        public DateTime get_dtProp(string sName, DateTime dtDefault)
        {
            DynamicProperty oProp = moFind(sName);
            if (oProp == null)
                return dtDefault;
            DateTime dtValue = DataTypeFunctions.gdtCDate(oProp.vntValue);
            return dtValue == DateTime.MinValue ? dtDefault : dtValue;
        }
    }

    /// <summary>
    /// A 0-based list of objects.
    /// </summary>
    public class Collection : IEnumerable
    {
        private List<object> mcolItems = new List<object>();

        public void Add(object oItem) { mcolItems.Add(oItem); }

        /// <summary>
        /// The key and the before/after positions are ignored here: the item is always appended,
        /// unlike VB's Collection.Add, which stores the key for lookup and inserts at the given
        /// position.
        /// </summary>
        public void Add(object oItem, string sKey, int lBefore, int lAfter) { mcolItems.Add(oItem); }

        public int Count() { return mcolItems.Count; }

        public void Remove(int lIndex) { mcolItems.RemoveAt(lIndex); }

        public object this[int lIndex] { get { return mcolItems[lIndex]; } }

        public IEnumerator GetEnumerator() { return mcolItems.GetEnumerator(); }
    }

    /// <summary>
    /// A 0-based typed list, the base of the business objects' collections.
    /// </summary>
    public class TypedCollection<T> : IEnumerable<T>
    {
        private List<T> mcolItems = new List<T>();

        /// <summary>
        /// Replaces the items by one per loaded row.
        /// </summary>
        internal void mLoad(List<DynamicObject> colMembers, Func<DynamicObject, T> oCreate)
        {
            mcolItems = colMembers.Select(oCreate).ToList();
        }

        public int lCount() { return mcolItems.Count; }

        public T get_oItem(int lIndex) { return mcolItems[lIndex]; }

        public T this[int lIndex] { get { return mcolItems[lIndex]; } }

        public IEnumerator<T> GetEnumerator() { return mcolItems.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return mcolItems.GetEnumerator(); }
    }

    public class FastString
    {
        private StringBuilder msbValue = new StringBuilder();

        public bool bAppend(object vntValue)
        {
            msbValue.Append(vntValue);
            return true;
        }

        public string sString { get { return msbValue.ToString(); } }
    }

    public static class ParserEquations
    {
        public enum wfEnumParserResultType { Currency }
    }

    public static class StringFunctions
    {
        public static int Len(string sValue) { return sValue == null ? 0 : sValue.Length; }

        public static string Left(string sValue, int lLength)
        {
            if (string.IsNullOrEmpty(sValue) || lLength <= 0) return "";
            return lLength >= sValue.Length ? sValue : sValue.Substring(0, lLength);
        }

        public static string Right(string sValue, int lLength)
        {
            if (string.IsNullOrEmpty(sValue) || lLength <= 0) return "";
            return lLength >= sValue.Length ? sValue : sValue.Substring(sValue.Length - lLength);
        }

        public static string Mid(string sValue, int lStart)
        {
            if (string.IsNullOrEmpty(sValue) || lStart > sValue.Length) return "";
            // A start of 0 or below is treated as 1 here, unlike VB's Mid, which throws an
            // ArgumentException for it.
            return sValue.Substring(Math.Max(lStart, 1) - 1);
        }

        public static string Replace(string sValue, string sFind, object vntReplace, bool bIgnoreCase)
        {
            if (string.IsNullOrEmpty(sValue) || string.IsNullOrEmpty(sFind)) return sValue ?? "";
            return sValue.Replace(sFind, DataTypeFunctions.gsCStr(vntReplace), bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>
        /// An empty string gives an empty array, as in VB.
        /// </summary>
        public static string[] Split(string sValue, string sSeparator)
        {
            return string.IsNullOrEmpty(sValue) ? new string[0] : sValue.Split(sSeparator);
        }

        public static int InStr(int lStart, string sValue, string sFind, bool bIgnoreCase)
        {
            if (string.IsNullOrEmpty(sValue) || lStart > sValue.Length) return 0;
            return sValue.IndexOf(sFind, lStart - 1, bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) + 1;
        }

        public static int Asc(char cValue) { return cValue; }

        public static int Asc(string sValue) { return sValue[0]; }

        public static char Chr(int lCode) { return (char)lCode; }

        /// <summary>
        /// Keeps only the digits.
        /// </summary>
        public static string gsGetNumber(string sValue)
        {
            return new string((sValue ?? "").Where(char.IsAsciiDigit).ToArray());
        }

        /// <summary>
        /// VB Format: numbers with a picture such as "00000" (rounded half away from zero), dates
        /// with VB tokens, where "mm" after a day or year is the month.
        /// </summary>
        public static string Format(object vntValue, string sFormat)
        {
            // Only the "d" interval is handled and any other interval throws an ArgumentException
            // in this stub, unlike VB's DateAdd, which also takes intervals such as "m", "ww" or
            // "yyyy".
            if (vntValue is DateTime)
                return ((DateTime)vntValue).ToString(Regex.Replace(sFormat, "(?<![hH]:?)mm", "MM"), CultureInfo.InvariantCulture);
            decimal cValue;
            if (DataTypeFunctions.mbTryDecimal(vntValue, out cValue))
                return cValue.ToString(sFormat, CultureInfo.InvariantCulture);
            return DataTypeFunctions.gsCStr(vntValue);
        }
    }

    public static class BasicFunctions
    {
        private static Random moRandom = new Random();

        public static int HexVal(string sHex)
        {
            return Convert.ToInt32(sHex.Replace("&H", "", StringComparison.OrdinalIgnoreCase), 16);
        }

        public static T IIf<T>(bool bCondition, T vntTrue, T vntFalse) { return bCondition ? vntTrue : vntFalse; }

        public static double Rnd() { return moRandom.NextDouble(); }

        public static int UBound(Array oArray) { return oArray.Length - 1; }
    }

    public static class DataTypeFunctions
    {
        public enum wfEnumRoundMode { wfRoundEvenUp }

        internal static bool mbTryDecimal(object vntValue, out decimal cValue)
        {
            cValue = 0;
            if (vntValue == null || vntValue is DBNull || vntValue is DateTime) return false;
            if (vntValue is bool) { cValue = (bool)vntValue ? -1 : 0; return true; }
            if (vntValue is string)
                return decimal.TryParse(((string)vntValue).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out cValue);
            try { cValue = Convert.ToDecimal(vntValue, CultureInfo.InvariantCulture); return true; }
            catch (Exception) { return false; }
        }

        public static int glCInt(object vntValue)
        {
            decimal cValue;
            return mbTryDecimal(vntValue, out cValue) ? (int)Math.Round(cValue, MidpointRounding.ToEven) : 0;
        }

        public static decimal gcCCur(object vntValue)
        {
            decimal cValue;
            return mbTryDecimal(vntValue, out cValue) ? cValue : 0;
        }

        public static bool gbCBool(object vntValue)
        {
            bool bValue;
            if (vntValue is string && bool.TryParse((string)vntValue, out bValue)) return bValue;
            return gcCCur(vntValue) != 0;
        }

        internal static DateTime gdtCDate(object vntValue)
        {
            DateTime dtValue;
            if (vntValue is DateTime) return (DateTime)vntValue;
            if (vntValue is string && DateTime.TryParse((string)vntValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtValue)) return dtValue;
            return DateTime.MinValue;
        }

        public static string gsCStr(object vntValue)
        {
            if (vntValue == null || vntValue is DBNull) return "";
            if (vntValue is DateTime)
            {
                DateTime dtValue = (DateTime)vntValue;
                return dtValue.ToString(dtValue.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(vntValue, CultureInfo.InvariantCulture);
        }

        public static bool IsNumeric(object vntValue)
        {
            decimal cValue;
            return !(vntValue is bool) && mbTryDecimal(vntValue, out cValue);
        }

        public static bool IsDBNull(object vntValue) { return vntValue == null || vntValue is DBNull; }

        public static bool gbDate(DateTime dtValue) { return dtValue != DateTime.MinValue; }

        public static int Year(DateTime dtValue) { return dtValue.Year; }

        public static int Month(DateTime dtValue) { return dtValue.Month; }

        public static int Day(DateTime dtValue) { return dtValue.Day; }

        public static DateTime DateAdd(string sInterval, double dNumber, DateTime dtValue)
        {
            if (sInterval != "d")
                throw new ArgumentException("DateAdd: " + sInterval);
            return dtValue.AddDays(dNumber);
        }

        public static decimal Abs(decimal cValue) { return Math.Abs(cValue); }

        public static decimal gcRound(decimal cValue, int lDecimals, wfEnumRoundMode lMode)
        {
            return Math.Round(cValue, lDecimals, MidpointRounding.AwayFromZero);
        }
    }
}
