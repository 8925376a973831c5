/*
 * Converts DateTime values to and from JSON text in local time with no offset, and uses SQL
 * Server's minimum date to carry JSON null in both directions. Read passes text or numeric tokens
 * to ConvertToDateTime, which accepts unix timestamps or the fixed pattern. Write emits null for
 * dates at or below that minimum and the pattern otherwise.
 */
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenneVik.CAP.Converters
{
    public class DateTimeConverter : JsonConverter<DateTime>
    {
        /// <summary>
        /// The pattern has no fraction and no offset, so sub-second parts and the kind are dropped
        /// on write.
        /// </summary>
        private const string Format = "yyyy-MM-ddTHH:mm:ss";
        private static readonly DateTime SqlMinDate = SqlDateTime.MinValue.Value;

        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // JSON null reads as the SQL Server minimum date, which Write turns back into null; a
            // number token is read as the same unix timestamp as its text.
            return reader.TokenType == JsonTokenType.Null ? SqlMinDate : ConvertToDateTime(reader.TokenType == JsonTokenType.Number ? reader.GetInt64().ToString(CultureInfo.InvariantCulture) : reader.GetString());
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            if (value <= SqlMinDate)
            {
                writer.WriteNullValue(); // 写入 null 而不是 SqlDateTime.MinValue
            }
            else
            {
                writer.WriteStringValue(value.ToString(Format, CultureInfo.InvariantCulture));
            }
        }

        private DateTime ConvertToDateTime(string value)
        {
            var str = value ?? string.Empty;
            if (string.IsNullOrWhiteSpace(str))
            {
                // Blank text yields SQL Server's maximum date rather than null or an exception,
                // and unparsable text below does the same.
                return SqlDateTime.MaxValue.Value;
            }
            else if (str.IsNumeric())
            {
                var longDate = str.ToLong();
                // More than ten digits counts as milliseconds: 1700000000 is read as seconds,
                // 1700000000000 as milliseconds.
                var timeOffset = longDate > 9999999999L ? DateTimeOffset.FromUnixTimeMilliseconds(longDate) : DateTimeOffset.FromUnixTimeSeconds(longDate);
                // The value is shifted to the machine's local time, and the DateTime taken from
                // the offset has Unspecified kind.
                timeOffset = timeOffset.ToLocalTime();
                return timeOffset.DateTime;
            }
            else if (DateTime.TryParseExact(str, Format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedDate))
            {
                return parsedDate;
            }
            else
            {
                return SqlDateTime.MaxValue.Value;
            }
        }
    }
}
