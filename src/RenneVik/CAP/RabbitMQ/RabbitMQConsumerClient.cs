using System.Text;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace RenneVik.CAP.RabbitMQ
{
    /// <summary>
    /// RabbitMQ 消费：以组名声明持久队列，按主题绑定到交换器
    /// </summary>
    public sealed class RabbitMQConsumerClient : IConsumerClient
    {
        private readonly string _queueName;
        private readonly RabbitMQOptions _options;
        private IConnection? _connection;
        private IChannel? _channel;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="queueName">队列名称（组名）</param>
        /// <param name="options">RabbitMQ 配置</param>
        public RabbitMQConsumerClient(string queueName, RabbitMQOptions options)
        {
            _queueName = queueName;
            _options = options;
        }

        /// <inheritdoc/>
        public BrokerAddress BrokerAddress => _options.BrokerAddress;

        /// <inheritdoc/>
        public Func<TransportMessage, object?, Task>? OnMessageCallback { get; set; }

        /// <inheritdoc/>
        public Action<LogMessageEventArgs>? OnLogCallback { get; set; }

        /// <summary>
        /// 连接并声明交换器与队列
        /// </summary>
        internal async Task ConnectAsync()
        {
            _connection = await _options.CreateConnectionAsync().ConfigureAwait(false);
            _channel = await _connection.CreateChannelAsync().ConfigureAwait(false);
            await _channel.ExchangeDeclareAsync(_options.ExchangeName, ExchangeType.Topic, durable: true).ConfigureAwait(false);
            var arguments = new Dictionary<string, object?> { { "x-message-ttl", _options.QueueArguments.MessageTTL } };
            if (!string.IsNullOrWhiteSpace(_options.QueueArguments.QueueMode))
            {
                arguments.Add("x-queue-mode", _options.QueueArguments.QueueMode);
            }
            if (!string.IsNullOrWhiteSpace(_options.QueueArguments.QueueType))
            {
                arguments.Add("x-queue-type", _options.QueueArguments.QueueType);
            }
            await _channel.QueueDeclareAsync(_queueName, durable: true, exclusive: false, autoDelete: false, arguments).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task SubscribeAsync(IEnumerable<string> topics)
        {
            foreach (var topic in topics)
            {
                await _channel!.QueueBindAsync(_queueName, _options.ExchangeName, topic).ConfigureAwait(false);
            }
        }

        /// <inheritdoc/>
        public async Task ListeningAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            var consumer = new AsyncEventingBasicConsumer(_channel!);
            consumer.ReceivedAsync += async (_, args) =>
            {
                // AMQP carries string headers as bytes.
                var headers = args.BasicProperties.Headers?.ToDictionary(it => it.Key, it => it.Value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : it.Value?.ToString()) ?? new Dictionary<string, string?>();
                // CAP finds the subscriber by name and group.
                headers[DotNetCore.CAP.Messages.Headers.Group] = _queueName;
                await OnMessageCallback!(new TransportMessage(headers, args.Body.ToArray()), args.DeliveryTag).ConfigureAwait(false);
            };
            consumer.ShutdownAsync += (_, args) =>
            {
                OnLogCallback?.Invoke(new LogMessageEventArgs { LogType = MqLogType.ConsumerShutdown, Reason = args.ReplyText });
                return Task.CompletedTask;
            };
            await _channel!.BasicConsumeAsync(_queueName, false, consumer, cancellationToken).ConfigureAwait(false);
            // CAP runs this on its own task and expects it to block until cancelled.
            await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task CommitAsync(object? sender)
        {
            await _channel!.BasicAckAsync((ulong)sender!, false).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task RejectAsync(object? sender)
        {
            await _channel!.BasicRejectAsync((ulong)sender!, true).ConfigureAwait(false);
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
