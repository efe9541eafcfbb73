using System.Net.FtpClient;
using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.MonitorAgent.FileFolder.Models;

namespace CYNOVIK.MonitorAgent.FileFolder.Contracts
{
    [ServiceContract]
    public interface IFileFolderContract : IMonitorAgentService, IBaseContract
    {
        /// <summary>
        /// 获取本地文件夹文件监控指定文件概要
        /// </summary>
        /// <param name="resourceName">资源名称</param>
        /// <param name="categoryName">资源类型</param>
        /// <param name="applicationName">应用程序名称</param>
        /// <param name="page">当前页</param>
        /// <returns>ApiCollection</returns>
        [OperationContract, WebGet]
        ApiCollection LocalFileDetails(string resourceName, string categoryName, string applicationName, int page);

        /// <summary>
        /// 获取本地文件夹文件监控配置
        /// </summary>
        /// <param name="resourceName">资源名称</param>
        /// <param name="categoryName">资源类型</param>
        /// <param name="applicationName">应用程序名称</param>
        /// <returns>ApiCollection</returns>
        [OperationContract, WebGet]
        ApiCollection LocalLocationEdit(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// 保存本地文件夹文件监控配置
        /// </summary>
        /// <param name="resourceName">原始资源名称</param>
        /// <param name="categoryName">资源类型</param>
        /// <param name="applicationName">应用程序名称</param>
        /// <param name="displayName">显示名称</param>
        /// <param name="folder">文件夹名称</param>
        /// <param name="applicationId">应用程序ID</param>
        /// <param name="categoryId">资源类型ID</param>
        /// <param name="description">描述</param>
        /// <param name="warningTimeSpan">告警时长</param>
        /// <param name="errorTimeSpan">失效时长</param>
        /// <param name="filter">文件过滤器</param>
        /// <param name="timeEvaluationType">时间评估类型</param>
        /// <param name="returnAllFileNames">返回所有文件名</param>
        /// <param name="includeChildFolders">是否包括子文件夹</param>
        /// <param name="excludeChildFolders">排除的子文件夹</param>
        /// <returns>ApiCollection</returns>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection LocalLocationSave(string resourceName, string categoryName, string applicationName, string displayName, string folder, int applicationId, int categoryId, string description, string warningTimeSpan, string errorTimeSpan, string filter, TimeEvaluationType timeEvaluationType, bool returnAllFileNames, bool includeChildFolders, string excludeChildFolders);

        /// <summary>
        /// 获取SSH文件文件夹文件监控指定文件概要
        /// </summary>
        /// <param name="resourceName">资源名称</param>
        /// <param name="categoryName">资源类型</param>
        /// <param name="applicationName">应用程序名称</param>
        /// <param name="page">当前页</param>
        /// <returns>ApiCollection</returns>
        [OperationContract, WebGet]
        ApiCollection SSHFileDetails(string resourceName, string categoryName, string applicationName, int page);

        /// <summary>
        /// 获取SSH文件夹文件监控配置
        /// </summary>
        /// <param name="resourceName">资源名称</param>
        /// <param name="categoryName">资源类型</param>
        /// <param name="applicationName">应用程序名称</param>
        /// <returns>ApiCollection</returns>
        [OperationContract, WebGet]
        ApiCollection SSHLocationEdit(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// 保存SSH文件夹文件监控配置
        /// </summary>
        /// <param name="resourceName">原始资源名称</param>
        /// <param name="categoryName">资源类型</param>
        /// <param name="applicationName">应用程序名称</param>
        /// <param name="name">显示名称</param>
        /// <param name="folder">文件夹名称</param>
        /// <param name="applicationId">应用程序ID</param>
        /// <param name="categoryId">资源类型ID</param>
        /// <param name="description">描述</param>
        /// <param name="warningTimeSpan">告警时长</param>
        /// <param name="errorTimeSpan">失效时长</param>
        /// <param name="filter">文件过滤器</param>
        /// <param name="includeChildFolders">是否包括子文件夹</param>
        /// <param name="excludeChildFolders">排除的子文件夹</param>
        /// <returns>ApiCollection</returns>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection SSHLocationSave(string resourceName, string categoryName, string applicationName, string name, string folder, int applicationId, int categoryId, string description, string warningTimeSpan, string errorTimeSpan, string filter, bool includeChildFolders, string excludeChildFolders);

        /// <summary>
        /// 获取FTP/FTPS文件文件夹文件监控指定文件概要
        /// </summary>
        /// <param name="resourceName">资源名称</param>
        /// <param name="categoryName">资源类型</param>
        /// <param name="applicationName">应用程序名称</param>
        /// <param name="page">当前页</param>
        /// <returns>ApiCollection</returns>
        [OperationContract, WebGet]
        ApiCollection FTPFileDetails(string resourceName, string categoryName, string applicationName, int page);

        /// <summary>
        /// 获取FTP/FTPS文件夹文件监控配置
        /// </summary>
        /// <param name="resourceName">资源名称</param>
        /// <param name="categoryName">资源类型</param>
        /// <param name="applicationName">应用程序名称</param>
        /// <returns>ApiCollection</returns>
        [OperationContract, WebGet]
        ApiCollection FTPLocationEdit(string resourceName, string categoryName, string applicationName);

        /// <summary>
        /// 保存FTP/FTPS文件夹文件监控配置
        /// </summary>
        /// <param name="resourceName">原始资源名称</param>
        /// <param name="categoryName">资源类型</param>
        /// <param name="applicationName">应用程序名称</param>
        /// <param name="displayName">显示名称</param>
        /// <param name="folder">文件夹名称</param>
        /// <param name="applicationId">应用程序ID</param>
        /// <param name="categoryId">资源类型ID</param>
        /// <param name="description">描述</param>
        /// <param name="warningTimeSpan">告警时长</param>
        /// <param name="errorTimeSpan">失效时长</param>
        /// <param name="filter">文件过滤器</param>
        /// <param name="encryptionMode">加密方式</param>
        /// <param name="includeChildFolders">是否包括子文件夹</param>
        /// <param name="excludeChildFolders">排除的子文件夹</param>
        /// <returns>ApiCollection</returns>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection FTPLocationSave(string resourceName, string categoryName, string applicationName, string displayName,
            string folder, int applicationId, int categoryId, string description, string warningTimeSpan, string errorTimeSpan,
            string filter, FtpEncryptionMode encryptionMode, bool includeChildFolders, string excludeChildFolders);

        /// <summary>
        /// 获取NFS共享文件夹文件监控指定文件概要
        /// </summary>
        /// <param name="resourceName">资源名称</param>
        /// <param name="categoryName">资源类型</param>
        /// <param name="applicationName">应用程序名称</param>
        /// <param name="page">当前页</param>
        /// <returns>ApiCollection</returns>
        [OperationContract, WebGet]
        ApiCollection NFSFileDetails(string resourceName, string categoryName, string applicationName, int page);

        /// <summary>
        /// 获取内容
        /// </summary>
        /// <param name="resourceName">资源名称</param>
        /// <param name="categoryName">资源类型</param>
        /// <param name="applicationName">应用程序名称</param>
        /// <param name="file">文件</param>
        /// <returns>ApiCollection</returns>
        [OperationContract, WebGet]
        ApiCollection FileContent(string resourceName, string categoryName, string applicationName, string file);

        /// <summary>
        /// 文件下载
        /// </summary>
        /// <param name="resourceName">资源名称</param>
        /// <param name="categoryName">资源类型</param>
        /// <param name="applicationName">应用程序名称</param>
        /// <param name="identifier">文件路径</param>
        /// <returns>ApiCollection</returns>
        [OperationContract, WebGet]
        ApiCollection FileDownload(string resourceName, string categoryName, string applicationName, string identifier);
    }
}
