using DotNetCore.CAP;
using DotNetCore.CAP.Internal;
using System.Data.Common;

using RenneVik.CAP;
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
        // Matches on the simple type name only, ignoring case and namespace, so same-named
        // implementations from different namespaces are all removed. Descriptors registered by
        // factory or instance have no ImplementationType and are never removed. ToArray takes a
        // snapshot because removing while enumerating the collection would throw.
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
}
