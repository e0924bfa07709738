/*
 * Keeps a process-wide cache of parsed project files keyed by their full path. LoadAll walks a
 * directory tree and passes each project file to Load. Load tags each entry with the release name
 * of the MssqlAccess.ReleaseList row whose CsprojPath equals that path.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SVNLib
{
    public class CsprojHandler
    {
        public static Dictionary<string, ProjectCsproj> ProjectDictionary { get; set; } = new Dictionary<string, ProjectCsproj>();

        public void LoadAll(string path)
        {
            // The pattern matches any file name ending in "proj", such as .csproj or .vbproj, in
            // every subfolder.
            var allFile = Directory.GetFiles(path, "*proj", SearchOption.AllDirectories);
            foreach (var file in allFile)
            {
                this.Load(file);
            }
        }

        public void Load(string csproj)
        {
            try
            {
                // The old entry is removed first so a reload replaces it; if parsing then throws,
                // the path is left with no entry.
                if (CsprojHandler.ProjectDictionary.ContainsKey(csproj))
                {
                    CsprojHandler.ProjectDictionary.Remove(csproj);
                }
                string releaseName = string.Empty;
                // The first read of ReleaseList queries the database, and later calls reuse that
                // list. The path must match CsprojPath exactly, or the release name stays empty.
                var project = MssqlAccess.ReleaseList.Find(a => a.CsprojPath == csproj);
                if (project != null)
                {
                    releaseName = project.ReleaseName;
                }
                ProjectCsproj pc = new ProjectCsproj(releaseName);
                pc.LoadProjectCsproj(csproj);
                CsprojHandler.ProjectDictionary.Add(csproj, pc);                
            }
            catch (Exception ex)
            {
                Utility.WriteLogTxt(csproj + ex.Message + ex.StackTrace, 0, 0);
            }            
        }
    }
}
