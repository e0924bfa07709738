/*
 * Drives ReleaseService end to end against the repository, database, queue and release folders
 * that TestSetup prepares. Each instance loads every project under the configured local path into
 * CsprojHandler.ProjectDictionary, because releases find their projects there. Start runs the
 * whole path for a commit: it reads the log and files, decides from the message whether to
 * release, compiles, and copies to the root, full and local test folders. Along the way it updates
 * the commit status and sends status codes to the author's queue. Other tests call single steps:
 * replaying stored files, ReleaseToRoot, ReleaseAllToRoot and ReleaseToLocal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using SVNLib.Model;
using Xunit;

namespace SVNLib.Tests
{
    public class ReleaseServiceTests
    {
        private readonly MssqlAccess db = new MssqlAccess();

        public ReleaseServiceTests()
        {
            TestSetup.Init();
            new CsprojHandler().LoadAll(MssqlAccess.Config.LocalPath);
        }

        /// <summary>
        /// Stores a commit for the current config at the given revision with status 1, and sets its
        /// Id from the insert. commitType defaults to 1; 2 is used when replaying stored files.
        /// </summary>
        private PostCommit Commit(int revision, short commitType = 1)
        {
            var commit = new PostCommit { RepositoryPath = "/", Revision = revision, PostTime = DateTime.Now, Status = 1, CommitType = commitType, ConfigId = MssqlAccess.Config.Id };
            commit.Id = db.AddPostCommit(commit);
            return commit;
        }

        private PostCommit Row(int id)
        {
            return db.GetPostCommitList(new PostCommit { Id = id }).Single();
        }

        [Fact]
        public void StartReleasesAnOkCommit()
        {
            // The author's queue is emptied first, so only this release's messages are counted.
            TestSetup.Drain(TestSetup.Author);
            var commit = Commit(2);

            // Start fills in the author, log message and changed files from the repository for
            // revision 2.
            new ReleaseService().Start(commit);

            var row = Row(commit.Id);
            // Status 4 marks a finished release.
            Assert.Equal(4, row.Status);
            Assert.Equal("ok 修改", row.LogMessage);
            Assert.Equal(TestSetup.Author, row.Author);
            // Stored paths are relative to the repository root and begin with a backslash.
            Assert.Equal(new[] { "\\A.cs", "\\js\\a.js" }, db.GetPostCommitFileList(commit.Id).Select(a => a.FilePath).OrderBy(a => a));
            string web = "Web" + TestSetup.RunId;
            Assert.True(File.Exists(FileHandler.GetReleaseRootDir(web) + "Web.dll"));
            Assert.True(File.Exists(FileHandler.GetReleaseFullDir(web) + "Web.dll"));
            // The release also reaches the Web project's local test folder, with a.js holding its
            // revision 2 content.
            Assert.True(File.Exists(Path.Combine(TestSetup.WebLocalTest, "Web.dll")));
            Assert.Equal("2", File.ReadAllText(Path.Combine(TestSetup.WebLocalTest, "js/a.js")));
            // The author's queue gets code 2 three times, then 4 twice.
            Assert.Equal(new[] { 2, 2, 2, 4, 4 }, TestSetup.Drain(TestSetup.Author).Select(a => a.StatusCode));
        }

        [Fact]
        public void MessageWithoutOkOrAllIsNotReleased()
        {
            TestSetup.Drain(TestSetup.Author);
            var commit = Commit(3);

            new ReleaseService().Start(commit);

            // Revision 3's message has neither "ok" nor "all", so the status becomes 5, no files
            // are stored, and the author gets 5 then 4.
            Assert.Equal(5, Row(commit.Id).Status);
            Assert.Equal(new[] { 5, 4 }, TestSetup.Drain(TestSetup.Author).Select(a => a.StatusCode));
            Assert.Empty(db.GetPostCommitFileList(commit.Id));
        }

        [Fact]
        public void CompileErrorGivesStatus3()
        {
            var commit = Commit(4);

            // Revision 4 does not compile, so the status is 3 and the error text carries the build
            // output, including the file name.
            new ReleaseService().Start(commit);

            var row = Row(commit.Id);
            Assert.Equal(3, row.Status);
            Assert.StartsWith("编译出错：", row.ErrorMessage);
            Assert.Contains("A.cs", row.ErrorMessage);
        }

        [Fact]
        public void StoredFilesAreReplayedAtTheirOwnRevisionsOverLocalEdits()
        {
            // With commit type 2 the file list comes from the rows stored for the commit, each
            // with its own revision.
            var commit = Commit(0, 2);
            db.AddPostCommitFile(new List<PostCommitFile>
            {
                new PostCommitFile { Id = commit.Id, FilePath = "\\A.cs", Revision = 2, Time = DateTime.Now },
                new PostCommitFile { Id = commit.Id, FilePath = "\\js\\a.js", Revision = 3, Time = DateTime.Now }
            });
            // This local edit must be overwritten by A.cs as it was at revision 2.
            File.WriteAllText(Path.Combine(TestSetup.Wc, "A.cs"), "local edit");
            string errorMessage = string.Empty;

            // Returns both files and leaves the working copy holding each file at its stored
            // revision.
            var files = new ReleaseService().GetFileByData(commit, TestSetup.Wc, ref errorMessage);

            Assert.Equal(2, files.Count);
            Assert.Equal("public class A { public int B; }", File.ReadAllText(Path.Combine(TestSetup.Wc, "A.cs")).Trim());
            Assert.Equal("3", File.ReadAllText(Path.Combine(TestSetup.Wc, "js/a.js")).Trim());
        }

        [Fact]
        public void ReleaseToRootCopiesStaticFilesAspxAndReferencedDlls()
        {
            string dir = TestSetup.Release, site = "Site" + TestSetup.RunId;
            new CsprojHandler().LoadAll(dir);
            // A static file, a page and a referenced DLL of the Site project, all joined with
            // backslashes.
            var files = new List<string> { dir + "\\js\\b.js", dir + "\\Default.aspx", dir + "\\lib\\Vendor.dll" };
            string errorMessage = string.Empty;

            // ReleaseToRoot returns the release names it touched; an empty PostCommit is enough
            // here.
            var releases = new ReleaseService().ReleaseToRoot(new PostCommit(), files, new List<string>(), ref errorMessage);

            Assert.Equal(string.Empty, errorMessage);
            Assert.Equal(new[] { site }, releases);
            string root = FileHandler.GetReleaseRootDir(site);
            Assert.Equal("var b;", File.ReadAllText(root + "js\\b.js"));
            // The page is rewritten as in FileHandlerTests: CodeFile is dropped and the assembly
            // is appended to Inherits.
            Assert.StartsWith("<%@ Page Language=\"C#\" AutoEventWireup=\"true\" Inherits=\"Site.Default, Site\" %>", File.ReadAllText(root + "Default.aspx"));
            // The referenced DLL is copied flat into both the root and the full folder.
            Assert.Equal("vendor", File.ReadAllText(root + "Vendor.dll"));
            Assert.Equal("vendor", File.ReadAllText(FileHandler.GetReleaseFullDir(site) + "Vendor.dll"));
        }

        [Fact]
        public void StaticFileBelongsToTheInnermostProject()
        {
            string dir = TestSetup.Release;
            // The dictionary is cleared so that only Site and Api, which sits inside Site's
            // folder, are loaded.
            CsprojHandler.ProjectDictionary.Clear();
            new CsprojHandler().Load(dir + "/Site.csproj");
            new CsprojHandler().Load(dir + "/Api/Api.csproj");
            string errorMessage = string.Empty;

            // '/' joins the path, so under Mono the file is under both project folders.
            var releases = new ReleaseService().ReleaseToRoot(new PostCommit(), new List<string> { dir + "/Api/x.js" }, new List<string>(), ref errorMessage);

            // No release name comes back: the file is assigned to Api, whose release name is
            // empty, not to Site.
            Assert.Empty(releases);
        }

        [Fact]
        public void ReleaseAllToRootCopiesEverythingFirstThenOnlyChanges()
        {
            string csproj = TestSetup.Full + "/Full.csproj", full = "Full" + TestSetup.RunId;
            new CsprojHandler().Load(csproj);
            // The source a.dll gets a known timestamp that the second run reuses.
            File.SetLastWriteTime(TestSetup.Full + "/out/a.dll", new DateTime(2026, 1, 1));
            string errorMessage = string.Empty;
            var service = new ReleaseService();

            // The first call copies the whole output folder, subfolders included, into the root
            // and full folders.
            Assert.Equal(new[] { full }, service.ReleaseAllToRoot(new List<string> { csproj }, ref errorMessage));
            string root = FileHandler.GetReleaseRootDir(full);
            Assert.Equal("a", File.ReadAllText(root + "a.dll"));
            Assert.Equal("b", File.ReadAllText(FileHandler.GetReleaseFullDir(full) + "sub/b.dll"));

            // The root a.dll is given new content but the same timestamp as its source, while
            // sub/b.dll gets new content and a later time. The second run should copy only b.dll,
            // so a.dll keeps "kept".
            File.WriteAllText(root + "a.dll", "kept");
            File.SetLastWriteTime(root + "a.dll", new DateTime(2026, 1, 1));
            File.WriteAllText(TestSetup.Full + "/out/sub/b.dll", "b2");
            File.SetLastWriteTime(TestSetup.Full + "/out/sub/b.dll", DateTime.Now.AddMinutes(1));
            service.ReleaseAllToRoot(new List<string> { csproj }, ref errorMessage);

            Assert.Equal(string.Empty, errorMessage);
            Assert.Equal("kept", File.ReadAllText(root + "a.dll"));
            Assert.Equal("b2", File.ReadAllText(root + "sub/b.dll"));
            Assert.Equal("b2", File.ReadAllText(FileHandler.GetReleaseFullDir(full) + "sub/b.dll"));
        }

        [Fact]
        public void ServiceReleaseStopsCopiesAndStartsTheService()
        {
            // The service state is read from Win32_Service.txt beside the test binaries, where the
            // service starts out listed as Running.
            string svc = "Svc" + TestSetup.RunId, services = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Win32_Service.txt");
            File.WriteAllText(services, svc + " Running\n");
            string root = FileHandler.GetReleaseRootDir(svc);
            TestSetup.Write(root + "Svc.dll", "svc");
            TestSetup.Write(root + "js/a.js", "js");
            var states = new List<string>();
            // A watcher reads the file every 25 ms for about five seconds to record state changes
            // during the release.
            var watch = new Thread(() => { for (int i = 0; i < 200; i++) { states.Add(File.ReadAllText(services).Trim()); Thread.Sleep(25); } });
            watch.Start();
            string errorMessage = string.Empty;

            Assert.True(new ReleaseService().ReleaseToLocal(new PostCommit(), new List<string> { svc }, ref errorMessage));
            watch.Join();

            Assert.Equal(string.Empty, errorMessage);
            var seen = states.Where(s => s.Length > 0).ToList();
            // After repeats are collapsed and the leading Running is skipped, the states must be
            // Stopped then Running. The service is stopped before copying and started again
            // afterwards.
            Assert.Equal(new[] { svc + " Stopped", svc + " Running" }, seen.Where((s, i) => i == 0 || s != seen[i - 1]).SkipWhile(s => s == svc + " Running"));
            // The release's LocalTest folder comes from MssqlAccess.ReleaseList.
            string localTest = MssqlAccess.ReleaseList.Single(a => a.ReleaseName == svc).LocalTest;
            Assert.Equal("svc", File.ReadAllText(Path.Combine(localTest, "Svc.dll")));
            Assert.Equal("js", File.ReadAllText(Path.Combine(localTest, "js/a.js")));
        }

        [Fact]
        public void CopyErrorOfAnEarlierReleaseIsKept()
        {
            string site = "Site" + TestSetup.RunId, full = "Full" + TestSetup.RunId;
            // The first release holds a link to a share that is gone, so copying it fails.
            TestSetup.Run("ln", "-sfn /nonexistent/blocked.js " + TestSetup.Norm(FileHandler.GetReleaseRootDir(site)) + "/blocked.js");
            string errorMessage = string.Empty;

            // Site fails first and Full is released after it; the error from Site must still be in
            // errorMessage at the end.
            new ReleaseService().ReleaseToLocal(new PostCommit(), new List<string> { site, full }, ref errorMessage);

            Assert.NotEqual(string.Empty, errorMessage);
        }

        [Fact]
        public void CoreReleaseIsUploadedAsZipOverSftp()
        {
            string core = "Core" + TestSetup.RunId;
            string root = FileHandler.GetReleaseRootDir(core);
            TestSetup.Write(root + "Core.dll", "core");
            TestSetup.Write(root + "cfg/app.json", "{}");
            string errorMessage = string.Empty;

            // A Core release is packed into a zip and uploaded, and the test opens that zip under
            // /tmp by its release name.
            new ReleaseService().ReleaseToLocal(new PostCommit(), new List<string> { core }, ref errorMessage);

            Assert.Equal(string.Empty, errorMessage);
            using (var zip = new ZipFile("/tmp/" + core + ".zip"))
                Assert.Equal(new[] { "Core.dll", "cfg/app.json" }, zip.Cast<ZipEntry>().Where(e => e.IsFile).Select(e => e.Name).OrderBy(a => a, StringComparer.Ordinal));
        }
    }
}
