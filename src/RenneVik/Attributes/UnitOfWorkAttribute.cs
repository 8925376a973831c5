namespace RenneVik.Attributes
{
    /// <summary>
    /// 工作单元特性：标记的订阅方法在数据库事务中执行
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class UnitOfWorkAttribute : Attribute
    {
    }
}
