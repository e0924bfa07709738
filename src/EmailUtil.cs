using System;
using System.Configuration;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace SVNLib
{
    /// <summary>
    /// 邮件帮助类，用于发送邮件
    /// </summary>
    public class EmailUtil
    {
        /// <summary>
        /// One client and one message are built per instance and reused by every SendEmail call.
        /// </summary>
        private SmtpClient smtp;
        private MailMessage mm;

        private const string MAIL_SERVER = "smtp.ym.163.com";
        private const int MAIL_PORT = 25;
        private const string USER_NAME = "release@mail.example";
        private const string FROM_DISPLAY_NAME = "Update Release";

        /// <summary>
        /// 初始化邮件帮助类
        /// </summary>
        public EmailUtil()
        {
            smtp = new SmtpClient();
            smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
            //设定服务器验证
            // STARTTLS on port 25, so the account and the mail are not sent in the clear.
            smtp.EnableSsl = true;
            smtp.Host = MAIL_SERVER;
            smtp.Port = MAIL_PORT;
            // The explicit account below is used, not the process's default credentials (which
            // Mono does not implement).
            smtp.UseDefaultCredentials = false;
            // 设定邮件发送方的Email帐号和密码  
            // The password is the MailPassword setting, not built into the library.
            smtp.Credentials = new NetworkCredential(USER_NAME, ConfigurationManager.AppSettings["MailPassword"]);
            mm = new MailMessage();
        }

        /// <summary>
        /// 发送电子邮件
        /// </summary>
        /// <param name="to">接收人</param>
        /// <param name="subject">主题</param>
        /// <param name="body">内容</param>
        public void SendEmail(string subject, string body, params string[] to)
        {
            // Only the recipients and subject are required; a null body is allowed.
            if (to == null || to.Length == 0)
            {
                throw new ArgumentNullException("请传入邮件接收人！");
            }
            if (string.IsNullOrEmpty(subject))
            {
                throw new ArgumentNullException("请传入邮件主题！");
            }
            //邮件优先级
            mm.Priority = MailPriority.High;
            //邮件地址及其显示的名称
            mm.From = new MailAddress(USER_NAME, FROM_DISPLAY_NAME, Encoding.GetEncoding(936));
            //邮件接收人
            mm.To.Clear();
            // To is cleared first, so recipients from an earlier call on the same instance do not
            // carry over.
            foreach (var item in to)
            {
                mm.To.Add(item);
            }
            mm.Subject = subject;
            // Sender name, subject and body all use the same code page, so the recipient sees them
            // consistently.
            mm.SubjectEncoding = Encoding.GetEncoding(936);
            //邮件内容
            mm.IsBodyHtml = true;
            mm.BodyEncoding = Encoding.GetEncoding(936);
            mm.Body = body;

            //发送邮件 
            smtp.Send(mm);
        }
    }
}
