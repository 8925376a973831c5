using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Transport;

namespace RenneVik.CAP
{
    /// <summary>
    /// CAP 事务基类，对发布者开放 AddToSent
    /// </summary>
    public abstract class CapTransactionBase : DotNetCore.CAP.CapTransactionBase
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="dispatcher">消息调度器</param>
        protected CapTransactionBase(IDispatcher dispatcher) : base(dispatcher)
        {
        }

        /// <summary>
        /// 记录事务内已存储的消息，提交后发送
        /// </summary>
        /// <param name="msg">消息</param>
        public new void AddToSent(MediumMessage msg)
        {
            base.AddToSent(msg);
        }
    }
}
