using DotNetCore.CAP.Messages;

namespace RenneVik.CAP
{
    /// <summary>
    /// <see cref="ISubscribeContext"/> 的实现：当前异步流中正在处理的消息
    /// </summary>
    public class SubscribeContext : ISubscribeContext
    {
        private readonly AsyncLocal<Message?> _message = new AsyncLocal<Message?>();

        /// <summary>
        /// 当前消息，订阅之外为 null
        /// </summary>
        public Message? Message
        {
            get => _message.Value;
            set => _message.Value = value;
        }

        /// <inheritdoc/>
        public string? GetCorrelationId()
        {
            string? correlationId = null;
            Message?.Headers.TryGetValue(Headers.CorrelationId, out correlationId);
            return correlationId;
        }

        /// <inheritdoc/>
        public int GetCorrelationSequence()
        {
            return Message?.GetCorrelationSequence() ?? 0;
        }
    }
}
