/*
 * Takes one VM through its life on the host with HypOperations: it creates the VM, starts it,
 * lists the guests and deletes it, printing each return code. Every later call names the VM by the
 * GUID that VmCreateMachine hands back through its out parameter, so the calls must run in this
 * order. The last line asks RezoomOperations whether a VM with that GUID is still on the host
 * after the delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Hypvmng;

// Creates a VM on the local (stand-in) host, starts it, lists the VMs and deletes it, printing what each call returned.
internal static class Program
{
    private static int Main()
    {
        Logger.SetLogFile(Path.Combine(Path.GetTempPath(), "HypvmngExample.log"));
        string strGuid;
        int nRet = HypOperations.VmCreateMachine("ExampleVm", 2048, 2, out strGuid, 2, 1, "created by the example", "", "", "", "",
            Path.Combine(Path.GetTempPath(), "ExampleVm"), true);
        Console.WriteLine("VmCreateMachine: {0}, GUID {1}", nRet, strGuid);

        nRet = HypOperations.VMChangeStateMachine("ExampleVm", strGuid, 2, "", "", "", "");
        Console.WriteLine("VMChangeStateMachine(start): {0}, state now {1}", nRet, HypOperations.VMGetMachineState("ExampleVm", strGuid, "", "", "", ""));

        List<VmGuestInfo> lstGuests = new List<VmGuestInfo>();
        nRet = HypOperations.VmGetGuestMachinesStc("", "", "", "", ref lstGuests);
        Console.WriteLine("VmGetGuestMachinesStc: {0}", nRet);
        foreach (VmGuestInfo guest in lstGuests)
        {
            Console.WriteLine("  {0} {1} memory {2} MB, {3} CPU(s)", guest.strGuestName, guest.strGuestUUID, guest.strMemVirtualQuantity, guest.strCpuVirtualQuantity);
        }

        nRet = HypOperations.VmDeleteMachine("ExampleVm", strGuid, "", "", "", "");
        Console.WriteLine("VmDeleteMachine: {0}, still there: {1}", nRet, RezoomOperations.DoesVmExistOnHostStc("", "", "", "", strGuid));
        return 0;
    }
}
