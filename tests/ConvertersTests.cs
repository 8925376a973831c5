using System.Data.SqlTypes;
using System.Text.Json;
using RenneVik.CAP.Converters;
using Xunit;

namespace RenneVik.CAP.Tests
{
    public class ConvertersTests
    {
        private static readonly JsonSerializerOptions Options = new() { Converters = { new DateTimeConverter(), new NumberToStringConverter(), new TypeConverter() } };

        [Fact]
        public void DateTimeIsWrittenInItsFormatAndNullAtSqlMinimum()
        {
            Assert.Equal("\"2024-05-06T07:08:09\"", JsonSerializer.Serialize(new DateTime(2024, 5, 6, 7, 8, 9), Options));
            Assert.Equal("null", JsonSerializer.Serialize(SqlDateTime.MinValue.Value, Options));
            Assert.Equal("null", JsonSerializer.Serialize(default(DateTime), Options));
        }

        [Fact]
        public void DateTimeIsReadFromFormatSecondsAndMilliseconds()
        {
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), JsonSerializer.Deserialize<DateTime>("\"2024-05-06T07:08:09\"", Options));
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000).ToLocalTime().DateTime, JsonSerializer.Deserialize<DateTime>("\"1700000000\"", Options));
            Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000123).ToLocalTime().DateTime, JsonSerializer.Deserialize<DateTime>("\"1700000000123\"", Options));
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000).ToLocalTime().DateTime, JsonSerializer.Deserialize<DateTime>("1700000000", Options));
            Assert.Equal(SqlDateTime.MaxValue.Value, JsonSerializer.Deserialize<DateTime>("\"06/05/2024\"", Options));
        }

        [Fact]
        public void NumberIsReadAsTextAndNumericTextIsWrittenAsNumber()
        {
            Assert.Equal("42", JsonSerializer.Deserialize<string>("42", Options));
            Assert.Equal("1234567890123456789", JsonSerializer.Deserialize<string>("1234567890123456789", Options));
            Assert.Equal("42", JsonSerializer.Serialize("42", Options));
            Assert.Equal("\"abc\"", JsonSerializer.Serialize("abc", Options));
        }

        [Fact]
        public void TypeIsWrittenAndReadBack()
        {
            var json = JsonSerializer.Serialize(typeof(Target), Options);

            Assert.Equal("\"RenneVik.CAP.Target,RenneVik.CAP\"", json);
            Assert.Equal(typeof(Target), JsonSerializer.Deserialize<Type>(json, Options));
        }
    }
}
