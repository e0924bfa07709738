/*
 * Runs the release pipeline for one recorded commit. It fetches the changed files from Subversion
 * into a local working copy, builds the projects that own them, and stages build output and static
 * files under per-release directories. It then deploys each touched release by copying it,
 * restarting it as a remote service, or uploading it over SFTP and running a script over SSH.
 * Start calls the stages in order, and each stage reports failure through a null result or the
 * shared ref errorMessage string. Start records the outcome on the commit row with statuses 2
 * running, 3 failed, 4 released and 5 skipped. Project and release knowledge comes from static
 * tables: CsprojHandler.ProjectDictionary keyed by .csproj path, and MssqlAccess.Config,
 * ReleaseList and UserList.
 */
using NLog;
using Renci.SshNet;
using SharpSvn;
using SharpSvn.Security;
using SVNLib.Common;
using SVNLib.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SVNLib
{
    /// <summary>
    /// Each instance owns one database accessor plus one SFTP and one SSH client, all built from
    /// AppConfig when the instance is created.
    /// </summary>
    public class ReleaseService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used for every commit and commit-file record this class reads or writes.
        /// </summary>
        private MssqlAccess db = new MssqlAccess();
        /// <summary>
        /// The SFTP and SSH clients are created unconnected; ReleaseToLocal connects them on first
        /// use, and they stay connected for later calls on the same instance.
        /// </summary>
        private SftpClient sftp = new SftpClient(AppConfig.coreHost, AppConfig.coreUserName, AppConfig.corePassword);
        private SshClient ssh = new SshClient(AppConfig.coreHost, AppConfig.coreUserName, AppConfig.corePassword);

        #region 发布项目
        /// <summary>
        /// Stops at the first failing stage after writing status 3 with a prefixed message. The
        /// finally block sends a status 4 message with empty text to the author on every path,
        /// including skips, failures and exceptions.
        /// </summary>
        public void Start(PostCommit commit)
        {
            // 开始发布
            Utility.WriteLogTxt("开始发布", commit.Revision);

            string errorMessage = string.Empty;
            try
            {
                // Status 2 is written before any work, so the row shows the run as started even if
                // a later step throws before writing its own status.
                db.EditPostCommit(new PostCommit { Id = commit.Id, Status =2 });
                // The configuration is read from a static on MssqlAccess, not looked up from the
                // commit; commit.RepositoryPath appears only in the error text.
                ProjectConfig config = MssqlAccess.Config;
                if (config == null)
                {
                    PostCommit lastCommit = new PostCommit
                    {
                        Id = commit.Id,
                        Status = 3,
                        ErrorMessage = $"不存在配置文件（{commit.RepositoryPath}）"
                    };
                    db.EditPostCommit(lastCommit);
                    Utility.WriteLogTxt(lastCommit.ErrorMessage, commit.Revision, 0);
                    return;
                }

                #region 获取文件
                List<string> fileList;
                // CommitType 1 fetches the revision named in the SVN log; any other value replays
                // the file list already stored in the database for this commit id.
                if (commit.CommitType == 1)
                    fileList = GetFileByRevision(config.RepositoryUrl, commit, config.LocalPath, ref errorMessage);
                else 
                 fileList = GetFileByData(commit, config.LocalPath, ref errorMessage); 
                // This snapshot is taken after the fetch because GetFileByRevision overwrites
                // commit's Author, LogMessage, PostTime and FileCount from the SVN log; on the
                // stored-list path they are the values passed in.
                PostCommit postCommit = new PostCommit
                {
                    Id = commit.Id,
                    Author = commit.Author,
                    LogMessage = commit.LogMessage,
                    PostTime = commit.PostTime,
                    FileCount = commit.FileCount
                };

                // GetFileByRevision sets Status 5 and writes the skip record itself when the log
                // message starts with neither "ok" nor "all". Returning here keeps that record
                // from being overwritten with a failure.
                if (commit.Status == 5)
                    return;

                // A null list covers a missing log entry, a failed update, a caught exception and,
                // on the stored-list path, an empty result. errorMessage is filled only when an
                // exception was caught.
                if (fileList == null)
                {
                    postCommit.Status = 3;
                    postCommit.ErrorMessage = $"获取文件出错0：{errorMessage}";
                    db.EditPostCommit(postCommit);
                    return;
                }
                // Persists the author, message, time and file count gathered during the fetch.
                db.EditPostCommit(postCommit);
                #endregion

                #region 编译
                List<string> compileList = Compile(commit,fileList, ref errorMessage);
                if (compileList == null)
                {
                    // Long build errors are shortened: text over 960 characters keeps its first
                    // 950. For example, 1200 characters becomes 950, while exactly 960 is stored
                    // whole.
                    postCommit = new PostCommit { Id = commit.Id, Status = 3, ErrorMessage = "编译出错：" + (errorMessage.Length > 960 ? errorMessage.Substring(0, 950) : errorMessage) };
                    db.EditPostCommit(postCommit);
                    return;
                }
                #endregion

                #region 发布到根目录
                // Cleared because the release stages signal failure only by a non-empty
                // errorMessage, and leftover text from the build would read as a release error.
                errorMessage = string.Empty;

                List<string> releaseList;// 需要发布的子目录的项目
                // An "ok" prefix, in any case, releases only what the changed files touch.
                // Anything else copies whole output directories; on the revision path that means
                // an "all" message, since other prefixes were skipped during the fetch.
                if (commit.LogMessage.StartsWith("ok", StringComparison.CurrentCultureIgnoreCase))
                    releaseList = ReleaseToRoot(commit, fileList, compileList, ref errorMessage);
                else
                    releaseList = ReleaseAllToRoot(compileList, ref errorMessage);

                // Failure is judged by errorMessage alone; the partial releaseList is dropped
                // here.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    postCommit = new PostCommit { Id = commit.Id, Status = 3, ErrorMessage = "发布到根目录出错：" + errorMessage };
                    db.EditPostCommit(postCommit);
                    // 发布到根目录失败
                    Utility.WriteLogTxt("发布到根目录出错：" + errorMessage, commit.Revision, 0);

                    RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 3, Message = "发布到根目录出错：" + errorMessage });
                    return;
                }
                #endregion

                #region 发布本地环境
                // ReleaseToLocal leaves the combined errors of all releases in errorMessage, and
                // that text is what this check uses to decide the outcome.
                if (!ReleaseToLocal(commit, releaseList, ref errorMessage) || !string.IsNullOrEmpty(errorMessage))
                {
                    postCommit = new PostCommit { Id = commit.Id, Status = 3, ErrorMessage = "发布到本地环境出错：" + errorMessage };
                    db.EditPostCommit(postCommit);
                    // 发布到本地环境失败
                    Utility.WriteLogTxt("发布到本地环境出错：" + errorMessage, commit.Revision, 0);

                    RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 3, Message = "发布到本地环境出错：" + errorMessage });
                    return;
                }
                // The third WriteLogTxt argument is 1 here for success, 0 on error paths and
                // omitted for progress lines.
                Utility.WriteLogTxt("发布成功", commit.Revision, 1);
                #endregion
            }
            catch(Exception ex)
            {
                // An exception thrown here is logged with revision 0, so it is not tied to the
                // commit's own log, and recorded as a failure where the database still answers.
                Utility.WriteLogTxt(ex.Message + ex.StackTrace, 0, 0);
                // The inner try keeps a database failure while recording the error from throwing
                // out of Start; the finally block still sends its message.
                try
                {
                    db.EditPostCommit(new PostCommit { Id = commit.Id, Status = 3, ErrorMessage = ex.Message });
                }
                catch (Exception) { }
            }
            finally
            {
                // Status 4 with an empty message marks the end of this run for the author.
                RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 4, Message = "" });
            }
        }

        /// <summary>
        /// Reads the SVN log entry for exactly commit.Revision and copies its metadata into commit.
        /// It skips messages without a release prefix and discards local edits to the changed
        /// files. It then updates all changed paths to that revision in one call and records them
        /// in the database. It returns the local paths, or null on a skip or any failure.
        /// </summary>
        public List<string> GetFileByRevision(string url, PostCommit commit, string local, ref string errorMessage)
        {
            Utility.WriteLogTxt("根据版本号获取文件", commit.Revision);
            // Each call uses a fresh client with the credential and certificate handlers attached
            // by GetSvnClient.
            using (SvnClient svnClient = GetSvnClient())
            {
                try
                {
                    // 获取版本信息
                    SvnLogArgs logArgs = new SvnLogArgs { Start = commit.Revision, End = commit.Revision };
                   
                    Collection<SvnLogEventArgs> list ;
                    // With Start equal to End the log holds at most that one revision, so list[0]
                    // is the commit being released.
                    bool gotLog = svnClient.GetLog(new Uri(url), logArgs, out list) ;
                    if (!gotLog || list.Count <= 0)
                    {
                        Utility.WriteLogTxt("获取日志出错", commit.Revision, 0);
                        return null;
                    }
                    // Eight hours are added to the log time before it is stored; for example,
                    // 02:00 in the log becomes 10:00.
                    PostCommit postCommit = new PostCommit
                    {
                        Id = commit.Id,
                        Author = list[0].Author,
                        LogMessage = list[0].LogMessage,
                        PostTime = list[0].Time.AddHours(8),
                        FileCount = list[0].ChangedPaths.Count
                    };

                    // 更新提交记录
                    commit.Author = postCommit.Author;
                    commit.LogMessage = postCommit.LogMessage;
                    commit.PostTime = postCommit.PostTime;
                    commit.FileCount = postCommit.FileCount;

                    // FileCount counts every changed path, including the config files filtered out
                    // below, so it can exceed the number of files actually fetched.
                    Utility.WriteLogTxt("需获取文件数量：" + commit.FileCount.ToString(), commit.Revision);

                    // Only messages starting with "ok" or "all", ignoring case, are released.
                    // Other revisions get status 5 on both the row and commit, which makes Start
                    // return quietly.
                    if (!list[0].LogMessage.StartsWith("ok", StringComparison.CurrentCultureIgnoreCase) && !list[0].LogMessage.StartsWith("all", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // 不是发布项目

                        commit.Status = 5;
                       
                        postCommit.Status = 5;
                        postCommit.ErrorMessage = "文件不发布！";
                        db.EditPostCommit(postCommit);

                        // Line breaks are removed so a multi-line message fits on one line.
                        RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 5, Message = "文件不发布：" + postCommit.LogMessage.Replace("\r\n","") });
                        return null;
                    }
                    // Replace is case-sensitive and removes every occurrence, not just the prefix.
                    // For example, "ok fix book" becomes " fix bo", and "OK fix" keeps its "OK".
                    RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 2, Message = "开始发布：" + postCommit.LogMessage.Replace("ok", "").Replace("all","").Replace("\r\n","") });

                    List<string> updatefileList = new List<string>();
                    // 获取文件
                    foreach (var file in list[0].ChangedPaths)
                    {
                        // Paths containing any of these three names, by case-insensitive
                        // substring, are neither fetched nor deployed. A path like
                        // "web.config.bak" is skipped too.
                        if (file.Path.ToLower().Contains("clientserverconfig.xml") || file.Path.ToLower().Contains("web.config") || file.Path.ToLower().Contains("dms.json"))
                            continue;
                        // Maps the repository path under local by turning slashes into
                        // backslashes. For example, local "D:\wc" with "/trunk/A/B.cs" gives
                        // "D:\wc\trunk\A\B.cs".
                        string path = local + file.Path.Replace("/", "\\");
                        Utility.WriteLogTxt("文件：" + path, commit.Revision);
                        if (File.Exists(path))
                        {
                            SvnStatusArgs args = new SvnStatusArgs { };
                            Collection<SvnStatusEventArgs> statuses;
                            if (svnClient.GetStatus(path, args, out statuses) && statuses.Count > 0)
                            {
                                // A locally modified file is deleted so the update restores the
                                // repository version rather than merging into the edit. If
                                // deletion fails, the author is told but the path is still
                                // updated.
                                if (statuses[0].LocalNodeStatus == SvnStatus.Modified)
                                {
                                    Utility.WriteLogTxt("文件被修改，删除重新获取：" + path, commit.Revision);
                                    try
                                    {
                                        File.Delete(path);
                                    }
                                    catch (Exception ex)
                                    {
                                        Utility.WriteLogTxt("删除文件出错：" + path + "，" + ex.Message + ex.StackTrace, commit.Revision, 0);
                                        RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 3, Message = "删除文件出错：" + ex.Message });
                                    }
                                }
                            }
                        }
                        // Paths that don't exist locally yet, such as files added in this
                        // revision, are included too, so the update can bring them in.
                        updatefileList.Add(path);
                    }
                    SvnUpdateArgs updateArgs = new SvnUpdateArgs { Revision = commit.Revision };
                    SvnUpdateResult result;
                    // A single update moves every listed path to commit.Revision.
                    if (svnClient.Update(updatefileList, updateArgs, out result))
                    {
                        List<PostCommitFile> postCommitFiles = new List<PostCommitFile>();
                        foreach (string item in updatefileList)
                        {
                            PostCommitFile commitFile = new PostCommitFile
                            {
                                Id = commit.Id,
                                FilePath = item.Replace(local, string.Empty),
                                Revision = commit.Revision,
                                Time = commit.PostTime,
                            };
                             postCommitFiles.Add(commitFile);
                        }
                        // 记录实际更新的文件
                         db.AddPostCommitFile(postCommitFiles);
                        RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 2, Message = "获取文件成功，版本号（" + commit.Revision + "）：\r\n" + string.Join("\r\n", updatefileList) });
                        Utility.WriteLogTxt("获取文件成功：" + updatefileList.Count.ToString(), commit.Revision);
                        return updatefileList;
                    }
                    else
                    {
                        // When the update reports failure, only the log and the author are
                        // informed; errorMessage stays unchanged and null is returned below.
                        Utility.WriteLogTxt("获取文件出错1：" + string.Join("\r\n", updatefileList), commit.Revision, 0);
                        RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 3, Message = "获取文件出错，版本号（" + commit.Revision + "）：\r\n" + string.Join("\r\n", updatefileList) });
                    }
                }
                catch (Exception ex)
                {
                    Utility.WriteLogTxt("获取文件出错2：" + ex.Message + ex.StackTrace, commit.Revision, 0);
                    RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 3, Message = "获取文件出错，版本号（" + commit.Revision + "）：\r\n" + ex.Message });
                    errorMessage = ex.Message + ex.StackTrace;

                    // After an exception the working copy is cleaned up in the background with its
                    // own client, releasing locks an interrupted operation may leave. Start
                    // doesn't wait for it, and its errors are only logged.
                    Task.Run(() =>
                    {
                        try
                        {
                            using (SvnClient svnClientCleanUp = GetSvnClient())
                            {
                                svnClientCleanUp.CleanUp(local);
                            }
                        }
                        catch (Exception ex1)
                        {
                            Utility.WriteLogTxt("清理目录出错：" + ex1.Message, commit.Revision, 0);
                        }
                    });

                }
                return null;
            }
        }


        /// <summary>
        /// Replays the stored file list for commit.Id and updates each file separately to its own
        /// recorded revision. A file whose update fails is reported and left out, while an
        /// exception aborts the whole fetch.
        /// </summary>
        public List<string> GetFileByData(PostCommit commit, string local, ref string errorMessage)
        {
            List<string> updatefileList = new List<string>();
            List<PostCommitFile> postCommitFiles= db.GetPostCommitFileList(commit.Id);
            Utility.WriteLogTxt("需获取文件数量：" + postCommitFiles.Count.ToString(), commit.Revision);
            using (SvnClient svnClient = GetSvnClient())
            {
                try
                {
                    // 获取文件
                    foreach (var file in postCommitFiles)
                    {
                        if (file.FilePath.ToLower().Contains("clientserverconfig.xml") || file.FilePath.ToLower().Contains("web.config") || file.FilePath.ToLower().Contains("dms.json"))
                            continue;

                        string path = local + file.FilePath.Replace("/", "\\");
                        Utility.WriteLogTxt("文件：" + path, commit.Revision);
                        if (File.Exists(path))
                        {
                            SvnStatusArgs args = new SvnStatusArgs { };
                            Collection<SvnStatusEventArgs> statuses;
                            if (svnClient.GetStatus(path, args, out statuses) && statuses.Count > 0)
                            {
                                if (statuses[0].LocalNodeStatus == SvnStatus.Modified)
                                {
                                    Utility.WriteLogTxt("文件被修改，删除重新获取：" + path, commit.Revision);
                                    try
                                    {
                                        File.Delete(path);
                                    }
                                    catch (Exception ex)
                                    {
                                        Utility.WriteLogTxt("删除文件出错：" + ex.Message + ex.StackTrace, commit.Revision, 0);
                                        RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 3, Message = "删除文件出错：" + ex.Message });
                                    }
                                }
                            }
                        }
                        // Each file uses its own stored revision, so one replay can combine files
                        // from different revisions.
                        SvnUpdateArgs updateArgs = new SvnUpdateArgs { Revision = file.Revision };
                        SvnUpdateResult result;
                        if (svnClient.Update(path, updateArgs, out result))
                        {
                            RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 2, Message = "获取文件成功，版本号（" + file.Revision + "）：" + path });
                            updatefileList.Add(path);
                        }
                        else
                        {
                            Utility.WriteLogTxt("获取文件出错3：" + path, commit.Revision, 0);
                            RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 3, Message = "获取文件出错，版本号（" + file.Revision + "）：" + path });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utility.WriteLogTxt("获取文件出错4：" + ex.Message + ex.StackTrace, commit.Revision, 0);
                    RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 3, Message = "获取文件出错，版本号（" + commit.Revision + "）：\r\n" + ex.Message });
                    errorMessage = ex.Message + ex.StackTrace;
                    Task.Run(() =>
                    {
                        try
                        {
                            using (SvnClient svnClientCleanUp = GetSvnClient())
                            {
                                svnClientCleanUp.CleanUp(local);
                            }
                        }
                        catch (Exception ex1)
                        {
                            Utility.WriteLogTxt("清理目录出错：" + ex1.Message, commit.Revision, 0);
                        }
                    });
                    // A fetch cut short is a failure, not the files updated so far.
                    return null;
                }
                Utility.WriteLogTxt("获取文件成功", commit.Revision);
                // An empty result becomes null, so Start treats a fetch that updated nothing as a
                // failure.
                return updatefileList.Count > 0 ? updatefileList : null;
            }
        }

        /// <summary>
        /// Maps each fetched .cs, .cshtml or .csproj path to its owning project and builds each
        /// project once, in first-seen order. It returns null at the first failed build and the
        /// project list otherwise. Other file types never trigger a build, so a commit of only
        /// static files yields an empty list and the pipeline continues.
        /// </summary>
        public List<string> Compile(PostCommit commit, List<string> fileList, ref string errorMessage)
        {
            List<string> compileList = new List<string>();
            foreach (var item in fileList.Where(a => a.EndsWith(".cs", StringComparison.CurrentCultureIgnoreCase) || a.EndsWith(".cshtml", StringComparison.CurrentCultureIgnoreCase) || a.EndsWith(".csproj", StringComparison.CurrentCultureIgnoreCase)))
            {
                // For example, with keys "D:\wc\Web\Web.csproj" and "D:\wc\Web\Api\Api.csproj",
                // the file "D:\wc\Web\Api\C.cs" matches both directories, and the longer Api key
                // is chosen.
                string config = CsprojHandler.ProjectDictionary.Keys.Where(a => item.StartsWith(Path.GetDirectoryName(a), StringComparison.CurrentCultureIgnoreCase)).OrderByDescending(a => a.Length).FirstOrDefault();
                // 1、文件在项目目录下，匹配项目的路径长，确定项目(避免文件是子目录下的项目，找父级项目)
                // 2、判断项目是否存在编译列表中
                if (!string.IsNullOrEmpty(config) && compileList.Count(a => string.Compare(a, config, true) == 0) == 0)
                {
                    compileList.Add(config);
                }
            }
            bool compiled = false;
            foreach (var item in compileList)
            {
                Utility.WriteLogTxt("编译文件：" + item, commit.Revision);
                CsprojHandler csprojHandler = new CsprojHandler();
                csprojHandler.Load(item);
                // The first argument of Utility.Compile is false for "ok" messages and true for
                // any other message.
                if (commit.LogMessage.StartsWith("ok", StringComparison.CurrentCultureIgnoreCase))
                    compiled = Utility.Compile(false, item, ref errorMessage);
                else
                    compiled = Utility.Compile(true, item, ref errorMessage);
                if (!compiled)
                {
                    Utility.WriteLogTxt("编译出错（" + item + "）：" + errorMessage, commit.Revision, 0);
                    RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 3, Message = "编译出错（" + item + "）：" + errorMessage });
                    return null;
                }
                else
                {
                    RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 2, Message = "编译成功：" + item });
                    Utility.WriteLogTxt("编译成功", commit.Revision);
                }

            }
            // Later stages look up these same .csproj paths in CsprojHandler.ProjectDictionary.
            return compileList;
        }
        #endregion

        #region 发布文件
        /// <summary>
        /// Stages files in three passes: built assemblies of compiled projects, changed static
        /// files, then changed DLLs. Copies go through CopyFile or FileHandler into the release
        /// root directory, and CopyFile also writes the full release directory. It returns the
        /// names of touched releases without duplicates, and an exception stops all passes and
        /// replaces errorMessage.
        /// </summary>
        public List<string> ReleaseToRoot(PostCommit commit, List<string> fileList, List<string> compileList, ref string errorMessage)
        {
            List<string> releaseList = new List<string>();
            try
            {
                foreach (string item in compileList)
                {
                    Utility.WriteLogTxt("开始发布编译文件：" + item, commit.Revision);
                    ProjectCsproj config;
                    // 发布编译项目
                    if (! CsprojHandler.ProjectDictionary.TryGetValue(item, out config))
                    {
                        Utility.WriteLogTxt("未找到发布项目1：" +item ,commit.Revision);
                        continue;
                    }
                    // Builds the assembly path from OutputPath and AssemblyName, adding ".dll"
                    // unless the name already ends in it. For example, "Core" gives
                    // "...\Core.dll", and "Core.dll" is kept as is.
                    string path = config.OutputPath + "\\" + config.AssemblyName + (config.AssemblyName.EndsWith(".dll", StringComparison.CurrentCultureIgnoreCase) ? string.Empty : ".dll");
                    // 项目有子目录，需要发布
                    if (!string.IsNullOrEmpty(config.ReleaseName))
                    {
                        if (!File.Exists(path))
                        {
                            Utility.WriteLogTxt("未找到文件1：" + path ,commit.Revision);

                            // The .exe fallback only changes the path when AssemblyName lacks a
                            // ".dll" suffix; with the suffix the same .dll path is tried again.
                            path = config.OutputPath + "\\" + config.AssemblyName + (config.AssemblyName.EndsWith(".dll", StringComparison.CurrentCultureIgnoreCase) ? string.Empty : ".exe");
                            if (!File.Exists(path))
                            {
                                Utility.WriteLogTxt("未找到文件2：" + path, commit.Revision);
                            }
                        }
                        else
                        {
                            Utility.WriteLogTxt(config.ReleaseName + "，发布文件：" + path, commit.Revision);
                        }
                        CopyFile(string.Empty, path, config.ReleaseName, ref errorMessage);

                        if (config.NetCore)
                        {
                            // .NET Core projects also ship <AssemblyName>.Views.dll with their
                            // compiled views, which is why .cshtml files of such projects are
                            // skipped in the static pass.
                            string controllerPath = config.OutputPath + "\\" + config.AssemblyName + ".Views.dll";

                            if (!File.Exists(controllerPath))
                            {
                                Utility.WriteLogTxt("未找到文件3：" + controllerPath, commit.Revision);
                            
                            }
                            else
                            {
                                Utility.WriteLogTxt(config.ReleaseName + "，发布文件：" + controllerPath, commit.Revision);
                                CopyFile(string.Empty, controllerPath, config.ReleaseName, ref errorMessage);
                            }


                            Utility.WriteLogTxt("发布xml文件：" + config.ReleaseName, commit.Revision);
                            // Swagger用到xml文件
                            CopyXml(config.OutputPath, config.ReleaseName, ref errorMessage);
                        }

                        // Only projects with their own ReleaseName are added directly; library
                        // projects reach a release through the branch below.
                        AddList(releaseList, config.ReleaseName);

                    }
                    else
                    {
                        // 未直接引用，需要多个判断是否发布
                        // 1.是否引用这个项目
                        // 2.是否引用项目的引用项目（属于API需求）
                        foreach (var release in CsprojHandler.ProjectDictionary.Values.Where(a => !string.IsNullOrEmpty(a.ReleaseName)))
                        {
                            // A project without its own release is copied into every release that
                            // references it directly or through one of that release's direct
                            // project references. References nested deeper than that are not
                            // followed.
                            if (release.ProjectReference.Count(a =>string.Compare(a, item, true) == 0) > 0)
                            {
                                Utility.WriteLogTxt(release.ReleaseName + "，发布文件：" + path, commit.Revision);
                                CopyFile(string.Empty, path, release.ReleaseName, ref errorMessage);
                                AddList(releaseList, release.ReleaseName);
                            }
                            else
                            {
                                foreach (var reference in release.ProjectReference)
                                {
                                    if (CsprojHandler.ProjectDictionary.TryGetValue(reference, out config))
                                    {
                                        if(config.ProjectReference.Count(a=>string.Compare(a,item,true)==0) > 0)
                                        {
                                            Utility.WriteLogTxt(release.ReleaseName + "，发布文件：" + path, commit.Revision);
                                            CopyFile(string.Empty, path, release.ReleaseName, ref errorMessage);
                                            AddList(releaseList, release.ReleaseName);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
              
                // 静态文件
                foreach (var item in fileList.FindAll(a => !a.EndsWith(".cs", StringComparison.CurrentCultureIgnoreCase) && !a.EndsWith(".dll", StringComparison.CurrentCultureIgnoreCase) &&  !a.EndsWith(".csproj", StringComparison.CurrentCultureIgnoreCase)))
                {
                    // Static files are every fetched file not ending in .cs, .dll or .csproj, so
                    // .cshtml, .aspx, scripts and content all pass through here.
                    Utility.WriteLogTxt("开始发布静态文件：" + item, commit.Revision);
                    // As in Compile, the project whose directory prefixes the file with the longest
                    // path, so a nested project wins over its parent.
                    string cspro = CsprojHandler.ProjectDictionary.Keys.Where(a => item.StartsWith(Path.GetDirectoryName(a), StringComparison.CurrentCultureIgnoreCase)).OrderByDescending(a => a.Length).FirstOrDefault();
                    if (!string.IsNullOrEmpty(cspro))
                    {
                        ProjectCsproj project;
                        if (!CsprojHandler.ProjectDictionary.TryGetValue(cspro, out project))
                        {
                            Utility.WriteLogTxt("未找到发布项目2：" + item, commit.Revision);
                        }
                        else
                        {
                            if (project.NetCore && item.EndsWith(".cshtml",StringComparison.CurrentCultureIgnoreCase))
                            {
                                continue;// .NETCore的cshtml文件是编译到Views.dll中，直接接替换DLL   
                            }
                            string name = project.ReleaseName;
                            if (!string.IsNullOrEmpty(name))
                            {
                                Utility.WriteLogTxt(name + "，发布文件：" + item, commit.Revision);
                                // The target is the release root plus the file's path relative to
                                // its project directory. For example, project
                                // "D:\wc\Web\Web.csproj" and file "D:\wc\Web\Views\a.cshtml" give
                                // root + "Views\a.cshtml".
                                string newpath = FileHandler.GetReleaseRootDir(name) + item.Replace(Path.GetDirectoryName(cspro) + "\\", string.Empty);
                                if (item.EndsWith(".aspx", StringComparison.CurrentCultureIgnoreCase) || item.EndsWith(".ascx", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // 处理Asp.net的Codebehind
                                    string Pattern = "<%@ (Page|Control) Language=\"C#\" AutoEventWireup=\"true\" CodeFile=\"[A-Za-z0-9_\\.]+.cs\" Inherits=\"([A-Za-z0-9_\\.]+)\" %>";
                                    // The {0} and {1} placeholders line up with the pattern's two
                                    // groups. The result drops CodeFile and qualifies Inherits
                                    // with the assembly name minus ".dll", so
                                    // "Inherits=\"Site.A\"" with assembly "Site.Web" becomes
                                    // "Inherits=\"Site.A, Site.Web\"".
                                    string newValue = "<%@ {0} Language=\"C#\" AutoEventWireup=\"true\" Inherits=\"{1}, " + project.AssemblyName.Replace(".dll","") + "\" %>";
                                    FileHandler.ReplaceWriteFile(item, newpath, Pattern, newValue, ref errorMessage);
                                }
                                else
                                {
                                    FileHandler.CopyFileExt(item, newpath, ref errorMessage);
                                }
                                AddList(releaseList, name);
                            }
                        }
                    }
                    else
                    {
                        Utility.WriteLogTxt("未找到发布项目3：" + item, commit.Revision);
                    }
                }
              
                // dll文件
                foreach (var item in fileList.FindAll(a => a.EndsWith(".dll", StringComparison.CurrentCultureIgnoreCase)))
                {
                    // A changed DLL reaches every release whose own ReferenceDll list contains its
                    // path, or whose direct project references list it. The comparison covers the
                    // whole path, ignoring case.
                    Utility.WriteLogTxt("开始发布DLL文件：" + item, commit.Revision);
                    // 获取父级目录的dll项目
                    foreach (var config in CsprojHandler.ProjectDictionary.Values.Where(a=>!string.IsNullOrEmpty(a.ReleaseName)))
                    {
                        //  配置项目的项目引用包含dll
                        if (config.ReferenceDll.Count(a => string.Compare(a, item, true) == 0) > 0)
                        {
                            Utility.WriteLogTxt(config.ReleaseName + "，发布文件：" + item, commit.Revision);
                            CopyFile(string.Empty, item, config.ReleaseName, ref errorMessage);
                            AddList(releaseList, config.ReleaseName);
                            // After a direct match the reference scan for this release is skipped.
                            continue;
                        }
                        else
                        {
                            // 配置项目的引用项目包含dll，接口调用场景
                            foreach (var reference in config.ProjectReference)
                            {
                                ProjectCsproj project;
                                if (CsprojHandler.ProjectDictionary.TryGetValue(reference,out project))
                                {
                                    if(project.ReferenceDll.Count(a =>string.Compare(a, item,true)==0) > 0)
                                    {
                                        Utility.WriteLogTxt(config.ReleaseName + "，发布文件：" + item, commit.Revision);
                                        CopyFile(string.Empty, item, config.ReleaseName, ref errorMessage);
                                        AddList(releaseList, config.ReleaseName);
                                    }

                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message + ex.StackTrace;
            }
            return releaseList;
        }

        /// <summary>
        /// Copies every top-level .xml file in the output directory into the release; CopyFile
        /// drops them again for release type 1.
        /// </summary>
        private void  CopyXml(string path, string name, ref string errorMessage)
        {
            string[] files = Directory.GetFiles(path, "*.xml", SearchOption.TopDirectoryOnly);
            foreach (var item in files)
            {
                CopyFile(string.Empty, item, name, ref errorMessage);
            }
        }


        // 全量发布
        public List<string> ReleaseAllToRoot(List<string> compileList, ref string errorMessage)
        {
            // Handles full releases: for each compiled project that has a release, the whole
            // output directory is the source. An empty release directory is filled by copying
            // everything into the full and root directories. Otherwise each file is copied through
            // CopyFile when it is missing there or its LastWriteTime differs.
            List<string> releaseList = new List<string>();
            try
            {
                foreach (var item in compileList)
                {
                    ProjectCsproj config;
                    // 发布编译项目
                    if (CsprojHandler.ProjectDictionary.TryGetValue(item, out config) && !string.IsNullOrEmpty(config.ReleaseName))
                    {
                            string configOutputPath = string.Empty;
                            if (config.NetCore)
                            {
                                // .NET Core output is read from the linux-x64 publish folder. For
                                // example, OutputPath "bin\Release\" becomes
                                // "bin\Release\linux-x64\publish", since Trim strips backslashes
                                // at both ends first.
                                configOutputPath = config.OutputPath.Trim('\\') + "\\linux-x64\\publish";
                            }
                            else
                            {
                                configOutputPath = config.OutputPath.Trim('\\');
                            }
                            if (Directory.Exists(configOutputPath))
                            {
                                DirectoryInfo direct = new DirectoryInfo(configOutputPath);
                                FileInfo[] files = direct.GetFiles("*", SearchOption.AllDirectories);
                                if (files != null && files.Length > 0)
                                {
                                    string configReleasePath = FileHandler.GetReleaseFullDir(config.ReleaseName);
                                    DirectoryInfo directInfo = new DirectoryInfo(configReleasePath);
                                    FileInfo[] releaseFiles = directInfo.GetFiles("*", SearchOption.AllDirectories);
                                    //配置目录文件不存在，直接复制
                                    if (releaseFiles == null || releaseFiles.Length == 0)
                                    {
                                        FileHandler.CopyDirExt(configOutputPath, configReleasePath, ref errorMessage);
                                        string root = FileHandler.GetReleaseRootDir(config.ReleaseName);
                                        FileHandler.CopyDirExt(configOutputPath, root, ref errorMessage);
                                    }
                                    else // 独立判断文件，不存在或者修改时间不同，复制
                                    {
                                        foreach (var file in files)
                                        {
                                            // Maps a source file to its counterpart in the full
                                            // release directory. For example,
                                            // "...\publish\x\a.dll" becomes configReleasePath +
                                            // "\x\a.dll"; a file with the same path and write time
                                            // is left alone.
                                            string newFilepath = file.FullName.Replace(configOutputPath, configReleasePath);
                                            FileInfo newFile = releaseFiles.FirstOrDefault(a => a.FullName == newFilepath);
                                            if (newFile == null || file.LastWriteTime != newFile.LastWriteTime)
                                            {
                                                // Passing configOutputPath as the base makes
                                                // CopyFile keep the subdirectory, so "x\a.dll" lands
                                                // under x in both targets.
                                                CopyFile(configOutputPath, file.FullName, config.ReleaseName, ref errorMessage);
                                            }
                                        }
                                    }
                                    AddList(releaseList, config.ReleaseName);
                                }
                            }
                        }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message + ex.StackTrace;
            }
            return releaseList;
        }


        /// <summary>
        /// Copies one file into both the root and the full directory of a named release. The target
        /// name is relative to path when source is longer than path, otherwise just the file name.
        /// For example, path "D:\out" and source "D:\out\x\y.dll" give "x\y.dll". Releases of type
        /// 1 put files under bin\ and skip .xml and .config files.
        /// </summary>
        private void CopyFile(string path, string source, string name, ref string errorMessage)
        {
            ProjectRelease release = MssqlAccess.ReleaseList.Find(a => string.Compare(a.ReleaseName, name, true) ==0);
            string file = string.Empty;
            //文件在项目目录下（项目目录以外的不复制）
            if (string.IsNullOrEmpty(path) || source.Length <= path.Length)
            {
                //  从项目目录以外的方法复制
                file = Path.GetFileName(source);
            }
            else
            {
                // 获取相对目录
                file = source.Substring(path.Length).Trim('\\');
            }
            string rootFile = string.Empty;
            string releaseFile = string.Empty;

            if (release.ReleaseType == 1)
            {
                // 普通发布，复制dll、exe文件到/bin目录
                if(file.EndsWith(".xml", StringComparison.CurrentCultureIgnoreCase) || file.EndsWith(".config", StringComparison.CurrentCultureIgnoreCase))
                {
                    return;
                }
                rootFile = FileHandler.GetReleaseRootDir(name) + @"bin\" + file;
                releaseFile = FileHandler.GetReleaseFullDir(name) + @"bin\" + file;
            }
            else
            {
                rootFile = FileHandler.GetReleaseRootDir(name) + file;
                releaseFile = FileHandler.GetReleaseFullDir(name) + file;
            }

            FileHandler.CopyFileExt(source, rootFile, ref errorMessage);
            FileHandler.CopyFileExt(source, releaseFile, ref errorMessage);
        }

        /// <summary>
        /// Adds name only when no entry equals it ignoring case; the first spelling seen is kept.
        /// </summary>
        private void AddList(List<string> list, string name)
        {
            if (list.Where(a => string.Compare(a, name,true)==0).Count() == 0)
            {
                list.Add(name);
            }
        }
        #endregion

        /// <summary>
        /// Deploys each touched release according to its type. Failure is signaled only through
        /// errorMessage, which gathers the errors of every release; the return value is always true.
        /// </summary>
        public bool ReleaseToLocal(PostCommit commit, List<string> releaseList, ref string errorMessage)
        {
            // Holds the errors of all releases, since errorMessage is reset for each one.
            string errors = string.Empty;
            try
            {
                foreach (var item in releaseList)
                {
                    // Reset for every release; the errors of earlier releases are kept in errors.
                    errorMessage = string.Empty;
                    ProjectRelease release = MssqlAccess.ReleaseList.Find(a => string.Compare(a.ReleaseName, item,true) == 0);
                    //发布服务
                    if (release.ReleaseType == 4)
                    {
                        ServiceManager.SetServiceState(AppConfig.serviceHost, AppConfig.serviceUserName, AppConfig.servicePassword, item, WebServiceStates.Stop,ref errorMessage);
                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            Utility.WriteLogTxt("发布出错（" + item + "）：" + errorMessage, commit.Revision, 0);
                            RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 3, Message = "发布出错（" + item + "）：" + errorMessage });
                        }

                        Thread.Sleep(1000);

                        // 检查端口
                        if (release.ServicePort > 0)
                        {
                            // At most ten probes with five-second sleeps, so about 50 seconds plus
                            // connect time. The loop ends at the first probe that can't connect.
                            for (int i = 0; i < 10; i++)
                            {
                               // 断开了就退出
                                if (!TelnetPort(release.ServicePort))
                                    break;
                                // 间隔5秒，检查1分钟
                                Thread.Sleep(5000);
                            }
                        }
                       
                        // 间隔1秒，等待文件释放
                        Thread.Sleep(1000);
                        // 复制更新文件
                        string root = FileHandler.GetReleaseRootDir(item);
                        foreach (var file in Directory.GetFiles(root, "*.*", SearchOption.TopDirectoryOnly))
                        {
                            // Root-level staged files go straight into LocalTest under their own
                            // names.
                            string target = release.LocalTest + "\\" + file.Replace(root, string.Empty);
                            FileHandler.CopyFileExt(file, target, ref errorMessage);
                        }
                        foreach (var dic in Directory.GetDirectories(root))
                        {
                            // bin目录
                            if (dic.EndsWith("\\bin", StringComparison.CurrentCultureIgnoreCase))
                            {
                                FileHandler.CopyDirExt(dic, release.LocalTest, ref errorMessage);
                            }
                            else
                            {
                                string target = release.LocalTest + "\\" + dic.Replace(root, string.Empty);
                                FileHandler.CopyDirExt(dic, target, ref errorMessage);
                            }
                        }
                        // 间隔1秒，等待文件完全复制
                        Thread.Sleep(1000);
                        // Errors from starting the service land in errorMessage and are added to
                        // errors below.
                        ServiceManager.SetServiceState(AppConfig.serviceHost, AppConfig.serviceUserName, AppConfig.servicePassword, item, WebServiceStates.Start, ref errorMessage);
                    }
                    else if (release.ReleaseType == 3) // 核心
                    {
                        // The zip stream is closed after the upload, also when it throws.
                        using (Stream stream = ZipHelper.ZipDirectory(FileHandler.GetReleaseRootDir(item)))
                        {
                            if(!sftp.IsConnected)
                                sftp.Connect();
                            sftp.UploadFile(stream, release.LocalTest + "/" + release.ReleaseName+".zip");
                            stream.Flush();
                            stream.Close();
                        }
                        if(!ssh.IsConnected)
                            ssh.Connect();
                        // Both arguments pass through QuoteShellArgument, so spaces or quotes in
                        // them can't split or end the shell arguments.
                        ssh.RunCommand("/bin/sh /app/Public/release.sh " + QuoteShellArgument(release.ReleaseName) + " " + QuoteShellArgument(release.StartRunDLL));
                    }
                    else// 普通文件夹程序
                    {
                        // Any other release type is a plain folder copy of the staged root into
                        // LocalTest.
                        FileHandler.CopyDirExt(FileHandler.GetReleaseRootDir(item), release.LocalTest, ref errorMessage);
                    }
                    RabbitMQClient.Send(commit.Author, new Result { Time = DateTime.Now, StatusCode = 4, Message = "发布完成：" + item });
                    // Appends this release's errors before errorMessage is reset for the next
                    // release.
                    errors += errorMessage;
                }
                errorMessage = errors;

                // Status 4 is written even when errors is non-empty; Start then sees the non-empty
                // errorMessage and overwrites it with status 3.
                PostCommit postCommit = new PostCommit { Id = commit.Id, Status = 4, ErrorMessage = "发布成功！" };
                db.EditPostCommit(postCommit);
            }
            catch (Exception ex)
            {

                // An exception replaces errorMessage, so errors gathered from earlier releases are
                // not part of the result, and status 4 is not written.
                errorMessage = ex.Message + ex.StackTrace;
            }
            return true;
        }

        /// <summary>
        /// Wraps the value in single quotes and turns each embedded quote into '\''. For example,
        /// a'b becomes 'a'\''b', and null becomes ''.
        /// </summary>
        private static string QuoteShellArgument(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        #region 发送邮件
        /// <summary>
        /// Builds an HTML notice of a finished release and sends it through EmailUtil to an address
        /// formed from the SVN user name. The author's real name comes from MssqlAccess.UserList
        /// when found, else the SVN name. Empty or null file and release lists are left out.
        /// </summary>
        public void SendEmail(PostCommit commit,List<string> fileList, List<string> releaseList, string errorMessage)
        {
            string author = commit.Author;
            UserInfo userInfo = MssqlAccess.UserList.Find(a => a.SVNName == commit.Author);
            if (userInfo != null)
            {
                author = userInfo.RealName;
            }
            string[] toemail = new string[] { commit.Author + "@bradavio.net" };
            string Subject = $"{author}-提交测试，已发布";

            string bodyMessage = $"版本号：{commit.Revision}<br />开发人员：{author}<br />";
            if (fileList != null && fileList.Count > 0)
            {
                bodyMessage += $"文件列表：{string.Join("<br /><span style =\"margin-right: 70px;\"></span>", fileList.ToArray())}<br />";
            }
            // Only a lower-case "ok" followed by a line break is removed; remaining line breaks
            // become <br /> with an indenting span.
            bodyMessage += $"发布说明：{commit.LogMessage.Replace("ok\r\n", string.Empty).Replace("\r\n", "<br /><span style=\"margin-right: 70px;\"></span>")}<br />";
            if (releaseList != null && releaseList.Count > 0)
            {
                bodyMessage += $"发布站点：{string.Join("<br /><span style=\"margin-right: 70px;\"></span>", releaseList.ToArray())}<br />";
            }
            if (!string.IsNullOrEmpty(errorMessage))
            {
                bodyMessage += "错误提示：" + errorMessage;
            }

            EmailUtil emailUtil = new EmailUtil();
            emailUtil.SendEmail(Subject, bodyMessage, toemail);
        }
        #endregion

        #region 服务端口检查
        /// <summary>
        /// Returns true when a TCP connection to AppConfig.serviceHost on the given port succeeds.
        /// Any connect failure yields false, and the client is closed on every path.
        /// </summary>
        private bool TelnetPort(int port)
        {
            TcpClient clientSocket = new TcpClient();
            try
            {
                clientSocket.Connect(AppConfig.serviceHost, port);
                if (clientSocket.Connected)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                clientSocket.Close();
                clientSocket.Dispose();
            }
            return false;
        }
        #endregion

        #region SVN客户端

        /// <summary>
        /// Cached credentials are cleared so each client asks the handlers below for its
        /// credentials and certificate decisions.
        /// </summary>
        private SvnClient GetSvnClient()
        {
            SvnClient svnClient = new SvnClient();
            svnClient.Authentication.Clear(); // 确保客户端重新验证
            svnClient.Authentication.UserNamePasswordHandlers += Authentication_UserNamePasswordHandlers;
            svnClient.Authentication.SslServerTrustHandlers += Authentication_SslServerTrustHandlers;
            return svnClient;
        }
        /// <summary>
        /// Answers every credential prompt with a fixed user name and password.
        /// </summary>
        private void Authentication_UserNamePasswordHandlers(object sender, SvnUserNamePasswordEventArgs e)
        {
            e.UserName = "releaseUser";
            e.Password = "<svn-password>";
        }
        private void Authentication_SslServerTrustHandlers(object sender, SvnSslServerTrustEventArgs e)
        {
            // 由Windows证书存储验证SSL证书
            SvnAuthentication.SubversionWindowsSslServerTrustHandler(sender, e);
        }
        #endregion
    }
}
