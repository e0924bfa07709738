using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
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

        /// <summary>
        /// A tree of project files whose Web project has an active release row.
        /// </summary>
        public static string Release { get; private set; }

        /// <summary>
        /// A committer known to dbo.UserInfo as 王五.
        /// </summary>
        public static string Author { get; } = "a" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public static void Init()
        {
            AppConfig.projectName = "Test";
            AppConfig.rabbitmqName = "SVNLib.Tests";
            AppConfig.Initialize();
            if (seeded)
                return;
            seeded = true;
            Release = TempDir();
            Project(Release + "/Web/Web.csproj", "<ProjectReference Include=\"..\\Lib\\Lib.csproj\" />");
            Project(Release + "/Lib/Lib.csproj", string.Empty);
            Sql("INSERT INTO dbo.UserInfo(SVNName,RealName) VALUES (@SVNName,@RealName)", new { SVNName = Author, RealName = "王五" });
            Sql("UPDATE dbo.ProjectConfig SET SysStatus=0 WHERE Name=@Name", new { Name = "Test" });
            Sql("UPDATE dbo.ProjectRelease SET SysStatus=0");
            Sql("INSERT INTO dbo.ProjectConfig(Name,RepositoryUrl,RepositoryPath,LocalPath,NetCore,SysStatus) VALUES (@Name,@Url,@Path,@Local,1,1)",
                new { Name = "Test", Url = "file://" + Release, Path = "/", Local = Release });
            Sql("INSERT INTO dbo.ProjectRelease(CsprojPath,ReleaseName,ReleaseType,ServicePort,LocalTest,StartRunDLL,SysStatus) VALUES (@CsprojPath,@ReleaseName,0,0,@LocalTest,@StartRunDLL,1)",
                new { CsprojPath = Release + "/Web/Web.csproj", ReleaseName = "Web", LocalTest = TempDir(), StartRunDLL = "Web.dll" });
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
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, SdkProject(items));
        }

        /// <summary>
        /// Runs SQL against the release database through the SQL Server stand-in.
        /// </summary>
        public static void Sql(string sql, object param = null)
        {
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["ReleaseDB"].ConnectionString))
                conn.Execute(sql, param);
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
