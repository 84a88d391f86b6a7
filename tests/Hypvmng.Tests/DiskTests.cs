/*
 * Checks the virtual and physical disk operations of HypOperations. Disks are made with
 * CreateVirtualDisk and read back through the image management service's
 * GetVirtualHardDiskSettingData, whose embedded instance text is turned into a settings object.
 * Attached disks and drives are read from the VM's allocation settings. The tests cover disk types
 * and formats, differencing parents, where AddVirtualDisk and the Attach methods place disks and
 * drives, the generation 2 boot order, and the host disk operations.
 */
using System.IO;
using System.Linq;
using System.Management;
using Hypvmng;
using Xunit;

namespace Hypvmng.Tests
{
    public class DiskTests
    {
        /// <summary>
        /// 10 GiB, that is 10 × 1073741824 bytes.
        /// </summary>
        const ulong Size = 10737418240;

        /// <summary>The disk's settings as the host's image management service reads them.</summary>
        static ManagementBaseObject DiskData(string path)
        {
            ManagementObject ims = (ManagementObject)Wmi.Query("select * from Msvm_ImageManagementService").Single();
            ManagementBaseObject inParams = ims.GetMethodParameters("GetVirtualHardDiskSettingData");
            inParams["Path"] = path;
            // SettingData is an embedded INSTANCE document rather than an object, so it goes
            // through ParseInstance. Every value read from it is a string, which is why the
            // asserts compare text.
            ManagementBaseObject outParams = ims.InvokeMethod("GetVirtualHardDiskSettingData", inParams, null);
            Assert.Equal(0u, (uint)outParams["ReturnValue"]);
            return ParseInstance((string)outParams["SettingData"]);
        }

        /// <summary>
        /// Copies the NAME and inner text of each PROPERTY element directly under the root onto a
        /// new Msvm_VirtualHardDiskSettingData. Deeper or differently named elements are not read.
        /// </summary>
        static ManagementBaseObject ParseInstance(string text)
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(text);
            var result = new ManagementClass(new ManagementPath("Msvm_VirtualHardDiskSettingData"), null).CreateInstance();
            foreach (System.Xml.XmlElement p in doc.DocumentElement.SelectNodes("PROPERTY"))
                result[p.GetAttribute("NAME")] = p.InnerText;
            return result;
        }

        /// <summary>
        /// Asserts that creation succeeds and returns folder\name, the path that later calls need.
        /// </summary>
        static string NewDisk(string folder, string name, ushort type, ushort format, string parent = "")
        {
            Assert.Equal(0, HypOperations.CreateVirtualDisk(name, folder, parent, type, format, Size, "", "", "", ""));
            return folder + "\\" + name;
        }

        [Fact]
        public void CreateVirtualDiskMakesEachTypeAndFormat()
        {
            string folder = TestHosts.NewFolder();
            ManagementBaseObject fixedVhdx = DiskData(NewDisk(folder, "fixed.vhdx", 2, 3));
            // Type 2 with format 3 gives the fixed .vhdx, and MaxInternalSize echoes the 10 GiB
            // asked for.
            Assert.Equal(new[] { "2", "3", Size.ToString() }, new[] { fixedVhdx["Type"], fixedVhdx["Format"], fixedVhdx["MaxInternalSize"] });
            ManagementBaseObject dynamicVhd = DiskData(NewDisk(folder, "dynamic.vhd", 3, 2));
            Assert.Equal(new[] { "3", "2", Size.ToString() }, new[] { dynamicVhd["Type"], dynamicVhd["Format"], dynamicVhd["MaxInternalSize"] });

            // a differencing disk on a checkpoint's .avhdx: the parent is renamed to .vhdx and the child takes its size
            Assert.Equal(0, HypOperations.CreateVirtualDisk("base.avhdx", folder, "", 3, 3, 4 * Size, "", "", "", ""));
            ManagementBaseObject child = DiskData(NewDisk(folder, "child.vhdx", 4, 3, folder + "\\base.avhdx"));
            Assert.Equal("4", child["Type"]);
            // The parent is now referenced as base.vhdx, and the .avhdx file no longer exists. The
            // child reports 4 × Size = 42949672960 bytes.
            Assert.Equal(folder + "\\base.vhdx", child["ParentPath"]);
            Assert.Equal((4 * Size).ToString(), child["MaxInternalSize"]);
            Assert.False(File.Exists(folder + "\\base.avhdx"));
            // the .avhdx that a checkpoint made carries no sector or block sizes
            string guid = Wmi.NewVm("Diff01");
            Assert.Equal(0, HypOperations.AddVirtualDisk("Diff01", guid, -1, NewDisk(folder, "vm.vhdx", 3, 3), "SCSI 0", 0, "", "", "", ""));
            string id;
            System.Collections.Generic.List<string> disks;
            // The checkpoint's disk list holds the new vm_<id>.avhdx. A child made on it finds its
            // parent under the .vhdx name, vm_<id>.vhdx.
            Assert.Equal(0, HypOperations.VmCreateCheckpoint("Diff01", guid, "", 2, "", "", "", "", out id, out disks));
            Assert.Equal(0, HypOperations.CreateVirtualDisk("restore.vhdx", folder, Assert.Single(disks), 4, 3, 0, "", "", "", ""));
            Assert.Equal(folder + "\\vm_" + id + ".vhdx", DiskData(folder + "\\restore.vhdx")["ParentPath"]);

            // A differencing disk without a parent gives 12.
            Assert.Equal(12, HypOperations.CreateVirtualDisk("orphan.vhdx", folder, "", 4, 3, Size, "", "", "", ""));
        }

        [Fact]
        public void SetParentVirtualDiskRenamesTheChildAndPointsItAtTheParent()
        {
            string folder = TestHosts.NewFolder();
            string first = NewDisk(folder, "first.vhdx", 3, 3);
            string second = NewDisk(folder, "second.vhdx", 3, 3);
            string child = NewDisk(folder, "child.vhdx", 4, 3, first);
            // The child ends up as child.avhdx with second as its parent, and the old .vhdx name
            // is gone.
            Assert.Equal(0, HypOperations.SetParentVirtualDisk(child, second, false, "", "", "", ""));
            Assert.False(File.Exists(child));
            Assert.Equal(second, DiskData(folder + "\\child.avhdx")["ParentPath"]);
            File.Copy(first, folder + "\\lonely.vhdx");
            // lonely.vhdx is a plain copy of first with no parent. Pointing it at a missing file
            // gives 24.
            Assert.Equal(24, HypOperations.SetParentVirtualDisk(folder + "\\lonely.vhdx", folder + "\\none.vhdx", false, "", "", "", ""));
        }

        [Fact]
        public void AddVirtualDiskAttachesDisksAndDrivesWhereAsked()
        {
            string folder = TestHosts.NewFolder();
            string guid = Wmi.NewVm("Disk01", 1, 2);
            string ide = NewDisk(folder, "ide.vhd", 3, 2);
            string scsi = NewDisk(folder, "scsi.vhdx", 3, 3);
            // The third argument -1 with a path attaches that file: ide.vhd goes on IDE 1 unit 1,
            // and scsi.vhdx on SCSI 1 unit 3.
            Assert.Equal(0, HypOperations.AddVirtualDisk("Disk01", guid, -1, ide, "IDE 1", 1, "", "", "", ""));
            Assert.Equal(0, HypOperations.AddVirtualDisk("Disk01", guid, -1, scsi, "SCSI 1", 3, "", "", "", ""));
            // With an empty path, other values add drives. 2 passes host disk 2 through on SCSI 0
            // unit 0, 1000 adds a DVD drive on IDE 0 unit 1, and -1 adds an empty synthetic disk
            // drive on IDE 0 unit 0.
            Assert.Equal(0, HypOperations.AddVirtualDisk("Disk01", guid, 2, "", "SCSI 0", 0, "", "", "", ""));
            Assert.Equal(0, HypOperations.AddVirtualDisk("Disk01", guid, 1000, "", "IDE 0", 1, "", "", "", ""));
            Assert.Equal(0, HypOperations.AddVirtualDisk("Disk01", guid, -1, "", "IDE 0", 0, "", "", "", ""));
            // A SATA controller and SCSI 2 both give 2, and a third argument of 99 gives 5.
            Assert.Equal(2, HypOperations.AddVirtualDisk("Disk01", guid, -1, scsi, "SATA 0", 0, "", "", "", ""));
            Assert.Equal(2, HypOperations.AddVirtualDisk("Disk01", guid, -1, scsi, "SCSI 2", 0, "", "", "", ""));
            Assert.Equal(5, HypOperations.AddVirtualDisk("Disk01", guid, 99, "", "SCSI 0", 1, "", "", "", ""));

            // controller digit at offset 84 and unit at 86: the shape the dump parser reads
            ManagementObject[] disks = Wmi.Parts(guid, "Msvm_StorageAllocationSettingData");
            string ideId = (string)disks.Single(d => ((string[])d["HostResource"])[0] == ide)["InstanceID"];
            // The tail gives the controller index, the unit and the kind. IDE 1 unit 1 gives 1\1\L
            // and SCSI 1 unit 3 gives 1\3\L; drives end in D, as in 0\0\D and 0\1\D below.
            Assert.Equal("1\\1\\L", ideId.Substring(84));
            string scsiId = (string)disks.Single(d => ((string[])d["HostResource"])[0] == scsi)["InstanceID"];
            Assert.Equal("1\\3\\L", scsiId.Substring(84));
            ManagementObject[] drives = Wmi.Parts(guid, "Msvm_ResourceAllocationSettingData");
            ManagementObject physical = drives.Single(d => (string)d["ResourceSubType"] == "Microsoft:Hyper-V:Physical Disk Drive");
            Assert.Contains("Microsoft:PhysicalDisk2", ((string[])physical["HostResource"])[0]);
            Assert.Equal("0\\0\\D", ((string)physical["InstanceID"]).Substring(84));
            ManagementObject dvd = drives.Single(d => (string)d["ResourceSubType"] == "Microsoft:Hyper-V:Synthetic DVD Drive");
            Assert.Equal("0\\1\\D", ((string)dvd["InstanceID"]).Substring(84));
            // There are three synthetic disk drives: one for each of the two attached files and
            // the empty one added with -1.
            Assert.Equal(3, drives.Count(d => (string)d["ResourceSubType"] == "Microsoft:Hyper-V:Synthetic Disk Drive"));
        }

        [Fact]
        public void AddVirtualDiskKeepsTheGeneration2BootOrder()
        {
            string folder = TestHosts.NewFolder();
            string guid = Wmi.NewVm("Boot01", 2, 1);
            for (int unit = 0; unit < 3; unit++)
                Assert.Equal(0, HypOperations.AddVirtualDisk("Boot01", guid, -1, NewDisk(folder, "d" + unit + ".vhdx", 3, 3), "SCSI 0", unit, "", "", "", ""));
            string[] order = (string[])Wmi.Settings(guid)["BootSourceOrder"];
            // ResourceType 17 selects the drives, and ordering by AddressOnParent puts them in
            // units 0, 1, 2. BootSourceOrder must match that list path for path.
            string[] drives = Wmi.Parts(guid, "Msvm_ResourceAllocationSettingData").Where(d => (ushort)d["ResourceType"] == 17)
                .OrderBy(d => (string)d["AddressOnParent"]).Select(d => d.Path.Path).ToArray();
            // each AddVirtualDisk swaps the first two entries (twice here: [d1, d0], then [d0, d1, d2]); the rest of the order stays
            Assert.Equal(drives, order);
        }

        [Fact]
        public void AttachVirtualDiskAndAttachPhysicalDiskUseTheControllerAsked()
        {
            string folder = TestHosts.NewFolder();
            string guid = Wmi.NewVm("Attach01", 2, 1);
            string vhd = NewDisk(folder, "attached.vhdx", 3, 3);
            // AttachVirtualDisk takes no host arguments. The disk lands on SCSI 0 unit 2, which
            // reads back as 0\2\L.
            Assert.Equal(0, HypOperations.AttachVirtualDisk("Attach01", guid, vhd, "SCSI 0", 2));
            Assert.Equal(0, HypOperations.AttachPhysicalDisk("Attach01", guid, 3, "SCSI 0", 5, "", "", "", ""));
            // As with AddVirtualDisk, host disk 3 becomes a pass-through drive and 1000 becomes a
            // DVD drive, here at units 5 and 6.
            Assert.Equal(0, HypOperations.AttachPhysicalDisk("Attach01", guid, 1000, "SCSI 0", 6, "", "", "", ""));
            // Only the file attach creates a storage allocation, so there is a single one.
            ManagementObject disk = Wmi.Parts(guid, "Msvm_StorageAllocationSettingData").Single();
            Assert.Equal(vhd, ((string[])disk["HostResource"])[0]);
            Assert.Equal("0\\2\\L", ((string)disk["InstanceID"]).Substring(84));
            ManagementObject[] drives = Wmi.Parts(guid, "Msvm_ResourceAllocationSettingData");
            ManagementObject physical = drives.Single(d => (string)d["ResourceSubType"] == "Microsoft:Hyper-V:Physical Disk Drive");
            Assert.Equal("5", physical["AddressOnParent"]);
            Assert.Contains("Microsoft:PhysicalDisk3", ((string[])physical["HostResource"])[0]);
            Assert.Equal("6", drives.Single(d => (string)d["ResourceSubType"] == "Microsoft:Hyper-V:Synthetic DVD Drive")["AddressOnParent"]);
            // SCSI 3 gives 2, the same code the unknown controllers gave in AddVirtualDisk.
            Assert.Equal(2, HypOperations.AttachVirtualDisk("Attach01", guid, vhd, "SCSI 3", 0));
        }

        [Fact]
        public void PhysicalDiskOperationTakesAHostDiskOfflineOnlineClearsAndInitializesIt()
        {
            // Re-reads host disk 3 on each call, so every assert sees the state left by the last
            // operation.
            System.Func<ManagementBaseObject> disk = () => Wmi.Query("select * from MSFT_Disk where Number = 3", @"root\Microsoft\Windows\Storage").Single();
            // The operations are: 0 offline, 1 online, 2 clears the disk (PartitionStyle 0), and 3
            // initializes it (PartitionStyle 1).
            Assert.Equal(0, HypOperations.PhysicalDiskOperation(0, 3, "", "", "", ""));
            Assert.True((bool)disk()["IsOffline"]);
            Assert.Equal(0, HypOperations.PhysicalDiskOperation(1, 3, "", "", "", ""));
            Assert.False((bool)disk()["IsOffline"]);
            // Initializing fails on the disk as it stands, and succeeds once operation 2 has
            // cleared it.
            Assert.NotEqual(0, HypOperations.PhysicalDiskOperation(3, 3, "", "", "", ""));
            Assert.Equal(0, HypOperations.PhysicalDiskOperation(2, 3, "", "", "", ""));
            Assert.Equal((ushort)0, disk()["PartitionStyle"]);
            Assert.Equal(0, HypOperations.PhysicalDiskOperation(3, 3, "", "", "", ""));
            Assert.Equal((ushort)1, disk()["PartitionStyle"]);
        }
    }
}
