using System.Data;
using System.Data.Common;
using Microsoft.Extensions.DependencyInjection;

namespace RenneVik.DataAccess.SqlSugar
{
    /// <summary>
    /// 作用域数据库连接上的事务，作用域内的数据库操作都在其中执行
    /// </summary>
    public class SqlTransaction
    {
        private readonly DbConnection _connection;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="serviceProvider">作用域服务提供者</param>
        public SqlTransaction(IServiceProvider serviceProvider)
        {
            _connection = serviceProvider.GetRequiredService<DbConnection>();
        }

        /// <summary>
        /// 当前 ADO.NET 事务，开始之前为 null
        /// </summary>
        public DbTransaction? Transaction { get; private set; }

        /// <summary>
        /// 开始事务
        /// </summary>
        public async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
        {
            if (_connection.State != ConnectionState.Open)
            {
                await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            }
            Transaction = await _connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            if (Transaction is not null)
            {
                await Transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                await EndAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 回滚事务
        /// </summary>
        public async Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            if (Transaction is not null)
            {
                await Transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                await EndAsync().ConfigureAwait(false);
            }
        }

        private async Task EndAsync()
        {
            await Transaction!.DisposeAsync().ConfigureAwait(false);
            Transaction = null;
        }
    }
}
