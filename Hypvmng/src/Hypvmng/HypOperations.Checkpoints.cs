/*
 * Lists Hyper-V virtual machines, lists a machine's checkpoints with their virtual disks, finds
 * one checkpoint object and deletes a checkpoint, all through WMI management objects. Each entry
 * point opens a session for the target host with SessionManager.BeginNewSession, treats an already
 * existing session as success, and then fetches that host's GlobalVars, whose management scope and
 * service objects carry every later WMI call. The value of gv.wmiType picks between the v1 and v2
 * Hyper-V class and method names at each step. VmDeleteCheckpoint finds the snapshot to remove
 * through GetCheckPointObject; both match checkpoints by the 36 characters taken from each
 * snapshot's InstanceID. VmGetCheckpoints adds one entry for the machine's current state, merges
 * it with any checkpoint that shares its first disk, and returns the list ordered by the date
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Xml;
using System.Xml.XPath;

namespace Hypvmng
{
    public partial class HypOperations
    {
        /// <summary>
        /// Deletes the snapshot whose InstanceID slice equals strChekpointUUIID and returns 0 on
        /// success or an error code. The VM is located by GetTargetComputer from both the name and
        /// the GUID. The snapshot is found by GetCheckPointObject, which receives the same
        /// credentials after they have been split here. The removal then uses the WMI method that
        /// matches the host's wmiType.
        /// </summary>
        public static int VmDeleteCheckpoint(string inStrVmName, string inStrIdGuid, string strChekpointUUIID, string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            // Preprocess domain\username
            SplitAuthInfo(ref strUsername, ref strDomain);

            // 0 means success here and in the other methods; any later step may overwrite it with
            // an error code.
            int iRetVal = 0;

            // Both parameter objects are declared before any branch runs so that the disposal
            // block at the end can reach them on every path past the session checks.
            System.Management.ManagementBaseObject outParams = null;
            System.Management.ManagementBaseObject inputParam = null;

            // 現在のセッションを使う
            iRetVal = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);

            // Check if session was created 
            if (iRetVal > 0)
            {
                // A positive result from BeginNewSession is a failure code. ErrorGetHypervApi is
                // reported as InternalError, ErrorSessionAlreadyExists is reset to 0 so the
                // existing session is reused, and any other code is returned unchanged.
                if (ErrorCodes.ErrorGetHypervApi == iRetVal)
                {
                    return (int)HyperVErrorCodes.InternalError;
                }
                else
                {
                    // Some sessions already created
                    if (ErrorCodes.ErrorSessionAlreadyExists == iRetVal)
                    {
                        iRetVal = 0;
                    }
                    else
                    {
                        return iRetVal;
                    }
                }
            }


            // Find the session
            GlobalVars gv = SessionManager.FindSession(strTargetMachine);
            // The session is looked up by host name only, so the GlobalVars found here belong to
            // whatever session exists for strTargetMachine.
            if (null == gv)
            {
                return (int)HyperVErrorCodes.InternalError;
            }

            // If the VM is not found the method records TargetComputerNotFound and does not return
            // at once, so control still reaches the disposal block and the final return.
            System.Management.ManagementObject targetComputer = Utility.GetTargetComputer(inStrVmName, gv.m_MngScope, inStrIdGuid);
            if (targetComputer == null)
            {
                iRetVal = (int)HyperVErrorCodes.TargetComputerNotFound;
            }
            else
            {
                System.Management.ManagementObjectCollection snapshotsfortargetComputer;
                Utility.GetVirtualSystemSnapshot(targetComputer, strChekpointUUIID, out snapshotsfortargetComputer, false, gv.wmiType);
                // success ignored

                System.Management.ManagementObject checkpointToDelete = null;
                // GetCheckPointObject runs its own session step, where an existing session is
                // reset to 0, and then repeats the VM lookup. It can return 0 with a null object
                // when no snapshot matches, so both the code and the object are checked.
                iRetVal = GetCheckPointObject(inStrVmName,inStrIdGuid, strChekpointUUIID, strTargetMachine, strDomain, strUsername, strPassword,  out  checkpointToDelete);
                // A positive error code from the lookup skips the deletion and is returned as it
                // is.
                if (iRetVal <= 0) 
                {
                    // Success with no object means no snapshot of this VM carried the requested
                    // ID.
                    if (checkpointToDelete == null)
                    {
                        iRetVal = (int)HyperVErrorCodes.ChekpointNotFound;
                    }
                    else
                    {
                        // The v1 API removes the snapshot through RemoveVirtualSystemSnapshot on
                        // the virtual system service and takes the path in SnapshotSettingData.
                        // The v2 API uses DestroySnapshot on the snapshot service and takes it in
                        // AffectedSnapshot. In both cases the WMI object path string is passed,
                        // not the object.
                        if (wmiSystemClassV1 == gv.wmiType)
                        {
                            inputParam =
                            gv.m_virtualSystemService.GetMethodParameters("RemoveVirtualSystemSnapshot");
                            inputParam["SnapshotSettingData"] = checkpointToDelete.Path.Path;
                            outParams = gv.m_virtualSystemService.InvokeMethod("RemoveVirtualSystemSnapshot", inputParam, null);
                        }
                        if (wmiSystemClassV2 == gv.wmiType)
                        {
                            inputParam =
                            gv.m_virtualSystemSnapshotService.GetMethodParameters("DestroySnapshot");
                            inputParam["AffectedSnapshot"] = checkpointToDelete.Path.Path;
                            outParams = gv.m_virtualSystemSnapshotService.InvokeMethod("DestroySnapshot", inputParam, null);
                        }

                        // WMI_JOB_STARTED means the removal runs as an asynchronous job, and
                        // Utility.JobCompleted is asked to judge it from the output parameters and
                        // the scope. A ReturnValue of 0 means it finished at once. Any other value
                        // is printed and mapped to ErrorGeneralException.
                        if ((uint)outParams["ReturnValue"] == WMI_JOB_STARTED)
                        {
                            if (!Utility.JobCompleted(outParams, gv.m_MngScope))
                            {
                                System.Console.WriteLine("Failed to delete checkpoint");
                                iRetVal = ErrorCodes.ErrorGeneralException;
                            }//end if (!Utility.JobCompleted(...
                        }
                        else if ((uint)outParams["ReturnValue"] == 0)
                        {
                            System.Console.WriteLine("checkpoint was deleted successfully.");
                        }
                        else
                        {
                            System.Console.WriteLine("delete virtual checkpoint snapshot failed with error {0}", outParams["ReturnValue"]);
                            iRetVal = ErrorCodes.ErrorGeneralException;
                        }
                    }
                }
            }

            // Each object is disposed only if it was assigned, because the not-found branches
            // leave the WMI parameters null.
            if (null != inputParam)
            {
                inputParam.Dispose();
            }

            if (null != outParams)
            {
                outParams.Dispose();
            }

            if (null != targetComputer)
            {
                targetComputer.Dispose();
            }

            return iRetVal;
        }





        /// <summary>
        /// Static entry point that creates an instance and forwards to VmGetGuestMachines. The list
        /// is passed by ref, so the caller's own list receives the appended entries.
        /// </summary>
        public static int VmGetGuestMachinesStc(
        string strTargetMachine,
        string strDomain,
        string strUsername,
        string strPassword,
        ref List<VmGuestInfo> lstGuestInfo)
        {
            HypOperations hypOps = new HypOperations();
            return hypOps.VmGetGuestMachines(strTargetMachine, strDomain, strUsername, strPassword, ref lstGuestInfo);
        }

        /// <summary>
        /// Appends one VmGuestInfo per VM returned by GetAllComputers to lstGuestInfo, which must
        /// already exist; earlier entries are kept. It returns GuestMachinesNotFound if no
        /// collection comes back. Otherwise it returns the largest code reported by
        /// GetVmInformationExt, or GuestInfoFailed set by the outer catch. An empty collection
        /// returns 0 and adds nothing.
        /// </summary>
        public int VmGetGuestMachines(string strTargetMachine,
                                           string strDomain,
                                           string strUsername,
                                           string strPassword,
                                           ref List<VmGuestInfo> lstGuestInfo)
        {
            Logger.WriteLogLine("Enter HypOperations:VmGetGuestMachines");
            // Preprocess domain\username
            SplitAuthInfo(ref strUsername, ref strDomain);

            int iRetVal = 0;


            // Check if session was created
            iRetVal = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);


            // Check if session was created 
            if (iRetVal > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == iRetVal)
                {
                    return (int)HyperVErrorCodes.InternalError;
                }
                else
                {
                    // Some sessions already created
                    if (ErrorCodes.ErrorSessionAlreadyExists == iRetVal)
                    {
                        iRetVal = 0;
                    }
                    else
                    {
                        return iRetVal;
                    }
                }
            }

            // Find the session
            GlobalVars gv = SessionManager.FindSession(strTargetMachine);
            if (null == gv)
            {
                return (int)HyperVErrorCodes.InternalError;
            }


            System.Management.ManagementObjectCollection guestComputers = Utility.GetAllComputers(gv.m_MngScope);
            // A null collection is the only case that ends the method early after the session is
            // found.
            if (null == guestComputers)
            {
                iRetVal = (int)HyperVErrorCodes.GuestMachinesNotFound;
                return iRetVal;
            }

            //Loop through all guests collecting all needed data

            foreach (System.Management.ManagementObject targetComputer in guestComputers)
            {
                // The outer try covers the basic name and ID reads. If one of them throws, that VM
                // is left out, GuestInfoFailed is recorded, and the loop goes on with the next VM.
                try
                {
                    Logger.WriteLogLine("Get guest information for "+targetComputer.ToString());
                    // Each VM gets a fresh object with its own MAC list, so addresses from one VM
                    // never appear in another's entry.
                    VmGuestInfo mGuestInfo = new VmGuestInfo();
                    mGuestInfo.lstMacAddress = new List<string>();

                    // ElementName gives the display name. Name gives the identifier whose length
                    // decides below whether extended information is fetched.
                    mGuestInfo.strGuestName = targetComputer["ElementName"].ToString();
                    mGuestInfo.strGuestUUID = targetComputer["Name"].ToString();


                    // Fetching  extended information for VM guest

                    mGuestInfo.strCpuLimit = "";
                    // Every extended field starts as an empty string, so the log lines and callers
                    // see "" rather than null for any field that GetVmInformationExt leaves unset
                    // or that is never reached after a failure.
                    mGuestInfo.strCpuReservation = "";
                    mGuestInfo.strCpuSocketCount = "";
                    mGuestInfo.strCpuThreadsEnabled = "";
                    mGuestInfo.strCpuVirtualQuantity = "";
                    mGuestInfo.strCpuWeight = "";
                    mGuestInfo.strFullyQualifiedDomainName = "";
                    mGuestInfo.strGuestNotes = "";
                    mGuestInfo.strGuestOsName = "";
                    mGuestInfo.strGuestOSVersion = "";
                    mGuestInfo.strMemDynamicMemoryEnabled = "";
                    mGuestInfo.strMemTargetMemoryBuffer = "";
                    mGuestInfo.strMemVirtualQuantity = "";
                    mGuestInfo.strMemWeight = "";
                    mGuestInfo.strMemLimit = "";
                    mGuestInfo.strNetworkAddressIPv4 = "";
                    mGuestInfo.strNetworkAddressIPv6 = "";
                    mGuestInfo.strVmGeneration = "";


                    // Failures in this inner block are only logged, and the partly filled entry is
                    // still added at the end of the outer block.
                    try
                    {
                        // Grab VM Generation
                        System.Management.ManagementObject targetSetting = Utility.GetVirtualSystemSettingData(targetComputer);
                        // The generation comes from the VirtualSystemSubType of the VM's virtual
                        // system setting data.
                        mGuestInfo.strVmGeneration = targetSetting["VirtualSystemSubType"].ToString();

                        // Grab Mac Addresses
                        System.Management.ManagementObjectCollection synthArr = targetSetting.GetRelated("Msvm_SyntheticEthernetPortSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null);

                        // Only synthetic Ethernet port settings linked to the setting data are
                        // read. One address string is added per port, in the order WMI returns
                        // them.
                        foreach (System.Management.ManagementObject synth in synthArr)
                        {
                            mGuestInfo.lstMacAddress.Add(synth["Address"].ToString());
                        }



                        Logger.WriteLogLine("strGuestName:" + mGuestInfo.strGuestName);
                        Logger.WriteLogLine("strGuestUUID:" + mGuestInfo.strGuestUUID);

                        // skip broken VM
                        if (mGuestInfo.strGuestUUID.Length >= 36)
                        {
                            // Extended information is fetched only when the identifier is at least
                            // 36 characters long, the length of a hyphenated GUID; shorter ones
                            // keep the empty defaults. Math.Max keeps the largest code seen so
                            // far: results of 0, 5 and 0 leave iRetVal at 5.
                            iRetVal = Math.Max(iRetVal, GetVmInformationExt(ref mGuestInfo, targetComputer));

                            Logger.WriteLogLine("strCpuLimit:" + mGuestInfo.strCpuLimit);
                            Logger.WriteLogLine("strCpuReservation:" + mGuestInfo.strCpuReservation);
                            Logger.WriteLogLine("strCpuSocketCount:" + mGuestInfo.strCpuSocketCount);
                            Logger.WriteLogLine("strCpuThreadsEnabled:" + mGuestInfo.strCpuThreadsEnabled);
                            Logger.WriteLogLine("strCpuVirtualQuantity:" + mGuestInfo.strCpuVirtualQuantity);
                            Logger.WriteLogLine("strCpuWeight:" + mGuestInfo.strCpuWeight);
                            Logger.WriteLogLine("strFullyQualifiedDomainName:" + mGuestInfo.strFullyQualifiedDomainName);
                            Logger.WriteLogLine("strGuestName:" + mGuestInfo.strGuestName);
                            Logger.WriteLogLine("strGuestNotes:" + mGuestInfo.strGuestNotes);
                            Logger.WriteLogLine("strGuestOsName:" + mGuestInfo.strGuestOsName);
                            Logger.WriteLogLine("strGuestOSVersion:" + mGuestInfo.strGuestOSVersion);
                            Logger.WriteLogLine("strGuestUUID:" + mGuestInfo.strGuestUUID);
                            Logger.WriteLogLine("strMemDynamicMemoryEnabled:" + mGuestInfo.strMemDynamicMemoryEnabled);
                            Logger.WriteLogLine("strMemTargetMemoryBuffer:" + mGuestInfo.strMemTargetMemoryBuffer);
                            Logger.WriteLogLine("strMemVirtualQuantity:" + mGuestInfo.strMemVirtualQuantity);
                            Logger.WriteLogLine("strMemWeight:" + mGuestInfo.strMemWeight);
                            Logger.WriteLogLine("strMemLimit:" + mGuestInfo.strMemLimit);
                            Logger.WriteLogLine("strNetworkAddressIPv4:" + mGuestInfo.strNetworkAddressIPv4);
                            Logger.WriteLogLine("strNetworkAddressIPv6:" + mGuestInfo.strNetworkAddressIPv6);
                        }

                    }
                    catch (Exception e)
                    {
                        Logger.WriteLogLine(e.ToString());
                    }
                    
                    // Added whether or not the inner block failed, so a VM with a readable name
                    // and ID is always listed.
                    lstGuestInfo.Add(mGuestInfo);

                }
                catch (Exception)
                {
                    Logger.WriteLogLine("Something bad happened");
                    // This code can later be replaced by a larger one through the Math.Max at the
                    // extended-information step for a following VM.
                    iRetVal = (int)HyperVErrorCodes.GuestInfoFailed;
                }
            }

            Logger.WriteLogLine(string.Format("End HypOperations:VmGetGuestMachines({0} items)",lstGuestInfo.Count));
            return iRetVal;
        }

        /// <summary>
        /// Returns checkpoints of one VM together with an entry for its current state, each
        /// carrying the virtual disks whose size could be read as a positive number. When
        /// strChekpointUUID is empty every snapshot is listed; otherwise only the snapshot with
        /// that exact ID is listed. The out list is assigned before any early return, so a failure
        /// hands back an empty list with the error code.
        /// </summary>
        public static int VmGetCheckpoints(
                                              string strVmName, string strVMIdGuid, string strChekpointUUID, string strTargetMachine, string strDomain, string strUsername, string strPassword,
                                              out List<VmCheckPointData> lstCheckPointData)
        {
            Logger.WriteLogLine("Call VmGetCheckpoints");

            // Preprocess domain\username
            SplitAuthInfo(ref strUsername, ref strDomain);

            int iRetVal = 0;

            // The out parameter first refers to this working list, and the sorted copy made at the
            // end replaces it.
            List<VmCheckPointData> lstCheckPointData2 = new List<VmCheckPointData>();
            lstCheckPointData = lstCheckPointData2;

            // 現在のセッションを使う
            iRetVal = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);


            // Check if session was created
            if (iRetVal > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == iRetVal)
                {
                    return (int)HyperVErrorCodes.InternalError;
                }
                else
                {
                    // Some sessions already created
                    if (ErrorCodes.ErrorSessionAlreadyExists == iRetVal)
                    {
                        iRetVal = 0;
                    }
                    else
                    {
                        return iRetVal;
                    }
                }
            }


            // Find the session
            GlobalVars gv = SessionManager.FindSession(strTargetMachine);
            if (null == gv)
            {
                return (int)HyperVErrorCodes.InternalError;
            }

            // A missing VM returns TargetComputerNotFound with the still empty list.
            System.Management.ManagementObject targetComputer = Utility.GetTargetComputer(strVmName, gv.m_MngScope, strVMIdGuid);
            if (targetComputer == null)
            {
                iRetVal = (int)HyperVErrorCodes.TargetComputerNotFound;
                return iRetVal;
            }

            System.Management.ManagementObjectCollection snapshotsfortargetComputer = null;
            // An empty ID is passed so that all snapshots of the VM are fetched; the filtering by
            // ID happens in the loop below.
            Utility.GetVirtualSystemSnapshot(targetComputer, "", out snapshotsfortargetComputer, false, gv.wmiType);
            // success ignored


            System.Management.ManagementObjectCollection targetSettingArr =
                targetComputer.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null, null, null, false, null);
                // The first setting data reached through Msvm_SettingsDefineState is kept and used
                // later to read the disks of the current-state entry.
                System.Management.ManagementObject targetSettingCurrentRunning = Utility.GetFirstObjectFromCollection(targetSettingArr, false);


            // When the VM GUID equals this fixed identifier, compared without regard to case, the
            // snapshot loop is skipped and the result holds only the current-state entry. The same
            // identifier is given to that entry below.
            if (! strVMIdGuid.Equals("{f4eb167b-138d-404d-8eb8-b2126813951e}", StringComparison.InvariantCultureIgnoreCase)) {
        
            // Form CheckPoint List
            bool addS = true;
            // addS starts as the ID filter decision for each snapshot and is then reused for the
            // duplicate check before the entry is added.
            foreach (System.Management.ManagementObject instance in snapshotsfortargetComputer)
            {
                // The checkpoint ID is the 36 characters starting at offset 10 of InstanceID, so
                // InstanceID must be at least 46 characters long. GetCheckPointObject slices it
                // the same way, so IDs returned here can be passed back there.
                string strCheckpointUUID = instance["InstanceID"].ToString().Substring(10, 36);
                // With no requested ID every snapshot passes; otherwise only an exact,
                // case-sensitive match passes.
                if (strChekpointUUID.Length > 0)
                {
                    if (strCheckpointUUID == strChekpointUUID)
                    {
                        addS = true;
                    }
                    else
                    {
                        addS = false;
                    }
                }
                else
                {
                    addS = true;
                }

                if (addS)
                {
                    Logger.WriteLogLine(string.Format("checkpoint UUID {0}", strCheckpointUUID));
                    List<VmDiskInfo> lstDiskInfo = new List<VmDiskInfo>();

                    // VmCheckPointData is a value type filled field by field; all its fields must
                    // be set before it is copied into the list.
                    VmCheckPointData mCheckPointData;
                    mCheckPointData.strCheckpointName = instance["ElementName"].ToString();
                    mCheckPointData.strCheckpointID = strCheckpointUUID;
                    // CreationTime is kept as the raw WMI string, and the final ordering compares
                    // these strings rather than parsed dates.
                    mCheckPointData.strCheckpointDate = instance["CreationTime"].ToString();


                    // In the v1 API the snapshot's related resource allocation settings are read,
                    // and only entries with the subtype "Microsoft Virtual Hard Disk" count as
                    // disks. The size comes from the Info XML that GetVirtualHardDiskInfo returns.
                    if (wmiSystemClassV1 == gv.wmiType)
                    {
                        System.Management.ManagementObjectCollection snapShotResourceAllocSetDataArr =
                            instance.GetRelated("Msvm_ResourceAllocationSettingData", "", null, null, null, null, false, null);

                        string strTmpL;

                        foreach (System.Management.ManagementObject snapShotResourceAllocSetData in snapShotResourceAllocSetDataArr)
                        {

                            // Each resource has its own try, so one unreadable entry is logged and
                            // the remaining disks of this snapshot are still examined.
                            try
                            {
                                if (snapShotResourceAllocSetData["ResourceSubType"].ToString() == "Microsoft Virtual Hard Disk")
                                {
                                    // Connection holds an array of strings, and its first element
                                    // is taken as the disk file path.
                                    string[] strVirtualDiskArr = (string[])snapShotResourceAllocSetData["Connection"];
                                    Console.WriteLine(strVirtualDiskArr[0]);

                                    VmDiskInfo mDiskInfo;

                                    mDiskInfo.strVirtualDisk = strVirtualDiskArr[0];

                                    // The size is preset to "0" so that any failed or incomplete
                                    // lookup below ends with the disk being discarded.
                                    mDiskInfo.strDiskSize = "0";
                                    mDiskInfo.strInstanceUUID = snapShotResourceAllocSetData["InstanceID"].ToString();


                                    System.Management.ManagementBaseObject inParams = null;
                                    System.Management.ManagementBaseObject outParams = null;

                                    mDiskInfo.strDiskSize = "0";
                                    inParams = gv.m_imageManagementSystemService.GetMethodParameters("GetVirtualHardDiskInfo");
                                    inParams["Path"] = mDiskInfo.strVirtualDisk;
                                    outParams = gv.m_imageManagementSystemService.InvokeMethod("GetVirtualHardDiskInfo", inParams, null);
                                    if (null != outParams)
                                    {
                                        if ((uint)outParams["ReturnValue"] == 0)
                                        {
                                            PropertyDataCollection data = outParams.Properties;
                                            // Info holds an XML instance document. The reader
                                            // ignores any DTD and is given no resolver, so no
                                            // external entities are loaded while parsing it.
                                            strTmpL = (string)outParams["Info"];
                                            XPathDocument doc = new XPathDocument(XmlReader.Create(new StringReader(strTmpL), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
                                            XPathNavigator nav = doc.CreateNavigator();
                                            // The first query only checks that a MaxInternalSize
                                            // property exists. The second is an absolute path to
                                            // its VALUE text, so it works from the node returned
                                            // by the first. If either is missing, the size stays
                                            // "0".
                                            nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']");
                                            if (nav != null)
                                            {
                                                nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']/VALUE/child::text()");
                                                if (nav != null)
                                                {
                                                    mDiskInfo.strDiskSize = nav.Value;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            System.Console.WriteLine("GetVirtualHardDiskInfo failed. ReturnValue:{0}", (uint)outParams["ReturnValue"]);
                                        }
                                        inParams.Dispose();
                                        outParams.Dispose();
                                    }
                                    

                                    // A size that is empty or not numeric makes long.Parse throw,
                                    // and zero or negative values also drop the disk. For example
                                    // "0" is discarded while "42949672960" is kept. continue moves
                                    // on to the next resource of the same snapshot.
                                    try
                                    {
                                        long tmpSize = long.Parse(mDiskInfo.strDiskSize);
                                        if (tmpSize <= 0)
                                        {
                                            Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", mDiskInfo.strVirtualDisk, mDiskInfo.strDiskSize, mDiskInfo.strInstanceUUID));
                                            continue;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", mDiskInfo.strVirtualDisk, mDiskInfo.strDiskSize, mDiskInfo.strInstanceUUID));
                                        continue;
                                    }


                                    Logger.WriteLogLine(string.Format("---adding disk File:{0}  Size:{1} UUID:{2}", mDiskInfo.strVirtualDisk, mDiskInfo.strDiskSize, mDiskInfo.strInstanceUUID));
                                    lstDiskInfo.Add(mDiskInfo);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteLogLine(ex.ToString());
                            }
                        }
                    }

                    // In the v2 API the snapshot's related storage allocation settings are read
                    // with no subtype filter. The path is HostResource[0], and the size is
                    // MaxInternalSize from the SettingData XML of GetVirtualHardDiskSettingData.
                    // Entries without a positive size are dropped by the same parse check.
                    if (wmiSystemClassV2 == gv.wmiType)
                    {
                        System.Management.ManagementObjectCollection snapShotMsvm_StorageAllocSetDataArr =
                            instance.GetRelated("Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null);

                        foreach (System.Management.ManagementObject snapShotMsvm_StorageAllocSetData in snapShotMsvm_StorageAllocSetDataArr)
                        {
                            try
                            {
                                {
                                    string[] strVirtualDiskArr = (string[])snapShotMsvm_StorageAllocSetData["HostResource"];
                                    Console.WriteLine(strVirtualDiskArr[0]);

                                    VmDiskInfo mDiskInfo;
                                    mDiskInfo.strInstanceUUID = snapShotMsvm_StorageAllocSetData["InstanceID"].ToString();
                                    mDiskInfo.strVirtualDisk = strVirtualDiskArr[0];
                                    mDiskInfo.strDiskSize = "0";

                                    System.Management.ManagementBaseObject inParams = null;
                                    System.Management.ManagementBaseObject outParams = null;

                                    inParams = gv.m_imageManagementSystemService.GetMethodParameters("GetVirtualHardDiskSettingData"); ;
                                    inParams["Path"] = mDiskInfo.strVirtualDisk;
                                    outParams = gv.m_imageManagementSystemService.InvokeMethod("GetVirtualHardDiskSettingData", inParams, null);

                                    if (null != outParams)
                                    {
                                        if ((uint)outParams["ReturnValue"] == 0)
                                        {
                                            PropertyDataCollection data = outParams.Properties;
                                            String strL;
                                            strL = (String)outParams["SettingData"];
                                            XPathDocument doc = new XPathDocument(XmlReader.Create(new System.IO.StringReader(strL), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
                                            XPathNavigator nav = doc.CreateNavigator();
                                            nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']");
                                            if (nav != null)
                                            {
                                                nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']/VALUE/child::text()");
                                                if (nav != null)
                                                {
                                                    mDiskInfo.strDiskSize = nav.Value;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The message names the v1 method although this branch
                                            // called GetVirtualHardDiskSettingData.
                                            System.Console.WriteLine("GetVirtualHardDiskInfo failed. ReturnValue:{0}", (uint)outParams["ReturnValue"]);
                                        }
                                        inParams.Dispose();
                                        outParams.Dispose();
                                    }

                                    try
                                    {
                                        long tmpSize = long.Parse(mDiskInfo.strDiskSize);
                                        if (tmpSize <= 0)
                                        {
                                            Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", mDiskInfo.strVirtualDisk, mDiskInfo.strDiskSize, mDiskInfo.strInstanceUUID));
                                            continue;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", mDiskInfo.strVirtualDisk, mDiskInfo.strDiskSize, mDiskInfo.strInstanceUUID));
                                        continue;
                                    }

                                    Logger.WriteLogLine(string.Format("---adding disk File:{0}  Size:{1} UUID:{2}", mDiskInfo.strVirtualDisk, mDiskInfo.strDiskSize, mDiskInfo.strInstanceUUID));
                                    lstDiskInfo.Add(mDiskInfo);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteLogLine(string.Format("Exception:{0}", ex.ToString()));
                            }
                        }
                    }

                    // The disk list may be empty when no disk passed the size check; the
                    // checkpoint is still added.
                    mCheckPointData.lstSnapshotVirtualDisk = lstDiskInfo;

                    // Add it to CheckPoint List
                    foreach (VmCheckPointData chckPtData in lstCheckPointData2)
                    {
                        // A checkpoint whose ID is already in the list is not added a second time.
                        if (chckPtData.strCheckpointID == mCheckPointData.strCheckpointID)
                        {
                            addS = false;
                            break;
                        }
                    }
                    if (addS)
                    {
                        lstCheckPointData2.Add(mCheckPointData);
                    }
                } //End if(addS) ...
            }
             }
            {
                // create VmCheckPointData for this vm
                VmCheckPointData mCheckPointDataF;
                // The current-state entry uses a fixed name marker, the fixed ID checked above and
                // "NA" as its date, and it is built even when the snapshot loop was skipped.
                mCheckPointDataF.strCheckpointName = "-NJCURRENTNJ-";
                mCheckPointDataF.strCheckpointID = "{f4eb167b-138d-404d-8eb8-b2126813951e}";
                mCheckPointDataF.strCheckpointDate = "NA";

                List<VmDiskInfo> lstDiskInfo1 = new List<VmDiskInfo>();

                Logger.WriteLogLine(string.Format("-NJCURRENTNJ- UUID {0}", mCheckPointDataF.strCheckpointID));
                                
                System.Management.ManagementObjectCollection diskFilesArr1 = null;
                // The disks of the running configuration are read from the setting data picked at
                // the start with the same v1 or v2 query as for snapshots. If wmiType matches
                // neither version, the collection stays null and the entry gets no disks.
                if (wmiSystemClassV1 == gv.wmiType)
                {
                    diskFilesArr1 =
                                targetSettingCurrentRunning.GetRelated("Msvm_ResourceAllocationSettingData", "", null, null, null, null, false, null);
                }
                if (wmiSystemClassV2 == gv.wmiType)
                {
                    diskFilesArr1 = targetSettingCurrentRunning.GetRelated("Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null);
                }
                if (null != diskFilesArr1)
                {
                // Each disk goes through the same path, size lookup and positive-size check as in
                // the snapshot loop; continue skips to the next disk of the current state.
                foreach (System.Management.ManagementObject diskFile in diskFilesArr1)
                {
                    {

                        if (wmiSystemClassV1 == gv.wmiType)
                        {
                            try
                            {
                                if (diskFile["ResourceSubType"].ToString() == "Microsoft Virtual Hard Disk")
                                {
                                    string[] strVirtualDiskArr = (string[])diskFile["Connection"];

                                    VmDiskInfo mDiskInfo1;

                                    mDiskInfo1.strInstanceUUID = diskFile["InstanceID"].ToString();

                                    string strMTmp = strVirtualDiskArr[0];

                                    mDiskInfo1.strVirtualDisk = strMTmp;

                                    System.Management.ManagementBaseObject inParams = null;
                                    System.Management.ManagementBaseObject outParams = null;

                                    mDiskInfo1.strDiskSize = "0";
                                    inParams = gv.m_imageManagementSystemService.GetMethodParameters("GetVirtualHardDiskInfo");
                                    inParams["Path"] = strMTmp;
                                    outParams = gv.m_imageManagementSystemService.InvokeMethod("GetVirtualHardDiskInfo", inParams, null);
                                    if (null != outParams)
                                    {
                                        if ((uint)outParams["ReturnValue"] == 0)
                                        {
                                            PropertyDataCollection data = outParams.Properties;
                                            string strL = (string)outParams["Info"];
                                            XPathDocument doc = new XPathDocument(XmlReader.Create(new StringReader(strL), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
                                            XPathNavigator nav = doc.CreateNavigator();
                                            nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']");
                                            if (nav != null)
                                            {
                                                nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']/VALUE/child::text()");
                                                if (nav != null)
                                                {
                                                    mDiskInfo1.strDiskSize = nav.Value;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            System.Console.WriteLine("GetVirtualHardDiskInfo failed. ReturnValue:{0}", (uint)outParams["ReturnValue"]);
                                        }
                                        inParams.Dispose();
                                        outParams.Dispose();
                                    }
                                    try
                                    {
                                        long tmpSize = long.Parse(mDiskInfo1.strDiskSize);
                                        if (tmpSize <= 0)
                                        {
                                            Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", mDiskInfo1.strVirtualDisk, mDiskInfo1.strDiskSize, mDiskInfo1.strInstanceUUID));
                                            continue;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", mDiskInfo1.strVirtualDisk, mDiskInfo1.strDiskSize, mDiskInfo1.strInstanceUUID));
                                        continue;
                                    }
                                    Logger.WriteLogLine(string.Format("---adding disk File:{0}  Size:{1} UUID:{2}", mDiskInfo1.strVirtualDisk, mDiskInfo1.strDiskSize, mDiskInfo1.strInstanceUUID));
                                    lstDiskInfo1.Add(mDiskInfo1);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteLogLine(string.Format("Exception:{0}", ex.ToString()));
                            }
                        }
                        if (wmiSystemClassV2 == gv.wmiType)
                        {
                            try
                            {
                                string[] strVirtualDiskArr = (string[])diskFile["HostResource"];

                                VmDiskInfo mDiskInfo1;

                                mDiskInfo1.strInstanceUUID = diskFile["InstanceID"].ToString();

                                string strMTmp = strVirtualDiskArr[0];

                                mDiskInfo1.strVirtualDisk = strMTmp;

                                System.Management.ManagementBaseObject inParams = null;
                                System.Management.ManagementBaseObject outParams = null;

                                mDiskInfo1.strDiskSize = "0";

                                inParams = gv.m_imageManagementSystemService.GetMethodParameters("GetVirtualHardDiskSettingData"); ;
                                inParams["Path"] = strMTmp;
                                outParams = gv.m_imageManagementSystemService.InvokeMethod("GetVirtualHardDiskSettingData", inParams, null);

                                if (null != outParams)
                                {
                                    if ((uint)outParams["ReturnValue"] == 0)
                                    {
                                        PropertyDataCollection data = outParams.Properties;
                                        String strL;
                                        strL = (String)outParams["SettingData"];
                                        XPathDocument doc = new XPathDocument(XmlReader.Create(new System.IO.StringReader(strL), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
                                        XPathNavigator nav = doc.CreateNavigator();
                                        nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']");
                                        if (nav != null)
                                        {
                                            nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']/VALUE/child::text()");
                                            if (nav != null)
                                            {
                                                mDiskInfo1.strDiskSize = nav.Value;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        System.Console.WriteLine("GetVirtualHardDiskInfo failed. ReturnValue:{0}", (uint)outParams["ReturnValue"]);
                                    }
                                    inParams.Dispose();
                                    outParams.Dispose();
                                }
                                else
                                {
                                    // Only this v2 branch reports a null result from the WMI call;
                                    // the size then stays "0" and the disk is discarded.
                                    Console.WriteLine("WMI failed");
                                }
                                try
                                {
                                    long tmpSize = long.Parse(mDiskInfo1.strDiskSize);
                                    if (tmpSize <= 0)
                                    {
                                        Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", mDiskInfo1.strVirtualDisk, mDiskInfo1.strDiskSize, mDiskInfo1.strInstanceUUID));
                                        continue;
                                    }
                                }
                                catch (Exception)
                                {
                                    Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", mDiskInfo1.strVirtualDisk, mDiskInfo1.strDiskSize, mDiskInfo1.strInstanceUUID));
                                    continue;
                                }

                                Logger.WriteLogLine(string.Format("---adding disk File:{0}  Size:{1} UUID:{2}", mDiskInfo1.strVirtualDisk, mDiskInfo1.strDiskSize, mDiskInfo1.strInstanceUUID));
                                lstDiskInfo1.Add(mDiskInfo1);
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteLogLine(ex.ToString());
                            }
                        }

                    }
                }
                }
                // The disk list may be empty, and the merge below then never matches.
                mCheckPointDataF.lstSnapshotVirtualDisk = lstDiskInfo1;

                // on Add check if not overlaped

                for (int k2 = 0; k2 < lstCheckPointData2.Count; k2++)
                {
                    // When the current state and a checkpoint have the same first disk path, the
                    // checkpoint is removed and the current-state entry takes its ID, its date and
                    // its name with the marker appended. k2 is stepped back so the element moved
                    // into the freed slot is not skipped. For example, with [A(disk x), B(disk y)]
                    // and current disk x, A is removed and the entry becomes ID A, named
                    // "A--NJCURRENTNJ-". If several checkpoints match, the last one decides the
                    // final ID, date and name.
                    if (mCheckPointDataF.lstSnapshotVirtualDisk.Count > 0 && lstCheckPointData2[k2].lstSnapshotVirtualDisk.Count > 0 &&
                        mCheckPointDataF.lstSnapshotVirtualDisk[0].strVirtualDisk == lstCheckPointData2[k2].lstSnapshotVirtualDisk[0].strVirtualDisk)
                    {
                        mCheckPointDataF.strCheckpointID = lstCheckPointData2[k2].strCheckpointID;
                        mCheckPointDataF.strCheckpointDate = lstCheckPointData2[k2].strCheckpointDate;
                        mCheckPointDataF.strCheckpointName = lstCheckPointData2[k2].strCheckpointName + "--NJCURRENTNJ-";
                        lstCheckPointData2.RemoveAt(k2);
                        k2--;
                    }

                }

                // The current-state entry is always added, so a successful call returns at least
                // one entry.
                lstCheckPointData2.Add(mCheckPointDataF);


                // The out parameter now refers to a new list ordered by the date strings, with
                // "NA" compared as an ordinary string among them. LINQ orderby keeps the original
                // order for equal dates.
                lstCheckPointData = (from o in lstCheckPointData2 orderby o.strCheckpointDate select o).ToList();
                Logger.WriteLogLine("End VmGetCheckpoints");

                // Past the session and VM checks nothing changes iRetVal, so this path returns 0
                // even if some disk lookups failed.
                return iRetVal;
            }
        }

        /// <summary>
        /// Finds the snapshot of one VM whose InstanceID slice equals strChekpointUUID and returns
        /// it through checkPointObject. It does not split domain and user name itself. The object
        /// stays null when nothing matches while the method still returns 0, so callers must test
        /// the object. Session and VM failures return their error codes.
        /// </summary>
        public static int GetCheckPointObject(
                                                string strVmName, string strVMIdGuid, string strChekpointUUID,
                                                string strTargetMachine, string strDomain, string strUsername, string strPassword,
                                                out System.Management.ManagementObject checkPointObject)
        {
            Logger.WriteLogLine("GetCheckPointObject");
            Logger.WriteLogLine(string.Format("vmName {0}, vmUUId: {1}, ssUUID{2}", strVmName, strVMIdGuid, strChekpointUUID));

            int iRetVal = 0;
            checkPointObject = null;

            // 現在のセッションを使う
            iRetVal = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
            // The class-level bWriteLog flag is set to false here and nothing in this method sets
            // it back.
            bWriteLog = false;

            // Check if session was created 
            if (iRetVal > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == iRetVal)
                {
                    return (int)HyperVErrorCodes.InternalError;
                }
                else
                {
                    // Some sessions already created
                    if (ErrorCodes.ErrorSessionAlreadyExists == iRetVal)
                    {
                        iRetVal = 0;
                    }
                    else
                    {
                        return iRetVal;
                    }
                }
            }


            // Find the session
            GlobalVars gv = SessionManager.FindSession(strTargetMachine);
            if (null == gv)
            {
                return (int)HyperVErrorCodes.InternalError;
            }

            System.Management.ManagementObject targetComputer = Utility.GetTargetComputer(strVmName, gv.m_MngScope, strVMIdGuid);
            if (targetComputer == null)
            {
                iRetVal = (int)HyperVErrorCodes.TargetComputerNotFound;
                return iRetVal;
            }

            System.Management.ManagementObjectCollection snapshotsfortargetComputer = null;
            // All snapshots are fetched with an empty ID and matched in the loop below.
            Utility.GetVirtualSystemSnapshot(targetComputer, "", out snapshotsfortargetComputer, false, gv.wmiType);
            // success ignored

            // Form CheckPoint List
            foreach (System.Management.ManagementObject instance in snapshotsfortargetComputer)
            {
                // Same 36-character slice at offset 10 as in VmGetCheckpoints. The comparison is
                // exact and case-sensitive, and the loop stops at the first match.
                string strCheckpointUUID = instance["InstanceID"].ToString().Substring(10, 36);
                if (strCheckpointUUID == strChekpointUUID)
                {
                    checkPointObject = instance;
                    break;
                }
            }

            Logger.WriteLogLine("End GetCheckPointObject");

            return iRetVal;
        }
    }
}
