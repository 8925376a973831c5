using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenneVik.CAP.Converters
{
    public class NumberToStringConverter : JsonConverter<string>
    {
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Numbers go through double, so integers beyond about 15 to 17 significant digits lose
            // precision, and the current culture formats the text.
            return reader.TokenType switch
            {
                JsonTokenType.Number => reader.GetDouble().ToString(),
                JsonTokenType.Null => string.Empty,
                _ => reader.GetString(),
            };
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            // Any string that parses as a decimal under the current culture is written as a JSON
            // number, so numeric-looking identifiers lose their quotes.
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
