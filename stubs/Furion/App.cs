// Stand-in for Furion's App, which NuGet does not serve: only the members this library calls.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Furion
{
    /// <summary>
    /// 全局应用类（替身）
    /// </summary>
    public static class App
    {
        /// <summary>
        /// 根服务提供者，由宿主在构建完成后设置
        /// </summary>
        public static IServiceProvider? RootServices { get; set; }

        /// <summary>
        /// 当前请求的 HttpContext，请求之外为 null
        /// </summary>
        public static HttpContext? HttpContext => RootServices?.GetService<IHttpContextAccessor>()?.HttpContext;

        /// <summary>
        /// 解析服务：优先当前请求的服务，否则根服务
        /// </summary>
        /// <typeparam name="T">服务类型</typeparam>
        /// <returns>服务实例或 null</returns>
        public static T? GetService<T>() where T : class
        {
            var provider = HttpContext?.RequestServices ?? RootServices;
            return provider?.GetService<T>();
        }
    }
}
