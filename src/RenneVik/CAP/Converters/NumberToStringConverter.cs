/*
 * Lets string properties accept JSON numbers and writes numeric-looking strings back as numbers.
 * Read keeps the number's raw text, and Write tries a decimal parse first.
 */
using System;
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenneVik.CAP.Converters
{
    public class NumberToStringConverter : JsonConverter<string>
    {
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Numbers keep their JSON text as written, so long identifiers keep every digit.
            return reader.TokenType switch
            {
                JsonTokenType.Number => Encoding.UTF8.GetString(reader.HasValueSequence ? reader.ValueSequence.ToArray() : reader.ValueSpan),
                JsonTokenType.Null => string.Empty,
                _ => reader.GetString(),
            };
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            // The parse uses the current culture, and "007" is written as 7, so leading zeros and
            // the original spelling are lost.
            if (decimal.TryParse(value, out var number))
            {
                writer.WriteNumberValue(number);
            }
            else
            {
                writer.WriteStringValue(value);
            }
        }
    }
}
