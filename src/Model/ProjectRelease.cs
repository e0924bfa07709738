namespace SVNLib.Model
{
    /// <summary>
    /// One deployable output of a csproj and how it is released.
    /// </summary>
    public class ProjectRelease
    {
        public int Id { get; set; }
        /// <summary>
        /// csproj路径
        /// </summary>
        public string CsprojPath { get; set; }
        /// <summary>
        /// 发行名称
        /// </summary>
        public string ReleaseName { get; set; }
        /// <summary>
        /// 1网站 2Win服务 3Linux 4容器
        /// </summary>
        public short ReleaseType { get; set; }
        /// <summary>
        /// Port the released service listens on, used with LocalTest.
        /// </summary>
        public int ServicePort { get; set; }
        /// <summary>
        /// 本机测试访问路径
        /// </summary>
        public string LocalTest { get; set; }
        /// <summary>
        /// Net core 启动dll
        /// </summary>
        public string StartRunDLL { get; set; }
    }
}
