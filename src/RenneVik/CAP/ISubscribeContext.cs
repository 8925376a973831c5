namespace RenneVik.CAP
{
    /// <summary>
    /// 订阅上下文：当前正在处理的消息的关联链
    /// </summary>
    public interface ISubscribeContext
    {
        /// <summary>
        /// 当前消息的关联 Id，订阅之外为 null
        /// </summary>
        string? GetCorrelationId();

        /// <summary>
        /// 当前消息的关联序号，订阅之外为 0
        /// </summary>
        int GetCorrelationSequence();
    }
}
