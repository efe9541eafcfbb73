namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    /// <summary>
    /// 时间评估类型
    /// </summary>
    public enum TimeEvaluationType
    {
        /// <summary>
        /// 创建
        /// </summary>
        Created = 1,

        /// <summary>
        /// 修改
        /// </summary>
        Modified = 2
    }
}
