namespace RenneVik.CAP.RabbitMQ
{
    /// <summary>
    /// 声明队列时的参数
    /// </summary>
    public class QueueArgumentsOptions
    {
        /// <summary>
        /// 队列模式（x-queue-mode），如 lazy
        /// </summary>
        public string? QueueMode { get; set; }

        /// <summary>
        /// 消息存活时间（x-message-ttl），毫秒，默认十天
        /// </summary>
        public int MessageTTL { get; set; } = 24 * 60 * 60 * 1000 * 10;

        /// <summary>
        /// 队列类型（x-queue-type），如 classic、quorum
        /// </summary>
        public string? QueueType { get; set; }
    }
}
