/*
 * Serializes a Type as "FullName,AssemblyName" without version or key, and reads it back through
 * Type.GetType.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenneVik.CAP.Converters
{
    public class TypeConverter : JsonConverter<Type>
    {
        public override Type? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Any non-string token, or a name that Type.GetType cannot resolve, yields null.
            return reader.TokenType == JsonTokenType.String ? Type.GetType(reader.GetString()) : null;
        }

        public override void Write(Utf8JsonWriter writer, Type value, JsonSerializerOptions options)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStringValue(value.FullName + "," + value.Assembly.GetName().Name);
        }
    }
}
