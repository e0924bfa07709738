/*
 * Checks ServiceManager.SetServiceState against Win32_Service.txt in the base folder, where each
 * line holds a service name and its state. Stopping and starting a listed service rewrites only
 * that service's line and returns true, and an unknown name returns false with a message.
 */
using System;
using System.IO;
using Xunit;

namespace SVNLib.Tests
{
    public class ServiceManagerTests
    {
        private static readonly string ServiceFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Win32_Service.txt");

        [Fact]
        public void ListedServiceIsStoppedAndStarted()
        {
            File.WriteAllLines(ServiceFile, new[] { "Other Running", "Release.Api Running" });
            string msg = string.Empty;

            Assert.True(ServiceManager.SetServiceState("127.0.0.1", "svcuser", "service", "Release.Api", WebServiceStates.Stop, ref msg));
            Assert.Equal(new[] { "Other Running", "Release.Api Stopped" }, File.ReadAllLines(ServiceFile));
            // Start also succeeds with an empty user name and password.
            Assert.True(ServiceManager.SetServiceState("127.0.0.1", "", "", "Release.Api", WebServiceStates.Start, ref msg));
            Assert.Equal(new[] { "Other Running", "Release.Api Running" }, File.ReadAllLines(ServiceFile));
            Assert.Equal(string.Empty, msg);
        }

        [Fact]
        public void UnknownServiceGivesFalseAndMessage()
        {
            File.WriteAllLines(ServiceFile, new[] { "Release.Api Running" });
            string msg = string.Empty;

            // The apostrophe in the name is passed through unchanged and appears in the message.
            Assert.False(ServiceManager.SetServiceState("127.0.0.1", "svcuser", "service", "No'Such", WebServiceStates.Stop, ref msg));
            Assert.Equal("服务:No'Such不存在", msg);
        }
    }
}
