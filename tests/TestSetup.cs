using System;
using System.IO;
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
        public static void Init()
        {
            AppConfig.projectName = "Test";
            AppConfig.rabbitmqName = "SVNLib.Tests";
            AppConfig.Initialize();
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
