/*
 * Checks how ProjectCsproj reads three kinds of file: SDK-style projects, old-style MSBuild
 * projects and website publish projects. For each kind it checks the NetCore flag, the assembly
 * name, the output path and, where present, project and DLL references. Paths go through
 * TestSetup.Norm, so differences in separators do not matter. Publish projects take their assembly
 * name and output folder from App_Data/PublishProfiles/Release.pubxml. The output path stays null
 * when that profile, or its publishUrl, is missing.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SVNLib.Tests
{
    public class ProjectCsprojTests
    {
        /// <summary>
        /// Old-style and publish files use the MSBuild 2003 namespace.
        /// </summary>
        private const string Ns = "http://schemas.microsoft.com/developer/msbuild/2003";

        [Fact]
        public void SdkProjectTakesAssemblyNameReleasePathAndReferences()
        {
            string dir = TestSetup.TempDir();
            string file = Path.Combine(dir, "Web", "Web.csproj");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, @"<Project Sdk=""Microsoft.NET.Sdk"">
  <PropertyGroup><TargetFramework>net6.0</TargetFramework><AssemblyName>Web.Api</AssemblyName></PropertyGroup>
  <ItemGroup><ProjectReference Include=""..\Lib\Lib.csproj"" /></ItemGroup>
  <ItemGroup>
    <Reference Include=""Vendor""><HintPath>..\lib\Vendor.dll</HintPath></Reference>
    <Reference Include=""System.Web""><HintPath>..\lib\System.Web.dll</HintPath></Reference>
    <Reference Include=""Json""><HintPath>..\packages\Json.dll</HintPath></Reference>
  </ItemGroup>
</Project>");
            var project = new ProjectCsproj("web");
            project.LoadProjectCsproj(file);

            // The Sdk attribute on Project makes the project NetCore.
            Assert.True(project.NetCore);
            Assert.Equal("Web.Api", project.AssemblyName);
            // The file has no OutputPath, so the path is built from the project folder as
            // bin/Release/<TargetFramework>, here Web/bin/Release/net6.0.
            Assert.Equal(TestSetup.Norm(Path.Combine(dir, "Web/bin/Release/net6.0")), TestSetup.Norm(project.OutputPath));
            // Relative Include paths are resolved against the project's own folder.
            Assert.Equal(new[] { TestSetup.Norm(Path.Combine(dir, "Lib/Lib.csproj")) }, project.ProjectReference.Select(TestSetup.Norm));
            // Only Vendor.dll is kept: the System.Web hint and the one under packages are left out
            // of ReferenceDll.
            Assert.Equal(new[] { TestSetup.Norm(Path.Combine(dir, "lib/Vendor.dll")) }, project.ReferenceDll.Select(TestSetup.Norm));
        }

        [Fact]
        public void OldStyleProjectTakesReleaseOutputPathOrFileName()
        {
            string dir = TestSetup.TempDir();
            string file = Path.Combine(dir, "Site.csproj");
            File.WriteAllText(file, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<Project ToolsVersion=""15.0"" xmlns=""{Ns}"">
  <PropertyGroup Condition="" '$(Configuration)|$(Platform)' == 'Debug|AnyCPU' ""><OutputPath>bin\Debug\</OutputPath></PropertyGroup>
  <PropertyGroup Condition="" '$(Configuration)|$(Platform)' == 'Release|AnyCPU' ""><OutputPath>out\</OutputPath></PropertyGroup>
  <ItemGroup><Reference Include=""Vendor, Version=1.0""><HintPath>lib\Vendor.dll</HintPath></Reference></ItemGroup>
</Project>");
            var project = new ProjectCsproj(string.Empty);
            project.LoadProjectCsproj(file);

            // Without an Sdk attribute NetCore is false.
            Assert.False(project.NetCore);
            // With no AssemblyName element, the file name without its extension is used.
            Assert.Equal("Site", project.AssemblyName);
            // Only the Release|AnyCPU group's OutputPath counts; the Debug group is ignored.
            Assert.Equal(TestSetup.Norm(Path.Combine(dir, "out")), TestSetup.Norm(project.OutputPath));
            // The Include carries a version suffix, but the DLL is resolved from its HintPath.
            Assert.Equal(new[] { TestSetup.Norm(Path.Combine(dir, "lib/Vendor.dll")) }, project.ReferenceDll.Select(TestSetup.Norm));
        }

        [Fact]
        public void PublishProjectTakesPublishUrlAndSingleAssemblyName()
        {
            string dir = TestSetup.TempDir();
            string file = Path.Combine(dir, "website.publishproj");
            File.WriteAllText(file, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<Project ToolsVersion=""4.0"" xmlns=""{Ns}""><PropertyGroup><ProjectGuid>x</ProjectGuid></PropertyGroup></Project>");
            Directory.CreateDirectory(Path.Combine(dir, "App_Data/PublishProfiles"));
            File.WriteAllText(Path.Combine(dir, "App_Data/PublishProfiles/Release.pubxml"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<Project ToolsVersion=""4.0"" xmlns=""{Ns}""><PropertyGroup><publishUrl>/srv/site</publishUrl><SingleAssemblyName>App_Web_site</SingleAssemblyName></PropertyGroup></Project>");
            var project = new ProjectCsproj("site");
            project.LoadProjectCsproj(file);

            // SingleAssemblyName from the profile becomes the assembly name.
            Assert.Equal("App_Web_site", project.AssemblyName);
            // The output path is the profile's publishUrl with bin appended.
            Assert.Equal("/srv/site/bin", TestSetup.Norm(project.OutputPath));
        }

        [Fact]
        public void PublishProjectWithoutProfileOrPublishUrlLeavesOutputPathUnset()
        {
            string dir = TestSetup.TempDir();
            string file = Path.Combine(dir, "website.publishproj");
            File.WriteAllText(file, $@"<Project ToolsVersion=""4.0"" xmlns=""{Ns}""><PropertyGroup><ProjectGuid>x</ProjectGuid></PropertyGroup></Project>");
            var project = new ProjectCsproj("site");
            project.LoadProjectCsproj(file);
            // With no profile at all, OutputPath stays null.
            Assert.Null(project.OutputPath);

            Directory.CreateDirectory(Path.Combine(dir, "App_Data/PublishProfiles"));
            File.WriteAllText(Path.Combine(dir, "App_Data/PublishProfiles/Release.pubxml"), $@"<Project ToolsVersion=""4.0"" xmlns=""{Ns}""><PropertyGroup><SingleAssemblyName>App_Web_site</SingleAssemblyName></PropertyGroup></Project>");
            // Loading again on the same instance after the profile appears picks up the assembly
            // name.
            project.LoadProjectCsproj(file);

            Assert.Equal("App_Web_site", project.AssemblyName);
            // This profile has no publishUrl, so OutputPath is still null.
            Assert.Null(project.OutputPath);
        }
    }
}
