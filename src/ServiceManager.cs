/*
 * Controls a Windows service on a remote host through WMI. SetServiceState connects to the host's
 * root\CIMV2 namespace, looks up Win32_Service entries by exact name, and invokes the WMI method
 * formed from the state enum name plus "Service", so a value named Stop calls StopService. The
 * result comes back as the bool, with the reason in msg.
 */
using System.Management;

namespace SVNLib
{
    public class ServiceManager
    {
        //服务控制
        public static bool SetServiceState(string server, string userName, string password, string serviceName, WebServiceStates state,ref string msg)
        {
            try
            {
                ConnectionOptions connectionOptions = new ConnectionOptions();

                // A null userName throws here and is handled by the catch below; an empty one
                // connects as the current process identity.
                if (userName.Length > 0)
                {
                    connectionOptions.Username = userName;
                    connectionOptions.Password = password;
                }
                else
                {
                    connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                }

                connectionOptions.Authentication = AuthenticationLevel.PacketPrivacy;

                //server是你远程主机的ip,可以是域名等;root\CIMV2是不变的
                //远程计算机wmi名字空间
                var management = new ManagementScope("\\\\" + server + "\\root\\CIMV2", connectionOptions);
                management.Connect();

                if (!management.IsConnected)
                {
                    msg = "无法连接WMI管理器!";
                    return false;
                }

                // Backslashes and single quotes are escaped so the name stays inside the WQL
                // string literal; a null name searches for an empty name.
                string safeName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                var query = new SelectQuery("Select * From Win32_Service Where Name = '" + safeName + "'");

                using (var searcher = new ManagementObjectSearcher(management, query))
                {
                    var services = searcher.Get();

                    if (services.Count == 0)
                    {
                        msg = "服务:" + serviceName + "不存在";
                        return false;
                    }

                    foreach (ManagementObject serviceObject in services)
                    {
                        // The method's return value is not read, so true means the call was
                        // issued, not that the service reached the state.
                        serviceObject.InvokeMethod(state.ToString() + "Service", new object[0]);
                    }
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                // Exception text naming an invalid namespace gets a fixed message; any other
                // failure reports its message and stack trace.
                if (ex.ToString().Contains("Invalid namespace"))
                {
                    msg = "服务服务器的版本不受支持,请联系管理员!";
                }
                else
                {
                    msg = ex.Message + ex.StackTrace;
                }
                return false;
            }
        }

    }

}
