using DotNetCore.CAP;

namespace RenneVik.CAP
{
    /// <summary>
    /// 环境事务的容器，同一异步流中共享
    /// </summary>
    public class CapTransactionHolder
    {
        /// <summary>
        /// 当前事务
        /// </summary>
        public ICapTransaction? Transaction { get; set; }
    }
}
