/*
 * Drives IBOperations the way native callers do, passing pinned char* strings, then checks each
 * outcome through HypOperations, RezoomOperations and the Wmi test helpers. Each test builds its
 * own VMs, disks, folders or host copy. The last test hand-builds the 24-byte native string layout
 * to check that NativeVector copies and releases it: size at offset 16, capacity at offset 20, and
 * a heap pointer once the capacity reaches 16.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using CalbeZo;
using Hypvmng;
using NativeCpp;
using Xunit;

namespace Hypvmng.Tests
{
    /// <summary>IBOperations called as native code calls it: with char* strings.</summary>
    public unsafe class CalbeZoTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// IBOperations.
        /// </summary>
        readonly IBOperations ops = new IBOperations();

        [Fact]
        public void VmMethodsChangeStateAddPairsAndDelete()
        {
            string guid = Wmi.NewVm("Native01");
            // fixed pins each string so its char* stays valid for the calls. The pointers must not
            // be used after the block ends.
            fixed (char* name = "Native01", id = guid, key = "Tier", value = "gold", empty = "")
            {
                Assert.Equal(0, ops.VmChangeStateMachine(name, id, 2, empty, empty, empty, empty));
                // State 2 is read back as 2. CheckpointTests treats this same state as running.
                Assert.Equal(2, HypOperations.VMGetMachineState("Native01", guid, "", "", "", ""));
                Assert.Equal(0, ops.VmAddKeyPair(name, id, key, value, empty, empty, empty, empty));
                string stored;
                HypOperations.VmGetKeyPairValue("Native01", guid, "Tier", out stored, "", "", "", "");
                Assert.Equal("gold", stored);
                // Deletion is confirmed by GUID through RezoomOperations rather than through
                // IBOperations.
                Assert.Equal(0, ops.VmDeleteMachine(name, id, empty, empty, empty, empty));
                Assert.False(RezoomOperations.DoesVmExistOnHostStc("", "", "", "", guid));
            }
        }

        [Fact]
        public void DiskAndNetworkMethodsCreateAndAttach()
        {
            string folder = TestHosts.NewFolder();
            string guid = Wmi.NewVm("Native02");
            fixed (char* name = "Native02", id = guid, dir = folder, parentFile = "parent.vhdx", childFile = "child.vhdx",
                parentPath = folder + "\\parent.vhdx", scsi = "SCSI 0", sw = "External Switch", mac = "00155DCCDD01", empty = "")
            {
                // Creates a 1 GiB (1073741824-byte) parent disk with type 3 and format 3. This
                // overload takes no parent argument.
                Assert.Equal(0, ops.CreateVirtualDisk(parentFile, dir, 3, 3, 1073741824, empty, empty, empty, empty));
                // Type 4 is a differencing disk on parentPath. Size 0 is passed, and DiskTests
                // shows that a child takes its parent's size.
                Assert.Equal(0, ops.CreateVirtualDisk(childFile, dir, parentPath, 4, 3, 0, empty, empty, empty, empty));
                Assert.True(File.Exists(folder + "\\child.vhdx"));
                fixed (char* childPath = folder + "\\child.vhdx")
                    Assert.Equal(0, ops.VmAddVirtualDisk(name, id, -1, childPath, scsi, 0, empty, empty, empty, empty));
                // The attached file's path is the first HostResource entry of the new storage
                // allocation.
                Assert.Equal(folder + "\\child.vhdx", ((string[])Wmi.Parts(guid, "Msvm_StorageAllocationSettingData").Single()["HostResource"])[0]);
                Assert.Equal(0, ops.VmAddNetWorkAdapter(name, id, sw, mac, empty, empty, empty, empty));
                Assert.Equal("00155DCCDD01", Wmi.Parts(guid, "Msvm_SyntheticEthernetPortSettingData").Single()["Address"]);
                // Operation 0 takes host disk 2 offline, which is checked through MSFT_Disk in the
                // Storage namespace. Operation 1 then brings it back online.
                Assert.Equal(0, ops.PhysicalDiskOperation(0, 2, empty, empty, empty, empty));
                Assert.True((bool)Wmi.Query("select * from MSFT_Disk where Number = 2", @"root\Microsoft\Windows\Storage").Single()["IsOffline"]);
                Assert.Equal(0, ops.PhysicalDiskOperation(1, 2, empty, empty, empty, empty));
            }
        }

        [Fact]
        public void CheckpointMethodsApplyExportAndDelete()
        {
            string folder = TestHosts.NewFolder(), export = TestHosts.NewFolder();
            string guid = Wmi.NewVm("Native03");
            Assert.Equal(0, HypOperations.CreateVirtualDisk("n3.vhdx", folder, "", 3, 3, 1073741824, "", "", "", ""));
            Assert.Equal(0, HypOperations.AddVirtualDisk("Native03", guid, -1, folder + "\\n3.vhdx", "SCSI 0", 0, "", "", "", ""));
            string standard, recovery, next;
            List<string> disks;
            VmReferencePoint point;
            HypOperations.VmCreateCheckpoint("Native03", guid, "", 2, "", "", "", "", out standard, out disks);
            HypOperations.VmCreateCheckpoint("Native03", guid, "", 32768, "", "", "", "", out recovery, out disks);
            // Only recovery-style checkpoints convert; a standard one gives 31 in CheckpointTests.
            // The resulting reference point is the base the export below is measured from.
            Assert.Equal(0, HypOperations.VmConvertVmBackupCheckpoint("Native03", guid, recovery, "", "", "", "", out point));
            HypOperations.VmCreateCheckpoint("Native03", guid, "", 32768, "", "", "", "", out next, out disks);
            fixed (char* name = "Native03", id = guid, cp = standard, cpNext = next, reference = point.srtInstanceID, dir = export, empty = "")
            {
                Assert.Equal(0, ops.VmGetApplyCheckpoint(name, id, cp, empty, empty, empty, empty));
                // Parent is a WMI path whose key ends with the checkpoint's InstanceID and a
                // closing quote. This shows the applied checkpoint is now the VM's parent.
                Assert.EndsWith("Microsoft:" + standard + "\"", (string)Wmi.Settings(guid)["Parent"]);
                Assert.Equal(0, ops.VmExportVmBackupCheckpoint(name, id, cpNext, reference, dir, empty, empty, empty, empty));
                Assert.True(File.Exists(Path.Combine(export, "Virtual Machines", guid + ".vmcx")));
                Assert.Equal(0, ops.VmGetDeleteCheckpoint(name, id, cp, empty, empty, empty, empty));
                // Deleting the same checkpoint again gives 15, and so does exporting from it once
                // it is gone.
                Assert.Equal(15, ops.VmGetDeleteCheckpoint(name, id, cp, empty, empty, empty, empty));
                Assert.Equal(15, ops.VmExportVmBackupCheckpoint(name, id, cp, reference, dir, empty, empty, empty, empty));
            }
        }

        [Fact]
        public void HostMethodsShareCreateFoldersAndControlServices()
        {
            string folder = TestHosts.NewFolder();
            fixed (char* path = folder, share = "Native04", text = "native share", newFolder = @"E:\Native04", empty = "")
            {
                Assert.Equal(0, ops.SetNetworkShare(true, path, share, text, empty, empty, empty, empty, empty));
                List<string> shares;
                HypOperations.GetNetworkShares("", "", "", "", out shares);
                // Shares are listed in the form name-[path].
                Assert.Contains("Native04-[" + folder + "]", shares);
                Assert.Equal(0, ops.SetNetworkShare(false, path, share, text, empty, empty, empty, empty, empty));
                Assert.Equal(0, ops.HostCreateFolder(newFolder, empty, empty, empty, empty));
                // HostCreateFolder starts cmd.exe /c md "E:\Native04" as a Win32_Process. WQL
                // doubles each backslash, and the C# literal doubles it again, so E:\ is written
                // here with four backslashes.
                Assert.Single(Wmi.Query("select * from Win32_Process where CommandLine = 'cmd.exe /c md \"E:\\\\Native04\"'", @"root\cimv2"));
            }
            // The body targets HVNATIVE, which WithCopy sets up from HVHOST01's definition. The
            // shutdown below is issued to that name.
            TestHosts.WithCopy("HVHOST01.xml", "HVHOST01", "HVNATIVE", () =>
            {
                fixed (char* host = "HVNATIVE", empty = "")
                {
                    Assert.Equal(0, ops.ServiceOperation(0, 1, true, host, empty, empty, empty));
                    // The same service call with the third argument set to false returns 25, where
                    // true returned 0.
                    Assert.Equal(25, ops.ServiceOperation(0, 1, false, host, empty, empty, empty));
                    Assert.Equal(0, ops.ShutRestOperation(0, host, empty, empty, empty));
                    // After ShutRestOperation(0), the host's cimv2 namespace no longer accepts a
                    // connection.
                    Assert.Throws<COMException>(() => new ManagementScope(@"\\HVNATIVE\root\cimv2", null).Connect());
                }
            });
        }

        /// <summary>
        /// Reads size from offset 16 and capacity from offset 20. From capacity 16 upward, the
        /// characters sit behind the pointer stored in the first bytes; below that, they are
        /// inline.
        /// </summary>
        static string Text(NativeVector* v)
        {
            byte* bytes = (byte*)v;
            uint size = *(uint*)(bytes + 16), capacity = *(uint*)(bytes + 20);
            byte* chars = capacity >= 16 ? *(byte**)v : bytes;
            return Encoding.ASCII.GetString(chars, (int)size);
        }

        /// <summary>
        /// Lays out a native string in place. "short" is stored inline with size 5 and capacity 15.
        /// The 45-character text gets a 46-byte AllocHGlobal block (including the terminator) and
        /// capacity 45, and AllocHGlobal pairs with the FreeHGlobal that Module1.Tidy uses.
        /// </summary>
        static void Assign(NativeVector* v, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text + "\0");
            byte* bytes = (byte*)v;
            byte* chars = bytes;
            if (text.Length >= 16)
            {
                chars = (byte*)Marshal.AllocHGlobal(data.Length);
                *(byte**)v = chars;
            }
            Marshal.Copy(data, 0, (System.IntPtr)chars, data.Length);
            *(uint*)(bytes + 16) = (uint)text.Length;
            *(uint*)(bytes + 20) = text.Length >= 16 ? (uint)text.Length : 15u;
        }

        [Fact]
        public void NativeStringsAreCopiedAndReleased()
        {
            // One text fits the 16-byte buffer and one does not, so both the inline branch and the
            // heap branch run.
            foreach (string text in new[] { "short", "a string too long for the sixteen byte buffer" })
            {
                NativeVector source, copy;
                Assign(&source, text);
                NativeVector.CopyFrom(&copy, &source);
                Assert.Equal(text, Text(&copy));
                Assert.Equal(text, Text(&source));
                NativeVector.Release(&copy);
                Assert.Equal("", Text(&copy));
                // WriteLogLine also leaves its argument empty, so it disposes of the string it is
                // given.
                ops.WriteLogLine(&source);
                Assert.Equal("", Text(&source));
            }
        }
    }
}
