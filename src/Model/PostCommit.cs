using System;

namespace SVNLib.Model
{
    /// <summary>
    /// svn提交消息
    /// </summary>
    public class PostCommit
    {
        /// <summary>
        /// Database key; 0 until stored.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 仓库路径
        /// </summary>
        public string RepositoryPath { get; set; }
        /// <summary>
        ///  修订版本
        /// </summary>
        public int Revision { get; set; }
        /// <summary>
        ///  提交用户
        /// </summary>
        public string Author { get; set; }
        /// <summary>
        /// 提交说明
        /// </summary>
        public string LogMessage { get; set; }
        /// <summary>
        /// 提交时间
        /// </summary>
        public DateTime PostTime { get; set; }

        /// <summary>
        /// 执行状态
        /// </summary>
        public short Status { get; set; }
        /// <summary>
        /// 提交类型 1工程，2单文件，3文件夹
        /// </summary>
        public short CommitType { get; set; }
        /// <summary>
        /// 文件总数
        /// </summary>
        public int FileCount { get; set; }

        /// <summary>
        /// Id of the ProjectConfig this commit was built against.
        /// </summary>
        public int ConfigId { get; set; }
        /// <summary>
        /// Build or deploy failure text, empty on success.
        /// </summary>
        public string ErrorMessage { get; set; }

    }
}
