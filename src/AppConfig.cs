/*
 * Holds the process-wide settings in public static fields, which any class reads directly. A
 * caller assigns projectName and then calls Initialize. Initialize reads the service and core host
 * keys under that project prefix, plus the shared package folder, message-broker host and debug
 * flag, from the application's appSettings. baseDirectory is set when the class is first used, and
 * SQLiteAccess builds its database path from it. Initialize overwrites every field it reads,
 * including any assigned earlier.
 */
using System;
using System.Configuration;

namespace SVNLib
{
    public class AppConfig
    {
        /// <summary>
        /// BaseDirectory normally ends with a directory separator, so file names are appended to it
        /// without one.
        /// </summary>
        public static string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        public static string svnName;
        /// <summary>
        /// Must be set before Initialize runs and before the first read of MssqlAccess.Config,
        /// which selects its row by this name.
        /// </summary>
        public static string projectName;
        public static string rabbitmqName;
        public static string serviceHost;
        public static string serviceUserName;
        public static string servicePassword;
        public static string coreHost;
        public static string coreUserName;
        public static string corePassword;
        public static string nugetPackages;
        public static string hostName;
        public static bool debug;

        /// <summary>
        /// The per-project keys are prefixed with projectName, so it must be assigned before this
        /// runs; a missing or empty setting falls back to the built-in default, and the passwords,
        /// which have none, stay empty.
        /// </summary>
        public static void Initialize()
        {
            string sh = ConfigurationManager.AppSettings[projectName + "ServiceHost"];
            serviceHost = string.IsNullOrEmpty(sh) ? "203.0.113.67" : sh;
            string sun = ConfigurationManager.AppSettings[projectName + "ServiceUserName"];
            serviceUserName = string.IsNullOrEmpty(sun) ? "svcuser" : sun;
            string sp = ConfigurationManager.AppSettings[projectName + "ServicePassword"];
            servicePassword = string.IsNullOrEmpty(sp) ? string.Empty : sp;
            string ch = ConfigurationManager.AppSettings[projectName + "CoreHost"];
            coreHost = string.IsNullOrEmpty(ch) ? "203.0.113.124" : ch;
            string cun = ConfigurationManager.AppSettings[projectName + "CoreUserName"];
            coreUserName = string.IsNullOrEmpty(cun) ? "root" : cun;
            string cp = ConfigurationManager.AppSettings[projectName + "CorePassword"];
            corePassword = string.IsNullOrEmpty(cp) ? string.Empty : cp;
            string np = ConfigurationManager.AppSettings["NugetPackages"];
            nugetPackages = string.IsNullOrEmpty(np) ? @"D:\nuget\packages" : np;
            string hn = ConfigurationManager.AppSettings["RabbitMQHostName"];
            hostName = string.IsNullOrEmpty(hn) ? "203.0.113.49" : hn;
            // This local shadows the field of the same name, which is why the assignment below
            // names the field through the class.
            string debug = ConfigurationManager.AppSettings["Debug"];
            // bool.Parse accepts only "true" or "false", in any letter case. Any other non-empty
            // value, such as "1", throws FormatException out of Initialize after all the other
            // fields have been set.
            AppConfig.debug = !string.IsNullOrEmpty(debug) && bool.Parse(debug);
        }
    }
}
