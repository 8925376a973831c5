/*
 * Wires CAP into the container with PostgreSQL storage and RabbitMQ transport, deriving the
 * exchange and default group names from one namespace string. AddCapEventBus registers the
 * connection, transport and options first and then calls AddCap. Only after that does it strip the
 * CAP-registered publisher and subscribe invoker by implementation type name, so the project's own
 * types replace them. RemoveImplementation is the helper that does the stripping.
 */
using DotNetCore.CAP;
using DotNetCore.CAP.Internal;
using DotNetCore.CAP.Transport;
using System.Data.Common;
using Npgsql;

using RenneVik.CAP;
using RenneVik.CAP.Filter;
using RenneVik.CAP.Options;
using RenneVik.CAP.RabbitMQ;
using RenneVik.DataAccess.SqlSugar;
using RenneVik.DataAccess.SqlSugar.Configuration;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// 注册 ServiceCollection 扩展
/// </summary>
public static class ServiceCollectionExtensions
{
    #region 属性

    /// <summary>
    /// 消息队列 Namespace 前缀
    /// </summary>
    private const string capGroupPrefix = "cap.queue.";

    /// <summary>
    /// 消息主题交换器 Namespace 前缀
    /// </summary>
    private const string capExchangePrefix = "cap.";

    /// <summary>
    /// 清除已注册的服务实现
    /// </summary>
    /// <param name="services"></param>
    /// <param name="typeName">类型名称</param>
    /// <returns>IServiceCollection</returns>
    internal static IServiceCollection RemoveImplementation(this IServiceCollection services, string typeName)
    {
        // Only descriptors with an ImplementationType are matched, so factory or instance
        // registrations of a type with this name survive. The ToArray snapshot lets the loop
        // remove items from the same collection it was read from.
        var descriptors = services.Where(it => it?.ImplementationType != null && it.ImplementationType.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (descriptors is { Length: > 0 })
        {
            foreach (var descriptor in descriptors)
            {
                services.Remove(descriptor);
            }
        }
        return services;
    }
    #endregion

    /// <summary>
    /// 注册 CAP：PostgreSQL 存储、RabbitMQ 传输、工作单元过滤器、作用域数据库连接与 <see cref="CapPublisher"/>
    /// </summary>
    /// <param name="services"></param>
    /// <param name="namespace">服务命名空间，决定订阅组与交换器名称</param>
    /// <param name="rabbitMQSettings">RabbitMQ 配置</param>
    /// <param name="databaseSettings">数据库配置</param>
    /// <returns>CapBuilder</returns>
    public static CapBuilder AddCapEventBus(this IServiceCollection services, string @namespace, RabbitMQSettings rabbitMQSettings, DatabaseSettings databaseSettings)
    {
        // A blank name or CAP's default exchange name is replaced, and the caller's settings
        // object is changed in place: with namespace "order" the exchange becomes "cap.order".
        if (string.IsNullOrWhiteSpace(rabbitMQSettings.ExchangeName) || rabbitMQSettings.ExchangeName == RabbitMQOptions.DefaultExchangeName)
        {
            rabbitMQSettings.ExchangeName = capExchangePrefix + @namespace;
        }
        services.AddHttpContextAccessor();
        // Each scope gets its own NpgsqlConnection built from the same connection string.
        services.AddScoped<DbConnection>(_ => new NpgsqlConnection(databaseSettings.ConnectionString));
        services.AddSingleton<RabbitMQOptions>(rabbitMQSettings);
        services.AddSingleton(new CapMessageQueueMakerService("RabbitMQ"));
        services.AddSingleton<ITransport, RabbitMQTransport>();
        services.AddSingleton<IConsumerClientFactory, RabbitMQConsumerClientFactory>();
        var builder = services.AddCap(options =>
        {
            // With namespace "order" the default group is "cap.queue.order".
            options.DefaultGroupName = capGroupPrefix + @namespace;
            options.UsePostgreSql(databaseSettings.ConnectionString);
        }).AddSubscribeFilter<UnitOfWorkFilter>();
        // The ambient transaction lives on the publisher instance, so both interfaces get the same one.
        services.RemoveImplementation(nameof(CapPublisher));
        services.AddSingleton<CapPublisher>();
        services.AddSingleton<RenneVik.CAP.ICapPublisher>(provider => provider.GetRequiredService<CapPublisher>());
        services.AddSingleton<DotNetCore.CAP.ICapPublisher>(provider => provider.GetRequiredService<CapPublisher>());
        services.AddSingleton<SubscribeContext>();
        services.AddSingleton<ISubscribeContext>(provider => provider.GetRequiredService<SubscribeContext>());
        // Like the publisher removal, this runs after AddCap, so the invoker AddCap registered is
        // removed before CapSubscribeInvoker is added in its place.
        services.RemoveImplementation(nameof(SubscribeInvoker));
        services.AddSingleton<ISubscribeInvoker, CapSubscribeInvoker>();
        return builder;
    }
}
