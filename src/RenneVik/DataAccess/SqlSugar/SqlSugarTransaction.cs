using DotNetCore.CAP.Transport;
using RenneVik.CAP;

namespace RenneVik.DataAccess.SqlSugar
{
    /// <summary>
    /// 基于 <see cref="SqlTransaction"/> 的 CAP 事务：事务内发布的消息随数据库事务提交后发送
    /// </summary>
    public class SqlSugarTransaction : CapTransactionBase
    {
        private readonly SqlTransaction _transaction;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="dispatcher">消息调度器</param>
        /// <param name="transaction">已开始的数据库事务</param>
        public SqlSugarTransaction(IDispatcher dispatcher, SqlTransaction transaction) : base(dispatcher)
        {
            _transaction = transaction;
            DbTransaction = transaction.Transaction;
        }

        /// <inheritdoc/>
        public override void Commit()
        {
            CommitAsync().GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        public override async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            await _transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            await FlushAsync().ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public override void Rollback()
        {
            RollbackAsync().GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        public override async Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            await _transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
