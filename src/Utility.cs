/*
 * Builds .NET projects by launching external build tools and reading their console output, and
 * writes per-revision text logs. Compile looks the project up in CsprojHandler.ProjectDictionary
 * and hands it to CompileCore (dotnet build, plus a linux-x64 publish when isAll is set) or
 * CompileFramework (MSBuild, with a publish profile for .publishproj files). Both report failure
 * through the bool and put the tool output into errorMessage. CompileCore gathers output through
 * OnDataReceived into the static outMsg buffer, which it reads and clears after each build.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace SVNLib
{
    public class Utility
    {

        /// <summary>
        /// Receives dotnet output lines delivered asynchronously during CompileCore; lines are
        /// appended with no separator between them.
        /// </summary>
        private static StringBuilder outMsg = new StringBuilder();

        /// <summary>
        /// 编译项目
        /// </summary>
        /// <param name="isAll"></param>
        /// <param name="csproj"></param>
        /// <returns></returns>
        public static bool Compile(bool isAll, string csproj, ref string errorMessage)
        {
            bool isOK = false;
            // A csproj that is not a key in the dictionary returns false with errorMessage left
            // unchanged.
            if (!CsprojHandler.ProjectDictionary.TryGetValue(csproj, out var project))
            {
                return false;
            }

            if (project.NetCore)
            {
                isOK = CompileCore(isAll, csproj, ref errorMessage);
            }
            else
            {
                isOK = CompileFramework(isAll, csproj, ref errorMessage);
            }
            return isOK;
        }

        /// <summary>
        /// 编译中文需要处理 https://docs.microsoft.com/zh-cn/dotnet/standard/commandline/syntax
        /// </summary>
        /// <param name="isAll"></param>
        /// <param name="csproj"></param>
        /// <returns></returns>
        public static bool CompileFramework(bool isAll, string csproj, ref string errorMessage)
        {
            // Only the file name is passed because the working directory is set to the project's
            // folder further down.
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                Arguments = $"\"{Path.GetFileName(csproj)}\" /p:Configuration=Release /consoleloggerparameters:ErrorsOnly /nologo"
            };

            //发布工程
            if (csproj.EndsWith(".publishproj", StringComparison.CurrentCultureIgnoreCase))
            {
                //pubxml在App_Data\PublishProfiles文件夹里
                var pubfiles = GetPublishProfiles(csproj);
                // A .publishproj whose App_Data\PublishProfiles folder is missing or holds no
                // .pubxml fails before any build starts.
                if (pubfiles != null && pubfiles.Length > 0)
                {
                    // The first .pubxml returned is used; Directory.GetFiles does not promise an
                    // order, so with several profiles the choice is not fixed.
                    processStartInfo.Arguments = $"\"{Path.GetFileName(csproj)}\" /p:DeployOnBuild=true /p:PublishProfile=\"{pubfiles[0]}\" /p:VisualStudioVersion=15.0 /p:Configuration=Release /consoleloggerparameters:ErrorsOnly";
                }
                else
                {
                    errorMessage = "未找到发布文件（pubxml）";
                    return false;
                }
            }

            #region MSBuild
            // Candidate MSBuild locations are tried in order and the first that exists is kept; if
            // none exist, the last path is used without a check.
            string msbuild = @"C:\Program Files (x86)\Microsoft Visual Studio\2019\Community\MSBuild\Current\Bin\MSBuild.exe";
            if (!File.Exists(msbuild))
            {
                msbuild = @"C:\Program Files (x86)\Microsoft Visual Studio\2019\Enterprise\MSBuild\Current\Bin\MSBuild.exe";
            }
            if (!File.Exists(msbuild))
            {
                msbuild = @"C:\Program Files (x86)\Microsoft Visual Studio\2017\Community\MSBuild\15.0\Bin\MSBuild.exe";
            }
            if (!File.Exists(msbuild))
            {
                msbuild = @"D:\Program Files (x86)\Microsoft Visual Studio\2017\Community\MSBuild\15.0\Bin\MSBuild.exe";
            }
            if (!File.Exists(msbuild))
            {
                msbuild = @"C:\Program Files (x86)\Microsoft Visual Studio\2017\Enterprise\MSBuild\15.0\Bin\MSBuild.exe";
            }
            if (!File.Exists(msbuild))
            {
                msbuild = @"D:\Program Files (x86)\Microsoft Visual Studio\2017\Enterprise\MSBuild\15.0\Bin\MSBuild.exe";
            }
            if (!File.Exists(msbuild))
            {
                msbuild = @"C:\Program Files (x86)\MSBuild\14.0\Bin\MSBuild.exe";
            }
            if (!File.Exists(msbuild))
            {
                msbuild = @"D:\Program Files (x86)\MSBuild\14.0\Bin\MSBuild.exe";
            }
            if (!File.Exists(msbuild))
            {
                msbuild = @"C:\Windows\Microsoft.NET\Framework\v4.0.30319\MSBuild.exe";
            }
            #endregion
            processStartInfo.FileName = msbuild;
            processStartInfo.WorkingDirectory = Path.GetDirectoryName(csproj);
            processStartInfo.CreateNoWindow = true;

            var process = new Process
            {
                StartInfo = processStartInfo
            };

            if (!process.Start())
            {
                return false;
            }

            // ReadToEnd returns only once MSBuild closes its output, so this waits for the build
            // to finish; standard error is not redirected.
            string outLine = process.StandardOutput.ReadToEnd();

            process.Close();

            // Success is judged from the text, not the exit code: with ErrorsOnly logging, any
            // output containing lowercase "error" fails, and the whole output becomes
            // errorMessage.
            if (outLine.Contains("error"))
            {
                errorMessage = outLine;
                return false;
            }

            return true;
        }

        /// <summary>
        /// The .pubxml profiles in the project's App_Data\PublishProfiles folder, or null when the
        /// project has no such folder.
        /// </summary>
        internal static string[] GetPublishProfiles(string projectFile)
        {
            string dir = Path.GetDirectoryName(projectFile) + "\\App_Data\\PublishProfiles\\";
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.pubxml", SearchOption.TopDirectoryOnly) : null;
        }

        public static bool CompileCore(bool isAll, string csproj, ref string errorMessage)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                Arguments = $"/C dotnet build \"{csproj}\" --configuration Release --verbosity minimal --source {AppConfig.nugetPackages}"
            };

            // The build runs through cmd /C; AppConfig.nugetPackages is inserted unquoted as the
            // package source.
            processStartInfo.FileName = @"C:\Windows\system32\cmd.exe";
            processStartInfo.WorkingDirectory = Path.GetDirectoryName(csproj);
            processStartInfo.CreateNoWindow = true;
            var process = new Process
            {
                StartInfo = processStartInfo
            };

            if (!process.Start())
            {
                return false;
            }

            // The handler is attached before BeginOutputReadLine, which is what starts delivering
            // lines, so none are lost.
            process.OutputDataReceived += new DataReceivedEventHandler(OnDataReceived);
            process.BeginOutputReadLine();
            // Standard error is drained while the build runs, so a full pipe cannot block it.
            var err = process.StandardError.ReadToEndAsync();

            process.WaitForExit();
            // Example: a failure that exits with code 1 adds its standard error text to the buffer
            // before the check below.
            if (process.ExitCode != 0)
            {
                // Standard error is kept only on a nonzero exit code.
                outMsg.Append(err.Result);
            }
            var outLine = outMsg.ToString();
            outMsg.Clear();

            // The pass test looks for the zero-errors summary in the Chinese-language output of
            // dotnet, so it depends on the tool printing in that language.
            if (!outLine.Contains("0 个错误"))
            {
                process.Close();

                errorMessage = outLine;
                return false;
            }

            // isAll reruns the same Process with publish arguments; changing processStartInfo
            // takes effect because it is the object that Process holds.
            if (isAll)
            {
                //发布项目
                processStartInfo.Arguments = $"/C dotnet publish \"{csproj}\" --configuration Release --runtime linux-x64 --self-contained false --verbosity minimal --source {AppConfig.nugetPackages}";

                if (!process.Start())
                {
                    return false;
                }

                // Publish gets 30000 ms; if still running it is killed, and the method returns
                // true either way without reading its output.
                process.WaitForExit(30000);

                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            process.Close();

            return true;
        }

        private static void OnDataReceived(object Sender, DataReceivedEventArgs e)
        {
            // A null Data marks the end of the stream and is skipped.
            if (e.Data != null)
            {
                outMsg.Append(e.Data);
            }
        }

        /// <summary>
        /// 根据日期写LogTxt文件
        /// </summary>
        /// <param name="message">信息</param>
        /// <param name="type">0：生产日志   1：调试日志</param>
        public static void WriteLogTxt(string message, int revision = 0, int type = 0)
        {
            // Debug entries (type 1) are dropped unless AppConfig.debug is set; any other type is
            // written.
            if (type == 1 && !AppConfig.debug)
            {
                return;
            }

            string logDir = AppDomain.CurrentDomain.BaseDirectory + "\\" + AppConfig.projectName + "logs";


            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            // One file per revision: revision 1203 appends to log_1203.txt, and calls without a
            // revision share log_0.txt.
            string filename = logDir + "\\log_" + revision.ToString() + ".txt";

            try
            {
                // Append mode keeps earlier entries; failures while writing, such as a locked
                // file, are swallowed.
                using (StreamWriter writer = new StreamWriter(filename, true))
                {
                    writer.WriteLine(DateTime.Now.ToString() + "：" + message);
                }
            }
            catch (Exception)
            {
            }
        }

    }

}
