namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    /// <summary>
    /// 文件的排序方式
    /// </summary>
    public enum FileOrder
    {
        /// <summary>
        /// 升序
        /// </summary>
        ASC,

        /// <summary>
        /// 降序
        /// </summary>
        DESC
    }
}
