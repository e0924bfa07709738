/*
 * Tests the local SQLite store: post-commit files are upserted by path, filtered by path text and
 * revision, and deleted by id, and only the last added user is read back. The constructor runs
 * before each test and clears the file list with DeleteList(null), and the counts below rely on
 * that.
 */
using System.Collections.Generic;
using System.Linq;
using SVNLib.Model;
using Xunit;

namespace SVNLib.Tests
{
    public class SQLiteAccessTests
    {
        public SQLiteAccessTests()
        {
            TestSetup.Init();
            SQLiteAccess.InitDB();
            SQLiteAccess.DeleteList(null);
        }

        [Fact]
        public void FilesAreUpsertedByPathListedAndDeleted()
        {
            SQLiteAccess.AddEditList(new List<PostCommitFile> { new PostCommitFile { FilePath = "\\Web\\a.cs", Revision = 3 }, new PostCommitFile { FilePath = "\\Web\\b.js", Revision = 3 } });
            var update = new List<PostCommitFile> { new PostCommitFile { FilePath = "\\Web\\a.cs", Revision = 5 } };
            // This uses the same path as before, so it updates that row to revision 5 rather than
            // adding a third one.
            SQLiteAccess.AddEditList(update);

            var all = SQLiteAccess.GetList();
            Assert.Equal(2, all.Count);
            // AddEditList sets Id on the passed object to the stored row's Id.
            Assert.Equal(update[0].Id, all.Single(a => a.FilePath == "\\Web\\a.cs").Id);
            Assert.Equal(5, all.Single(a => a.FilePath == "\\Web\\a.cs").Revision);
            // Revision 0 and an empty or null path turn that filter off. Because a.cs is now at
            // revision 5, revision 3 matches only b.js.
            Assert.Equal(new[] { "\\Web\\a.cs" }, SQLiteAccess.GetList("a.cs", 0).Select(a => a.FilePath));
            Assert.Equal(new[] { "\\Web\\b.js" }, SQLiteAccess.GetList(string.Empty, 3).Select(a => a.FilePath));
            Assert.Empty(SQLiteAccess.GetList("a.cs", 3));
            Assert.Equal(2, SQLiteAccess.GetList(null, 0).Count);

            SQLiteAccess.DeleteList(new List<int> { update[0].Id });
            Assert.Equal(new[] { "\\Web\\b.js" }, SQLiteAccess.GetList().Select(a => a.FilePath));
        }

        [Fact]
        public void OnlyTheLastStoredUserIsKept()
        {
            SQLiteAccess.AddUser(new UserInfo { SVNName = "zhang", RealName = "张三" });
            SQLiteAccess.AddUser(new UserInfo { SVNName = "li", RealName = "李四" });

            var user = SQLiteAccess.GetUser();
            Assert.Equal("li", user.SVNName);
            Assert.Equal("李四", user.RealName);
        }
    }
}
