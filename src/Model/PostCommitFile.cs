using System;

namespace SVNLib.Model
{
    /// <summary>
    /// Postcommit文件列表
    /// </summary>
    public class PostCommitFile
    {
        /// <summary>
        /// Database key; several rows share one Revision, one per changed file.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 文件路径（相对用户目录）
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// 修订版本
        /// </summary>
        public int Revision { get; set; }
        /// <summary>
        /// 处理时间
        /// </summary>
        public DateTime Time { get; set; }

      
    }
}
