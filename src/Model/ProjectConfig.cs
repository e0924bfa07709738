namespace SVNLib.Model
{
    /// <summary>
    /// 配置项目
    /// </summary>
    public class ProjectConfig
    {
        /// <summary>
        /// Referenced by PostCommit.ConfigId.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// svn仓库git服务器
        /// </summary>
        public string RepositoryUrl { get; set; }
        /// <summary>
        /// svn仓库工程
        /// </summary>
        public string RepositoryPath { get; set; }
        /// <summary>
        /// 本开发机工程路径
        /// </summary>
        public string LocalPath { get; set; }
        /// <summary>
        /// 1:SDK网站 2SDK微服务 3Org网站 4Org微服务 5Open 6Open Core
        /// </summary>
        public short NetCore { get; set; }
    }
}
