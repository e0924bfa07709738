/*
 * Creates per-name working folders under AppConfig.baseDirectory, copies directory trees while
 * skipping unchanged files, empties folders, and rewrites text files through a regex substitution.
 * CopyDirExt walks folders recursively and hands each level's files to CopyFolderExt, which passes
 * them one at a time to CopyFileExt. The copy chain stops at the first failure and leaves that
 * error text in the shared ref msg. ReplaceWriteFile gets its bytes from ReplaceText, which
 * detects the file's encoding, substitutes the captured groups and re-encodes with the same
 * encoding before the result is written to a new path.
 */
using Mozilla.NUniversalCharDet;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
namespace SVNLib
{
    public class FileHandler
    {
        /// <summary>
        /// The path is built by plain concatenation with no separator added, so
        /// AppConfig.baseDirectory must end with a backslash. The returned path always ends with
        /// one, so callers can append a file name directly. The folder is created on the first
        /// request and reused after that; GetReleaseFullDir works the same way.
        /// </summary>
        public static string GetReleaseRootDir(string name)
        {
            string dirName = AppConfig.baseDirectory+ "ReleaseRoot\\" + name+"\\";
            if (!Directory.Exists(dirName))
                Directory.CreateDirectory(dirName);
            return dirName;
        }

        public static string GetReleaseFullDir(string name)
        {
            string dirName = AppConfig.baseDirectory+ "ReleaseFull\\" + name + "\\";
            if (!Directory.Exists(dirName))
                Directory.CreateDirectory(dirName);
            return dirName;
        }

        public static string GetCodeBackupDir(string name)
        {
            // Today's date in yyyy-MM-dd form sits above the name, so every backup taken on one
            // day under the same name goes into one folder, and the next day starts a new one.
            string dirName = AppConfig.baseDirectory + "CodeBackup\\" + DateTime.Today.ToString("yyyy-MM-dd") + "\\" + name + "\\";
            if (!Directory.Exists(dirName))
                Directory.CreateDirectory(dirName);
            return dirName;
        }

        /// <summary>
        /// Returns true when the file was copied or deliberately skipped. It returns false only
        /// after an exception, and then msg holds the message plus stack trace, which is also
        /// written to the log.
        /// </summary>
        public static bool CopyFileExt(string sourceFile, string destFile, ref string msg)
        {
            try
            {
                FileInfo sfile = new FileInfo(sourceFile);
                // A missing source counts as success, so callers copying a listing that changes
                // underneath them do not abort.
                if (!sfile.Exists)
                    return true;
                // .pdb and .config files are never copied, and neither is any file in a folder
                // whose name ends in "config" (case-insensitive). Existing destination files of
                // these kinds are therefore never overwritten.
                if (string.Compare(sfile.Extension, ".pdb", true) == 0)
                    return true;
                if (string.Compare(sfile.Extension, ".config", true) == 0)
                    return true;
                if (Path.GetDirectoryName(sourceFile).EndsWith("config", System.StringComparison.CurrentCultureIgnoreCase))
                    return true;
                FileInfo dfile = new FileInfo(destFile);
                // Equal last-write times mean the file is skipped. This only works because of the
                // timestamp copy at the end, so a second run copies only files whose source
                // changed.
                if (dfile.Exists && sfile.LastWriteTime == dfile.LastWriteTime)
                    return true;
                if (!Directory.Exists(dfile.DirectoryName))
                   Directory.CreateDirectory(dfile.DirectoryName);
               sfile.CopyTo(dfile.FullName, true);
                // CopyTo carries the read-only flag over. Clearing it keeps a later overwrite of
                // this destination from failing.
                if (dfile.Attributes.ToString().IndexOf("ReadOnly") != -1)
                   dfile.Attributes = FileAttributes.Normal;
                // All three timestamps are mirrored from the source so the equality check above
                // holds on the next run.
                dfile.CreationTime = sfile.CreationTime;
                dfile.LastAccessTime = sfile.LastAccessTime;
                dfile.LastWriteTime = sfile.LastWriteTime;
            }
            catch (Exception exp)
            {
                msg = exp.Message + exp.StackTrace;
                Utility.WriteLogTxt(msg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 拷贝文件到指定文件夹
        /// </summary>
        /// <param name="sourceDir"></param>
        /// <param name="destDir"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static bool CopyFolderExt(string sourceDir, string destDir, ref string msg)
        {
            // Trimming the trailing backslash makes s.Substring(len) start at the separator. For
            // example, source "C:\a\src\" becomes "C:\a\src" (len 8), file "C:\a\src\x.dll" yields
            // "\x.dll", and with destDir "D:\out" the target is "D:\out\x.dll".
            sourceDir = sourceDir.Trim().TrimEnd('\\');
            destDir = destDir.Trim().TrimEnd('\\');
            int len = sourceDir.Length;
            // Only the top-level files are listed here; subfolders are handled by CopyDirExt's
            // recursion.
            string[] fileNameList = System.IO.Directory.GetFiles(sourceDir);
            foreach (string s in fileNameList)
            {
                string destPath = destDir + s.Substring(len);
                // The first failing file ends the loop, and files after it are not attempted.
                if (!CopyFileExt(s, destPath, ref msg))
                    return false;
            }

            return true;
        }

        public static bool CopyDirExt(string sourceDir, string destDir, ref string msg)
        {
            //拷贝所有文件
            sourceDir = sourceDir.Trim().TrimEnd('\\');
            destDir = destDir.Trim().TrimEnd('\\');
            // A missing source directory returns true with nothing copied.
            if (System.IO.Directory.Exists(sourceDir))
            {
                if (!System.IO.Directory.Exists(destDir))
                    System.IO.Directory.CreateDirectory(destDir);
                // Files at this level are copied before descending, and each subfolder's target is
                // built with the same substring trick, e.g. "C:\a\src\bin" becomes destDir +
                // "\bin".
                if (!CopyFolderExt(sourceDir, destDir, ref msg))
                    return false;
                int len = sourceDir.Length;
                //文件处理完后，遍历文件夹，并轮训拷贝，处理文件夹下的文件
                string[] folderList = System.IO.Directory.GetDirectories(sourceDir);
                foreach (string s in folderList)
                {
                    if (!CopyDirExt(s, destDir + s.Substring(len), ref msg))
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="destFile"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static bool DeleteFileExt(string destFile, ref string msg)
        {
            // A missing file is a no-op. msg is never set and the result is always true; an
            // exception from Delete is not caught here and reaches the caller.
            if (System.IO.File.Exists(destFile))
            {
                System.IO.FileInfo file = new System.IO.FileInfo(destFile);
                if (file.Attributes.ToString().IndexOf("ReadOnly") != -1)
                    file.Attributes = System.IO.FileAttributes.Normal;
                file.Delete();
            }
            return true;
        }
        /// <summary>
        /// 删除文件夹
        /// </summary>
        /// <param name="destDir"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static bool DeleteFolderExt(string destDir, ref string msg)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(destDir);
            if (dirInfo.Exists)
            {
                // Only the top folder's read-only flag is cleared before the recursive delete
                // removes it with everything inside.
                if (dirInfo.Attributes.ToString().IndexOf("ReadOnly") != -1)
                    dirInfo.Attributes = System.IO.FileAttributes.Normal;
                System.IO.Directory.Delete(destDir, true);
            }
            return true;
        }
        /// <summary>
        /// 删除文件夹下的所有文件及文件夹
        /// </summary>
        /// <param name="destDir"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static bool DeleteDirExt(string destDir, ref string msg)
        {
            // Empties destDir but keeps destDir itself: subfolders are removed whole first, then
            // the remaining files.
            DirectoryInfo dirInfo = new DirectoryInfo(destDir);
            if (dirInfo.Exists)
            {
                string[] folderList = System.IO.Directory.GetDirectories(destDir);
                foreach (string s in folderList)
                {
                    if (!DeleteFolderExt(s, ref msg))
                        return false;
                }
                string[] fileList = System.IO.Directory.GetFiles(destDir);
                foreach (string s in fileList)
                {
                    if (!DeleteFileExt(s, ref msg))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each pattern is searched through all subfolders separately, so a file matching two
        /// patterns is added twice.
        /// </summary>
        private static List<string> GetExtFiles(string sourceDir, string[] patternArray)
        {
            List<string> fileList = new List<string>();
            foreach (var p in patternArray)
            {
                foreach (var f in Directory.GetFiles(sourceDir, p, SearchOption.AllDirectories))
                {
                    fileList.Add(f);
                }
            }

            return fileList;
        }

        /// <summary>
        /// 替换文件内容 再写覆盖
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="destFile"></param>
        /// <param name="pattern"></param>
        /// <param name="replacement"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static bool ReplaceWriteFile(string sourceFile, string destFile, string pattern, string replacement, ref string msg)
        {
            try
            {
                // Everything before the last backslash is the target folder. A destFile with no
                // backslash makes Substring throw, which ends in a false return with msg set.
                string destPath = destFile.Substring(0, destFile.LastIndexOf('\\'));
                if (!Directory.Exists(destPath))
                    Directory.CreateDirectory(destPath);

                Byte[] infoBuffer = ReplaceText(sourceFile, pattern, replacement);
                // FileMode.Create truncates an existing destination, so the replaced content fully
                // overwrites it.
                using (FileStream fs = new FileStream(destFile, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(infoBuffer, 0, infoBuffer.Length);
                    fs.Flush();
                    fs.Close();
                }

                return true;
            }
            catch (Exception exp)
            {
                // Unlike CopyFileExt, the error is only handed back in msg and not logged.
                msg = exp.Message + exp.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// 读取并替换文本内容
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="pattern">正则表达式</param>
        /// <param name="replacement"></param>
        /// <returns></returns>
        public static byte[] ReplaceText(string fileName, string pattern, string replacement)
        {
            string fileContent = string.Empty;
            Encoding code = Encoding.UTF8;
            using (BinaryReader br = new BinaryReader(new FileStream(fileName, FileMode.Open)))
            {
                // The whole file is read into memory and fed to the charset detector in one pass.
                UniversalDetector ud = new UniversalDetector(null);
                byte[] lineBytes = br.ReadBytes((int)br.BaseStream.Length);
                ud.HandleData(lineBytes, 0, lineBytes.Length);
                ud.DataEnd();
                // When no charset is detected, the content is decoded as UTF-8.
                if (!string.IsNullOrEmpty(ud.GetDetectedCharset()))
                {
                    code = Encoding.GetEncoding(ud.GetDetectedCharset());
                }
                fileContent = code.GetString(lineBytes);
            }

            StringBuilder _strContent = new StringBuilder(fileContent);
            // Only the first case-insensitive match is used.
            Match m = Regex.Match(fileContent, pattern, RegexOptions.IgnoreCase);
            if (m != null && m.Groups.Count > 1)
            {
                // The capture groups become format arguments: {0} is group 1, {1} is group 2, and
                // so on. For example, pattern "<Version>(.*)</Version>" on
                // "<Version>1.2</Version>" with replacement "<Version>{0}.1</Version>" gives
                // "<Version>1.2.1</Version>". Literal braces in replacement must be doubled.
                string[] oldStrArray = new string[m.Groups.Count - 1];
                for (int i = 1; i < m.Groups.Count; i++)
                {
                    oldStrArray[i - 1] = m.Groups[i].Value;
                }
                replacement = string.Format(replacement, oldStrArray);
                // StringBuilder.Replace swaps every occurrence of the matched text, not only the
                // matched position.
                _strContent.Replace(m.Value, replacement);
            }

            // The text is re-encoded with the encoding it was decoded with, so the output keeps
            // the source file's charset.
            return code.GetBytes(_strContent.ToString());
        }
    }
}
