using System.Collections.Concurrent;
using DotNetCore.CAP;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using RenneVik.CAP.Options;
using RenneVik.DataAccess.SqlSugar.Configuration;
using Xunit;

namespace RenneVik.CAP.Tests
{
    /// <summary>
    /// A host started with the registration call against PostgreSQL and RabbitMQ on localhost (scripts/services.sh).
    /// </summary>
    public sealed class CapHostFixture : IAsyncLifetime
    {
        public const string ConnectionString = "Host=localhost;Database=rennevik;Username=postgres;Password=postgres";

        public IHost Host { get; private set; } = null!;

        /// <summary>What the subscribers received, by "group:id".</summary>
        public ConcurrentDictionary<string, (IDictionary<string, string?> Headers, DateTime At)> Received { get; } = new();

        public async Task InitializeAsync()
        {
            var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
            builder.Services.AddCapEventBus("tests", new RabbitMQSettings { Uri = "amqp://guest:guest@localhost:5672/" }, new DatabaseSettings { ConnectionString = ConnectionString });
            builder.Services.Configure<CapOptions>(options => options.TopicNamePrefix = "t");
            builder.Services.AddSingleton(this);
            builder.Services.AddTransient<TestSubscriber>();
            builder.Services.AddTransient<UnitOfWorkSubscriber>();
            Host = builder.Build();
            Furion.App.RootServices = Host.Services;
            await ScalarAsync("create table if not exists uow_rows (id text primary key)");
            await Host.StartAsync();
            // CAP creates its tables and starts its consumers in the background; until both groups' queues
            // are bound, a message can be lost.
            for (var deadline = DateTime.Now.AddSeconds(60); !(Received.ContainsKey("default:probe") && Received.ContainsKey(TestSubscriber.DirectGroup + ":probe")); await Task.Delay(500))
            {
                Assert.True(DateTime.Now < deadline, "CAP did not start");
                if (Get<IBootstrapper>().IsStarted)
                {
                    await Get<ICapPublisher>().PublishAsync("test.direct", "probe");
                }
            }
        }

        public async Task DisposeAsync()
        {
            await Host.StopAsync();
            Host.Dispose();
        }

        public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

        /// <summary>Polls until the key arrives, for at most 30 seconds.</summary>
        public async Task<(IDictionary<string, string?> Headers, DateTime At)> WaitAsync(string key)
        {
            for (var deadline = DateTime.Now.AddSeconds(30); DateTime.Now < deadline; await Task.Delay(50))
            {
                if (Received.TryGetValue(key, out var received))
                {
                    return received;
                }
            }
            throw new TimeoutException(key + " did not arrive");
        }

        public static async Task<long> ScalarAsync(string sql, string? parameter = null)
        {
            await using var connection = new NpgsqlConnection(ConnectionString);
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand(sql, connection);
            if (parameter is not null)
            {
                command.Parameters.Add(new NpgsqlParameter { Value = parameter });
            }
            return Convert.ToInt64(await command.ExecuteScalarAsync());
        }
    }
}
