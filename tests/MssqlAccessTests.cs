/*
 * Runs MssqlAccess against a real SQL Server database. Each test instance uses a random author
 * name, so rows from other tests and runs do not mix in. The tests cover adding, editing and
 * filtering commits, commit files and their revision counts, user upserts, the daily increasing
 * code, and reading only active project configs. The last test also checks that
 * CsprojHandler.LoadAll attaches release names.
 */
using System;
using System.IO;
using System.Linq;
using SVNLib.Model;
using Xunit;

namespace SVNLib.Tests
{
    public class MssqlAccessTests
    {
        private readonly MssqlAccess db = new MssqlAccess();
        /// <summary>
        /// Eight hex characters of a new GUID give each test instance its own author.
        /// </summary>
        private readonly string author = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public MssqlAccessTests()
        {
            TestSetup.Init();
        }

        private int Add(int configId, short status)
        {
            // AddPostCommit returns the new row id, which later asserts use to check order.
            return db.AddPostCommit(new PostCommit { RepositoryPath = "/trunk", Revision = 7, Author = author, LogMessage = "ok 提交", PostTime = new DateTime(2026, 1, 2, 3, 4, 5), Status = status, CommitType = 1, FileCount = 1, ConfigId = configId });
        }

        [Fact]
        public void CommitsAreAddedEditedAndListed()
        {
            int first = Add(900, 1), second = Add(900, 2), other = Add(901, 2);
            // Ids grow in insertion order.
            Assert.True(second > first);

            // EditPostCommit returns the affected row count. Only Status and ErrorMessage are set
            // here, and the reads below confirm the other columns are unchanged.
            Assert.Equal(1, db.EditPostCommit(new PostCommit { Id = first, Status = 3, ErrorMessage = "编译出错：x" }));

            var row = db.GetPostCommitList(new PostCommit { Id = first }).Single();
            Assert.Equal(3, row.Status);
            Assert.Equal("编译出错：x", row.ErrorMessage);
            Assert.Equal("ok 提交", row.LogMessage);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), row.PostTime);
            Assert.Equal(author, row.Author);
            // Without a second argument the list is ascending by id, and passing 1 reverses it.
            // Filters combine: author, config 900 and status 2 match only the second commit.
            Assert.Equal(new[] { first, second, other }, db.GetPostCommitList(new PostCommit { Author = author }).Select(a => a.Id));
            Assert.Equal(new[] { other, second, first }, db.GetPostCommitList(new PostCommit { Author = author }, 1).Select(a => a.Id));
            Assert.Equal(new[] { second }, db.GetPostCommitList(new PostCommit { Author = author, ConfigId = 900, Status = 2 }).Select(a => a.Id));
        }

        [Fact]
        public void CommitFilesShareTheCommitIdAndLaterRevisionsAreCounted()
        {
            int id = Add(900, 1);
            string path = "\\" + author + "\\a.cs";
            var files = new[] { 10, 12, 15 }.Select(r => new PostCommitFile { Id = id, FilePath = path, Revision = r, Time = DateTime.Now }).ToList();

            Assert.Equal(3, db.AddPostCommitFile(files));

            Assert.Equal(new[] { 10, 12, 15 }, db.GetPostCommitFileList(id).Select(a => a.Revision).OrderBy(a => a));
            // The count covers stored rows for this path with a later revision. Revision 12 has
            // only 15 above it, so the count is 1; 15 has none, so it is 0.
            Assert.Equal(1, db.GetPostCommitFileCount(path, 12));
            Assert.Equal(0, db.GetPostCommitFileCount(path, 15));
        }

        [Fact]
        public void UserIsInsertedThenUpdated()
        {
            Assert.Equal(1, db.AddUser(new UserInfo { SVNName = author, RealName = "张三" }));
            // A second AddUser for the same SVN name replaces the real name and still reports one
            // row.
            Assert.Equal(1, db.AddUser(new UserInfo { SVNName = author, RealName = "李四" }));

            Assert.Equal(new[] { "李四" }, MssqlAccess.GetUserList().Where(a => a.SVNName == author).Select(a => a.RealName));
        }

        [Fact]
        public void IncreaseCodeCountsUpWithinTheDay()
        {
            // Each call returns one more than the last within the day, starting at 1 or above.
            int first = db.GetIncreaseCode();
            Assert.True(first >= 1);
            Assert.Equal(first + 1, db.GetIncreaseCode());
        }

        [Fact]
        public void OnlyActiveConfigsAreReadAndLoadAllTakesTheReleaseName()
        {
            // SysStatus 0 marks the row inactive, so GetProjectConfig must skip it.
            TestSetup.Sql("INSERT INTO dbo.ProjectConfig(Name,RepositoryUrl,LocalPath,NetCore,SysStatus) VALUES (@Name,'file:///x','/x',1,0)", new { Name = author });
            Assert.DoesNotContain(MssqlAccess.GetProjectConfig(), a => a.Name == author);
            Assert.Equal("Test", MssqlAccess.Config.Name);

            string dir = TestSetup.Release;
            new CsprojHandler().LoadAll(dir);

            // Site.csproj gets a release name ending in the run id, while Api.csproj has none and
            // gets an empty string.
            Assert.Equal("Site" + TestSetup.RunId, CsprojHandler.ProjectDictionary[dir + "/Site.csproj"].ReleaseName);
            Assert.Equal(string.Empty, CsprojHandler.ProjectDictionary[dir + "/Api/Api.csproj"].ReleaseName);
        }
    }
}
