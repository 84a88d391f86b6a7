/*
 * Exercises the checkpoint operations end to end on VMs built per test. Each VM gets a 20 GiB disk
 * on SCSI 0, and checkpoints are made by type number through VmCreateCheckpoint. The tests follow
 * checkpoints through creation, listing, apply, delete and conversion to reference points. They
 * then export, delete and re-import a VM, and check the error codes for unknown VMs, checkpoints
 * and reference points.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Hypvmng;
using Xunit;

namespace Hypvmng.Tests
{
    public class CheckpointTests
    {
        /// <summary>A stopped VM with one disk on SCSI 0; returns its GUID and the disk's path.</summary>
        static string NewVmWithDisk(string name, out string disk)
        {
            string folder = TestHosts.NewFolder();
            string guid = Wmi.NewVm(name);
            // 21474836480 bytes is 20 × 1073741824, that is 20 GiB. In DiskTests, type 3 is the
            // dynamic type and format 3 is the .vhdx format.
            Assert.Equal(0, HypOperations.CreateVirtualDisk(name + ".vhdx", folder, "", 3, 3, 21474836480, "", "", "", ""));
            disk = folder + "\\" + name + ".vhdx";
            Assert.Equal(0, HypOperations.AddVirtualDisk(name, guid, -1, disk, "SCSI 0", 0, "", "", "", ""));
            return guid;
        }

        /// <summary>
        /// Creates a checkpoint of the given type, asserts success and returns its bare GUID,
        /// dropping the disk list.
        /// </summary>
        static string Checkpoint(string vm, string guid, string name, int type)
        {
            string id;
            List<string> disks;
            Assert.Equal(0, HypOperations.VmCreateCheckpoint(vm, guid, name, type, "", "", "", "", out id, out disks));
            return id;
        }

        [Fact]
        public void VmCreateCheckpointMakesStandardAndRecoveryCheckpoints()
        {
            string disk, id;
            string guid = NewVmWithDisk("Cp01", out disk);
            List<string> disks;
            Assert.Equal(0, HypOperations.VmCreateCheckpoint("Cp01", guid, "Before patch", 2, "", "", "", "", out id, out disks));
            // The id comes back as a bare uppercase GUID, without the "Microsoft:" prefix that its
            // InstanceID carries.
            Assert.Matches("^[0-9A-F-]{36}$", id);
            // the VM's disks now: the new differencing disk on top of the checkpoint's
            Assert.EndsWith("Cp01_" + id + ".avhdx", Assert.Single(disks));
            // Type 40001 also yields a recovery checkpoint, with ConsistencyLevel 1.
            string recovery = Checkpoint("Cp01", guid, "", 40001);
            ManagementBaseObject[] checkpoints = Wmi.Query("select * from Msvm_VirtualSystemSettingData where VirtualSystemIdentifier = '" + guid + "'")
                .Where(s => (string)s["InstanceID"] != "Microsoft:" + guid).ToArray();
            ManagementBaseObject standard = checkpoints.Single(s => (string)s["InstanceID"] == "Microsoft:" + id);
            Assert.Equal("Before patch", standard["ElementName"]);
            Assert.Equal("Microsoft:Hyper-V:Snapshot:Realized", standard["VirtualSystemType"]);
            ManagementBaseObject second = checkpoints.Single(s => (string)s["InstanceID"] == "Microsoft:" + recovery);
            Assert.Equal("Microsoft:Hyper-V:Snapshot:Recovery", second["VirtualSystemType"]);
            Assert.Equal((ushort)1, second["ConsistencyLevel"]);
            // each differencing disk is named after the base disk, so the 7th and 8th checkpoints still fit a file name
            for (int n = 3; n <= 8; n++)
                Checkpoint("Cp01", guid, "Checkpoint " + n, 2);
            // A VM name that doesn't exist gives 7.
            Assert.Equal(7, HypOperations.VmCreateCheckpoint("NoSuchVm", "", "", 2, "", "", "", "", out id, out disks));
        }

        [Fact]
        public void VmGetCheckpointsListsDatesDisksAndTheCurrentPoint()
        {
            string disk;
            string guid = NewVmWithDisk("Cp02", out disk);
            string id = Checkpoint("Cp02", guid, "Listed", 2);
            List<VmCheckPointData> list;
            // The list holds the checkpoints and, as its last entry, one named -NJCURRENTNJ- for
            // the VM's current state.
            Assert.Equal(0, HypOperations.VmGetCheckpoints("Cp02", guid, "", "", "", "", "", out list));
            VmCheckPointData cp = list.Single(c => c.strCheckpointID == id);
            Assert.Equal("Listed", cp.strCheckpointName);
            // The date is in CIM datetime form: 14 digits, a dot, 6 digits and +000.
            Assert.Matches(@"^\d{14}\.\d{6}\+000$", cp.strCheckpointDate);
            VmDiskInfo cpDisk = Assert.Single(cp.lstSnapshotVirtualDisk);
            Assert.Equal(disk, cpDisk.strVirtualDisk);
            // Sizes are decimal strings; this one is the 20 GiB the helper asked for.
            Assert.Equal("21474836480", cpDisk.strDiskSize);
            VmCheckPointData current = list.Last();
            Assert.Equal("-NJCURRENTNJ-", current.strCheckpointName);
            // The current state runs on the differencing disk the checkpoint made, whose name ends
            // in _<id>.avhdx.
            Assert.EndsWith("_" + id + ".avhdx", Assert.Single(current.lstSnapshotVirtualDisk).strVirtualDisk);

            ManagementObject found;
            // GetCheckPointObject takes the bare id and returns the settings object whose
            // InstanceID is that id with the Microsoft: prefix.
            Assert.Equal(0, HypOperations.GetCheckPointObject("Cp02", guid, id, "", "", "", "", out found));
            Assert.Equal("Microsoft:" + id, found["InstanceID"]);
        }

        [Fact]
        public void VmApplyCheckpointBringsTheStoppedVmBack()
        {
            string disk;
            string guid = NewVmWithDisk("Cp03", out disk);
            string id = Checkpoint("Cp03", guid, "Small", 2);
            GlobalVars gv = SessionManager.FindSession("");
            ManagementObject vm = Utility.GetTargetComputer("Cp03", gv.m_MngScope, guid);
            // SetVmRamSize takes the VM object and the session's GlobalVars, so both are fetched
            // first. It raises the RAM from the 1024 held at checkpoint time to 8192.
            HypOperations.SetVmRamSize(vm, "8192", gv);
            Assert.Equal((ulong)8192, Wmi.Parts(guid, "Msvm_MemorySettingData").Single()["VirtualQuantity"]);
            Assert.Equal(0, HypOperations.VmApplyCheckpoint("Cp03", guid, id, "", "", "", ""));
            // Applying the checkpoint restores its memory and moves the VM onto a new differencing
            // disk file, so HostResource no longer names the base disk.
            Assert.Equal((ulong)1024, Wmi.Parts(guid, "Msvm_MemorySettingData").Single()["VirtualQuantity"]);
            string current = ((string[])Wmi.Parts(guid, "Msvm_StorageAllocationSettingData").Single()["HostResource"])[0];
            Assert.NotEqual(disk, current);
            Assert.True(File.Exists(current));
            Assert.Equal(15, HypOperations.VmApplyCheckpoint("Cp03", guid, "00000000-0000-0000-0000-000000000000", "", "", "", ""));
            // a running VM can't be taken back: the refused apply is reported
            Assert.Equal(0, HypOperations.VMChangeStateMachine("Cp03", guid, 2, "", "", "", ""));
            Assert.Equal(ErrorCodes.ErrorGeneralException, HypOperations.VmApplyCheckpoint("Cp03", guid, id, "", "", "", ""));
        }

        [Fact]
        public void VmDeleteCheckpointRemovesIt()
        {
            string disk;
            string guid = NewVmWithDisk("Cp04", out disk);
            string id = Checkpoint("Cp04", guid, "Doomed", 2);
            // After a delete, the checkpoint is gone from the list, and a second delete of the
            // same id gives 15.
            Assert.Equal(0, HypOperations.VmDeleteCheckpoint("Cp04", guid, id, "", "", "", ""));
            List<VmCheckPointData> list;
            HypOperations.VmGetCheckpoints("Cp04", guid, "", "", "", "", "", out list);
            Assert.DoesNotContain(list, c => c.strCheckpointID == id);
            Assert.Equal(15, HypOperations.VmDeleteCheckpoint("Cp04", guid, id, "", "", "", ""));
        }

        [Fact]
        public void RecoveryCheckpointsBecomeReferencePointsAndExportAndImportAgain()
        {
            string disk;
            string guid = NewVmWithDisk("Cp05", out disk);
            string standard = Checkpoint("Cp05", guid, "Standard", 2);
            VmReferencePoint point;
            // A standard checkpoint cannot become a reference point, so the call gives 31.
            Assert.Equal(31, HypOperations.VmConvertVmBackupCheckpoint("Cp05", guid, standard, "", "", "", "", out point));

            // Type 40002 gives a recovery checkpoint whose reference point carries
            // ConsistencyLevel 2, just as 40001 gave level 1.
            string recovery = Checkpoint("Cp05", guid, "", 40002);
            Assert.Equal(0, HypOperations.VmConvertVmBackupCheckpoint("Cp05", guid, recovery, "", "", "", "", out point));
            Assert.Equal(2, point.nConsistencyLevel);
            Assert.Equal(1, point.nReferencePointType);
            Assert.Equal(guid, point.strVirtualSystemIdentifier);
            // The point holds one disk identifier, an uppercase GUID, and one change tracking id
            // starting with rctX:, both for the VM's single disk.
            Assert.Matches("^[0-9A-F-]{36}$", Assert.Single(point.lstVirtualDiskIdentifiers));
            Assert.StartsWith("rctX:", Assert.Single(point.ResilientChangeTrackingIdentifiers));
            ManagementObjectCollection points;
            Assert.Equal(0, HypOperations.VmGetReferencePoints("Cp05", guid, "", "", "", "", out points));
            // VmGetReferencePoints lists exactly the point just made.
            Assert.Equal(point.srtInstanceID, Assert.Single(points.Cast<ManagementObject>())["InstanceID"]);

            string next = Checkpoint("Cp05", guid, "", 32768);
            string folder = TestHosts.NewFolder();
            // An unknown reference point gives 32. With the real one, the export writes the .vmcx
            // and one disk file.
            Assert.Equal(32, HypOperations.VmExportVmBackupCheckpoint("Cp05", guid, next, "Microsoft:NoSuchPoint", folder, "", "", "", ""));
            Assert.Equal(0, HypOperations.VmExportVmBackupCheckpoint("Cp05", guid, next, point.srtInstanceID, folder, "", "", "", ""));
            string definition = Path.Combine(folder, "Virtual Machines", guid + ".vmcx");
            Assert.True(File.Exists(definition));
            string exported = Path.GetFileName(Assert.Single(Directory.GetFiles(Path.Combine(folder, "Virtual Hard Disks"))));
            // Backslashes become '/' so that Path.GetFileName splits the Windows path even where
            // '\' is not a separator. For ...\Cp05.vhdx, the exported file must start with Cp05_.
            Assert.StartsWith(Path.GetFileName(disk.Replace('\\', '/')).Replace(".vhdx", "_"), exported);

            Assert.Equal(0, HypOperations.VmDeleteMachine("Cp05", guid, "", "", "", ""));
            // The VM is deleted first and then imported from the exported definition plus the
            // folder holding its disks. It comes back under the same GUID and name, running on the
            // exported disk.
            Assert.Equal(0, HypOperations.StcImportFromXml("", "", "", "", definition, folder));
            var guests = new List<VmGuestInfo>();
            HypOperations.VmGetGuestMachinesStc("", "", "", "", ref guests);
            Assert.Equal("Cp05", guests.Single(g => g.strGuestUUID == guid).strGuestName);
            Assert.EndsWith(exported, ((string[])Wmi.Parts(guid, "Msvm_StorageAllocationSettingData").Single()["HostResource"])[0]);
            // a definition that is missing, or whose VM exists already, is not imported
            Assert.Equal(18, HypOperations.StcImportFromXml("", "", "", "", definition + ".none", folder));
            Assert.Equal(18, HypOperations.StcImportFromXml("", "", "", "", definition, folder));
        }
    }
}
