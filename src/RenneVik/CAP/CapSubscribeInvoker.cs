using DotNetCore.CAP.Internal;
using DotNetCore.CAP.Serialization;
using Microsoft.Extensions.DependencyInjection;

namespace RenneVik.CAP
{
    /// <summary>
    /// 订阅调用器：为每条消息建立订阅上下文与发布者的事务容器
    /// </summary>
    public class CapSubscribeInvoker : SubscribeInvoker
    {
        private readonly SubscribeContext _subscribeContext;

        /// <summary>
        /// 初始化
        /// </summary>
        public CapSubscribeInvoker(IServiceProvider serviceProvider, ISerializer serializer, SubscribeContext subscribeContext) : base(serviceProvider, serializer)
        {
            _subscribeContext = subscribeContext;
        }

        /// <summary>
        /// CAP calls this synchronously in the flow that then runs the filter and the handler, so what is
        /// set here reaches both; what the async filter sets later would not flow back.
        /// </summary>
        protected override object GetInstance(IServiceProvider provider, ConsumerContext context)
        {
            _subscribeContext.Message = context.DeliverMessage;
            // Creates the publisher's transaction holder in this flow; the filter then fills it in. The
            // publisher is resolved here, not injected, since it depends on the dispatcher that uses this.
            provider.GetRequiredService<CapPublisher>().Transaction = null;
            return base.GetInstance(provider, context);
        }
    }
}
