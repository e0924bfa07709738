/*
 * Checks the FileHandler copy, rewrite and delete helpers on real temporary folders. CopyDirExt is
 * expected to walk subfolders and keep file timestamps, and to leave out .pdb files, web.config
 * and anything under an appconfig folder. CopyFileExt treats a missing source as success with no
 * message. ReplaceWriteFile must rewrite an ASP.NET page directive with a regex and template while
 * keeping GBK bytes. DeleteDirExt must empty a folder, read-only files included, without removing
 * the folder itself.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace SVNLib.Tests
{
    public class FileHandlerTests
    {
        public FileHandlerTests()
        {
            TestSetup.Init();
        }

        [Fact]
        public void CopyDirExtCopiesRecursivelyButSkipsSymbolsAndConfig()
        {
            string src = TestSetup.TempDir(), dest = TestSetup.TempDir();
            Directory.CreateDirectory(Path.Combine(src, "sub/deep"));
            Directory.CreateDirectory(Path.Combine(src, "appconfig"));
            foreach (var name in new[] { "a.dll", "a.pdb", "web.config", "sub/b.js", "sub/deep/c.css", "appconfig/d.xml" })
                File.WriteAllText(Path.Combine(src, name), name);
            // An old timestamp lets the test tell a preserved time apart from the time of the
            // copy.
            File.SetLastWriteTime(Path.Combine(src, "a.dll"), new DateTime(2020, 1, 2, 3, 4, 5));
            string msg = string.Empty;

            // Both roots are passed with a trailing backslash.
            Assert.True(FileHandler.CopyDirExt(src + "\\", dest + "\\", ref msg));

            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), File.GetLastWriteTime(Path.Combine(dest, "a.dll")));
            Assert.True(File.Exists(Path.Combine(dest, "sub/b.js")));
            Assert.True(File.Exists(Path.Combine(dest, "sub/deep/c.css")));
            Assert.False(File.Exists(Path.Combine(dest, "a.pdb")));
            Assert.False(File.Exists(Path.Combine(dest, "web.config")));
            Assert.False(File.Exists(Path.Combine(dest, "appconfig/d.xml")));
            // A missing source still returns true and leaves msg empty.
            Assert.True(FileHandler.CopyFileExt(Path.Combine(src, "missing.dll"), Path.Combine(dest, "missing.dll"), ref msg));
            Assert.Equal(string.Empty, msg);
        }

        [Fact]
        public void ReplaceWriteFileRewritesCodeFileAndKeepsGbk()
        {
            // The page is stored as GBK with a long run of Chinese text, and the output is read
            // back as GBK, so the rewrite must write the encoding it read.
            Encoding gbk = Encoding.GetEncoding(936);
            string dir = TestSetup.TempDir();
            string source = Path.Combine(dir, "Default.aspx");
            string text = "<%@ Page Language=\"C#\" AutoEventWireup=\"true\" CodeFile=\"Default.aspx.cs\" Inherits=\"Site.Default\" %>\r\n" +
                "<html><body><h1>欢迎使用发布系统，这是中文页面的标题</h1><p>这里是一段用于测试编码检测的中文内容，包含足够多的汉字以便识别字符集。</p></body></html>";
            File.WriteAllBytes(source, gbk.GetBytes(text));
            // Group 1 captures Page or Control and group 2 the Inherits type; these fill {0} and
            // {1} in the template, which drops CodeFile and appends ", Site". For example, Page
            // and Site.Default become Inherits="Site.Default, Site".
            string pattern = "<%@ (Page|Control) Language=\"C#\" AutoEventWireup=\"true\" CodeFile=\"[A-Za-z0-9_\\.]+.cs\" Inherits=\"([A-Za-z0-9_\\.]+)\" %>";
            string msg = string.Empty;

            // The out folder does not exist yet, so ReplaceWriteFile has to create it.
            Assert.True(FileHandler.ReplaceWriteFile(source, dir + "\\out\\Default.aspx", pattern, "<%@ {0} Language=\"C#\" AutoEventWireup=\"true\" Inherits=\"{1}, Site\" %>", ref msg));

            string written = gbk.GetString(File.ReadAllBytes(Path.Combine(dir, "out/Default.aspx")));
            Assert.StartsWith("<%@ Page Language=\"C#\" AutoEventWireup=\"true\" Inherits=\"Site.Default, Site\" %>", written);
            Assert.Contains("欢迎使用发布系统", written);
        }

        [Fact]
        public void DeleteDirExtEmptiesTheFolderAndReleaseDirsAreCreated()
        {
            string dir = TestSetup.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub/a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "b");
            // One file is read-only, and the call must still succeed and leave the folder empty.
            File.SetAttributes(Path.Combine(dir, "b.txt"), FileAttributes.ReadOnly);
            string msg = string.Empty;

            Assert.True(FileHandler.DeleteDirExt(dir, ref msg));

            Assert.True(Directory.Exists(dir));
            Assert.Empty(Directory.GetFileSystemEntries(dir));
            // The release folder helpers are expected to create their folders for the name they
            // are given.
            Assert.True(Directory.Exists(FileHandler.GetReleaseRootDir("fh")));
            Assert.True(Directory.Exists(FileHandler.GetReleaseFullDir("fh")));
        }
    }
}
