using System.Globalization;

namespace RenneVik.CAP
{
    /// <summary>
    /// 字符串扩展
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// 转为 long，无法转换时为 0
        /// </summary>
        public static long ToLong(this string? value)
        {
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
        }

        /// <summary>
        /// 转为 int，无法转换时为默认值
        /// </summary>
        public static int ToInt(this string? value, int defaultValue = 0)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        /// <summary>
        /// 是否全为数字
        /// </summary>
        public static bool IsNumeric(this string? value)
        {
            return !string.IsNullOrEmpty(value) && value.All(char.IsAsciiDigit);
        }
    }
}
