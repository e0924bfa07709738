/*
 * Exercises Utility.Compile on real project files written into temporary folders: an SDK-style
 * project, an old-style MSBuild project, a publish project, and a source file that does not build.
 * Each test first registers its project through CsprojHandler.Load, because the success checks
 * read CsprojHandler.ProjectDictionary to find the output path. Compile reports failure through
 * its bool result and fills the ref errorMessage string. The tests pass that string as the
 * assertion message, so a failing build shows its own text.
 */
using System.IO;
using Xunit;

namespace SVNLib.Tests
{
    public class CompileTests
    {
        public CompileTests()
        {
            TestSetup.Init();
        }

        /// <summary>
        /// Writes the project file and a single A.cs source beside it, then loads the project so it
        /// is registered before any compile. Returns the project path, which is also the dictionary
        /// key for later lookups.
        /// </summary>
        private static string Load(string dir, string name, string project, string code)
        {
            string file = Path.Combine(dir, name);
            File.WriteAllText(file, project);
            File.WriteAllText(Path.Combine(dir, "A.cs"), code);
            new CsprojHandler().Load(file);
            return file;
        }

        [Fact]
        public void SdkProjectIsBuiltWithDotnetThroughCmd()
        {
            string dir = TestSetup.TempDir();
            string file = Load(dir, "Core.csproj", TestSetup.SdkProject(string.Empty), "public class A { }");
            string errorMessage = string.Empty;

            // errorMessage is the assertion message, so a broken build prints its output here.
            Assert.True(Utility.Compile(false, file, ref errorMessage), errorMessage);

            var project = CsprojHandler.ProjectDictionary[file];
            // OutputPath comes from the loaded project, so this checks that the build writes its
            // DLL where CsprojHandler expects it.
            Assert.True(File.Exists(project.OutputPath + "\\Core.dll"));
        }

        [Fact]
        public void CompileErrorGivesFalseAndTheBuildText()
        {
            string dir = TestSetup.TempDir();
            // "int }" has no member name and cannot compile, so the build must fail and its text
            // must name both the file and the error code.
            string file = Load(dir, "Broken.csproj", TestSetup.SdkProject(string.Empty), "public class A { int }");
            string errorMessage = string.Empty;

            Assert.False(Utility.Compile(false, file, ref errorMessage));
            Assert.Contains("A.cs", errorMessage);
            Assert.Contains("CS1519", errorMessage);
        }

        [Fact]
        public void OldStyleProjectIsBuiltThroughMSBuild()
        {
            string dir = TestSetup.TempDir();
            // The only OutputPath is in the Release group, and the test looks for the DLL under
            // bin/Release, so Compile must build the Release configuration.
            string file = Load(dir, "Old.csproj", @"<?xml version=""1.0"" encoding=""utf-8""?>
<Project ToolsVersion=""4.0"" DefaultTargets=""Build"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup><OutputType>Library</OutputType><AssemblyName>Old</AssemblyName><TargetFrameworkVersion>v4.5</TargetFrameworkVersion></PropertyGroup>
  <PropertyGroup Condition="" '$(Configuration)' == 'Release' ""><OutputPath>bin\Release\</OutputPath></PropertyGroup>
  <ItemGroup><Reference Include=""System"" /><Compile Include=""A.cs"" /></ItemGroup>
  <Import Project=""$(MSBuildToolsPath)\Microsoft.CSharp.targets"" />
</Project>", "public class A { }");
            string errorMessage = string.Empty;

            Assert.True(Utility.Compile(false, file, ref errorMessage), errorMessage);

            Assert.True(File.Exists(Path.Combine(dir, "bin/Release/Old.dll")));
        }

        [Fact]
        public void PublishProjectNeedsAProfileAndIsBuiltWithIt()
        {
            // The folder name contains a space, so the build has to cope with a spaced path.
            string dir = Path.Combine(TestSetup.TempDir(), "web site");
            string file = Path.Combine(dir, "site.publishproj");
            // The Build target raises an error unless PublishProfile names an existing file, so a
            // successful build shows that Compile passed the profile path.
            TestSetup.Write(file, @"<Project DefaultTargets=""Build"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <Target Name=""Build""><Error Condition=""!Exists('$(PublishProfile)')"" Text=""no profile"" /></Target>
</Project>");
            new CsprojHandler().Load(file);
            string errorMessage = string.Empty;

            // With no .pubxml present, Compile returns false and sets its own message instead of
            // the build's text.
            Assert.False(Utility.Compile(false, file, ref errorMessage));
            Assert.Equal("未找到发布文件（pubxml）", errorMessage);

            // Adding App_Data/PublishProfiles/Release.pubxml is all the second call needs to
            // succeed.
            TestSetup.Write(Path.Combine(dir, "App_Data/PublishProfiles/Release.pubxml"), "<Project />");
            errorMessage = string.Empty;
            Assert.True(Utility.Compile(false, file, ref errorMessage), errorMessage);
        }
    }
}
