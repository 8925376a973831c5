using System.Data.Common;
using System.Text.Json;
using DotNetCore.CAP;
using RenneVik.Attributes;
using DotNetCore.CAP.Messages;
using ICapPublisher = RenneVik.CAP.ICapPublisher;

namespace RenneVik.Example
{
    /// <summary>
    /// 示例订阅者：在工作单元中写入收到的消息并发布后续消息
    /// </summary>
    public class OrderSubscriber : ICapSubscribe
    {
        private readonly DbConnection _connection;
        private readonly ICapPublisher _publisher;
        private readonly ILogger<OrderSubscriber> _logger;

        /// <summary>
        /// 初始化
        /// </summary>
        public OrderSubscriber(DbConnection connection, ICapPublisher publisher, ILogger<OrderSubscriber> logger)
        {
            _connection = connection;
            _publisher = publisher;
            _logger = logger;
        }

        /// <summary>
        /// 写入收到的订单并发布 example.order.saved；载荷带 "fail": true 时返回 false，事务回滚
        /// </summary>
        [UnitOfWork]
        [CapSubscribe("example.order")]
        public async Task<bool> HandleAsync(JsonElement payload, [FromCap] CapHeader header)
        {
            _logger.LogInformation("Received {Name} {Payload}", header[Headers.MessageName], payload);
            await using var command = _connection.CreateCommand();
            command.CommandText = "insert into example_received (name, payload) values (@name, @payload)";
            AddParameter(command, "name", "example.order");
            AddParameter(command, "payload", payload.GetRawText());
            await command.ExecuteNonQueryAsync();
            await _publisher.PublishAsync("example.order.saved", payload);
            return !(payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("fail", out var fail) && fail.ValueKind == JsonValueKind.True);
        }

        /// <summary>
        /// 记录后续消息
        /// </summary>
        [CapSubscribe("example.order.saved")]
        public void Saved(JsonElement payload, [FromCap] CapHeader header)
        {
            _logger.LogInformation("Follow-up {Name} {Payload}, correlation {Id} #{Sequence}", header[Headers.MessageName], payload, header[Headers.CorrelationId], header[Headers.CorrelationSequence]);
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }
}
