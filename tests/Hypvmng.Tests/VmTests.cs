/*
 * Drives VM lifecycle calls in HypOperations on the local host and checks the results twice:
 * through the library's own readers and directly through WMI with the Wmi helper. Most tests
 * create their own VM under a distinct name with Wmi.NewVm, so none depends on another's state;
 * the thumbnail test uses the shipped VM WebServer01. Unknown VM names make the state, key-value
 * and delete calls return 7.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using Hypvmng;
using Xunit;

namespace Hypvmng.Tests
{
    public class VmTests
    {
        [Fact]
        public void VmCreateMachineDefinesTheVmAsked()
        {
            string guid, root = TestHosts.NewFolder();
            Assert.Equal(0, HypOperations.VmCreateMachine("Create01", 2048, 4, out guid, 2, 2, "made by a test", "", "", "", "", root, true));
            // The GUID comes back as 36 characters of uppercase hex digits and hyphens.
            Assert.Matches("^[0-9A-F-]{36}$", guid);

            var guests = new List<VmGuestInfo>();
            Assert.Equal(0, HypOperations.VmGetGuestMachinesStc("", "", "", "", ref guests));
            VmGuestInfo vm = guests.Single(g => g.strGuestUUID == guid);
            Assert.Equal("Create01", vm.strGuestName);
            Assert.Equal("2048", vm.strMemVirtualQuantity);
            Assert.Equal("4", vm.strCpuVirtualQuantity);
            Assert.Equal("Microsoft:Hyper-V:Subtype:2", vm.strVmGeneration);
            Assert.True(RezoomOperations.DoesVmExistOnHostStc("", "", "", "", guid));

            ManagementObject settings = Wmi.Settings(guid);
            Assert.Equal(new[] { "made by a test" }, (string[])settings["Notes"]);
            Assert.Equal(root, settings["ConfigurationDataRoot"]);
            Assert.True((bool)settings["SecureBootEnabled"]);
            // Two SCSI controllers were asked for, and they are counted as the VM's allocations of
            // ResourceType 6.
            Assert.Equal(2, Wmi.Parts(guid, "Msvm_ResourceAllocationSettingData").Count(p => (ushort)p["ResourceType"] == 6));

            // the steps VmCreateMachine takes: notes can't be set this way on a v2 host; an unknown VM gets no controller
            GlobalVars gv = SessionManager.FindSession("");
            Assert.Equal(1, HypOperations.SetVmNotes(Utility.GetTargetComputer("Create01", gv.m_MngScope, guid), "changed", gv));
            Assert.Equal(2, HypOperations.AddSCSIController("NoSuchVm", "", gv));
        }

        [Fact]
        public void VmStateChangesAndIsReadBack()
        {
            string guid = Wmi.NewVm("State01");
            // A new VM reads back as 3; after that, each requested state is read back exactly as
            // given.
            Assert.Equal(3, HypOperations.VMGetMachineState("State01", guid, "", "", "", ""));
            Assert.Equal(0, HypOperations.VMChangeStateMachine("State01", guid, 2, "", "", "", ""));
            Assert.Equal(2, HypOperations.VMGetMachineState("State01", guid, "", "", "", ""));
            Assert.Equal(0, HypOperations.VMChangeStateMachine("State01", guid, 32768, "", "", "", ""));
            // With an empty name, the VM is found by its GUID alone.
            Assert.Equal(32768, HypOperations.VMGetMachineState("", guid, "", "", "", ""));
            Assert.Equal(0, HypOperations.VMChangeStateMachine("State01", guid, 32769, "", "", "", ""));
            Assert.Equal(32769, HypOperations.VMGetMachineState("State01", guid, "", "", "", ""));
            // With an empty GUID, the VM is found by its name alone.
            Assert.Equal(0, HypOperations.VMChangeStateMachine("State01", "", 3, "", "", "", ""));
            Assert.Equal(3, HypOperations.VMGetMachineState("State01", guid, "", "", "", ""));
            // From state 3, a request for 32768 returns 11.
            Assert.Equal(11, HypOperations.VMChangeStateMachine("State01", guid, 32768, "", "", "", ""));
            Assert.Equal(7, HypOperations.VMChangeStateMachine("NoSuchVm", "", 2, "", "", "", ""));
        }

        [Fact]
        public void KeyValuePairsAreStoredAndReadBack()
        {
            string guid = Wmi.NewVm("Kvp01");
            string value;
            Assert.Equal(0, HypOperations.VmAddKeyPair("Kvp01", guid, "BackupJob", "nightly", "", "", "", ""));
            Assert.Equal(0, HypOperations.VmAddKeyPair1("Kvp01", guid, "Owner", "ops", "", "", "", ""));
            // Adding a key that already exists returns 1 and keeps the first value, as the read
            // below shows.
            Assert.Equal(1, HypOperations.VmAddKeyPair("Kvp01", guid, "BackupJob", "weekly", "", "", "", ""));
            Assert.Equal(0, HypOperations.VmGetKeyPairValue("Kvp01", guid, "BackupJob", out value, "", "", "", ""));
            Assert.Equal("nightly", value);
            Assert.Equal(0, HypOperations.VmGetKeyPairValue("Kvp01", guid, "Owner", out value, "", "", "", ""));
            Assert.Equal("ops", value);
            // A missing key still returns 0, with an empty string as the value.
            Assert.Equal(0, HypOperations.VmGetKeyPairValue("Kvp01", guid, "Missing", out value, "", "", "", ""));
            Assert.Equal("", value);
            Assert.Equal(7, HypOperations.VmGetKeyPairValue("NoSuchVm", "", "BackupJob", out value, "", "", "", ""));
            Assert.Equal(7, HypOperations.VmAddKeyPair("NoSuchVm", "", "BackupJob", "x", "", "", "", ""));
        }

        [Fact]
        public void GetVmThumbNailSavesAn80By60Image()
        {
            string file = Path.Combine(TestHosts.NewFolder(), "thumb.png");
            Assert.True(HypOperations.GetVmThumbNail(file, TestHosts.LocalVmName, TestHosts.LocalVmGuid, "", "", "", ""));
            using (Bitmap image = new Bitmap(file))
            {
                // The saved thumbnail is 80 by 60 pixels.
                Assert.Equal(80, image.Width);
                Assert.Equal(60, image.Height);
            }
            // For an unknown VM the call returns false and writes no file.
            Assert.False(HypOperations.GetVmThumbNail(file + "2", "NoSuchVm", "", "", "", "", ""));
            Assert.False(File.Exists(file + "2"));
        }

        [Fact]
        public void VmDeleteMachineRemovesTheVm()
        {
            string guid = Wmi.NewVm("Delete01");
            Assert.Equal(0, HypOperations.VmDeleteMachine("Delete01", guid, "", "", "", ""));
            Assert.False(RezoomOperations.DoesVmExistOnHostStc("", "", "", "", guid));
            Assert.Empty(Wmi.Query("select * from Msvm_VirtualSystemSettingData where VirtualSystemIdentifier = '" + guid + "'"));
            // Deleting the same VM again returns 7, as for any unknown VM.
            Assert.Equal(7, HypOperations.VmDeleteMachine("Delete01", guid, "", "", "", ""));
        }
    }
}
