/*
 * Tests virtual network adapter and switch handling in HypOperations. Adapters are added to fresh
 * test VMs and read back through WMI, following each adapter's port allocation settings to the
 * switch it points at. The tests also move an adapter to another switch and list the switches on
 * the local host and on a cluster node.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Hypvmng;
using Xunit;

namespace Hypvmng.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Returns the WMI object path of the one virtual Ethernet switch with that ElementName;
        /// Single throws if none or several match.
        /// </summary>
        static string SwitchPath(string name)
        {
            return ((ManagementObject)Wmi.Query("select * from Msvm_VirtualEthernetSwitch where ElementName = '" + name + "'").Single()).Path.Path;
        }

        /// <summary>
        /// Port allocation settings are reached through GetRelated; their HostResource holds the
        /// path of the switch the adapter is connected to.
        /// </summary>
        static ManagementObject PortOf(ManagementObject adapter)
        {
            return adapter.GetRelated("Msvm_EthernetPortAllocationSettingData").Cast<ManagementObject>().Single();
        }

        [Fact]
        public void AddNetworkAdapterAddsAnAdapterWithTheMacOnTheSwitch()
        {
            string guid = Wmi.NewVm("Net01");
            // A given MAC is stored as Address with StaticMacAddress true; an empty MAC leaves
            // Address empty and StaticMacAddress false.
            Assert.Equal(0, HypOperations.AddNetworkAdapter("Net01", guid, "", "", "", "", "External Switch", "00155DAABB01"));
            Assert.Equal(0, HypOperations.AddNetworkAdapter("Net01", guid, "", "", "", "", "Internal Switch", ""));

            ManagementObject[] adapters = Wmi.Parts(guid, "Msvm_SyntheticEthernetPortSettingData");
            Assert.Equal(2, adapters.Length);
            ManagementObject withMac = adapters.Single(a => (string)a["Address"] == "00155DAABB01");
            Assert.True((bool)withMac["StaticMacAddress"]);
            Assert.Equal(new[] { SwitchPath("External Switch") }, (string[])PortOf(withMac)["HostResource"]);
            ManagementObject dynamic = adapters.Single(a => (string)a["Address"] == "");
            Assert.False((bool)dynamic["StaticMacAddress"]);
            Assert.Equal(new[] { SwitchPath("Internal Switch") }, (string[])PortOf(dynamic)["HostResource"]);

            var guests = new List<VmGuestInfo>();
            HypOperations.VmGetGuestMachinesStc("", "", "", "", ref guests);
            // The static MAC also appears in this VM's lstMacAddress in the guest list.
            Assert.Contains("00155DAABB01", guests.Single(g => g.strGuestUUID == guid).lstMacAddress);
            // A VM name that does not exist returns 7.
            Assert.Equal(7, HypOperations.AddNetworkAdapter("NoSuchVm", "", "", "", "", "", "External Switch", ""));
        }

        [Fact]
        public void ConnectInterfaceToSwitchMovesTheAdapterPort()
        {
            string guid = Wmi.NewVm("Net02");
            Assert.Equal(0, HypOperations.AddNetworkAdapter("Net02", guid, "", "", "", "", "External Switch", "00155DAABB02"));
            ManagementObject adapter = Wmi.Parts(guid, "Msvm_SyntheticEthernetPortSettingData").Single();
            GlobalVars gv = SessionManager.FindSession("");
            // ConnectInterfaceToSwitch takes the VM object, the adapter's ElementName, the target
            // switch object and the local session rather than names.
            ManagementObject vm = Utility.GetTargetComputer("Net02", gv.m_MngScope, guid);
            ManagementObject target = (ManagementObject)Wmi.Query("select * from Msvm_VirtualEthernetSwitch where ElementName = 'Internal Switch'").Single();
            HypOperations.ConnectInterfaceToSwitch(vm, (string)adapter["ElementName"], target, gv);
            Assert.Equal(new[] { target.Path.Path }, (string[])PortOf(adapter)["HostResource"]);
        }

        [Fact]
        public void GetEthernetSwitchListNamesTheHostsSwitches()
        {
            List<string> switches;
            Assert.Equal(0, HypOperations.GetEthernetSwitchList(out switches, "", "", "", ""));
            // The local host lists two switches in this order; the cluster node lists one.
            Assert.Equal(new[] { "External Switch", "Internal Switch" }, switches);
            Assert.Equal(0, HypOperations.GetEthernetSwitchList(out switches, TestHosts.ClusterNode, "", TestHosts.ClusterUser, TestHosts.ClusterPassword));
            Assert.Equal(new[] { "Cluster Switch" }, switches);
        }
    }
}
