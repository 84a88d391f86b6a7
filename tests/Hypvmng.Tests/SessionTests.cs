/*
 * Checks how sessions are opened, cached under a host name and refused, and what the read-only
 * queries return for the local host and for the cluster node HVNODE01. Tests that need a host
 * under a fresh name go through TestHosts.WithCopy, which points WMI_STANDIN_HOSTS at a folder
 * holding only that renamed copy, so sessions cached under other names cannot interfere. Empty
 * host, domain, user and password arguments address the local host, which reports itself as
 * HVHOST01. Return codes are asserted as plain numbers, and 0 is success.
 */
using System.Collections.Generic;
using System.Linq;
using Hypvmng;
using ISCSI;
using Xunit;

namespace Hypvmng.Tests
{
    public class SessionTests
    {
        [Fact]
        public void BeginNewSessionConnectsOnceThenReportsTheSession()
        {
            TestHosts.WithCopy("HVHOST01.xml", "HVHOST01", "HVSESSION", () =>
            {
                Assert.Equal(0, SessionManager.BeginNewSession("HVSESSION", "", "administrator", "Host01-Secret"));
                // The second call differs from the first only in letter case and is refused, so
                // session names are matched without regard to case.
                Assert.Equal(ErrorCodes.ErrorSessionAlreadyExists, SessionManager.BeginNewSession("hvsession", "", "administrator", "Host01-Secret"));
                GlobalVars gv = SessionManager.FindSession("HVSESSION");
                Assert.True(gv.m_MngScope.IsConnected);
                Assert.Equal(2, gv.wmiType);
                Assert.True(gv.m_RootScope.IsConnected);
                Assert.True(gv.m_StorageScope.IsConnected);
                Assert.True(gv.m_storageWmi.IsConnected);
                // HVHOST01 is not clustered, so m_ClusterScope stays null while every other scope
                // is connected and both services are set.
                Assert.Null(gv.m_ClusterScope);
                Assert.NotNull(gv.m_virtualSystemService);
                Assert.NotNull(gv.m_virtualSystemSnapshotService);
            });
        }

        [Fact]
        public void FailedConnectionsEndJobsIn14AndKeepNoSession()
        {
            // The node's data is registered under a new name, and the password given does not
            // match, so every connection attempt in this block fails.
            TestHosts.WithCopy("HVNODE01.xml", "HVNODE01", "HVLOCKED", () =>
            {
                var guests = new List<VmGuestInfo>();
                // A failed connection ends the job with 14 and leaves no session cached under the
                // host name.
                Assert.Equal(14, HypOperations.VmGetGuestMachinesStc("HVLOCKED", "", "clusteradmin", "wrong", ref guests));
                Assert.Null(SessionManager.FindSession("HVLOCKED"));
                GlobalVars gv = new GlobalVars();
                // Both lower-level connect routines report the same failure as 4 rather than 14,
                // each on a fresh GlobalVars.
                Assert.Equal(4, HypOperations.GetManageObjectAndScope("HVLOCKED", "", "clusteradmin", "wrong", ref gv));
                gv = new GlobalVars();
                Assert.Equal(4, MsiSCSIInitiator.GetManageObjectAndScope("HVLOCKED", "", "clusteradmin", "wrong", ref gv));
            });
            List<string> switches;
            // A host that does not exist at all also ends jobs in 14, here outside WithCopy.
            Assert.Equal(14, HypOperations.GetEthernetSwitchList(out switches, "NOSUCHHOST", "", "user", "password"));
            Assert.Equal(14, HypOperations.VMChangeStateMachine("vm", "", 2, "NOSUCHHOST", "", "user", "password"));
        }

        [Fact]
        public void NonHyperVConnectionReachesCimv2Only()
        {
            GlobalVars gv = new GlobalVars();
            // Only the cimv2 scope is asserted here; an unreachable host makes this routine return
            // 28, not 4.
            Assert.Equal(0, HypOperations.GetManageObjectAndScopeNonHypv(TestHosts.ClusterNode, "", TestHosts.ClusterUser, TestHosts.ClusterPassword, ref gv));
            Assert.True(gv.m_CimV2Scope.IsConnected);
            Assert.Equal(28, HypOperations.GetManageObjectAndScopeNonHypv("NOSUCHHOST", "", "user", "password", ref gv));
        }

        [Fact]
        public void GetSystemInformationReadsTheHost()
        {
            string name, model, manufacturer, domain, family, memory, cpus, version;
            bool hypervisor;
            int wmi;
            List<string> switches, volumes;
            // Empty arguments read the local host. Memory is a decimal byte count (68719476736 is
            // 64 GiB), and each volume is its drive followed by its size in bytes in parentheses
            // (107374182400 is 100 GiB).
            int ret = HypOperations.GetSystemInformation("", "", "", "", out name, out model, out manufacturer, out domain, out family,
                out memory, out cpus, out hypervisor, out wmi, out version, out switches, out volumes);
            Assert.Equal(0, ret);
            Assert.Equal("HVHOST01", name);
            Assert.Equal("Stand-in Hyper-V Host", model);
            Assert.Equal("Stand-in Systems", manufacturer);
            Assert.Equal("corp.example", domain);
            Assert.Equal("Microsoft Windows Server 2019 Datacenter", family);
            Assert.Equal("10.0.17763", version);
            Assert.Equal("68719476736", memory);
            Assert.Equal("8", cpus);
            Assert.True(hypervisor);
            Assert.Equal(2, wmi);
            Assert.Contains("External Switch", switches);
            Assert.Equal(new[] { "C:(107374182400)", "D:(536870912000)" }, volumes);

            // volumes without a file system are still listed
            TestHosts.WithCopy("HVHOST01.xml", "HVHOST01", "HVVOLUMES", () =>
            {
                // edit runs on the renamed text before it is written, deleting every NTFS
                // FileSystem property from the copy.
                HypOperations.GetSystemInformation("HVVOLUMES", "", "administrator", "Host01-Secret", out name, out model, out manufacturer, out domain,
                    out family, out memory, out cpus, out hypervisor, out wmi, out version, out switches, out volumes);
                Assert.Equal(new[] { "C:(107374182400)", "D:(536870912000)" }, volumes);
            }, text => text.Replace("<PROPERTY NAME=\"FileSystem\" TYPE=\"string\"><VALUE>NTFS</VALUE></PROPERTY>", ""));
        }

        [Fact]
        public void GetSystemInformationListsClusterSharedVolumes()
        {
            string name, model, manufacturer, domain, family, memory, cpus, version;
            bool hypervisor;
            int wmi;
            List<string> switches, volumes;
            HypOperations.GetSystemInformation(TestHosts.ClusterNode, "", TestHosts.ClusterUser, TestHosts.ClusterPassword, out name, out model,
                out manufacturer, out domain, out family, out memory, out cpus, out hypervisor, out wmi, out version, out switches, out volumes);
            Assert.Equal("HVNODE01", name);
            // Cluster shared volumes are listed by mount path with its trailing backslash,
            // followed by the size (1099511627776 is 1 TiB).
            Assert.Contains(@"C:\ClusterStorage\Volume1\(1099511627776)", volumes);
        }

        [Fact]
        public void VmGetGuestMachinesReadsSettingsAndGuestKvpData()
        {
            var guests = new List<VmGuestInfo>();
            Assert.Equal(0, HypOperations.VmGetGuestMachinesStc("", "", "", "", ref guests));
            // The local list is searched by GUID because it holds more than one VM.
            VmGuestInfo vm = guests.Single(g => g.strGuestUUID == TestHosts.LocalVmGuid);
            Assert.Equal(TestHosts.LocalVmName, vm.strGuestName);
            // This generation string uses "SubType"; the one checked after VmCreateMachine in
            // VmTests uses "Subtype".
            Assert.Equal("Microsoft:Hyper-V:SubType:2", vm.strVmGeneration);
            Assert.Equal(new[] { "00155D010203" }, vm.lstMacAddress);
            Assert.Equal("4096", vm.strMemVirtualQuantity);
            Assert.Equal("False", vm.strMemDynamicMemoryEnabled);
            Assert.Equal("2", vm.strCpuVirtualQuantity);
            Assert.Equal("Windows Server 2019 Datacenter", vm.strGuestOsName);
            Assert.Equal("web01.corp.example", vm.strFullyQualifiedDomainName);
            Assert.Equal("192.0.2.21", vm.strNetworkAddressIPv4);
            Assert.Equal("fe80::215:5dff:fe01:203", vm.strNetworkAddressIPv6);
            Assert.Equal("10.0.17763", vm.strGuestOSVersion);
            // The host itself is returned as an entry in the guest list alongside its VMs.
            Assert.Contains(guests, g => g.strGuestName == "HVHOST01");
        }

        [Fact]
        public void ClusterInformationOnAClusterNodeAndNotElsewhere()
        {
            List<ClusterInfo> nodes;
            Assert.Equal(0, HypOperations.GetClusterInformationStc(TestHosts.ClusterNode, "", TestHosts.ClusterUser, TestHosts.ClusterPassword, out nodes));
            // Nodes come back in this order, all sharing one cluster name, with addresses matching
            // the node order.
            Assert.Equal(new[] { "HVNODE01", "HVNODE02" }, nodes.Select(n => n.strNodeName));
            Assert.All(nodes, n => Assert.Equal("HVCLUSTER", n.strClusterName));
            Assert.Equal(new[] { "192.0.2.11", "192.0.2.12" }, nodes.Select(n => n.strNodeAddress));
            Assert.Equal("00000000-0000-0000-0000-000000000002", nodes[1].strNodeInstanceID);
            // The local host is not a cluster node, so the same call returns 19.
            Assert.Equal(19, HypOperations.GetClusterInformationStc("", "", "", "", out nodes));
        }

        [Fact]
        public void GetDedpExcludeFilesReadsTheLocalDedupVolumes()
        {
            List<DeduplicationInfo> volumes;
            // Takes no host arguments and reads the local host, which has a single deduplicated
            // volume D: with two excluded file types and one excluded folder.
            Assert.Equal(0, HypOperations.GetDedpExcludeFiles(out volumes));
            DeduplicationInfo d = Assert.Single(volumes);
            Assert.Equal("D:", d.Volume);
            Assert.True(d.Enabled);
            Assert.Equal(new[] { "vhdx", "avhdx" }, d.ExcludeFileType);
            Assert.Equal(new[] { @"D:\VMs\Live" }, d.ExcludeFolder);

            // Although the call names no host, its result follows the edited copy; with the type
            // array emptied, ExcludeFileType is an empty list rather than null.
            TestHosts.WithCopy("HVHOST01.xml", "HVHOST01", "HVDEDUP", () =>
            {
                Assert.Equal(0, HypOperations.GetDedpExcludeFiles(out volumes));
                Assert.Empty(Assert.Single(volumes).ExcludeFileType);
            }, text => text.Replace("<VALUE.ARRAY><VALUE>vhdx</VALUE><VALUE>avhdx</VALUE></VALUE.ARRAY>", "<VALUE.ARRAY></VALUE.ARRAY>"));
        }
    }
}
