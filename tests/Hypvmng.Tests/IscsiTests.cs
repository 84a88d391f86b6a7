/*
 * Tests the iSCSI initiator wrappers and the image mount path. Portals and targets on a loopback
 * portal are driven through both iScsiOperator and MsiSCSIInitiator. Local services are started
 * and stopped through RezoomOperations, and an image is mounted as an iSCSI target described under
 * the service's registry key. The mount program is also started and killed. The first test removes
 * its portal, and the mount test disconnects its target and deletes the service's key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Hypvmng;
using ISCSI;
using Microsoft.Win32;
using Xunit;

namespace Hypvmng.Tests
{
    public class IscsiTests
    {
        /// <summary>
        /// Node address that the loopback portal exposes; the connect, disconnect and list calls
        /// name it.
        /// </summary>
        const string Target = "iqn.2026-01.com.example.rezoom:target50-img01";

        [Fact]
        public void PortalsAndTargetsAreAddedListedConnectedAndRemoved()
        {
            TestHosts.WithCopy("HVHOST01.xml", "HVHOST01", "HVISCSI", () =>
            {
                MsiSCSIInitiator initiator = new MsiSCSIInitiator();
                List<CS_PORTAL_ITEM> portals;
                List<CS_TARGET_ITEM> targets;
                List<uint> disks;
                // iScsiOperator and MsiSCSIInitiator are used for the same operations, so both
                // paths are checked against one host.
                Assert.Equal(0, iScsiOperator.IscsiAddTargetPortal("HVISCSI", "", "", "", "iqn.initiator", "127.0.0.1", 3260, true));
                Assert.Equal(0, initiator.GetPortalalList("HVISCSI", "", "", "", out portals));
                CS_PORTAL_ITEM portal = Assert.Single(portals);
                Assert.Equal(new[] { "127.0.0.1", "3260", "iqn.initiator" }, new[] { portal.strTargetPortalAddress, portal.strTargetPortalPortNumber, portal.strInitiatorInstanceName });
                Assert.Equal(ErrorCodes.ErrorIscisiAddPortalItem, initiator.AddTargetPortal("HVISCSI", "", "", "", "", "192.0.2.250", 3260, true));

                Assert.Equal(0, iScsiOperator.IscsiGetTargetsOnPortal("HVISCSI", "", "", "", "127.0.0.1", out targets));
                CS_TARGET_ITEM target = Assert.Single(targets);
                Assert.Equal(Target, target.strNodeAddress);
                Assert.False(target.bisConnected);
                Assert.Equal(ErrorCodes.ErrorIscisiPotalNotFound, initiator.GetTargetsOnPortal("HVISCSI", "", "", "", "192.0.2.250", out targets));

                // true connects and the target surfaces as disk 4; bisConnected follows the
                // connect and disconnect calls.
                Assert.Equal(0, iScsiOperator.IscsiConnectToTarget(out disks, true, "HVISCSI", "", "", "", "127.0.0.1", Target, 3260));
                Assert.Equal(new uint[] { 4 }, disks);
                initiator.GetTargetsOnPortal("HVISCSI", "", "", "", "127.0.0.1", out targets);
                Assert.True(targets.Single().bisConnected);
                Assert.Equal(0, initiator.ConnectToTarget(out disks, false, "HVISCSI", "", "", "", "127.0.0.1", Target, 3260));
                initiator.GetTargetsOnPortal("HVISCSI", "", "", "", "127.0.0.1", out targets);
                Assert.False(targets.Single().bisConnected);
                Assert.Equal(ErrorCodes.ErrorIscisiTargetNotFound, initiator.ConnectToTarget(out disks, true, "HVISCSI", "", "", "", "127.0.0.1", "iqn.none", 3260));

                // AddTargetPortal with false removes the portal, leaving the list empty.
                Assert.Equal(0, initiator.AddTargetPortal("HVISCSI", "", "", "", "", "127.0.0.1", 3260, false));
                initiator.GetPortalalList("HVISCSI", "", "", "", out portals);
                Assert.Empty(portals);
            });
        }

        [Fact]
        public void LocalServicesAreReadStartedAndStopped()
        {
            RezoomOperations rezoom = new RezoomOperations();
            // GetServiceStatus returns the ServiceControllerStatus value as a uint, and 0, which
            // no status uses, for a service that does not exist.
            Assert.Equal((uint)ServiceControllerStatus.Stopped, rezoom.GetServiceStatus("SbyAipService"));
            // SetServiceStatus takes 0 to start and 1 to stop; it returns 0 on success and 1 for
            // an empty or unknown name.
            Assert.Equal(0u, rezoom.SetServiceStatus("SbyAipService", 0));
            Assert.Equal((uint)ServiceControllerStatus.Running, rezoom.GetServiceStatus("SbyAipService"));
            Assert.Equal(0u, rezoom.SetServiceStatus("SbyAipService", 1));
            Assert.Equal((uint)ServiceControllerStatus.Stopped, rezoom.GetServiceStatus("SbyAipService"));
            Assert.Equal(0u, rezoom.GetServiceStatus("NoSuchService"));
            Assert.Equal(1u, rezoom.SetServiceStatus("", 0));
            Assert.Equal(1u, rezoom.SetServiceStatus("NoSuchService", 0));
        }

        [Fact]
        public void MountImageIscsiRegistersConnectsAndBringsTheDisksOnline()
        {
            const string Key = @"SYSTEM\CurrentControlSet\Services\NJISCSIService\ISCSI";
            // The service's ISCSI key has to exist for the mount to register the image under it;
            // CreateSubKey leaves an existing key as is.
            Registry.LocalMachine.CreateSubKey(Key).Close();
            RezoomOperations rezoom = new RezoomOperations();
            string drives;
            rezoom.SetServiceStatus("NJISCSIService", 1);
            // With NJISCSIService stopped the mount returns -1; that service and MSiSCSI are then
            // started for the next attempt.
            Assert.Equal(-1, RezoomOperations.MountImageISCSIStc(@"D:\Images\img01.nbd", "secret", "backup", "netsecret", "target50", out drives));
            rezoom.SetServiceStatus("NJISCSIService", 0);
            rezoom.SetServiceStatus("MSiSCSI", 0);

            Assert.Equal(0, RezoomOperations.MountImageISCSIStc(@"D:\Images\img01.nbd", "secret", "backup", "netsecret", "target50", out drives));
            // drives holds the number of the disk that came online, "4" here.
            Assert.Equal("4", drives);
            // The target is registered under a Target50 subkey built from the target id, with the
            // image path as ImagePath0 and TargetEnabled set to 1.
            using (RegistryKey entry = Registry.LocalMachine.OpenSubKey(Key + @"\Target50"))
            {
                Assert.Equal(@"D:\Images\img01.nbd", entry.GetValue("ImagePath0"));
                Assert.Equal("target50", entry.GetValue("TargetId"));
                Assert.Equal(1, entry.GetValue("TargetEnabled"));
            }
            List<CS_PORTAL_ITEM> portals;
            new MsiSCSIInitiator().GetPortalalList("", "", "", "", out portals);
            // The mount also adds a loopback portal and brings disk 4 online.
            Assert.Contains(portals, p => p.strTargetPortalAddress == "127.0.0.1");
            Assert.False((bool)Wmi.Query("select * from MSFT_Disk where Number = 4", @"root\Microsoft\Windows\Storage").Single()["IsOffline"]);

            // RemoveISCSITargetStc deletes the Target50 subkey; the target is then disconnected by
            // hand.
            Assert.Equal(0, RezoomOperations.RemoveISCSITargetStc("Target50"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Key + @"\Target50"));
            List<uint> disks;
            new MsiSCSIInitiator().ConnectToTarget(out disks, false, "", "", "", "", "127.0.0.1", Target, 3260);

            // without the service's ISCSI key nothing is registered, and the mount goes on
            Registry.LocalMachine.DeleteSubKeyTree(Key);
            Assert.Equal(0, RezoomOperations.MountImageISCSIStc(@"D:\Images\img01.nbd", "secret", "backup", "netsecret", "target50", out drives));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Key));
            new MsiSCSIInitiator().ConnectToTarget(out disks, false, "", "", "", "", "127.0.0.1", Target, 3260);
        }

        [Fact]
        public void RezoomMountIsStartedBesideTheProgramAndKilled()
        {
            string cwd = Directory.GetCurrentDirectory();
            // The working directory points at the test binaries' folder, where
            // CheckAndRunRezoomMnt starts the program from, and is restored in finally.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            int id;
            try
            {
                id = HypOperations.CheckAndRunRezoomMnt();
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
            // The id is positive and the process is running. Once KillRezoomMnt returns true and
            // the process exits, GetProcessById throws ArgumentException because no such process
            // remains.
            Assert.True(id > 0);
            Assert.False(Process.GetProcessById(id).HasExited);
            Assert.True(HypOperations.KillRezoomMnt(id));
            Process.GetProcessById(id).WaitForExit(5000);
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(id));
        }
    }
}
