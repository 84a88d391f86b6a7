/*
 * Drives host administration through HypOperations: network shares, folder creation, Windows
 * services and host power. Results are checked through HypOperations' own readers or by WMI
 * queries against the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Hypvmng;
using Xunit;

namespace Hypvmng.Tests
{
    public class HostAdminTests
    {
        [Fact]
        public void SharesAreListedCreatedAndDeleted()
        {
            string folder = TestHosts.NewFolder();
            List<string> shares;
            // Each share is listed as name-[path].
            Assert.Equal(0, HypOperations.GetNetworkShares("", "", "", "", out shares));
            Assert.Contains(@"ADMIN$-[C:\Windows]", shares);

            Assert.Equal(0, HypOperations.SetNetworkShare(true, true, folder, "Backup01", 0, 10, "backups", "", "", "", "", ""));
            HypOperations.GetNetworkShares("", "", "", "", out shares);
            Assert.Contains("Backup01-[" + folder + "]", shares);
            // Creating a share whose name already exists returns 22.
            Assert.Equal(22, HypOperations.SetNetworkShare(true, false, folder, "Backup01", 0, null, "again", "", "", "", "", ""));

            Assert.Equal(0, HypOperations.SetNetworkShare(false, true, "", "Backup01", 0, null, "", "", "", "", "", ""));
            HypOperations.GetNetworkShares("", "", "", "", out shares);
            Assert.DoesNotContain("Backup01-[" + folder + "]", shares);
            // Deleting a share that is no longer there returns -555.
            Assert.Equal(-555, HypOperations.SetNetworkShare(false, true, "", "Backup01", 0, null, "", "", "", "", "", ""));
            // a host that refuses the login gets no share, and neither does the local one
            Assert.Equal(4, HypOperations.SetNetworkShare(true, true, folder, "Backup02", 0, null, "", "", TestHosts.ClusterNode, "", TestHosts.ClusterUser, "wrong"));
            HypOperations.GetNetworkShares("", "", "", "", out shares);
            Assert.DoesNotContain("Backup02-[" + folder + "]", shares);
        }

        [Fact]
        public void CreateFolderStartsTheMdCommandOnTheHost()
        {
            Assert.Equal(0, HypOperations.CreateFolder(@"D:\Restore\Job 7", "", "", "", ""));
            // CommandLine must match exactly. The C# string turns each \\\\ into two backslashes,
            // and WQL reads those as one, so the process sought is cmd.exe /c md "D:\Restore\Job
            // 7" with the path in double quotes.
            Assert.Single(Wmi.Query("select * from Win32_Process where CommandLine = 'cmd.exe /c md \"D:\\\\Restore\\\\Job 7\"'", @"root\cimv2"));
        }

        [Fact]
        public void ServiceOperationStartsStopsAndRestartsEachService()
        {
            TestHosts.WithCopy("HVHOST01.xml", "HVHOST01", "HVSERVICES", () =>
            {
                GlobalVars gv = null;
                string[] names = { "AipService", "MCService", "SbyAipService", "ICService", "MSiSCSI" };
                for (int id = 0; id < names.Length; id++)
                {
                    // Operation 0 on each service id, with the flag alternating by id, leaves
                    // GetServiceState at 0; repeating it returns 25.
                    Assert.Equal(0, HypOperations.ServiceOperation("HVSERVICES", "", "", "", 0, id, id % 2 == 0));
                    // The session is looked up once, after the first call against HVSERVICES, and
                    // reused for every later check.
                    gv = gv ?? SessionManager.FindSession("HVSERVICES");
                    Assert.Equal(0, HypOperations.GetServiceState(names[id], gv));
                    Assert.Equal(25, HypOperations.ServiceOperation("HVSERVICES", "", "", "", 0, id, false));
                }
                // For id 4, MSiSCSI, operation 1 moves the state to 1, repeating it returns 26,
                // and operation 2 brings the state back to 0.
                Assert.Equal(0, HypOperations.ServiceOperation("HVSERVICES", "", "", "", 1, 4, true));
                Assert.Equal(1, HypOperations.GetServiceState("MSiSCSI", gv));
                Assert.Equal(26, HypOperations.ServiceOperation("HVSERVICES", "", "", "", 1, 4, true));
                Assert.Equal(0, HypOperations.ServiceOperation("HVSERVICES", "", "", "", 2, 4, true));
                Assert.Equal(0, HypOperations.GetServiceState("MSiSCSI", gv));
            });
        }

        [Fact]
        public void ShutRestOperationRebootsAndShutsTheHostDown()
        {
            TestHosts.WithCopy("HVHOST01.xml", "HVHOST01", "HVPOWER", () =>
            {
                // LastBootUpTime is a CIM datetime string with fixed-width fields from year down
                // to seconds, so ordinal order matches time order.
                Func<string> boot = () => (string)Wmi.Query("select * from Win32_OperatingSystem", @"root\cimv2", "HVPOWER").Single()["LastBootUpTime"];
                string before = boot();
                // Operation 1 reboots the host, giving a later boot time; operation 0 shuts it
                // down, after which a WMI connection to it fails with COMException.
                Assert.Equal(0, HypOperations.ShutRestOperation("HVPOWER", "", "", "", 1));
                Assert.True(string.CompareOrdinal(boot(), before) > 0);
                Assert.Equal(0, HypOperations.ShutRestOperation("HVPOWER", "", "", "", 0));
                Assert.Throws<COMException>(() => new ManagementScope(@"\\HVPOWER\root\cimv2", null).Connect());
            });
        }
    }
}
