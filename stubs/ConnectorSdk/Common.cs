// Stand-in for the capture host's connector SDK: helpers the connector calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PriraTor.Connectors.Sdk.Common
{
    /// <summary>
    /// Converts captured text to typed values; each conversion throws FormatException when the text does not fit.
    /// </summary>
    public static class StringConverter
    {
        public static decimal ConvertToCurrency(string value)
        {
            return decimal.Parse(value.Trim(), NumberStyles.Currency, CultureInfo.InvariantCulture);
        }

        public static decimal ConvertToDecimal(this string value)
        {
            return decimal.Parse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        public static int ConvertToInteger(string value)
        {
            return int.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static DateTime ConvertToDate(this string value)
        {
            return DateTime.Parse(value.Trim(), CultureInfo.InvariantCulture);
        }

        public static bool ConvertToBoolean(string value)
        {
            switch (value.Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "y": case "1": return true;
                case "false": case "no": case "n": case "0": return false;
                default: throw new FormatException("Not a boolean value: " + value);
            }
        }

        public static string NonNull(this string value)
        {
            return value ?? string.Empty;
        }
    }

    public static class EnumUtil
    {
        /// <summary>
        /// The text of the value's [Description], or its name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var member = value.GetType().GetField(value.ToString());
            var attribute = member?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
            return attribute?.Description ?? value.ToString();
        }

        /// <summary>
        /// Maps a description (or a name) back to its value; text that names no value gives the default value.
        /// </summary>
        public static TEnum GetValue<TEnum>(this string description) where TEnum : struct
        {
            foreach (TEnum value in Enum.GetValues(typeof(TEnum)))
            {
                var item = (Enum)(object)value;
                if (string.Equals(item.GetDescription(), description, StringComparison.CurrentCultureIgnoreCase) ||
                    string.Equals(item.ToString(), description, StringComparison.CurrentCultureIgnoreCase))
                {
                    return value;
                }
            }
            return default(TEnum);
        }
    }

    public static class ArrayUtil
    {
        public static IEnumerable<T> NonNull<T>(this IEnumerable<T> items)
        {
            return items ?? Enumerable.Empty<T>();
        }

        public static string[] RemoveEmptyValues(this string[] values)
        {
            return values.Select(value => value.Trim()).Where(value => value.Length > 0).ToArray();
        }

        public static IEnumerable<T> GetItemsAtIndexes<T>(this IEnumerable<T> items, IEnumerable<int> indexes)
        {
            var list = items.ToList();
            return indexes.NonNull().Select(index => list[index]).ToList();
        }
    }

    /// <summary>
    /// Orders text with embedded numbers by their value, so "Line[2]" comes before "Line[10]".
    /// </summary>
    public class NaturalComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            var x_parts = Regex.Split(x ?? "", @"(\d+)");
            var y_parts = Regex.Split(y ?? "", @"(\d+)");
            for (var i = 0; i < Math.Min(x_parts.Length, y_parts.Length); i++)
            {
                int result;
                if (long.TryParse(x_parts[i], out var x_number) && long.TryParse(y_parts[i], out var y_number))
                    result = x_number.CompareTo(y_number);
                else
                    result = string.Compare(x_parts[i], y_parts[i], StringComparison.CurrentCultureIgnoreCase);
                if (result != 0) return result;
            }
            return x_parts.Length.CompareTo(y_parts.Length);
        }
    }

    public static class FormExtensions
    {
        public static void SetWaitCursor(this Form form)
        {
            form.Cursor = Cursors.WaitCursor;
        }

        public static void SetDefaultCursor(this Form form)
        {
            form.Cursor = Cursors.Default;
        }
    }
}
