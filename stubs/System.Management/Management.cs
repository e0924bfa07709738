// Stand-in for WMI's System.Management, which Linux does not have. The remote host's services
// are the lines "Name State" of Win32_Service.txt in the application's base folder; only the
// members ServiceManager calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

    public enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
        }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            IsConnected = true;
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObject
    {
        internal string Name;

        public object InvokeMethod(string methodName, object[] args)
        {
            string state = methodName == "StopService" ? "Stopped" : methodName == "StartService" ? "Running" : null;
            if (state == null)
                return 1;
            var lines = ManagementObjectSearcher.ReadServices();
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i][0] == Name)
                    lines[i][1] = state;
            }
            File.WriteAllLines(ManagementObjectSearcher.ServiceFile, lines.Select(a => a[0] + " " + a[1]));
            return 0;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        internal List<ManagementObject> Items = new List<ManagementObject>();

        public int Count => Items.Count;

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class ManagementObjectSearcher : IDisposable
    {
        internal static string ServiceFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Win32_Service.txt");

        private readonly SelectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            this.query = query;
        }

        internal static List<string[]> ReadServices()
        {
            if (!File.Exists(ServiceFile))
                return new List<string[]>();
            return File.ReadAllLines(ServiceFile).Where(a => a.Trim().Length > 0)
                .Select(a => a.Trim().Split(new[] { ' ' }, 2)).Select(a => new[] { a[0], a.Length > 1 ? a[1].Trim() : "" }).ToList();
        }

        public ManagementObjectCollection Get()
        {
            var collection = new ManagementObjectCollection();
            Match m = Regex.Match(query.QueryString, @"Name = '((?:[^'\\]|\\.)*)'");
            string name = Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1");
            foreach (var service in ReadServices().Where(a => a[0] == name))
                collection.Items.Add(new ManagementObject { Name = service[0] });
            return collection;
        }

        public void Dispose()
        {
        }
    }
}
