namespace RenneVik.CAP
{
    /// <summary>
    /// 消息目标：消息名称，及可选的直达队列
    /// </summary>
    public class Target
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="name">消息名称</param>
        /// <param name="queue">目标队列，为空时经交换器路由</param>
        public Target(string name, string? queue = null)
        {
            Name = name;
            Queue = queue;
        }

        /// <summary>
        /// 消息名称
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// 目标队列
        /// </summary>
        public string? Queue { get; }

        /// <summary>
        /// 消息名称
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
