/*
 * Reads an MSBuild project file and records where its build output lands and which projects and
 * DLLs it references. LoadProjectCsproj uses the first line to tell SDK-style projects from
 * classic ones. LoadProject then deserializes the XML into ProjectCore and fills AssemblyName,
 * OutputPath, NetCore and the two reference lists, resolving relative paths against the project's
 * folder through GetFilePath. A .publishproj takes its output settings from its first publish
 * profile instead. LoadProjectOld gathers the same data through MSBuild evaluation and the global
 * project collection.
 */
using Microsoft.Build.Evaluation;
using SVNLib.Model;
using SVNLib.Xml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SVNLib
{
    public class ProjectCsproj
    {
        public string ReleaseName { get; set; }
        public string CsprojPath { get; set; }
        public ProjectConfig Config { get; set; }
        public string AssemblyName { get; set; }
        public string OutputPath { get; set; }
        public List<string> ProjectReference { get; set; }
        public List<string> ReferenceDll { get; set; }
        public bool NetCore { get; set; }

        /// <summary>
        /// The lists are created once here, and the loaders only append to them. Loading a second
        /// file into the same instance adds to the earlier entries.
        /// </summary>
        public ProjectCsproj(string releaseName)
        {
            ReleaseName = releaseName;
            ProjectReference = new List<string>();
            ReferenceDll = new List<string>();
        }

        public void LoadProjectCsproj(string fileName)
        {
            StreamReader sr = File.OpenText(fileName);
            // Only the first line decides the project style: a file that opens with an XML
            // declaration or a blank line is treated as classic. An empty file gives a null line,
            // and the StartsWith call then throws.
            string firstLine = sr.ReadLine();
            sr.Close();
            sr.Dispose();

            if (firstLine.StartsWith("<Project Sdk=", System.StringComparison.CurrentCultureIgnoreCase))
                LoadProject(fileName, true);
            else
                LoadProject(fileName, false);
        }

        /// <summary>
        /// MSBuild-evaluation loader that nothing calls; LoadProjectCsproj goes through LoadProject,
        /// which reads the XML directly instead.
        /// </summary>
        private void LoadProjectOld(string fileName)
        {
            NetCore = false;
            CsprojPath = fileName;
            // The project is loaded with tools version 14.0 into the shared global collection and
            // unloaded again on both exit paths so the collection does not keep it.
            Project pro = ProjectCollection.GlobalProjectCollection.LoadProject(fileName, "14.0");
            if (fileName.EndsWith(".publishproj", StringComparison.CurrentCultureIgnoreCase))
            {
                var publishFile = Utility.GetPublishProfiles(fileName);
                if (publishFile != null && publishFile.Length > 0)
                {
                    Project publishPro = ProjectCollection.GlobalProjectCollection.LoadProject(publishFile[0], "14.0");
                    foreach (var pp in publishPro.Properties)
                    {
                        if (pp.Name == "publishUrl")
                            OutputPath = Path.Combine(pp.EvaluatedValue, "bin");
                        else if (pp.Name == "SingleAssemblyName")
                            AssemblyName = pp.EvaluatedValue;
                    }
                    ProjectCollection.GlobalProjectCollection.UnloadProject(publishPro);
                }

            }
            else
            {
                foreach (var pp in pro.Properties)
                {
                    // The scan stops as soon as both values are found, so the first AssemblyName
                    // and OutputPath in property order win.
                    if (!string.IsNullOrEmpty(AssemblyName) && !string.IsNullOrEmpty(OutputPath))
                        break;
                    if (pp.Name == "AssemblyName")
                    {
                        AssemblyName = pp.EvaluatedValue;
                        continue;
                    }
                    if (pp.Name == "OutputPath")
                    {
                        // Only an OutputPath of exactly "bin\" is kept. Any other value is
                        // replaced with "bin\Release\" under the project folder.
                        if (string.Compare(pp.EvaluatedValue, "bin\\", true) == 0)
                            OutputPath = GetFilePath(fileName, pp.EvaluatedValue);
                        else
                            OutputPath = GetFilePath(fileName, "bin\\Release\\");
                    }

                }
            }


            // With no ReleaseName the references are not collected at all.
            if (string.IsNullOrEmpty(ReleaseName))
            {
                ProjectCollection.GlobalProjectCollection.UnloadProject(pro);
                return;
            }
            foreach (ProjectItem item in pro.Items)
            {
                if (item.ItemType == "ProjectReference")
                {
                    string filepath = GetFilePath(fileName, item.EvaluatedInclude);
                    ProjectReference.Add(filepath);
                }
                else if (item.ItemType == "Reference")
                {
                    // Framework and common library references are skipped, and only references
                    // with a HintPath produce a DLL path.
                    if (item.EvaluatedInclude.StartsWith("System", StringComparison.CurrentCultureIgnoreCase)
                      || item.EvaluatedInclude.StartsWith("Microsoft", StringComparison.CurrentCultureIgnoreCase)
                      || item.EvaluatedInclude.StartsWith("WebGrease", StringComparison.CurrentCultureIgnoreCase)
                    || item.EvaluatedInclude.StartsWith("Antlr3", StringComparison.CurrentCultureIgnoreCase))
                        continue;
                    var hintPath = item.Metadata.Where(a => a.Name == "HintPath").FirstOrDefault<ProjectMetadata>();
                    if (hintPath != null)
                    {
                        string filepath = GetFilePath(fileName, hintPath.EvaluatedValue);
                        ReferenceDll.Add(filepath);
                    }
                }
            }
            ProjectCollection.GlobalProjectCollection.UnloadProject(pro);
        }

        private void LoadProject(string fileName, bool isCore)
        {
            NetCore = isCore;
            CsprojPath = fileName;
            // Classic projects put their elements in the 2003 MSBuild namespace, while SDK-style
            // projects use none, so deserialization needs the matching namespace.
            string xmlns = isCore ? string.Empty : "http://schemas.microsoft.com/developer/msbuild/2003";
            ProjectCore pro = XmlHelper.XmlDeserializeFromFile<ProjectCore>(fileName, Encoding.UTF8, xmlns );
            // The groups holding references are gathered before branching, so references are read
            // for .publishproj files as well.
            var xmlReferenceGroup = pro.Items.FindAll(a => (a.ProjectReference != null && a.ProjectReference.Count > 0) || (a.Reference != null && a.Reference.Count > 0));
            if (fileName.EndsWith(".publishproj", StringComparison.CurrentCultureIgnoreCase))
            {
                var publishFile = Utility.GetPublishProfiles(fileName);
                if (publishFile != null && publishFile.Length > 0)
                {
                    ProjectCore publishPro = XmlHelper.XmlDeserializeFromFile<ProjectCore>(publishFile[0], Encoding.UTF8, xmlns);
                    // For a .publishproj the output is publishUrl\bin from the first .pubxml
                    // profile; with no profile both values stay unset, and OutputPath also when the
                    // profile has no publishUrl.
                    string publishUrl = publishPro.Propertys.Find(a => !string.IsNullOrEmpty(a.PublishUrl))?.PublishUrl;
                    // Both values come from the profile, overwriting anything set before.
                    OutputPath = publishUrl == null ? null : Path.Combine(publishUrl, "bin");
                    AssemblyName = publishPro.Propertys.Find(a => !string.IsNullOrEmpty(a.SingleAssemblyName))?.SingleAssemblyName;
                }
            }
            else
            {
                // Only the TargetFramework property is read. For SDK-style projects without it,
                // netcoreapp2.2 is used, and only to build the output path.
                string targetFramework = pro.Propertys.Find(a => !string.IsNullOrEmpty(a.TargetFramework))?.TargetFramework;
                if (isCore && string.IsNullOrEmpty(targetFramework))
                    targetFramework = "netcoreapp2.2";
                AssemblyName = pro.Propertys.Find(a => !string.IsNullOrEmpty(a.AssemblyName))?.AssemblyName;
                // With no AssemblyName property, the file name is used, e.g.
                // "C:\src\App\App.csproj" gives "App".
                if (string.IsNullOrEmpty(AssemblyName))
                    AssemblyName  = Path.GetFileNameWithoutExtension(fileName);
                // Takes the OutputPath from the first property group whose Condition mentions
                // "Release"; any other configuration's path is ignored.
                OutputPath = pro.Propertys.Find(a => !string.IsNullOrEmpty(a.Condition) && a.Condition.Contains("Release") && !string.IsNullOrEmpty(a.OutputPath))?.OutputPath;

                if (!string.IsNullOrEmpty(OutputPath))
                {
                    // A colon after the first character is taken as an absolute drive path.
                    // "D:\out\" is kept as is for classic projects and becomes
                    // "D:\out\netcoreapp2.2" for SDK-style ones; anything else is combined with
                    // the project folder.
                    if (OutputPath.IndexOf(':') > 0)
                        OutputPath = isCore ? Path.Combine(OutputPath, targetFramework) : OutputPath;
                    else
                        OutputPath = isCore ? Path.Combine(Path.GetDirectoryName(fileName), OutputPath, targetFramework) : Path.Combine(Path.GetDirectoryName(fileName), OutputPath);
                }
                else
                    OutputPath = isCore ? Path.Combine(Path.GetDirectoryName(fileName), "bin\\Release\\", targetFramework) : Path.Combine(Path.GetDirectoryName(fileName), "bin\\Release\\");
            }
            foreach (ItemGroup group in xmlReferenceGroup)
            {
                if (group.ProjectReference != null && group.ProjectReference.Count > 0)
                {
                    foreach (var projectReference in group.ProjectReference)
                    {
                        string filepath = GetFilePath(fileName, projectReference.Include);
                        ProjectReference.Add(filepath);
                    }
                }
                if (group.Reference != null && group.Reference.Count > 0)
                {
                    foreach (var reference in group.Reference)
                    {
                        // A DLL is kept only if it has a HintPath that does not contain "packages"
                        // (case-sensitive) and its name does not start with one of the excluded
                        // prefixes.
                        if (!string.IsNullOrEmpty(reference.HintPath) && !reference.HintPath.Contains("packages")
                            && !reference.Include.StartsWith("System", StringComparison.CurrentCultureIgnoreCase)
                            && !reference.Include.StartsWith("Microsoft", StringComparison.CurrentCultureIgnoreCase)
                            && !reference.Include.StartsWith("WebGrease", StringComparison.CurrentCultureIgnoreCase)
                            && !reference.Include.StartsWith("Antlr3", StringComparison.CurrentCultureIgnoreCase))
                        {
                            string filepath = GetFilePath(fileName, reference.HintPath);
                            ReferenceDll.Add(filepath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A path starting with ".." climbs one parent folder per ".." segment and then appends the
        /// rest. For example, "C:\src\App\App.csproj" with "..\Lib\Lib.csproj" gives
        /// "C:\src\Lib\Lib.csproj", and "bin\x.dll" gives "C:\src\App\bin\x.dll".
        /// </summary>
        private string GetFilePath(string csprojPath, string destPath)
        {
            string dir = Path.GetDirectoryName(csprojPath);
            if (destPath.StartsWith(".."))
            {
                string[] paths = destPath.Split('\\');
                foreach (string s in paths)
                {
                    // Every ".." segment anywhere in the path counts, not only the leading ones.
                    // Climbing past the drive root makes GetParent return null, and the next step
                    // throws.
                    if (s == "..")
                        dir = Directory.GetParent(dir).FullName;
                }
            }
            // All "..\" pieces are removed and the remainder is joined with a backslash. Segments
            // split by forward slashes are not handled.
            dir = dir + "\\" + destPath.Replace("..\\", string.Empty);
            return dir;
        }
    }
}
