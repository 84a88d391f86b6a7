/*
 * Runs WQL queries and association walks over the Hyper-V WMI classes, starting from a
 * ManagementScope or from an object already fetched from one. Most lookups go through
 * GetFirstObjectFromCollection, so they return the first match or null. The settings and resource
 * helpers chain from a VM to its Msvm_VirtualSystemSettingData and then to that object's resource
 * allocation entries. JobCompleted follows up a method call that answered with a job reference: it
 * polls the job until it leaves the starting or running state.
 */
using System;
using System.Linq;
using System.Management;
using System.Threading;

namespace Hypvmng
{
    /// <summary>
    /// WMI lookups shared by the Hyper-V operations
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Builds a WQL string literal: each backslash and single quote gets a preceding backslash,
        /// and null becomes ''. For example, a'b\c becomes 'a\'b\\c'.
        /// </summary>
        private static string Quote(string strValue)
        {
            return "'" + (strValue ?? "").Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        public static ManagementObject GetTargetComputer(string strVmName, ManagementScope scope, string strVmGuid)
        {
            // A non-empty GUID takes precedence and is matched against Name. Otherwise the display
            // name in ElementName is used, and if several VMs share it, the first one returned is
            // taken.
            string strQuery = string.IsNullOrEmpty(strVmGuid)
                ? "select * from Msvm_ComputerSystem where ElementName = " + Quote(strVmName)
                : "select * from Msvm_ComputerSystem where Name = " + Quote(strVmGuid);
            return GetFirstObjectFromCollection(new ManagementObjectSearcher(scope, new ObjectQuery(strQuery)).Get(), false);
        }

        public static ManagementObjectCollection GetAllComputers(ManagementScope scope)
        {
            return new ManagementObjectSearcher(scope, new ObjectQuery("select * from Msvm_ComputerSystem")).Get();
        }

        public static ManagementObject GetVirtualSystemSettingData(ManagementObject vm)
        {
            return GetFirstObjectFromCollection(vm.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState",
                null, null, null, null, false, null), false);
        }

        public static ManagementObject GetVirtualMachineSettings(ManagementObject vm)
        {
            return GetVirtualSystemSettingData(vm);
        }

        /// <summary>
        /// Returns the first item the enumeration yields, or null for an empty collection.
        /// </summary>
        public static ManagementObject GetFirstObjectFromCollection(ManagementObjectCollection collection, bool bDispose)
        {
            foreach (ManagementObject mo in collection)
            {
                return mo;
            }
            return null;
        }

        public static ManagementObjectCollection GetServiceObjects(ManagementScope scope, string strClassName)
        {
            return new ManagementClass(scope, new ManagementPath(strClassName), null).GetInstances();
        }

        public static ManagementObject GetServiceObject(ManagementScope scope, string strClassName)
        {
            return GetFirstObjectFromCollection(GetServiceObjects(scope, strClassName), false);
        }

        public static ManagementObject GetResourceAllocationsettingDataDefault(ManagementScope scope, ushort nResourceType, string strResourceSubType)
        {
            // Selects the primordial pool of the given type and subtype, e.g. ResourceType = 17
            // and ResourceSubType = 'X' and Primordial = True. The default allocation object is
            // then taken from that pool by HypOperations.
            string strQuery = string.Format("select * from Msvm_ResourcePool where ResourceType = {0} and ResourceSubType = {1} and Primordial = True",
                nResourceType, Quote(strResourceSubType));
            ManagementObject pool = GetFirstObjectFromCollection(new ManagementObjectSearcher(scope, new ObjectQuery(strQuery)).Get(), false);
            return HypOperations.GetDefaultObjectFromResourcePool(pool, scope);
        }

        public static ManagementObject GetResourceAllocationSettingData(ManagementScope scope, ushort nResourceType, string strResourceSubType, string strOtherResourceType)
        {
            return GetResourceAllocationsettingDataDefault(scope, nResourceType, strResourceSubType);
        }

        public static ManagementObject GetResourceAllocationsettingDataMsd(ManagementObject vmSettings, ushort nResourceType, string strResourceSubType,
            string strOtherResourceType, string strAddress, bool bByAddress)
        {
            // Keeps the settings' allocation entries whose ResourceType equals nResourceType and
            // whose ResourceSubType matches exactly, with case counting.
            ManagementObject[] resources = vmSettings.GetRelated("Msvm_ResourceAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent",
                null, null, null, null, false, null).Cast<ManagementObject>()
                .Where(r => Convert.ToUInt16(r["ResourceType"]) == nResourceType && string.Equals((string)r["ResourceSubType"], strResourceSubType))
                .ToArray();
            if (bByAddress)
            {
                return resources.FirstOrDefault(r => string.Equals((string)r["Address"], strAddress));
            }
            // Otherwise strAddress is an index into the filtered entries in enumeration order. For
            // example, "1" picks the second match, an index past the end gives null, and a
            // non-numeric string makes int.Parse throw.
            int nIndex = int.Parse(strAddress);
            return nIndex < resources.Length ? resources[nIndex] : null;
        }

        public static ManagementObject GetResourceAllocationsettingData(ManagementObject vm, ushort nResourceType, string strResourceSubType,
            string strOtherResourceType, string strAddress, bool bByAddress)
        {
            return GetResourceAllocationsettingDataMsd(GetVirtualMachineSettings(vm), nResourceType, strResourceSubType, strOtherResourceType, strAddress, bByAddress);
        }

        public static ManagementObject GetSystemDisk(int nDiskNumber, ManagementScope scope)
        {
            string strQuery = string.Format("select * from Msvm_DiskDrive where DriveNumber = {0}", nDiskNumber);
            return GetFirstObjectFromCollection(new ManagementObjectSearcher(scope, new ObjectQuery(strQuery)).Get(), false);
        }

        public static ManagementObject GetVirtualSystemSnapshot(ManagementObject vm, string strCheckpointId, out ManagementObjectCollection snapshots, bool bLatest, int wmiType)
        {
            // The snapshots out parameter hands the caller every checkpoint settings object of the
            // VM, not only the one chosen.
            snapshots = vm.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SnapshotOfVirtualSystem", null, null, null, null, false, null);
            ManagementObject[] checkpoints = snapshots.Cast<ManagementObject>().ToArray();
            if (bLatest)
            {
                // CreationTime is a CIM datetime (yyyymmddHHMMSS.ffffff followed by the offset).
                // With equal offsets, ordinal text order is time order, so the last item is the
                // newest. A VM with no checkpoints gives null.
                return checkpoints.OrderBy(s => (string)s["CreationTime"], StringComparer.Ordinal).LastOrDefault();
            }
            // InstanceID is "Microsoft:" plus the checkpoint GUID, and Substring(10) drops those
            // ten characters. So strCheckpointId must be the bare GUID.
            return checkpoints.FirstOrDefault(s => s["InstanceID"].ToString().Substring(10) == strCheckpointId);
        }

        public static bool JobCompleted(ManagementBaseObject outParams, ManagementScope scope)
        {
            ManagementObject job = new ManagementObject(scope, new ManagementPath((string)outParams["Job"]), null);
            job.Get();
            // Re-reads the job every 100 ms while JobState is 3 (Starting) or 4 (Running). There
            // is no time limit on this loop.
            while ((ushort)job["JobState"] == 3 || (ushort)job["JobState"] == 4)
            {
                Thread.Sleep(100);
                job.Get();
            }
            // Only 7 (Completed) counts as success. Any other final state, such as 10 (Exception),
            // is logged with the job's error and gives false.
            if ((ushort)job["JobState"] != 7)
            {
                Logger.WriteLogLine(string.Format("Job failed: {0} ({1})", job["ErrorDescription"], job["ErrorCode"]));
                return false;
            }
            return true;
        }
    }
}
