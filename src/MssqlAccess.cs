/*
 * Reads and writes the release database on SQL Server through Dapper, using the ReleaseDB
 * connection string. Config, ReleaseList and UserList are static lists loaded on first access and
 * kept for the life of the process. The instance methods open a new connection per call. The query
 * and update methods build their SQL from whichever fields of the passed object hold a non-default
 * value, and Dapper binds the values by name from that same object.
 */
using Dapper;
using SVNLib.Model;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;

namespace SVNLib
{
    public class MssqlAccess
    {
        /// <summary>
        /// A missing ReleaseDB entry makes this initializer throw, so the first use of any member
        /// of the class fails.
        /// </summary>
        private static string connString = ConfigurationManager.ConnectionStrings["ReleaseDB"].ConnectionString;

        private static ProjectConfig config;
        public static ProjectConfig Config
        {
            get
            {                
                // When no active row matches projectName, null is not cached, and each later read
                // queries again.
                if(config == null)
                {
                    config = GetProjectConfig().Find(a => a.Name == AppConfig.projectName);
                }
                return config;
            }
        }

        public static List<ProjectConfig> GetProjectConfig()
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                string sql = "SELECT * FROM dbo.ProjectConfig WHERE SysStatus=1";
                var project = conn.Query<ProjectConfig>(sql);
                conn.Close();
                return project.ToList();
            }
        }

        private static List<ProjectRelease> releaseList;
        public static List<ProjectRelease> ReleaseList
        {
            get
            {
                if(releaseList == null)
                {
                    releaseList = GetProjectReleaseList();
                }
                return releaseList;
            }
        }

        private static List<ProjectRelease> GetProjectReleaseList()
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                string sql = "SELECT * FROM dbo.ProjectRelease WHERE SysStatus=1";
                var project = conn.Query<ProjectRelease>(sql);
                conn.Close();
                return project.ToList();
            }
        }


        /// <summary>
        /// A zero Id, ConfigId or Status, or an empty Author, adds no filter. TOP 50 is taken after
        /// sorting, so orderby 0 returns the 50 lowest Ids that match and any other value returns
        /// the 50 highest.
        /// </summary>
        public List<PostCommit> GetPostCommitList(PostCommit commit, int orderby = 0)
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                string sql = "SELECT TOP 50 * FROM dbo.PostCommit WHERE 1=1";
                if (commit.ConfigId > 0)
                {
                    sql += " AND ConfigId=@ConfigId";
                }
                if (commit.Status > 0)
                {
                    sql += " AND Status=@Status";
                }
                if (!string.IsNullOrEmpty(commit.Author))
                {
                    sql += " AND Author=@Author";
                }
                if (commit.Id > 0)
                {
                    sql += " AND Id=@Id";
                }
                if (orderby == 0)
                {
                    sql += " ORDER BY Id ASC";
                }
                else
                {
                    sql += " ORDER BY Id DESC";
                }
                var project = conn.Query<PostCommit>(sql, commit);
                conn.Close();
                return project.ToList();
            }
        }

        /// <summary>
        /// SCOPE_IDENTITY returns the new row's identity as a decimal, which is converted to the
        /// int returned here.
        /// </summary>
        public int AddPostCommit(PostCommit commit)
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                string sql = @"INSERT INTO PostCommit(RepositoryPath,Revision,Author,LogMessage,PostTime,Status,CommitType,FileCount,ConfigId)
                                VALUES (@RepositoryPath,@Revision,@Author,@LogMessage,@PostTime,@Status,@CommitType,@FileCount,@ConfigId);SELECT SCOPE_IDENTITY();";
                var obj = conn.ExecuteScalar(sql, commit);
                conn.Close();
                return Convert.ToInt32(obj);
            }
        }

        public int EditPostCommit(PostCommit commit)
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                string sql = "UPDATE dbo.PostCommit SET";
                if (!string.IsNullOrEmpty(commit.Author))
                {
                    sql += " Author=@Author,";
                }
                if (!string.IsNullOrEmpty(commit.LogMessage))
                {
                    sql += " LogMessage=@LogMessage,";
                }
                if (commit.PostTime > DateTime.MinValue)
                {
                    sql += " PostTime=@PostTime,";
                }
                if (commit.Status > 0)
                {
                    sql += " Status=@Status,";
                }
                if (commit.FileCount > 0)
                {
                    sql += " FileCount=@FileCount,";
                }
                if (!string.IsNullOrEmpty(commit.ErrorMessage))
                {
                    sql += " ErrorMessage=@ErrorMessage,";
                }
                sql = sql.TrimEnd(',');
                // No field to change leaves the row as it is.
                if (sql.EndsWith("SET"))
                    return 0;
                sql += " WHERE Id=@Id";
                int result = conn.Execute(sql, commit);
                conn.Close();
                return result;
            }
        }

        public List<PostCommitFile> GetPostCommitFileList(int id)
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                // Id in PostCommitFile is given explicitly by AddPostCommitFile, so this returns
                // every file row stored under that one id.
                string sql = "SELECT * FROM dbo.PostCommitFile WHERE Id=@id";
                var files = conn.Query<PostCommitFile>(sql, new { id });
                conn.Close();
                return files.ToList();
            }
        }

        public int GetPostCommitFileCount(string filePath, int revision)
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                // Counts the stored rows for the path with a strictly higher revision; zero means
                // no later change of that file is recorded. COUNT yields an int, so the cast
                // holds.
                string sql = "SELECT COUNT(0) FROM dbo.PostCommitFile WHERE FilePath=@FilePath AND Revision>@Revision";
                var count = (int)conn.ExecuteScalar(sql, new {FilePath=filePath, Revision=revision});
                conn.Close();
                return count;
            }
        }

        public int AddPostCommitFile(List<PostCommitFile> fileList)
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                string sql = "INSERT INTO PostCommitFile(Id, FilePath,Revision,Time) VALUES (@Id,@FilePath,@Revision,@Time)";                
                // Given a list, Dapper runs the insert once per item and returns the total of
                // affected rows; an empty list inserts nothing.
                var count = conn.Execute(sql, fileList);
                conn.Close();
                return count;
            }
        }

        private static List<UserInfo> userList;
        public static List<UserInfo> UserList
        {
            get
            {
                if(userList == null)
                {
                    userList = GetUserList();
                }
                return userList;
            }
        }

        public static List<UserInfo> GetUserList()
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                string sql = "SELECT * FROM dbo.UserInfo";
                var users = conn.Query<UserInfo>(sql);
                conn.Close();
                return users.ToList();
            }
        }

        /// <summary>
        /// Upserts by SVNName, using a count query and then a separate update or insert statement.
        /// The cached UserList is not refreshed by this.
        /// </summary>
        public int AddUser(UserInfo user)
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                string sql = "SELECT COUNT(0) FROM UserInfo WHERE SVNName=@SVNName";
                var result = (int)conn.ExecuteScalar(sql, user);
                if (result > 0)
                {
                    sql = "UPDATE UserInfo SET RealName=@RealName WHERE SVNName=@SVNName";
                }
                else
                {
                    sql = "INSERT INTO UserInfo(SVNName, RealName) VALUES (@SVNName, @RealName)";
                }
                var count = conn.Execute(sql, user);
                conn.Close();
                return count;
            }
        }

        /// <summary>
        /// Returns the caller's 1-based position among the codes recorded since midnight today, in
        /// Id order. It inserts a row with a new Guid and the current time, reads back today's
        /// Guids, and finds its own among them. For example, the third call of the day gets 3.
        /// </summary>
        public int GetIncreaseCode()
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                Guid guid = Guid.NewGuid();
                var increase = new IncreaseCode { IncreaseGuid = guid, HappenDate = DateTime.Now };
                string sql = "INSERT INTO IncreaseCode(IncreaseGuid, HappenDate) VALUES (@IncreaseGuid, @HappenDate)";
                conn.Execute(sql, increase);
                // The same object is reused as the query parameter, with HappenDate moved to the
                // start of today.
                increase.HappenDate = DateTime.Today;
                sql = "SELECT IncreaseGuid FROM IncreaseCode WHERE HappenDate > @HappenDate ORDER BY Id ASC";
                int index = conn.Query<Guid>(sql, increase).ToList().IndexOf(guid) + 1;
                conn.Close();
                return index;
            }
        }
    }
}
