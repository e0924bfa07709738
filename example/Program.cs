using System;
using System.Linq;
using System.Threading;
using SVNLib;
using SVNLib.Model;

namespace Example
{
    /// <summary>
    /// Does a caller's part: releases the revision given on the command line, sends the release
    /// mail and prints what reached the author's queue and the commit's final row.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            AppConfig.projectName = "Demo";
            AppConfig.rabbitmqName = "SVNLib.Example";
            AppConfig.Initialize();
            SQLiteAccess.InitDB();
            ProjectConfig config = MssqlAccess.Config;
            new CsprojHandler().LoadAll(config.LocalPath);

            var db = new MssqlAccess();
            var commit = new PostCommit { RepositoryPath = config.RepositoryPath, Revision = int.Parse(args[0]), PostTime = DateTime.Now, Status = 1, CommitType = 1, ConfigId = config.Id };
            commit.Id = db.AddPostCommit(commit);
            var service = new ReleaseService();
            service.Start(commit);

            PostCommit row = db.GetPostCommitList(new PostCommit { Id = commit.Id }).Single();
            var files = db.GetPostCommitFileList(commit.Id).Select(a => a.FilePath).ToList();
            service.SendEmail(commit, files, null, row.Status == 3 ? row.ErrorMessage : null);

            for (int empty = 0; empty < 10; empty++)
            {
                RabbitMQClient.Get<Result>(commit.Author, r =>
                {
                    Console.WriteLine($"{r.StatusCode} {r.Message}");
                    empty = -1;
                    return true;
                });
                Thread.Sleep(100);
            }
            RabbitMQClient.Stop();
            Console.WriteLine($"PostCommit {row.Id}: revision {row.Revision}, author {row.Author}, status {row.Status}, {row.ErrorMessage}");
        }
    }
}
