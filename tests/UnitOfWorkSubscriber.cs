using System.Data;
using System.Data.Common;
using DotNetCore.CAP;
using Npgsql;

namespace RenneVik.CAP.Tests
{
    /// <summary>
    /// Takes "id|ok", "id|false" or "id|throw": inserts the id through the scoped connection, publishes
    /// "id-followup" on test.now, then returns true, false or throws.
    /// </summary>
    public class UnitOfWorkSubscriber : ICapSubscribe
    {
        private readonly DbConnection _connection;
        private readonly ICapPublisher _publisher;
        private readonly CapHostFixture _fixture;

        public UnitOfWorkSubscriber(DbConnection connection, ICapPublisher publisher, CapHostFixture fixture)
        {
            _connection = connection;
            _publisher = publisher;
            _fixture = fixture;
        }

        [CapSubscribe("uow.renne")]
        [RenneVik.Attributes.UnitOfWork]
        public Task<bool> RenneVik(string value, [FromCap] CapHeader header) => HandleAsync(value, header);

        [CapSubscribe("uow.furion")]
        [Furion.DatabaseAccessor.UnitOfWork]
        public Task<bool> Furion(string value, [FromCap] CapHeader header) => HandleAsync(value, header);

        [CapSubscribe("uow.none")]
        public Task<bool> Unmarked(string value, [FromCap] CapHeader header) => HandleAsync(value, header);

        private async Task<bool> HandleAsync(string value, CapHeader header)
        {
            var (id, mode) = (value.Split('|')[0], value.Split('|')[1]);
            _fixture.Received["uow:" + id] = (new Dictionary<string, string?>(header), DateTime.Now);
            if (_connection.State != ConnectionState.Open)
            {
                await _connection.OpenAsync();
            }
            await using var command = new NpgsqlCommand("insert into uow_rows (id) values ($1)", (NpgsqlConnection)_connection) { Parameters = { new NpgsqlParameter { Value = id } } };
            await command.ExecuteNonQueryAsync();
            await _publisher.PublishAsync("test.now", id + "-followup");
            return mode == "throw" ? throw new InvalidOperationException(id) : mode == "ok";
        }
    }
}
