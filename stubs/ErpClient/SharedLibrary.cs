// Stand-in for the ERP client libraries (Shared.Library, Shared.Entity): the result type that every
// call answers with and the value conversions the service uses. Only the members the service calls.
using System;
using System.Globalization;

namespace Shared.Library
{
    public class CResult
    {
        public int retType { get; set; }
        public string retDesc { get; set; }
        public object retData { get; set; }
        public object retParams { get; set; }

        public CResult() { }

        public CResult(int retType, string retDesc)
        {
            this.retType = retType;
            this.retDesc = retDesc;
        }

        public CResult(int retType, string retDesc, object retData) : this(retType, retDesc)
        {
            this.retData = retData;
        }
    }

    public enum EnumConnectionMode
    {
        REMOTE
    }

    /// <summary>The retType of a call that succeeded.</summary>
    public static class EReturnType
    {
        public const int Success = 0;
    }

    public static class CShared
    {
        public static string ToStr(this object value)
        {
            return value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool ToBool(this object value)
        {
            string text = ToStr(value).Trim();
            return text == "1" || text.Equals("Y", StringComparison.OrdinalIgnoreCase) || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public static decimal ToDecimal(this object value)
        {
            decimal result;
            return decimal.TryParse(ToStr(value), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0m;
        }

        public static double ToDouble(this object value)
        {
            double result;
            return double.TryParse(ToStr(value), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0d;
        }

        public static DateTime ToDate(this object value)
        {
            if (value is DateTime) return (DateTime)value;
            DateTime result;
            return DateTime.TryParse(ToStr(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : DateTime.MinValue;
        }
    }
}

namespace Shared.Entity
{
    /// <summary>Connection details of a server-side call; the stand-in's calls need none.</summary>
    public class CConnInfo
    {
    }
}
