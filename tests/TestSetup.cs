using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dapper;
using SVNLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SVNLib.Tests
{
    /// <summary>
    /// Does what a caller of the library does first, and gives each test its own temp folder.
    /// </summary>
    public static class TestSetup
    {
        private static bool seeded;

        public static string RunId { get; } = Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>
        /// A committer known to dbo.UserInfo as 王五.
        /// </summary>
        public static string Author { get; } = "a" + RunId;

        /// <summary>
        /// The Subversion repository: r1 "init" adds Web.csproj, A.cs and js/a.js; r2 "ok 修改"
        /// changes A.cs and js/a.js; r3 "修改说明" changes js/a.js; r4 "ok 坏" breaks A.cs.
        /// </summary>
        public static string Url { get; private set; }

        /// <summary>
        /// The working copy at r1, the project config's LocalPath; its Web project is released as
        /// "Web" + RunId to WebLocalTest.
        /// </summary>
        public static string Wc { get; private set; }

        public static string WebLocalTest { get; private set; }

        /// <summary>
        /// A tree whose Site.csproj (release "Site" + RunId) references lib\Vendor.dll, with
        /// Default.aspx and js/b.js, and an Api project that is not released.
        /// </summary>
        public static string Release { get; private set; }

        /// <summary>
        /// An old-style project Full.csproj (release "Full" + RunId) whose Release output out\
        /// holds a.dll and sub/b.dll.
        /// </summary>
        public static string Full { get; private set; }

        public static void Init()
        {
            AppConfig.projectName = "Test";
            AppConfig.rabbitmqName = "SVNLib.Tests";
            AppConfig.Initialize();
            if (seeded)
                return;
            seeded = true;
            MakeRepository();
            Release = TempDir();
            Project(Release + "/Site.csproj", "<Reference Include=\"Vendor\"><HintPath>lib\\Vendor.dll</HintPath></Reference>");
            Project(Release + "/Api/Api.csproj", string.Empty);
            Write(Release + "/lib/Vendor.dll", "vendor");
            Write(Release + "/js/b.js", "var b;");
            Write(Release + "/Default.aspx", "<%@ Page Language=\"C#\" AutoEventWireup=\"true\" CodeFile=\"Default.aspx.cs\" Inherits=\"Site.Default\" %>\r\n<html></html>");
            Full = TempDir();
            Write(Full + "/Full.csproj", "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\n  <PropertyGroup Condition=\"'$(Configuration)'=='Release'\"><OutputPath>out\\</OutputPath></PropertyGroup>\n</Project>");
            Write(Full + "/out/a.dll", "a");
            Write(Full + "/out/sub/b.dll", "b");
            WebLocalTest = TempDir();
            Sql("INSERT INTO dbo.UserInfo(SVNName,RealName) VALUES (@SVNName,@RealName)", new { SVNName = Author, RealName = "王五" });
            Sql("UPDATE dbo.ProjectConfig SET SysStatus=0 WHERE Name=@Name", new { Name = "Test" });
            Sql("UPDATE dbo.ProjectRelease SET SysStatus=0");
            Sql("INSERT INTO dbo.ProjectConfig(Name,RepositoryUrl,RepositoryPath,LocalPath,NetCore,SysStatus) VALUES (@Name,@Url,@Path,@Local,1,1)",
                new { Name = "Test", Url, Path = "/", Local = Wc });
            string insert = "INSERT INTO dbo.ProjectRelease(CsprojPath,ReleaseName,ReleaseType,ServicePort,LocalTest,StartRunDLL,SysStatus) VALUES (@CsprojPath,@ReleaseName,@ReleaseType,@ServicePort,@LocalTest,@StartRunDLL,1)";
            Sql(insert, new { CsprojPath = Wc + "/Web.csproj", ReleaseName = "Web" + RunId, ReleaseType = 0, ServicePort = 0, LocalTest = WebLocalTest, StartRunDLL = "Web.dll" });
            Sql(insert, new { CsprojPath = Release + "/Site.csproj", ReleaseName = "Site" + RunId, ReleaseType = 0, ServicePort = 0, LocalTest = TempDir(), StartRunDLL = "Site.dll" });
            Sql(insert, new { CsprojPath = Full + "/Full.csproj", ReleaseName = "Full" + RunId, ReleaseType = 0, ServicePort = 0, LocalTest = TempDir(), StartRunDLL = "Full.dll" });
            Sql(insert, new { CsprojPath = "/none/Svc.csproj", ReleaseName = "Svc" + RunId, ReleaseType = 4, ServicePort = 9, LocalTest = TempDir(), StartRunDLL = "Svc.dll" });
            Sql(insert, new { CsprojPath = "/none/Core.csproj", ReleaseName = "Core" + RunId, ReleaseType = 3, ServicePort = 0, LocalTest = "/tmp", StartRunDLL = "Core.dll" });
        }

        private static void MakeRepository()
        {
            string root = TempDir(), import = root + "/import";
            Url = "file://" + root + "/repo";
            Wc = root + "/wc";
            Run("svnadmin", "create " + root + "/repo");
            Run("svn", "checkout -q " + Url + " " + import);
            Project(import + "/Web.csproj", string.Empty);
            Write(import + "/A.cs", "public class A { }");
            Write(import + "/js/a.js", "1");
            Run("svn", "add -q " + import + "/Web.csproj " + import + "/A.cs " + import + "/js");
            Commit(import, "init");
            Write(import + "/A.cs", "public class A { public int B; }");
            Write(import + "/js/a.js", "2");
            Commit(import, "ok 修改");
            Write(import + "/js/a.js", "3");
            Commit(import, "修改说明");
            Write(import + "/A.cs", "public class A { int }");
            Commit(import, "ok 坏");
            Run("svn", "checkout -q -r 1 " + Url + " " + Wc);
        }

        private static void Commit(string dir, string message)
        {
            Run("svn", "commit -q --username " + Author + " -m \"" + message + "\" " + dir);
        }

        public static void Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
            info.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public static void Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        private static string targetFramework;

        /// <summary>
        /// An SDK-style project with the given items, for the installed SDK's own framework, which
        /// builds with no package.
        /// </summary>
        public static string SdkProject(string items)
        {
            if (targetFramework == null)
            {
                var process = Process.Start(new ProcessStartInfo("dotnet", "--version") { UseShellExecute = false, RedirectStandardOutput = true });
                targetFramework = "net" + process.StandardOutput.ReadToEnd().Split('.')[0] + ".0";
                process.WaitForExit();
            }
            return "<Project Sdk=\"Microsoft.NET.Sdk\">\n  <PropertyGroup><TargetFramework>" + targetFramework + "</TargetFramework></PropertyGroup>\n  <ItemGroup>" + items + "</ItemGroup>\n</Project>\n";
        }

        public static void Project(string file, string items)
        {
            Write(file, SdkProject(items));
        }

        /// <summary>
        /// Runs SQL against the release database through the SQL Server stand-in.
        /// </summary>
        public static void Sql(string sql, object param = null)
        {
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["ReleaseDB"].ConnectionString))
                conn.Execute(sql, param);
        }

        /// <summary>
        /// Takes every message waiting in a queue.
        /// </summary>
        public static List<Result> Drain(string key)
        {
            var results = new List<Result>();
            for (int empty = 0; empty < 5; empty++)
            {
                RabbitMQClient.Get<Result>(key, r => { results.Add(r); empty = -1; return true; });
                Thread.Sleep(50);
            }
            return results;
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "svnlib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The code joins paths with backslashes; under Mono they are folders.
        /// </summary>
        public static string Norm(string path)
        {
            return Path.GetFullPath(path.Replace('\\', '/')).TrimEnd('/');
        }
    }
}
