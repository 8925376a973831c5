namespace RenneVik.DataAccess.SqlSugar.Configuration
{
    /// <summary>
    /// 数据库配置
    /// </summary>
    public class DatabaseSettings
    {
        /// <summary>
        /// PostgreSQL 连接字符串
        /// </summary>
        public string ConnectionString { get; set; } = string.Empty;
    }
}
