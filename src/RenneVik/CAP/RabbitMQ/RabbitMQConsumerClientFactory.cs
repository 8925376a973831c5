using DotNetCore.CAP.Transport;

namespace RenneVik.CAP.RabbitMQ
{
    /// <summary>
    /// 为每个订阅组创建 RabbitMQ 消费客户端
    /// </summary>
    public sealed class RabbitMQConsumerClientFactory : IConsumerClientFactory
    {
        private readonly RabbitMQOptions _options;

        /// <summary>
        /// 初始化
        /// </summary>
        public RabbitMQConsumerClientFactory(RabbitMQOptions options)
        {
            _options = options;
        }

        /// <inheritdoc/>
        public async Task<IConsumerClient> CreateAsync(string groupName, byte groupConcurrent)
        {
            var client = new RabbitMQConsumerClient(groupName, _options);
            await client.ConnectAsync().ConfigureAwait(false);
            return client;
        }
    }
}
