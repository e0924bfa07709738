/*
 * Checks mail sending. A release mail must reach the commit author with a subject built from the
 * author's real name, and EmailUtil must refuse a mail with no recipient. Mails are read back from
 * the local mail folder, and Decode turns the subject's GBK encoded-words into text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SVNLib.Model;
using Xunit;

namespace SVNLib.Tests
{
    public class MailTests
    {
        public MailTests()
        {
            TestSetup.Init();
        }

        /// <summary>
        /// Decodes the gb2312 encoded-words (B or Q) of a header.
        /// </summary>
        private static string Decode(string header)
        {
            // Each encoded-word is either base64 (B) or Q form, where underscore means a space and
            // =XX a byte. The bytes are decoded with code page 936, and trailing whitespace is
            // consumed so adjacent words join.
            return Regex.Replace(header, @"=\?gb2312\?([BQ])\?([^?]*)\?=\s*", m => Encoding.GetEncoding(936).GetString(m.Groups[1].Value.ToUpper() == "B"
                ? Convert.FromBase64String(m.Groups[2].Value)
                : Regex.Matches(m.Groups[2].Value.Replace('_', ' '), "=([0-9A-F]{2})|.", RegexOptions.IgnoreCase).Cast<Match>()
                    .Select(c => c.Groups[1].Success ? Convert.ToByte(c.Groups[1].Value, 16) : (byte)c.Value[0]).ToArray()), RegexOptions.IgnoreCase);
        }

        [Fact]
        public void ReleaseMailGoesToTheAuthorWithTheRealName()
        {
            var commit = new PostCommit { Revision = 12, Author = TestSetup.Author, LogMessage = "ok\r\n修复登录" };
            new ReleaseService().SendEmail(commit, new[] { "\\Web\\a.cs" }.ToList(), new[] { "Web" }.ToList(), string.Empty);

            // Single fails unless exactly one mail went to the author.
            string mail = Directory.GetFiles("/tmp/svnlib-hosts/mail/new").Select(File.ReadAllText).Single(a => a.Contains(TestSetup.Author + "@bradavio.net"));
            // The Subject header may be folded onto continuation lines that start with a space or
            // tab. These are captured with it and the line breaks removed before decoding.
            string subject = Decode(Regex.Match(mail, @"^Subject: (.*(\r?\n[ \t].*)*)", RegexOptions.Multiline).Groups[1].Value.Replace("\r\n", "").Replace("\n", ""));
            Assert.Equal("王五-提交测试，已发布", subject.Trim());
        }

        [Fact]
        public void MailWithoutRecipientThrows()
        {
            // Calling SendEmail without any recipient throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new EmailUtil().SendEmail("主题", "内容"));
        }
    }
}
