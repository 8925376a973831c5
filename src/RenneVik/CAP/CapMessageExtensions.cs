using DotNetCore.CAP.Messages;

namespace RenneVik.CAP
{
    /// <summary>
    /// 消息扩展
    /// </summary>
    public static class CapMessageExtensions
    {
        /// <summary>
        /// 消息的目标队列（头 cap-msg-queue），没有时为 null
        /// </summary>
        public static string? GetQueue(this Message message)
        {
            return message.Headers.GetQueue();
        }

        /// <summary>
        /// 消息头中的目标队列（cap-msg-queue），没有时为 null
        /// </summary>
        public static string? GetQueue(this IDictionary<string, string?> headers)
        {
            return headers.TryGetValue("cap-msg-queue", out var queue) ? queue : null;
        }
    }
}
