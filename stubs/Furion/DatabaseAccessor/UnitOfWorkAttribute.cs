// Stand-in for Furion's UnitOfWorkAttribute, which NuGet does not serve: a marker only.
namespace Furion.DatabaseAccessor
{
    /// <summary>
    /// 工作单元特性（替身）
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class UnitOfWorkAttribute : Attribute
    {
    }
}
