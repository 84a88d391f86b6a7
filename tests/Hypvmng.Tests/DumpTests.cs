/*
 * Exercises the dump of Hyper-V virtual machine data to XML files and the readers that parse it
 * back. DumpedVm builds a generation 1 VM with two disks and two checkpoints through
 * HypOperations, then dumps the local host's VMs into a fresh folder. Each test reads that folder
 * through RezoomOperations. The tests check the VM and checkpoint details, the file lists for the
 * whole VM, for one checkpoint and for the current point, and whether the VM can be restored under
 * a drive map. They also check the host match and a cluster dump with its cache cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Hypvmng;
using Xunit;

namespace Hypvmng.Tests
{
    public class DumpTests
    {
        /// <summary>
        /// Folder the test VM is created in; every expected configuration, snapshot and disk path
        /// below is built from it.
        /// </summary>
        const string Root = @"C:\VMs\Rezoom01";

        /// <summary>A generation 1 VM with disks on IDE 0 and SCSI 0 unit 12 and two checkpoints, dumped from the local host.</summary>
        static string DumpedVm(out string dir, out string first, out string second)
        {
            string guid;
            // Each HypOperations and RezoomOperations call returns 0 on success, so every setup
            // step is asserted; guid receives the new VM's identifier.
            Assert.Equal(0, HypOperations.VmCreateMachine("Rezoom01", 1024, 1, out guid, 1, 1, "", "", "", "", "", Root, false));
            Assert.Equal(0, HypOperations.AddVirtualDisk("Rezoom01", guid, -1, Root + @"\boot.vhd", "IDE 0", 0, "", "", "", ""));
            Assert.Equal(0, HypOperations.AddVirtualDisk("Rezoom01", guid, -1, Root + @"\data.vhdx", "SCSI 0", 12, "", "", "", ""));
            List<string> disks;
            // The new checkpoint's identifier goes to first; disks is overwritten by the next call
            // and never checked.
            Assert.Equal(0, HypOperations.VmCreateCheckpoint("Rezoom01", guid, "First", 2, "", "", "", "", out first, out disks));
            Assert.Equal(0, HypOperations.VmCreateCheckpoint("Rezoom01", guid, "Second", 2, "", "", "", "", out second, out disks));
            // The trailing slash lets callers append file names such as HOSTDATA.xml directly.
            dir = TestHosts.NewFolder() + "/";
            // Empty host and credential strings target the local host; the dump writes
            // HOSTDATA.xml and VM files named by GUID into dir, as the first test checks.
            Assert.Equal(0, RezoomOperations.DumpAllVirtualMachinesStc("", "", "", "", dir));
            return guid;
        }

        /// <summary>
        /// Reduces a disk list to its file paths so whole sequences can be compared in order.
        /// </summary>
        static string[] Files(List<RezoomDiskInfo> list)
        {
            return list.Select(f => f.strFileName).ToArray();
        }

        [Fact]
        public void DumpsAreWrittenAndReadBack()
        {
            string dir, first, second;
            string guid = DumpedVm(out dir, out first, out second);
            Assert.True(File.Exists(dir + "HOSTDATA.xml"));
            Assert.True(File.Exists(dir + TestHosts.LocalVmGuid + ".xml"));
            var vms = new List<string>();
            // The list is built from the dump folder, so it holds both the test VM and the host's
            // existing VM, but not the HVHOST01 entry.
            Assert.Equal(0, RezoomOperations.GetAllVirtualMachinesStc(dir, ref vms));
            Assert.Contains(guid, vms);
            Assert.Contains(TestHosts.LocalVmGuid, vms);
            Assert.DoesNotContain("HVHOST01", vms);

            RezoomVmInfo info = new RezoomVmInfo();
            Assert.Equal(0, RezoomOperations.GetRezoomVMInfoStc(dir, guid, ref info));
            Assert.Equal("Rezoom01", info.strVMname);
            Assert.Equal(guid, info.strVMGUID);
            // The 1024 passed at creation reads back as 1048576, which is 1024 times larger.
            Assert.Equal("1048576", info.strMemory);
            Assert.Equal("1", info.strProcessorCount);
            Assert.Equal(Root + @"\Virtual Machines\" + guid + ".vmcx", info.strVmConfigFile);
            Assert.True(info.isIDEPresent);
            Assert.Equal(1, info.nSCSIPresent);
            // each checkpoint moves the VM onto a new differencing disk named after the base disk: boot.vhd <- boot_First.avhd <- boot_Second.avhd
            Assert.Equal(new[] { Root + @"\boot_" + second + ".avhd", Root + @"\data_" + second + ".avhdx" }, Files(info.lstVirtualDisk));
            // Controller types come back as 0 for the IDE disk and 2 for the SCSI disk, in the
            // same order as the files.
            Assert.Equal(new[] { 0, 2 }, info.lstVirtualDisk.Select(d => d.nControllerType));
            Assert.Equal(new[] { 0, 12 }, info.lstVirtualDisk.Select(d => d.nUnitNum));
            // Names are sorted before comparing, so the test does not depend on the order
            // snapshots are listed in.
            Assert.Equal(new[] { "First", "Second" }, info.lstVirtualSnapshots.Select(s => s.strSSname).OrderBy(n => n));
            RezoomVmSnapshotInfo last = info.lstVirtualSnapshots.Single(s => s.strSSname == "Second");
            Assert.Equal(second, last.strSSGUID);
            Assert.Equal(first, last.strSSParentGUID);
            Assert.Equal(Root + @"\Snapshots\" + second + ".vmcx", last.strSSConfigFile);
            Assert.Equal(new[] { 0, 2 }, last.lstVirtualDisk.Select(d => d.nControllerType));
            Assert.Equal(new[] { 0, 12 }, last.lstVirtualDisk.Select(d => d.nUnitNum));
            // Dumping into a folder that does not exist returns ErrorGeneralException.
            Assert.Equal(ErrorCodes.ErrorGeneralException, RezoomOperations.DumpAllVirtualMachinesStc("", "", "", "", dir + "missing/"));
        }

        [Fact]
        public void GetListRezoomFilesListsEachMode()
        {
            string dir, first, second;
            string guid = DumpedVm(out dir, out first, out second);
            string boot = Root + @"\boot", data = Root + @"\data";

            var all = new List<RezoomDiskInfo>();
            // An empty snapshot argument asks for every file of the VM. The live configuration
            // comes first, marked isConfigFile, then the VM's .bin file. The list also holds
            // snapshot configurations, differencing disks and base disks.
            Assert.Equal(0, RezoomOperations.GetListRezoomFilesStc(dir, guid, "", ref all));
            Assert.Equal(Root + @"\Virtual Machines\" + guid + ".vmcx", all[0].strFileName);
            Assert.True(all[0].isConfigFile);
            // Root.Length + 18 skips the root plus the 18 characters of \Virtual Machines\ (two
            // backslashes and 16 characters between them), so the .bin file sits at Root\Virtual
            // Machines\<guid>\<guid>.bin.
            Assert.Equal(guid + @"\" + guid + ".bin", all[1].strFileName.Substring(Root.Length + 18));
            Assert.Contains(boot + "_" + second + ".avhd", Files(all));
            Assert.Contains(Root + @"\Snapshots\" + first + ".vmcx", Files(all));
            Assert.Contains(boot + ".vhd", Files(all));

            var chain = new List<RezoomDiskInfo>();
            // Naming the second checkpoint yields the first checkpoint's differencing disks and
            // then the base disks, child before parent.
            Assert.Equal(0, RezoomOperations.GetListRezoomFilesStc(dir, guid, second, ref chain));
            Assert.Equal(new[] { boot + "_" + first + ".avhd", data + "_" + first + ".avhdx", boot + ".vhd", data + ".vhdx" }, Files(chain));
            // Only the top pair of the chain is marked isTarget; the base disks are not.
            Assert.Equal(new[] { true, true, false, false }, chain.Select(f => f.isTarget));

            var current = new List<RezoomDiskInfo>();
            // "Current Point" stands for the running state. The chain starts at the second
            // checkpoint's disks and walks down to the base disks, with two files marked isTarget.
            Assert.Equal(0, RezoomOperations.GetListRezoomFilesStc(dir, guid, "Current Point", ref current));
            Assert.Equal(new[] { boot + "_" + second + ".avhd", data + "_" + second + ".avhdx", boot + "_" + first + ".avhd",
                data + "_" + first + ".avhdx", boot + ".vhd", data + ".vhdx" }, Files(current));
            Assert.Equal(2, current.Count(f => f.isTarget));
        }

        [Fact]
        public void IsVmRezoomableChecksTheFilesUnderTheDriveMap()
        {
            string dir, first, second;
            string guid = DumpedVm(out dir, out first, out second);
            string restore = TestHosts.NewFolder();
            var all = new List<RezoomDiskInfo>();
            RezoomOperations.GetListRezoomFilesStc(dir, guid, "", ref all);
            // Creates an empty placeholder under the restore folder for each listed file whose
            // controller type is -1 or above, or exactly -5, by swapping C: for that folder; other
            // entries get no file.
            foreach (RezoomDiskInfo f in all.Where(f => f.nControllerType >= -1 || f.nControllerType == -5))
                File.WriteAllText(f.strFileName.Replace("C:", restore), "");
            // The map sends C: to the restore folder; IsVmRezoomable looks for the needed files at
            // their mapped locations and reports failures as RezoomImageError entries.
            var maps = new Dictionary<string, string> { { "C:", restore } };
            var errors = new List<RezoomImageError>();
            RezoomOperations rezoom = new RezoomOperations();
            Assert.True(rezoom.IsVmRezoomable(dir, guid, maps, ref errors));
            Assert.Empty(errors);

            // Removing the base data disk yields exactly one error, code 601.
            File.Delete((Root + @"\data.vhdx").Replace("C:", restore));
            Assert.False(rezoom.IsVmRezoomable(dir, guid, maps, ref errors));
            Assert.Equal(601, Assert.Single(errors).errorCode);
            errors.Clear();
            // A map with no C: entry gives code 610 instead, and an unknown VM GUID below gives
            // 600; errors is cleared between calls so each check sees one entry.
            Assert.False(rezoom.IsVmRezoomable(dir, guid, new Dictionary<string, string> { { "D:", restore } }, ref errors));
            Assert.Equal(610, Assert.Single(errors).errorCode);
            errors.Clear();
            Assert.False(rezoom.IsVmRezoomable(dir, Guid.NewGuid().ToString().ToUpperInvariant(), maps, ref errors));
            Assert.Equal(600, Assert.Single(errors).errorCode);
        }

        [Fact]
        public void IsOriginalHostMatchesTheDumpedHostOnly()
        {
            string dir, first, second;
            DumpedVm(out dir, out first, out second);
            // Empty host arguments name the local host, which wrote HOSTDATA.xml, so it matches;
            // the cluster node does not.
            Assert.True(RezoomOperations.IsOriginalHostStc("", "", "", "", dir + "HOSTDATA.xml"));
            Assert.False(RezoomOperations.IsOriginalHostStc(TestHosts.ClusterNode, "", TestHosts.ClusterUser, TestHosts.ClusterPassword, dir + "HOSTDATA.xml"));
        }

        [Fact]
        public void ClusterDumpsNameTheSharedVolumesAndCacheTheVmFile()
        {
            // The cluster dump runs with the current directory set to a fresh folder; the finally
            // block restores the old one so other tests are unaffected.
            string cwd = Directory.GetCurrentDirectory();
            string work = TestHosts.NewFolder();
            Directory.SetCurrentDirectory(work);
            try
            {
                string dir = work + "\\";
                Assert.Equal(0, RezoomOperations.DumpAllVirtualMachinesStc(TestHosts.ClusterNode, "", TestHosts.ClusterUser, TestHosts.ClusterPassword, dir));
                XmlDocument host = new XmlDocument();
                host.LoadXml(File.ReadAllText(dir + "HOSTDATA.xml"));
                // HOSTDATA.xml marks a cluster host and describes its shared volume under CSV1
                // with path, disk number and partition number; CSV_Total counts the volumes, here
                // one.
                Assert.Equal("true", host.SelectSingleNode("/Msvm_ComputerSystem/iscluster").InnerText);
                Assert.Equal(@"C:\ClusterStorage\Volume1", host.SelectSingleNode("/Msvm_ComputerSystem/CSV1/Path").InnerText);
                Assert.Equal("5", host.SelectSingleNode("/Msvm_ComputerSystem/CSV1/Disk").InnerText);
                Assert.Equal("2", host.SelectSingleNode("/Msvm_ComputerSystem/CSV1/Partnum").InnerText);
                Assert.Equal("1", host.SelectSingleNode("/Msvm_ComputerSystem/CSV_Total").InnerText);
                // The cluster VM's file is written both to the dump folder and to the rzm_cache
                // folder under the shared volume's Windows\Temp\NJ path.
                Assert.True(File.Exists(dir + "8F1E2D3C-4B5A-4697-8899-AABBCCDDEEFF.xml"));
                Assert.True(File.Exists(@"C:\ClusterStorage\Volume1\Windows\Temp\NJ\rzm_cache\8F1E2D3C-4B5A-4697-8899-AABBCCDDEEFF.xml"));

                // the cache folders DeleteAllTempCacheFiles names; the rest of a shared volume's Windows folder stays
                Directory.CreateDirectory(@"C:\ClusterStorage\Volume2\Windows\Temp\NJ\rzm_cache");
                File.WriteAllText(@"C:\ClusterStorage\Volume2\Windows\kept.txt", "");
                Directory.CreateDirectory(@"c:\windows\temp\NJ\rzm_cache");
                File.WriteAllText(Path.Combine(@"c:\windows\temp\NJ\rzm_cache", "cached.xml"), "");
                // After the call, the cache folder is gone from both shared volumes and other
                // files under a volume's Windows folder survive. The local
                // c:\windows\temp\NJ\rzm_cache is emptied but kept, since GetFiles on it does not
                // throw.
                HypOperations.DeleteAllTempCacheFiles();
                Assert.False(Directory.Exists(@"C:\ClusterStorage\Volume1\Windows\Temp\NJ\rzm_cache"));
                Assert.False(Directory.Exists(@"C:\ClusterStorage\Volume2\Windows\Temp\NJ\rzm_cache"));
                Assert.True(File.Exists(@"C:\ClusterStorage\Volume2\Windows\kept.txt"));
                Assert.Empty(Directory.GetFiles(@"c:\windows\temp\NJ\rzm_cache"));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }
    }
}
