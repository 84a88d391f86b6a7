/*
 * Drives IBOperations through one call of each kind, passing every string argument as a pinned
 * char* the way native callers do, and prints what each call returned. It first points the log at
 * a temp file and makes sure the temp folder exists with no example.vhdx left from an earlier run,
 * so that CreateVirtualDisk can create the file again each time. The calls then run in order: the
 * pause before the resume, and the share created before it is deleted.
 */
using System;
using System.IO;
using CalbeZo;
using Hypvmng;

// Calls IBOperations with char* strings the way native code does, on the local (stand-in) host, printing what each call returned.
internal static unsafe class Program
{
    private static int Main()
    {
        Logger.SetLogFile(Path.Combine(Path.GetTempPath(), "CalbeZoExample.log"));
        string strFolder = Path.Combine(Path.GetTempPath(), "CalbeZoExample");
        Directory.CreateDirectory(strFolder);
        File.Delete(strFolder + "\\example.vhdx");
        IBOperations ops = new IBOperations();
        // The pointers are valid only inside this fixed block, so every call that uses them must
        // stay inside it. chEmpty is passed for each string argument the example leaves blank.
        fixed (char* chVmName = "WebServer01", chGuid = "5C3E4A1B-9D2F-4E8A-B6C7-1A2B3C4D5E6F", chKey = "Example", chValue = "CalbeZo",
            chFolder = strFolder, chFile = "example.vhdx", chShare = "CalbeZoExample", chText = "example share", chEmpty = "")
        {
            Console.WriteLine("VmAddKeyPair: {0}", ops.VmAddKeyPair(chVmName, chGuid, chKey, chValue, chEmpty, chEmpty, chEmpty, chEmpty));
            Console.WriteLine("VmChangeStateMachine(pause): {0}", ops.VmChangeStateMachine(chVmName, chGuid, 32768, chEmpty, chEmpty, chEmpty, chEmpty));
            Console.WriteLine("VmChangeStateMachine(resume): {0}", ops.VmChangeStateMachine(chVmName, chGuid, 2, chEmpty, chEmpty, chEmpty, chEmpty));
            Console.WriteLine("CreateVirtualDisk: {0}", ops.CreateVirtualDisk(chFile, chFolder, 3, 3, 1073741824, chEmpty, chEmpty, chEmpty, chEmpty));
            Console.WriteLine("SetNetworkShare(create): {0}", ops.SetNetworkShare(true, chFolder, chShare, chText, chEmpty, chEmpty, chEmpty, chEmpty, chEmpty));
            Console.WriteLine("SetNetworkShare(delete): {0}", ops.SetNetworkShare(false, chFolder, chShare, chText, chEmpty, chEmpty, chEmpty, chEmpty, chEmpty));
            Console.WriteLine("HostCreateFolder: {0}", ops.HostCreateFolder(chFolder, chEmpty, chEmpty, chEmpty, chEmpty));
            Console.WriteLine("ServiceOperation(start MCService): {0}", ops.ServiceOperation(0, 1, true, chEmpty, chEmpty, chEmpty, chEmpty));
        }
        return 0;
    }
}
