/*
 * Keeps a local SQLite file, svn.data in the base directory. PostCommitFile holds each path's last
 * recorded revision and time, and UserInfo holds the current user. InitDB creates both tables when
 * the file does not exist and must run before the other methods. Each method opens its own
 * connection. Writers close it in finally, so the connection is closed even when a statement
 * throws.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Dapper;
using SVNLib.Model;

namespace SVNLib
{
    public class SQLiteAccess
    {
        private static string DbFile = AppConfig.baseDirectory + "svn.data";

        private static string connString = "Data Source=" + DbFile;
        
        public static void InitDB()
        {
            // Only the file's existence is checked, so an existing file is used as it is, whatever
            // tables it has.
            if (!File.Exists(DbFile))
            {
                string sql = @"CREATE TABLE [PostCommitFile] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT, [FilePath] VARCHAR(200) NOT NULL, [Revision] INT NOT NULL, [Time] DATETIME);";
                sql += @"CREATE TABLE [UserInfo] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT, [SVNName] VARCHAR(200) NOT NULL, [RealName] VARCHAR(200) NOT NULL);";
                using (SQLiteConnection conn = new SQLiteConnection(connString))
                {
                    conn.Open();
                    conn.Execute(sql);
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// One IN query loads the rows already stored for the given paths. Each file then updates
        /// its matching row or inserts a new one. Time is set on the caller's objects, and Id as
        /// well for the rows that already exist.
        /// </summary>
        public static void AddEditList(List<PostCommitFile> fileList)
        {
            SQLiteConnection conn = new SQLiteConnection(connString);
            try
            {
                conn.Open();
                string[] paths = fileList.Select(a => a.FilePath).ToArray();
                string sql = "SELECT * FROM PostCommitFile WHERE FilePath IN @paths";
                var list = conn.Query<PostCommitFile>(sql, new { paths = paths });
                foreach (var file in fileList)
                {                    
                    // Paths must match exactly and with the same letter case to count as already
                    // stored.
                    var obj = list.Where(a => string.Compare(a.FilePath, file.FilePath) == 0).FirstOrDefault();
                    if (obj == null)
                    {
                        file.Time = System.DateTime.Now;
                        sql = "INSERT INTO PostCommitFile(FilePath,Revision,Time) VALUES (@FilePath,@Revision,@Time)";
                    }
                    else
                    {
                        file.Id = obj.Id;
                        file.Time = System.DateTime.Now;
                        sql = "UPDATE PostCommitFile SET Revision=@Revision,Time=@Time WHERE Id=@Id";
                    }
                    conn.Execute(sql, file);
                }
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// A null or empty list deletes every row in the table.
        /// </summary>
        public static void DeleteList(List<int> idList)
        {
            SQLiteConnection conn = new SQLiteConnection(connString);
            try
            {
                conn.Open();
                string sql = "DELETE FROM PostCommitFile";
                if (idList != null && idList.Count > 0)
                {
                    sql += " WHERE Id IN @Ids";
                    int[] ids = idList.ToArray();
                    conn.Execute(sql, new { Ids = ids });
                }
                else
                {
                    conn.Execute(sql);
                }
            }
            finally
            {
                conn.Close();
            }
        }

        public static List<PostCommitFile> GetList()
        {
            using (SQLiteConnection conn = new SQLiteConnection(connString))
            {
                conn.Open();
                string sql = "SELECT * FROM PostCommitFile ORDER BY Time DESC, Id DESC";
                var project = conn.Query<PostCommitFile>(sql);                                
                conn.Close();
                return project.ToList();
            }
        }

        public static List<PostCommitFile> GetList(string fileName, int revision)
        {
            using (SQLiteConnection conn = new SQLiteConnection(connString))
            {
                conn.Open();
                string sql = "SELECT * FROM PostCommitFile WHERE ";
                if (!string.IsNullOrEmpty(fileName))
                {
                    sql += "FilePath LIKE @FilePath";
                }                
                if(!string.IsNullOrEmpty(fileName) && revision > 0)
                {
                    sql += " AND ";
                }
                if (revision > 0)
                {
                    sql += "Revision = @Revision";
                }
                if (string.IsNullOrEmpty(fileName) && revision <= 0)
                {
                    sql += "1=1";
                }
                sql += " ORDER BY Time DESC, Id DESC";
                var project = conn.Query<PostCommitFile>(sql, new { FilePath = string.Format("%{0}%", fileName), Revision = revision});                
                conn.Close();
                return project.ToList();
            }
        }

        /// <summary>
        /// Deletes every row before inserting, so the table holds one user at most; GetUser returns
        /// that row, or null when there is none.
        /// </summary>
        public static void AddUser(UserInfo user)
        {
            SQLiteConnection conn = new SQLiteConnection(connString);
            try
            {
                conn.Open();
                string sql = "DELETE FROM UserInfo";
                conn.Execute(sql);
                sql = "INSERT INTO UserInfo(SVNName,RealName) VALUES (@SVNName,@RealName)";
                conn.Execute(sql, user);
            }
            finally {
                conn.Close();
            }
        }

        public static UserInfo GetUser()
        {
            using (SQLiteConnection conn = new SQLiteConnection(connString))
            {
                conn.Open();
                string sql = "SELECT * FROM UserInfo";
                var userInfo = conn.Query<UserInfo>(sql);
                conn.Close();
                return userInfo.FirstOrDefault();
            }
        }
    }
}
