/*
 * Wraps CAP consumer methods marked with either UnitOfWork attribute in a database transaction.
 * Before the consumer runs, a SqlTransaction is begun. When an IDispatcher and an ICapPublisher
 * are registered, it is wrapped in a SqlSugarTransaction and set on the publisher, so messages the
 * consumer publishes share the transaction. After the consumer, a false result rolls back and any
 * other result commits, and an exception rolls back. The transaction lives in instance fields, so
 * the executing call and the matching executed or exception call must reach the same filter
 * instance for one message.
 */
using Furion.DatabaseAccessor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Reflection;
using RenneVik.Attributes;
using DotNetCore.CAP;
using DotNetCore.CAP.Filter;
using DotNetCore.CAP.Internal;
using RenneVik.DataAccess.SqlSugar;
using DotNetCore.CAP.Transport;

namespace RenneVik.CAP.Filter
{
    /// <summary>
    /// 单元操作过滤器
    /// </summary>
    public class UnitOfWorkFilter : SubscribeFilter
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// This is set only when the dispatcher and publisher resolve, and when set, commit and
        /// rollback go through it instead of through _transaction directly.
        /// </summary>
        private ICapTransaction _capTransaction;
        private SqlTransaction _transaction;
        private readonly ILogger _logger;

        public UnitOfWorkFilter(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            // Only the logger is resolved up front; the dispatcher and publisher are looked up for
            // each message.
            this._logger = _serviceProvider.GetRequiredService<ILogger<UnitOfWorkFilter>>();
        }

        /// <summary>
        /// Pre事件
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async override Task OnSubscribeExecutingAsync(ExecutingContext context)
        {
            if (HasUnitOfWork(context.ConsumerDescriptor.MethodInfo))
            {
                // GetService may return null for either service, which selects the
                // plain-transaction branch.
                var dispatcher = _serviceProvider.GetService<IDispatcher>();
                var capPublisher = _serviceProvider.GetService<ICapPublisher>();
                _transaction = new SqlTransaction(_serviceProvider);
                if (_transaction is not null && dispatcher is not null && capPublisher is not null)
                {
                    await _transaction.BeginTransactionAsync();
                    _capTransaction = new SqlSugarTransaction(dispatcher, _transaction);
                    capPublisher.Transaction = _capTransaction;
                }
                else
                {
                    await _transaction.BeginTransactionAsync();
                }
                _logger.LogWarning("[Database Transaction] Starting a new transaction.");
            }
            // The base call runs after the transaction is open, so the consumer starts inside it.
            await base.OnSubscribeExecutingAsync(context);
        }

        /// <summary>
        /// Post事件
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async override Task OnSubscribeExecutedAsync(ExecutedContext context)
        {
            if (HasUnitOfWork(context.ConsumerDescriptor.MethodInfo))
            {
                var success = true;
                // Only a bool result of false counts as failure; a null, void or any other value
                // commits.
                if (context.Result is bool result)
                {
                    success = result;
                }
                // The CAP wrapper is used when present, and the raw transaction is used only when
                // no wrapper was made.
                if (_capTransaction is not null)
                {
                    if (success)
                    {
                        await _capTransaction.CommitAsync().ConfigureAwait(false);
                        _logger.LogWarning("[Database Transaction] Transaction committed successfully.");
                    }
                    else
                    {
                        await _capTransaction.RollbackAsync().ConfigureAwait(false);
                        _logger.LogError("[Database Transaction] Transaction rolled back due to an error.");
                    }
                }
                else if (_transaction is not null)
                {
                    if (success)
                    {
                        await _transaction.CommitAsync().ConfigureAwait(false);
                        _logger.LogWarning("[Database Transaction] Transaction committed successfully.");
                    }
                    else
                    {
                        await _transaction.RollbackAsync().ConfigureAwait(false);
                        _logger.LogError("[Database Transaction] Transaction rolled back due to an error.");
                    }
                }
            }
            await base.OnSubscribeExecutedAsync(context);
        }

        /// <summary>
        /// 异常事件
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async override Task OnSubscribeExceptionAsync(ExceptionContext context)
        {
            if (HasUnitOfWork(context.ConsumerDescriptor.MethodInfo))
            {
                if (_capTransaction is not null)
                {
                    await _capTransaction.RollbackAsync().ConfigureAwait(false);
                }
                else if (_transaction is not null)
                {
                    await _transaction.RollbackAsync().ConfigureAwait(false);
                }
                // The exception is logged after the rollback with the exception attached, and base
                // handling still runs afterwards.
                _logger.LogError(context.Exception, "[Database Transaction] Transaction rolled back due to an error.");
            }
            await base.OnSubscribeExceptionAsync(context);
        }

        /// <summary>
        /// 判断是否需要工作单元
        /// </summary>
        /// <param name="methodInfo"></param>
        /// <returns></returns>
        private static bool HasUnitOfWork(MethodInfo methodInfo)
        {
            // A missing method descriptor means no transaction is opened.
            if (methodInfo == default)
            {
                return false;
            }
            // Either attribute is enough, and inherit true also finds it on the base declaration
            // of an overridden method.
            if (methodInfo.GetCustomAttribute<Furion.DatabaseAccessor.UnitOfWorkAttribute>(true) is not null)
            {
                return true;
            }
            if (methodInfo.GetCustomAttribute<RenneVik.Attributes.UnitOfWorkAttribute>(true) is not null)
            {
                return true;
            }
            return false;
        }
    }
}
