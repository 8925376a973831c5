using System.Data.Common;
using System.Text.Json;
using Furion;
using RenneVik.CAP;
using RenneVik.CAP.Options;
using RenneVik.DataAccess.SqlSugar.Configuration;
using RenneVik.Example;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCapEventBus("example",
    builder.Configuration.GetSection("RabbitMQ").Get<RabbitMQSettings>()!,
    builder.Configuration.GetSection("Database").Get<DatabaseSettings>()!);
builder.Services.AddTransient<OrderSubscriber>();

var app = builder.Build();
App.RootServices = app.Services;

using (var scope = app.Services.CreateScope())
{
    var connection = scope.ServiceProvider.GetRequiredService<DbConnection>();
    await connection.OpenAsync();
    await using var command = connection.CreateCommand();
    command.CommandText = "create table if not exists example_received (id serial primary key, name text not null, payload text not null)";
    await command.ExecuteNonQueryAsync();
}

// POST /publish/{name}?delay=seconds&queue=name with any JSON body.
app.MapPost("/publish/{name}", async (string name, int? delay, string? queue, JsonElement body, ICapPublisher publisher) =>
{
    await publisher.PublishAsync(new Target(name, queue), body, TimeSpan.FromSeconds(delay ?? 0));
    return Results.Accepted();
});

app.Run();
