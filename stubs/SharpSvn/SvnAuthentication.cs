// Stand-in for SharpSvn.Security: the credentials that the handlers give are passed to svn as
// --username/--password.
using System;

namespace SharpSvn.Security
{
    public class SvnUserNamePasswordEventArgs : EventArgs
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class SvnSslServerTrustEventArgs : EventArgs
    {
    }

    public class SvnAuthentication
    {
        public event EventHandler<SvnUserNamePasswordEventArgs> UserNamePasswordHandlers;
        public event EventHandler<SvnSslServerTrustEventArgs> SslServerTrustHandlers;

        public void Clear()
        {
            UserNamePasswordHandlers = null;
            SslServerTrustHandlers = null;
        }

        /// <summary>
        /// svn checks the server certificate against the system's trust store itself.
        /// </summary>
        public static void SubversionWindowsSslServerTrustHandler(object sender, SvnSslServerTrustEventArgs e)
        {
        }

        internal SvnUserNamePasswordEventArgs GetCredentials(object sender)
        {
            var e = new SvnUserNamePasswordEventArgs();
            UserNamePasswordHandlers?.Invoke(sender, e);
            return e;
        }
    }
}
