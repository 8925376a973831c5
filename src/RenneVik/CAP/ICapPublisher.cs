namespace RenneVik.CAP
{
    /// <summary>
    /// 消息发布者：在 CAP 发布者之上增加延迟时间与目标队列的重载
    /// </summary>
    public interface ICapPublisher : DotNetCore.CAP.ICapPublisher
    {
        /// <summary>
        /// 发布消息，延迟时间不大于 0 时立即发布
        /// </summary>
        Task PublishAsync<T>(string name, T contentObj, TimeSpan delay, IDictionary<string, string>? headers = null, string callbackName = null!, CancellationToken cancellationToken = default);

        /// <summary>
        /// 发布消息，延迟时间不大于 0 时立即发布
        /// </summary>
        void Publish<T>(string name, T contentObj, TimeSpan delay, IDictionary<string, string>? headers = null, string callbackName = null!);

        /// <summary>
        /// 发布消息到目标
        /// </summary>
        Task PublishAsync<T>(Target target, T contentObj, string callbackName = null!, CancellationToken cancellationToken = default);

        /// <summary>
        /// 发布消息到目标
        /// </summary>
        void Publish<T>(Target target, T contentObj, string callbackName = null!);

        /// <summary>
        /// 延迟发布消息到目标，延迟时间不大于 0 时立即发布
        /// </summary>
        Task PublishAsync<T>(Target target, T contentObj, TimeSpan delay, string? callbackName = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// 延迟发布消息到目标，延迟时间不大于 0 时立即发布
        /// </summary>
        void Publish<T>(Target target, T contentObj, TimeSpan delay, string callbackName = null!);
    }
}
