using DotNetCore.CAP.Transport;
using RabbitMQ.Client;

namespace RenneVik.CAP.RabbitMQ
{
    /// <summary>
    /// RabbitMQ 连接与交换器配置
    /// </summary>
    public class RabbitMQOptions
    {
        /// <summary>
        /// 默认交换器名称
        /// </summary>
        public const string DefaultExchangeName = "cap.default.router";

        /// <summary>
        /// 主机
        /// </summary>
        public string HostName { get; set; } = "localhost";

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; } = "guest";

        /// <summary>
        /// 密码
        /// </summary>
        public string Password { get; set; } = "guest";

        /// <summary>
        /// 虚拟主机
        /// </summary>
        public string VirtualHost { get; set; } = "/";

        /// <summary>
        /// 端口，不大于 0 表示未设置
        /// </summary>
        public int Port { get; set; } = -1;

        /// <summary>
        /// 主题交换器名称
        /// </summary>
        public string ExchangeName { get; set; } = DefaultExchangeName;

        /// <summary>
        /// 队列参数
        /// </summary>
        public QueueArgumentsOptions QueueArguments { get; set; } = new QueueArgumentsOptions();

        /// <summary>
        /// 代理地址
        /// </summary>
        internal BrokerAddress BrokerAddress => new BrokerAddress("RabbitMQ", $"{HostName}:{Port}");

        /// <summary>
        /// 按配置建立连接
        /// </summary>
        internal Task<IConnection> CreateConnectionAsync()
        {
            var factory = new ConnectionFactory
            {
                HostName = HostName,
                Port = Port > 0 ? Port : AmqpTcpEndpoint.UseDefaultPort,
                UserName = UserName,
                Password = Password,
                VirtualHost = VirtualHost
            };
            return factory.CreateConnectionAsync();
        }
    }
}
