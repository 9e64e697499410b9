// Stand-in for the ORM core: value comparison and the server functions (by name) that the in-memory engine evaluates.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Mindscape.LightSpeed.Querying
{
  internal static class Values
  {
    public static readonly IComparer<object> Comparer = Comparer<object>.Create(CompareNullsFirst);
    public static readonly IEqualityComparer<object> EqualityComparer = new ValueEqualityComparer();

    private static int CompareNullsFirst(object a, object b)
    {
      if (a == null || b == null)
      {
        return a == null ? (b == null ? 0 : -1) : 1;
      }
      return Compare(a, b).Value;
    }

    // SQL-style comparison: null when either side is null; numbers across types, enums as numbers, chars as strings
    public static int? Compare(object a, object b)
    {
      if (a == null || b == null || a is DBNull || b is DBNull)
      {
        return null;
      }
      a = Normalise(a);
      b = Normalise(b);
      if (a is Entity || b is Entity)
      {
        return ReferenceEquals(a, b) ? 0 : 1;
      }
      if (IsNumber(a) && IsNumber(b))
      {
        if (a is double || a is float || b is double || b is float)
        {
          return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
        }
        return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
      }
      if (a is string && ((string)a).Length == 1 && (b is int || b is long))
      {
        // a character (one taken with SUBSTRING) against a C# char promoted to its code
        return ((int)((string)a)[0]).CompareTo(Convert.ToInt32(b, CultureInfo.InvariantCulture));
      }
      decimal parsed;
      if (a is string && IsNumber(b) && decimal.TryParse((string)a, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
      {
        return parsed.CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
      }
      if (b is string && IsNumber(a))
      {
        return -Compare(b, a);
      }
      if (a is string && b is string)
      {
        return Math.Sign(string.CompareOrdinal((string)a, (string)b));
      }
      if (a.GetType() == b.GetType() && a is IComparable)
      {
        return ((IComparable)a).CompareTo(b);
      }
      return Equals(a, b) ? 0 : string.CompareOrdinal(a.ToString(), b.ToString()) < 0 ? -1 : 1;
    }

    private static object Normalise(object value)
    {
      if (value is Enum)
      {
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
      }
      if (value is char)
      {
        return value.ToString();
      }
      if (value is bool)
      {
        return (bool)value ? 1 : 0;
      }
      return value;
    }

    public static bool IsNumber(object value)
    {
      return value is int || value is long || value is short || value is byte || value is sbyte || value is uint || value is ulong
        || value is ushort || value is decimal || value is double || value is float;
    }

    private sealed class ValueEqualityComparer : IEqualityComparer<object>
    {
      public new bool Equals(object a, object b)
      {
        return (a == null && b == null) || Compare(a, b) == 0;
      }

      public int GetHashCode(object value)
      {
        if (value == null)
        {
          return 0;
        }
        value = Normalise(value);
        return IsNumber(value) ? Convert.ToDouble(value, CultureInfo.InvariantCulture).GetHashCode() : value.GetHashCode();
      }
    }
  }

  internal static class Functions
  {
    public static bool IsAggregate(string name)
    {
      switch (name.ToUpperInvariant())
      {
        case "COUNT":
        case "SUM":
        case "MIN":
        case "MAX":
        case "AVG":
          return true;
        default:
          return false;
      }
    }

    // SQL aggregates: NULLs are skipped; no values give NULL (COUNT gives 0)
    public static object Aggregate(string name, IList<object> values)
    {
      var present = values.Where(v => v != null && !(v is DBNull)).ToList();
      string upper = name.ToUpperInvariant();
      if (upper == "COUNT")
      {
        return (long)present.Count;
      }
      if (present.Count == 0)
      {
        return null;
      }
      switch (upper)
      {
        case "MIN":
          return present.OrderBy(v => v, Values.Comparer).First();
        case "MAX":
          return present.OrderBy(v => v, Values.Comparer).Last();
        case "SUM":
          return present.Aggregate((a, b) => Arithmetic("ADD", a, b));
        case "AVG":
          if (present.All(v => v is decimal))
          {
            return present.Average(v => (decimal)v);
          }
          return present.Average(v => Convert.ToDouble(v, CultureInfo.InvariantCulture));
        default:
          throw new NotSupportedException("Unknown aggregate " + name);
      }
    }

    public static object Apply(string name, IList<object> args)
    {
      string upper = name.ToUpperInvariant();
      switch (upper)
      {
        case "ADD":
        case "SUBTRACT":
        case "MULTIPLY":
        case "DIVIDE":
        case "MODULO":
          return Arithmetic(upper, args[0], args[1]);
        case "COALESCE":
          return args.FirstOrDefault(a => a != null);
        case "CONCAT":
          return string.Concat(args.Select(a => a == null ? string.Empty : Convert.ToString(a, CultureInfo.InvariantCulture)));
        case "CASE":
          for (int i = 0; i + 1 < args.Count; i += 2)
          {
            if (args[i] is bool && (bool)args[i])
            {
              return args[i + 1];
            }
          }
          return args.Count % 2 == 1 ? args[args.Count - 1] : null;
        case "CAST":
          return Cast(args[0], Convert.ToString(args[1], CultureInfo.InvariantCulture));
      }
      if (args.Count == 0 || args.Any(a => a == null))
      {
        return null;
      }
      switch (upper)
      {
        case "LOWER":
          return Str(args[0]).ToLowerInvariant();
        case "UPPER":
          return Str(args[0]).ToUpperInvariant();
        case "LTRIM":
          return Str(args[0]).TrimStart(' ');
        case "RTRIM":
          return Str(args[0]).TrimEnd(' ');
        case "REPLACE":
          return Str(args[0]).Replace(Str(args[1]), Str(args[2]));
        case "SUBSTRING":
        case "SUBSTR":
          {
            string s = Str(args[0]);
            // A start below 1 is clamped to the first character before the length is applied, so
            // SUBSTRING('abcdef', 0, 3) gives 'abc' here, unlike SQL Server and PostgreSQL, which
            // count the length from position 0 and give 'ab'.
            int start = Math.Max(Int(args[1]) - 1, 0);
            if (start >= s.Length)
            {
              return string.Empty;
            }
            return args.Count > 2 ? s.Substring(start, Math.Min(Int(args[2]), s.Length - start)) : s.Substring(start);
          }
        case "LEN":
          return Str(args[0]).TrimEnd(' ').Length;
        case "LENGTH":
          return Str(args[0]).Length;
        case "ABS":
          return Values.IsNumber(args[0]) && !(args[0] is double || args[0] is float) ? (object)Math.Abs(Convert.ToDecimal(args[0], CultureInfo.InvariantCulture)) : Math.Abs(Dbl(args[0]));
        case "SIGN":
          return Math.Sign(Dbl(args[0]));
        case "CEILING":
        case "CEIL":
          return args[0] is decimal ? (object)Math.Ceiling((decimal)args[0]) : Math.Ceiling(Dbl(args[0]));
        case "FLOOR":
          return args[0] is decimal ? (object)Math.Floor((decimal)args[0]) : Math.Floor(Dbl(args[0]));
        case "ACOS":
          return Math.Acos(Dbl(args[0]));
        case "ASIN":
          return Math.Asin(Dbl(args[0]));
        case "ATAN":
          return Math.Atan(Dbl(args[0]));
        case "ATAN2":
        case "ATN2":
          return Math.Atan2(Dbl(args[0]), Dbl(args[1]));
        case "COS":
          return Math.Cos(Dbl(args[0]));
        case "SIN":
          return Math.Sin(Dbl(args[0]));
        case "TAN":
          return Math.Tan(Dbl(args[0]));
        case "EXP":
          return Math.Exp(Dbl(args[0]));
        case "SQRT":
          return Math.Sqrt(Dbl(args[0]));
        case "LN":
          return Math.Log(Dbl(args[0]));
        case "LOG10":
          return Math.Log10(Dbl(args[0]));
        case "LOG":
          if (args.Count == 2)
          {
            return Math.Log(Dbl(args[1]), Dbl(args[0]));
          }
          return Math.Log(Dbl(args[0]));
        case "DATEPART":
        case "DATE_PART":
          return DatePart(Convert.ToString(args[0], CultureInfo.InvariantCulture), Date(args[1]));
        case "YEAR":
        case "MONTH":
        case "DAY":
        case "HOUR":
        case "MINUTE":
        case "SECOND":
          return DatePart(upper, Date(args[0]));
        case "TO_CHAR":
          return Date(args[0]).ToString(OracleFormat(Convert.ToString(args[1], CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
        case "DATEADD":
          return DateAdd(Convert.ToString(args[0], CultureInfo.InvariantCulture), Dbl(args[1]), Date(args[2]));
        case "TRUNC":
          return Date(args[0]).Date;
        case "DATE_TRUNC":
          // Only the date is kept and the first argument, the unit, is never read, unlike
          // PostgreSQL's date_trunc, which truncates to that unit, so date_trunc('month', ...)
          // there gives the first day of the month while this stub gives the start of the same
          // day.
          return Date(args[1]).Date;
        case "CONVERT":
          return Cast(args[1], Convert.ToString(args[0], CultureInfo.InvariantCulture));
      }
      throw new NotSupportedException("The in-memory core does not know the function " + name);
    }

    private static string Str(object value)
    {
      return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static int Int(object value)
    {
      return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    private static double Dbl(object value)
    {
      return Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }

    private static DateTime Date(object value)
    {
      return value is DateTimeOffset ? ((DateTimeOffset)value).DateTime : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
    }

    private static object Cast(object value, string typeName)
    {
      if (value == null)
      {
        return null;
      }
      string type = typeName.ToUpperInvariant();
      if (type.Contains("CHAR") || type == "TEXT")
      {
        return value is bool ? ((bool)value ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
      }
      if (type.Contains("INT") || type.StartsWith("NUMBER(38", StringComparison.Ordinal))
      {
        return value is string ? int.Parse((string)value, CultureInfo.InvariantCulture) : Convert.ToInt32(value, CultureInfo.InvariantCulture);
      }
      if (type == "DATE")
      {
        return Date(value).Date;
      }
      throw new NotSupportedException("The in-memory core cannot CAST to " + typeName);
    }

    private static int DatePart(string unit, DateTime date)
    {
      switch (unit.ToLowerInvariant())
      {
        case "year":
        case "yyyy":
          return date.Year;
        case "month":
        case "mm":
          return date.Month;
        case "day":
        case "dd":
          return date.Day;
        case "hour":
        case "hh":
          return date.Hour;
        case "minute":
        case "mi":
          return date.Minute;
        case "second":
        case "ss":
          return date.Second;
        default:
          throw new NotSupportedException("Unknown date part " + unit);
      }
    }

    private static string OracleFormat(string format)
    {
      switch (format.ToUpperInvariant())
      {
        case "YYYY":
          return "yyyy";
        case "MM":
          return "%M";
        case "DD":
          return "%d";
        case "HH24":
          return "%H";
        case "MI":
          return "%m";
        case "SS":
          return "%s";
        default:
          throw new NotSupportedException("Unknown TO_CHAR format " + format);
      }
    }

    private static DateTime DateAdd(string unit, double amount, DateTime date)
    {
      switch (unit.ToLowerInvariant())
      {
        case "yyyy":
          return date.AddYears((int)amount);
        case "mm":
          return date.AddMonths((int)amount);
        case "dd":
          return date.AddDays(amount);
        case "hour":
          return date.AddHours(amount);
        case "minute":
          return date.AddMinutes(amount);
        case "second":
          return date.AddSeconds(amount);
        case "ms":
          return date.AddMilliseconds(amount);
        default:
          throw new NotSupportedException("Unknown DATEADD unit " + unit);
      }
    }

    // arithmetic in the wider of the operands' types (integers stay integers, as in SQL and C#); NULL stays NULL
    public static object Arithmetic(string op, object a, object b)
    {
      if (a == null || b == null)
      {
        return null;
      }
      if (op == "ADD" && (a is string || b is string))
      {
        return Str(a) + Str(b);
      }
      if (a is DateTime && b is TimeSpan)
      {
        return op == "ADD" ? (DateTime)a + (TimeSpan)b : (DateTime)a - (TimeSpan)b;
      }
      if (a is DateTime && b is DateTime && op == "SUBTRACT")
      {
        return (DateTime)a - (DateTime)b;
      }
      a = a is Enum || a is char ? Convert.ToInt32(a, CultureInfo.InvariantCulture) : a;
      b = b is Enum || b is char ? Convert.ToInt32(b, CultureInfo.InvariantCulture) : b;
      Type type = Rank(a.GetType()) >= Rank(b.GetType()) ? a.GetType() : b.GetType();
      if (type == typeof(decimal))
      {
        decimal x = Convert.ToDecimal(a, CultureInfo.InvariantCulture), y = Convert.ToDecimal(b, CultureInfo.InvariantCulture);
        return op == "ADD" ? x + y : op == "SUBTRACT" ? x - y : op == "MULTIPLY" ? x * y : op == "DIVIDE" ? x / y : x % y;
      }
      if (type == typeof(double) || type == typeof(float))
      {
        double x = Dbl(a), y = Dbl(b);
        double r = op == "ADD" ? x + y : op == "SUBTRACT" ? x - y : op == "MULTIPLY" ? x * y : op == "DIVIDE" ? x / y : x % y;
        return type == typeof(float) ? (object)(float)r : r;
      }
      long p = Convert.ToInt64(a, CultureInfo.InvariantCulture), q = Convert.ToInt64(b, CultureInfo.InvariantCulture);
      long result = op == "ADD" ? p + q : op == "SUBTRACT" ? p - q : op == "MULTIPLY" ? p * q : op == "DIVIDE" ? p / q : p % q;
      return Rank(type) <= Rank(typeof(int)) ? (object)(int)result : result;
    }

    private static int Rank(Type type)
    {
      if (type == typeof(decimal))
      {
        return 6;
      }
      if (type == typeof(double))
      {
        return 5;
      }
      if (type == typeof(float))
      {
        return 4;
      }
      if (type == typeof(long) || type == typeof(ulong) || type == typeof(uint))
      {
        return 3;
      }
      return type == typeof(int) ? 2 : 1;
    }
  }
}
