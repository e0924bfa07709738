using System;
using System.Configuration;
using System.Data.SqlClient;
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
            Sql("UPDATE dbo.ProjectConfig SET SysStatus=0 WHERE Name=@Name", new { Name = "Test" });
            Sql("UPDATE dbo.ProjectRelease SET SysStatus=0");
            Sql("INSERT INTO dbo.ProjectConfig(Name,RepositoryUrl,RepositoryPath,LocalPath,NetCore,SysStatus) VALUES (@Name,@Url,@Path,@Local,1,1)",
                new { Name = "Test", Url = "file://" + Release, Path = "/", Local = Release });
            Sql("INSERT INTO dbo.ProjectRelease(CsprojPath,ReleaseName,ReleaseType,ServicePort,LocalTest,StartRunDLL,SysStatus) VALUES (@CsprojPath,@ReleaseName,0,0,@LocalTest,@StartRunDLL,1)",
                new { CsprojPath = Release + "/Web/Web.csproj", ReleaseName = "Web", LocalTest = TempDir(), StartRunDLL = "Web.dll" });
        }

        /// <summary>
        /// Writes an SDK-style project file with the given items.
        /// </summary>
        public static void Project(string file, string items)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<Project Sdk=\"Microsoft.NET.Sdk\">\n  <PropertyGroup><TargetFramework>netstandard2.0</TargetFramework></PropertyGroup>\n  <ItemGroup>" + items + "</ItemGroup>\n</Project>\n");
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
