using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;
using RabbitMQ.Client;

namespace RenneVik.CAP.RabbitMQ
{
    /// <summary>
    /// RabbitMQ 发送：按消息名称经主题交换器路由，带 cap-msg-queue 的消息直达该队列
    /// </summary>
    public sealed class RabbitMQTransport : ITransport, IAsyncDisposable
    {
        private readonly RabbitMQOptions _options;
        // One channel must not publish from two threads at once.
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private IConnection? _connection;
        private IChannel? _channel;

        /// <summary>
        /// 初始化
        /// </summary>
        public RabbitMQTransport(RabbitMQOptions options)
        {
            _options = options;
        }

        /// <inheritdoc/>
        public BrokerAddress BrokerAddress => _options.BrokerAddress;

        /// <inheritdoc/>
        public async Task<OperateResult> SendAsync(TransportMessage message)
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_channel is not { IsOpen: true })
                {
                    _connection ??= await _options.CreateConnectionAsync().ConfigureAwait(false);
                    _channel = await _connection.CreateChannelAsync().ConfigureAwait(false);
                    await _channel.ExchangeDeclareAsync(_options.ExchangeName, ExchangeType.Topic, durable: true).ConfigureAwait(false);
                }
                var properties = new BasicProperties
                {
                    DeliveryMode = DeliveryModes.Persistent,
                    MessageId = message.GetId(),
                    Headers = message.Headers.ToDictionary(it => it.Key, it => (object?)it.Value)
                };
                // The default exchange ("") routes by queue name.
                var queue = message.Headers.GetQueue();
                var (exchange, routingKey) = string.IsNullOrWhiteSpace(queue) ? (_options.ExchangeName, message.GetName()) : (string.Empty, queue);
                await _channel.BasicPublishAsync(exchange, routingKey, false, properties, message.Body).ConfigureAwait(false);
                return OperateResult.Success;
            }
            catch (Exception ex)
            {
                return OperateResult.Failed(ex);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <inheritdoc/>
        public async ValueTask DisposeAsync()
        {
            if (_connection is not null)
            {
                await _connection.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
