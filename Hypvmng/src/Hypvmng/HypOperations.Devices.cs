/*
 * Changes Hyper-V virtual machines and host disks through WMI: it sets VM notes, memory and
 * processor count, attaches virtual disks, physical disks or optical drives to an IDE or SCSI
 * controller, runs storage operations on a host disk, lists virtual switches, and restarts a
 * RezoomMount helper process. Each WMI operation branches on gbVars.wmiType between the V1 service
 * methods (ModifyVirtualSystem, ModifyVirtualSystemResources, AddVirtualSystemResources) and the
 * V2 ones (ModifyResourceSettings, AddResourceSettings), and passes settings as CIM DTD 2.0 XML
 * text. The disk and switch entry points first open or reuse a connection, through SessionManager
 * or GetManageObjectAndScope, and then look up the VM and controller before they call the service.
 * When a call reports WMI_JOB_STARTED, the outcome is decided by Utility.JobCompleted. Most
 * methods return an int status in which 0 means success.
 */
using System;
using System.Management;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Hypvmng
{
    public partial class HypOperations
    {
        // ******************************************************************
        // 
        // Public Interface Section
        // 
        // ******************************************************************

        //--------------------------------------------------------------------
        // Set VM_XX Operations
        //--------------------------------------------------------------------
        public static int SetVmNotes(ManagementObject virtualMachine, string strNotes, GlobalVars gbVars)
        {
            // Writes strNotes into the VM's settings object and submits it with
            // ModifyVirtualSystem. It returns 0 on success and 1 on any failure: a thrown
            // exception, a job that is not confirmed, or a nonzero ReturnValue. The write happens
            // only when gbVars.wmiType is V1. For any other type outParams2 stays null and the
            // method returns 1 without calling the service.
            ManagementObject objEmbeddedInstance = null;
            // Follows the Msvm_SettingsDefineState association from the VM, which sits on the
            // ManagedElement side, to the Msvm_VirtualSystemSettingData objects on the SettingData
            // side.
            ManagementObjectCollection moc = virtualMachine.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState",
                null, null, "SettingData", "ManagedElement", false, null);

            // Keeps the last object the collection yields. If the collection is empty,
            // objEmbeddedInstance stays null and setting Notes throws inside the try block, so the
            // method returns 1.
            foreach (ManagementObject x in moc)
            {
                objEmbeddedInstance = x;
            }

            ManagementBaseObject inParams2 = null;
            ManagementBaseObject outParams2 = null;
               
            if( wmiSystemClassV1 == gbVars.wmiType )
            {
                try 
	            {
                    objEmbeddedInstance["Notes"] = strNotes;

                    // ModifyVirtualSystem takes the VM as its full WMI path and the settings as
                    // embedded-instance XML text, so the edited settings object is serialized
                    // rather than passed as an object.
                    inParams2 = gbVars.m_virtualSystemService.GetMethodParameters("ModifyVirtualSystem");
                    inParams2["ComputerSystem"] = virtualMachine.Path.Path;
                    inParams2["SystemSettingData"] = objEmbeddedInstance.GetText(TextFormat.CimDtd20);

                    outParams2 = gbVars.m_virtualSystemService.InvokeMethod("ModifyVirtualSystem", inParams2, null);
	            }
	            catch (Exception e1)
	            {
                    // The exception is logged and not rethrown. outParams2 is still null at this
                    // point because InvokeMethod is the last step of the try block, and the null
                    // check below turns this into a return of 1.
                    Logger.WriteLogLine("ModifyVirtualSystem Exception thrown");
                    Logger.WriteLogLine(e1.ToString());
	            }
            }

            if (outParams2 == null)
            {
                return 1;
            }
            // WMI_JOB_STARTED means the change runs as a job, so success is decided by
            // Utility.JobCompleted, which receives the output parameters and the management scope.
            // Any other nonzero ReturnValue is treated as an immediate failure.
            if (WMI_JOB_STARTED == (uint)outParams2.Properties["ReturnValue"].Value)
            {
                if(!Utility.JobCompleted(outParams2, gbVars.m_MngScope))
                {
                    Console.WriteLine("Failed to Modify VM");
                    return 1;
                }
            }
            else if (0 != (uint)outParams2.Properties["ReturnValue"].Value)
            {
                Console.WriteLine("Failed to modify VM. Error {0}", outParams2.Properties["ReturnValue"].Value);
                return 1;
            }
            
            return 0;
        }

        /// <summary>
        /// Kills the process with id procID and returns true if it is still running, or returns
        /// false if it has already exited. Process.GetProcessById throws ArgumentException when no
        /// process has that id, and nothing here catches it, so the exception reaches the caller.
        /// </summary>
        public static bool KillRezoomMnt(int procID) 
        {
            Logger.WriteLogLine("killing a rezoommount process");
            // The using block disposes the Process object, which releases its handle and does not
            // affect the process itself.
            using (Process rezoommountManager = Process.GetProcessById(procID)) 
            {
                if (rezoommountManager != null && !rezoommountManager.HasExited)
                {
                    // Kill requests termination and returns without waiting for the process to
                    // finish exiting.
                    rezoommountManager.Kill();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Ends every running RezoomMount process, launches a new one and returns the new process
        /// id. For example, with two instances already running, each is passed to KillRezoomMnt and
        /// disposed, then RezoomMount.exe is started and its id, say 4120, is logged and returned.
        /// </summary>
        public static int CheckAndRunRezoomMnt() 
        {
            int rezoommntProcId = -1;
            // GetProcessesByName matches on the process name without the .exe extension, while the
            // start below names the executable file.
            Process[] rezoommountInstances = Process.GetProcessesByName("RezoomMount");
            for (int i = 0; i < rezoommountInstances.Length; i++)
            {
                Logger.WriteLogLine ("Killing rezoommount process before starting a new one");
                KillRezoomMnt(rezoommountInstances[i].Id);
                // Each Process from GetProcessesByName is disposed here, because KillRezoomMnt
                // opens its own Process object from the id.
                rezoommountInstances[i].Dispose();
            }

            Logger.WriteLogLine("starting a rezoommount process");
            Process myProcess = new Process();
            myProcess.StartInfo.FileName = "RezoomMount.exe";
            myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            myProcess.Start();
            // The id is captured before Dispose. Dispose releases only this object's handle and
            // leaves the started process running.
            rezoommntProcId = myProcess.Id;
            Logger.WriteLogLine(string.Format("The rezoommount procid is {0}", myProcess.Id));
            myProcess.Dispose();
            return rezoommntProcId;
        }

        /// <summary>
        /// Sets the VM's memory by writing strNewRam into VirtualQuantity, Limit and Reservation of
        /// the first Msvm_MemorySettingData under the VM's settings, so the startup amount, the
        /// maximum and the minimum all end up equal. The value is sent as the string the caller
        /// supplied. The invoke result is not read, so the method returns 0 whenever no exception
        /// escapes, even if the service rejects the change.
        /// </summary>
        public static int SetVmRamSize(ManagementObject virtualMachine, string strNewRam, GlobalVars gbVars)
        {
            ManagementObject objEmbeddedInstance = null;
            // Utility.GetVirtualMachineSettings supplies the VM's settings object, and the memory
            // allocation is reached through its related Msvm_MemorySettingData.
            objEmbeddedInstance = Utility.GetVirtualMachineSettings(virtualMachine);

            using (ManagementObjectCollection moKMemSetting = objEmbeddedInstance.GetRelated("Msvm_MemorySettingData"))
            {
                // The memory setting is edited and serialized only inside this using block, before
                // the collection it came from is disposed.
                ManagementObject objKMemSetting = Utility.GetFirstObjectFromCollection(moKMemSetting, false);

                // For HyperV3Rtm
                if( wmiSystemClassV1 == gbVars.wmiType )
                {
                    objKMemSetting["VirtualQuantity"] = strNewRam;
                    objKMemSetting["Limit"] = strNewRam;
                    objKMemSetting["Reservation"] = strNewRam;

                    // V1 ModifyVirtualSystemResources takes the owning VM's path in ComputerSystem
                    // and an array of setting XML strings. One element is passed here.
                    ManagementBaseObject inputParams = gbVars.m_virtualSystemService.GetMethodParameters("ModifyVirtualSystemResources");
                    inputParams["ComputerSystem"] = virtualMachine.Path.Path;
                    inputParams["ResourcesettingData"] = new string[] { objKMemSetting.GetText(TextFormat.CimDtd20) };
                    gbVars. m_virtualSystemService.InvokeMethod("ModifyVirtualSystemResources", inputParams, null);
                }

                // For Win2012, Win2012R2
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    objKMemSetting["VirtualQuantity"] = strNewRam;
                    objKMemSetting["Limit"] = strNewRam;
                    objKMemSetting["Reservation"] = strNewRam;

                    // V2 ModifyResourceSettings takes no VM argument, because each setting in
                    // ResourceSettings identifies the resource it changes through its own instance
                    // data.
                    ManagementBaseObject inputParams = gbVars.m_virtualSystemService.GetMethodParameters("ModifyResourceSettings");                    
                    inputParams["ResourceSettings"] = new string[] { objKMemSetting.GetText(TextFormat.CimDtd20) };
                    gbVars.m_virtualSystemService.InvokeMethod("ModifyResourceSettings", inputParams, null);
                } 
            }

            return 0;
        }
    
        /// <summary>
        /// Sets the virtual processor count by writing strCpuCount into VirtualQuantity of the
        /// first Msvm_ProcessorSettingData under the VM's settings. The change goes through the
        /// same V1 or V2 service method pair that SetVmRamSize uses, and the other processor
        /// properties are left as they are. As with memory, the result is not checked and 0 is
        /// returned whenever no exception escapes. For example, strCpuCount 4 on a V2 host sends
        /// one ModifyResourceSettings call whose XML carries VirtualQuantity 4.
        /// </summary>
        public static int SetCpuCount(ManagementObject virtualMachine, UInt64 strCpuCount, GlobalVars gbVars)
        {
            ManagementObject objEmbeddedInstance = null;
            objEmbeddedInstance = Utility.GetVirtualMachineSettings(virtualMachine);

            using (ManagementObjectCollection moProcSetCol = objEmbeddedInstance.GetRelated("Msvm_ProcessorSettingData"))
            {
                ManagementObject objProcessorSetting = Utility.GetFirstObjectFromCollection(moProcSetCol, false);

                // For HyperV3Rtm
                if( wmiSystemClassV1 == gbVars.wmiType )
                {
                    objProcessorSetting["VirtualQuantity"] = strCpuCount;

                    ManagementBaseObject inputParams = gbVars.m_virtualSystemService.GetMethodParameters("ModifyVirtualSystemResources");
                    inputParams["ComputerSystem"] = virtualMachine.Path.Path;
                    inputParams["ResourcesettingData"] = new string[] { objProcessorSetting.GetText(TextFormat.CimDtd20) };
                    gbVars.m_virtualSystemService.InvokeMethod("ModifyVirtualSystemResources", inputParams, null);
                }

                // For Win2012, Win2012R2
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    objProcessorSetting["VirtualQuantity"] = strCpuCount;

                    ManagementBaseObject inputParams = gbVars.m_virtualSystemService.GetMethodParameters("ModifyResourceSettings");                    
                    inputParams["ResourceSettings"] = new string[] { objProcessorSetting.GetText(TextFormat.CimDtd20) }; 
                    gbVars.m_virtualSystemService.InvokeMethod("ModifyResourceSettings", inputParams, null);
                }                 
            }

            return 0;
        }

        /// <summary>
        /// Builds a Msvm_ResourceAllocationSettingData instance for a pass-through physical disk,
        /// without saving it, and returns it as CIM DTD 2.0 XML text for an Add call. strPDisk
        /// becomes the single HostResource entry and strPControll the Parent controller path.
        /// strChannel gives the position on that controller and goes into Address on V1 or
        /// AddressOnParent on V2, because the two generations name this property differently.
        /// </summary>
        private static string GetPhysicalDiskSettings(
            ManagementScope scope,
            string strPDisk,
            string strPControll,
            string strChannel,
            GlobalVars gbDiskVars)
        {
            // CreateInstance only creates a local, unsaved object of the class bound in the given
            // scope. Nothing is written to the server until the XML reaches a service method.
            ManagementPath path = new ManagementPath("Msvm_ResourceAllocationSettingData");
            ManagementClass allocationClass = new ManagementClass(scope, path, null);

            //create the instance
            ManagementObject allocationSettingsInstance = allocationClass.CreateInstance();

            // HostResource is an array property, so the disk path is wrapped in a one-element
            // array.
            String[] hostResources = new String[1];
            hostResources[0] = strPDisk;

            allocationSettingsInstance["ResourceType"] = ResourceType.DriveDisk;

            // The two generations use different ResourceSubType names. If wmiType matches neither
            // generation, no subtype or address is set at all.
            if( wmiSystemClassV1 == gbDiskVars.wmiType )
            {
                allocationSettingsInstance["ResourceSubType"] = "Microsoft Physical Disk Drive";            
                allocationSettingsInstance["Address"] = strChannel;
            }

            if (wmiSystemClassV2 == gbDiskVars.wmiType)
            {
                allocationSettingsInstance["ResourceSubType"] = "Microsoft:Hyper-V:Physical Disk Drive";
                allocationSettingsInstance["AddressOnParent"] = strChannel;
            }
                       
            // Parent attaches the drive to the controller the caller located, and HostResource
            // points it at the host disk object.
            allocationSettingsInstance["Parent"] = strPControll;            
            allocationSettingsInstance["HostResource"] = hostResources;

            // The XML text is a separate string, so both WMI objects can be disposed before it is
            // returned.
            string embeddedInstance = allocationSettingsInstance.GetText(TextFormat.CimDtd20);

            //tidy up
            allocationClass.Dispose();
            allocationSettingsInstance.Dispose();

            return embeddedInstance;
        }

        /// <summary>
        /// Adds a synthetic disk drive to the named controller of a VM. If strVirtualDiskFile is
        /// not empty, it then inserts that virtual hard disk file into the new drive. The VM is
        /// found by inStrVmName and inStrIdGuid on the session registered under the empty machine
        /// name. strContoller is matched case-insensitively against IDE 0, IDE 1 and SCSI 0 through
        /// SCSI 3, and nControllerUnitNum becomes the drive's address on that controller. Returns 0
        /// or an ErrorCodes value.
        /// </summary>
        public static int AttachVirtualDisk(
  string inStrVmName,
            string inStrIdGuid,
            string strVirtualDiskFile,
            string strContoller,
            int nControllerUnitNum)
        {
            Logger.WriteLogLine("AddVirtualDisk");
            Logger.WriteLogLine(string.Format("Disk: {0}, Controller: {1}, Unit: {2}",strVirtualDiskFile,strContoller,nControllerUnitNum));
            
             ManagementObject controllerObject = null;
            ManagementBaseObject outParams = null;
            ManagementObject objHyperVFlpc = null;
            ManagementBaseObject inParams = null;
            ManagementObject objPReturn = null;
            ManagementObject objEmbeddedInstance = null;

         
            // Prepare targetComputer
            int nRet = SessionManager.BeginNewSession("", "", "", "", false);
            bWriteLog = false;

            // BeginNewSession is called with an empty machine name and empty credentials. A
            // positive result is an error, with two exceptions: ErrorSessionAlreadyExists means
            // the session is already open and is reused, and ErrorGetHypervApi is reported to the
            // caller as ErrorConnection.
            if (nRet > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nRet)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == nRet)
                {
                    nRet = 0;
                }
                else
                {
                    return nRet;
                }
            }

            // The session is looked up under the same empty name used to open it. A null result
            // means there is no usable session.
            GlobalVars gbVars = SessionManager.FindSession("");
            if (gbVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }
            

            // Find target VM
            ManagementObject targetComputer = Utility.GetTargetComputer(inStrVmName, gbVars.m_MngScope, inStrIdGuid);
            // A missing VM sets ErrorFindVm and skips every attach step, going straight to the
            // cleanup at the end.
            if (targetComputer == null)
            {
                nRet = ErrorCodes.ErrorFindVm;
            }
            else
            {
                // Find the requested controller
                string nodenumber = "";
                // bControllerSet is cleared only for an unrecognized controller name. This lets
                // the later null check log No Controller found only when the name was valid but
                // the VM has no matching controller.
                bool bControllerSet = true;
                // IDE controllers are looked up on the VM object with
                // Utility.GetResourceAllocationsettingData. The match uses the resource type, a
                // subtype name specific to the generation, and the node number taken from the
                // controller name.
                if( strContoller.Equals("IDE 0", StringComparison.InvariantCultureIgnoreCase) )
                {
                    Logger.WriteLogLine("FIND IDE 0");
                    nodenumber = "0";
                    if(wmiSystemClassV1 == gbVars.wmiType )
                    {
                        controllerObject = Utility.GetResourceAllocationsettingData(
                            targetComputer, ResourceType.IDE,
                            "Microsoft Emulated IDE Controller", "", nodenumber, true);
                    }
                    if (wmiSystemClassV2 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingData(
                            targetComputer, ResourceType.IDE,
                            "Microsoft:Hyper-V:Emulated IDE Controller", "", nodenumber, true);
                    }
                }
                else if( strContoller.Equals("IDE 1", StringComparison.InvariantCultureIgnoreCase) )
                {
                    Logger.WriteLogLine("FIND IDE 1");
                    nodenumber = "1";
                    if (wmiSystemClassV1 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingData(
                            targetComputer, ResourceType.IDE,
                            "Microsoft Emulated IDE Controller", "", nodenumber, true);
                    }
                    if (wmiSystemClassV2 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingData(
                            targetComputer, ResourceType.IDE,
                            "Microsoft:Hyper-V:Emulated IDE Controller", "", nodenumber, true);
                    }
                }
                // For SCSI controller
                else if (strContoller.Equals("SCSI 0", StringComparison.InvariantCultureIgnoreCase))
                {
                    // SCSI controllers are looked up from the VM's settings object instead,
                    // through Utility.GetResourceAllocationsettingDataMsd, and that settings
                    // object stays in objEmbeddedInstance. For example, scsi 2 in any letter case
                    // sets nodenumber to 2 and searches the synthetic SCSI controllers with that
                    // node number.
                    objEmbeddedInstance = Utility.GetVirtualMachineSettings(targetComputer);
                    Logger.WriteLogLine("FIND SCSI 0");
                    nodenumber = "0";
                    if (wmiSystemClassV1 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingDataMsd(
                            objEmbeddedInstance, ResourceType.ParallelSCSIHba,
                            "Microsoft Synthetic SCSI Controller", "", nodenumber, false);
                    }
                    if (wmiSystemClassV2 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingDataMsd(
                            objEmbeddedInstance, ResourceType.ParallelSCSIHba,
                            "Microsoft:Hyper-V:Synthetic SCSI Controller", "", nodenumber, false);
                    }
                }
                else if (strContoller.Equals("SCSI 1", StringComparison.InvariantCultureIgnoreCase))
                {
                    objEmbeddedInstance = Utility.GetVirtualMachineSettings(targetComputer);
                    Logger.WriteLogLine("FIND SCSI 1");
                    nodenumber = "1";
                    if (wmiSystemClassV1 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingDataMsd(
                            objEmbeddedInstance, ResourceType.ParallelSCSIHba,
                            "Microsoft Synthetic SCSI Controller", "", nodenumber, false);
                    }
                    if (wmiSystemClassV2 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingDataMsd(
                            objEmbeddedInstance, ResourceType.ParallelSCSIHba,
                            "Microsoft:Hyper-V:Synthetic SCSI Controller", "", nodenumber, false);
                    }
                }
                else if (strContoller.Equals("SCSI 2", StringComparison.InvariantCultureIgnoreCase))
                {
                    objEmbeddedInstance = Utility.GetVirtualMachineSettings(targetComputer);
                    Logger.WriteLogLine("FIND SCSI 2");
                    nodenumber = "2";
                    if (wmiSystemClassV1 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingDataMsd(
                            objEmbeddedInstance, ResourceType.ParallelSCSIHba,
                            "Microsoft Synthetic SCSI Controller", "", nodenumber, false);
                    }
                    if (wmiSystemClassV2 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingDataMsd(
                            objEmbeddedInstance, ResourceType.ParallelSCSIHba,
                            "Microsoft:Hyper-V:Synthetic SCSI Controller", "", nodenumber, false);
                    }
                }
                else if (strContoller.Equals("SCSI 3", StringComparison.InvariantCultureIgnoreCase))
                {
                    objEmbeddedInstance = Utility.GetVirtualMachineSettings(targetComputer);
                    Logger.WriteLogLine("FIND SCSI 3");
                    nodenumber = "3";
                    if (wmiSystemClassV1 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingDataMsd(
                            objEmbeddedInstance, ResourceType.ParallelSCSIHba,
                            "Microsoft Synthetic SCSI Controller", "", nodenumber, false);
                    }
                    if (wmiSystemClassV2 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingDataMsd(
                            objEmbeddedInstance, ResourceType.ParallelSCSIHba,
                            "Microsoft:Hyper-V:Synthetic SCSI Controller", "", nodenumber, false);
                    }
                }
                else
                {
                    // Any other name, such as an empty string or SCSI 4, sets ErrorGetContoller
                    // and leaves controllerObject null, so no WMI change is made.
                    Logger.WriteLogLine("NO Controller set");
                    nRet = ErrorCodes.ErrorGetContoller;
                    bControllerSet = false;
                }

                if (controllerObject == null)
                {
                    if (bControllerSet)
                    {
                        Logger.WriteLogLine("No Controller found");
                        nRet = ErrorCodes.ErrorGetContoller;
                    }
                }
                else
                {
                    // For HyperV3Rtm
                    if (wmiSystemClassV1 == gbVars.wmiType)
                    {
                        // On V1 the drive is added with AddVirtualSystemResources, with the VM
                        // named in TargetSystem. The drive's parent is the controller path and its
                        // address is the unit number as text, so unit 1 becomes the string 1.
                        Logger.WriteLogLine("Prepare AddVirtualSystemResources");

                        inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                        inParams["ResourcesettingData"] = new string[] { 
                            GetDiskSettings(  
                                gbVars.m_MngScope, 
                                ResourceType.DriveDisk, 
                                "Microsoft Synthetic Disk Drive",
                                "",	
                                controllerObject.Path.Path,
                                String.Format("{0}",nControllerUnitNum),
                                gbVars,
                                false)       
                         };

                        inParams["TargetSystem"] = targetComputer.Path.Path;
                        outParams = gbVars.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
                    }

                    // For Win2012, Win2012R2
                    if (wmiSystemClassV2 == gbVars.wmiType)
                    {
                        Logger.WriteLogLine("Prepare AddResourceSettings");

                        // V2 AddResourceSettings takes the VM's settings object as
                        // AffectedConfiguration rather than the VM itself, so the settings are
                        // fetched here even when a SCSI branch has already fetched them.
                        objEmbeddedInstance = Utility.GetVirtualMachineSettings(targetComputer);

                        inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                        Logger.WriteLogLine("Setting up DiskSynthetic2, " + controllerObject.Path.Path);
                        inParams["ResourceSettings"] = new string[] { 
                            GetDiskSettings(  
                                gbVars.m_MngScope, 
                                ResourceType.DriveDisk, 
                                "Microsoft:Hyper-V:Synthetic Disk Drive",
                                "",	
                                controllerObject.Path.Path,
                                String.Format("{0}",nControllerUnitNum),
                                gbVars,
                                false)
                        };

                        inParams["AffectedConfiguration"] = objEmbeddedInstance.Path.Path;
                        outParams = gbVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);
                    }

                    // A started job that Utility.JobCompleted does not confirm gives
                    // ErrorSetPhyDisk. A ReturnValue of 0, or a started job that completed, counts
                    // as success, and the new drive's path is read. Anything else gives
                    // ErrorSetPhyDisk. The path is needed because the hard disk file is attached
                    // beneath this drive in the second step.
                    if (WMI_JOB_STARTED == (uint)outParams.Properties["ReturnValue"].Value && !Utility.JobCompleted(outParams, gbVars.m_MngScope))
                    {
                        nRet = ErrorCodes.ErrorSetPhyDisk;
                    }
                    else if (0 == (uint)outParams.Properties["ReturnValue"].Value || WMI_JOB_STARTED == (uint)outParams.Properties["ReturnValue"].Value)
                    {
                        Console.WriteLine("---------------------------------------");

                        if (wmiSystemClassV1 == gbVars.wmiType)
                        {
                            // V1 returns the paths of the created settings in NewResources and V2
                            // returns them in ResultingResourceSettings. Only one setting was
                            // added, so the first path is the new drive.
                            string[] resources = (string[])outParams.Properties["NewResources"].Value;
                            objPReturn = new ManagementObject((string)resources[0]);
                        }

                        if (wmiSystemClassV2 == gbVars.wmiType)
                        {
                            string[] resources = (string[])outParams.Properties["ResultingResourceSettings"].Value;
                            objPReturn = new ManagementObject((string)resources[0]);
                        }
                    }
                    else
                    {
                        nRet = ErrorCodes.ErrorSetPhyDisk;
                    }

                    // Add Virtual Hard Disk
                    if (strVirtualDiskFile.Length > 0 && 0 == nRet)
                    {
                        // The drive step's input parameters are disposed before the variable is
                        // reused for the second call.
                        if (inParams != null)
                        {
                            inParams.Dispose();
                        }

                        // For HyperV3Rtm
                        if (wmiSystemClassV1 == gbVars.wmiType)
                        {
                            inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                            // The hard disk setting uses ResourceType.LogicalDisk with the file
                            // path. Its parent is objPReturn, the drive created above, and an
                            // empty address string is passed.
                            inParams["ResourcesettingData"] = new string[] { 
                            GetDiskSettings(  
                                gbVars.m_MngScope, 
                                ResourceType.LogicalDisk, 
                                "Microsoft Virtual Hard Disk",
                                strVirtualDiskFile,	
                                objPReturn.Path.Path,
                                "",
                                gbVars,
                                true)
                            };

                            inParams["TargetSystem"] = targetComputer.Path.Path;
                            outParams = gbVars.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
                        }

                        // For Win2012
                        if (wmiSystemClassV2 == gbVars.wmiType)
                        {
                            Logger.WriteLogLine("Setting up AddResourceSettings, " + strVirtualDiskFile);

                            inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                            inParams["ResourceSettings"] = new string[] { 
                                GetDiskSettings(  
                                    gbVars.m_MngScope, 
                                    ResourceType.LogicalDisk, 
                                    "Microsoft:Hyper-V:Virtual Hard Disk",
                                    strVirtualDiskFile,	
                                    objPReturn.Path.Path,
                                    "",
                                    gbVars,
                                    true)
                            };

                            // objEmbeddedInstance still holds the settings fetched in the V2 drive
                            // step, so both V2 calls target the same configuration.
                            inParams["AffectedConfiguration"] = objEmbeddedInstance.Path.Path;
                            outParams = gbVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);
                        }

                        // A started job must be confirmed by Utility.JobCompleted, and any other
                        // nonzero ReturnValue is a failure. Either failure sets ErrorSetPhyDisk
                        // after the drive itself has already been added.
                        if (WMI_JOB_STARTED == (uint)outParams.Properties["ReturnValue"].Value)
                        {
                            if (!Utility.JobCompleted(outParams, gbVars.m_MngScope))
                            {
                                nRet = ErrorCodes.ErrorSetPhyDisk;
                            }
                        }
                        else if (0 != (uint)outParams.Properties["ReturnValue"].Value)
                        {
                            nRet = ErrorCodes.ErrorSetPhyDisk;
                        }
                    }
                }
            }

            // Cleanup runs on every path after the session lookup, whether or not the attach
            // succeeded.
            if (inParams != null)
            {
                inParams.Dispose();
            }
            if (targetComputer != null)
            {
                targetComputer.Dispose();
            }
            if (objHyperVFlpc != null)
            {
                objHyperVFlpc.Dispose();
            }
            if (controllerObject != null)
            {
                controllerObject.Dispose();
            }
            if (targetComputer != null)
            {
                targetComputer.Dispose();
            }
            Logger.WriteLogLine(string.Format("Finish AddVirtualDisk [{0}]", nRet));
            return nRet;
        }

        /// <summary>
        /// Attaches either a host physical disk or an empty optical drive to a VM's IDE 0, IDE 1 or
        /// SCSI 0 controller at unit nControllerUnitNum. nPhyHardDiskNum 1000 selects the optical
        /// drive through GetOpticalDrive. Any other number is looked up on the host with
        /// Utility.GetSystemDisk and passed through GetPhysicalDiskSettings. Unlike
        /// AttachVirtualDisk, it builds its own GlobalVars by calling GetManageObjectAndScope with
        /// empty strings. For example, disk 2 on IDE 1, unit 0, sends one Add call carrying the
        /// host disk path, the controller path and address 0.
        /// </summary>
        public static int AttachPhysicalDisk(
            string inStrVmName,
            string inStrIdGuid,
            int nPhyHardDiskNum,
            string strContoller,
            int nControllerUnitNum,
            string strTargetMachine,
            string strDomain,
            string strUsername,
            string strPassword)
        {
            Logger.WriteLogLine("AttachPhysicalDisk start");

            ManagementObject controllerObject = null;
            ManagementBaseObject outParams = null;
            ManagementObject objPhyDisk = null;
            ManagementBaseObject inParams = null;
            ManagementObject objEmbeddedInstance = null;

            // Prepare targetComputer
            int nRet = 0;
            GlobalVars gbVars = new GlobalVars();

            nRet = GetManageObjectAndScope(
                    "",
                    "",
                    "",
                    "",
                    ref gbVars);
            // Any positive result from GetManageObjectAndScope is returned unchanged, before any
            // VM lookup.
            if(nRet > 0)
            {
                return nRet;
            }

            // Find target VM
            ManagementObject targetComputer = Utility.GetTargetComputer(inStrVmName, gbVars.m_MngScope, inStrIdGuid);
            if (targetComputer == null)
            {
                nRet = ErrorCodes.ErrorFindVm;
            }
            else
            {
                // Find the requested controller
                string nodenumber = "";

                // Only SCSI 0 is accepted among the SCSI names here, and unlike AttachVirtualDisk
                // its controller is looked up on the VM object with
                // GetResourceAllocationsettingData.
                if( strContoller.Equals("IDE 0", StringComparison.InvariantCultureIgnoreCase) )
                {
                    nodenumber = "0";
                    if(wmiSystemClassV1 == gbVars.wmiType )
                    {
                        controllerObject = Utility.GetResourceAllocationsettingData(
                            targetComputer, ResourceType.IDE,
                            "Microsoft Emulated IDE Controller", "", nodenumber, true);
                    }
                    if (wmiSystemClassV2 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingData(
                            targetComputer, ResourceType.IDE,
                            "Microsoft:Hyper-V:Emulated IDE Controller", "", nodenumber, true);
                    }
                }
                else if( strContoller.Equals("IDE 1", StringComparison.InvariantCultureIgnoreCase) )
                {
                    nodenumber = "1";
                    if (wmiSystemClassV1 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingData(
                            targetComputer, ResourceType.IDE,
                            "Microsoft Emulated IDE Controller", "", nodenumber, true);
                    }
                    if (wmiSystemClassV2 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingData(
                            targetComputer, ResourceType.IDE,
                            "Microsoft:Hyper-V:Emulated IDE Controller", "", nodenumber, true);
                    }
                }
                else if( strContoller.Equals("SCSI 0", StringComparison.InvariantCultureIgnoreCase) )
                {
                    nodenumber = "0";
                    if (wmiSystemClassV1 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingData(
                            targetComputer, ResourceType.ParallelSCSIHba,
                            "Microsoft Synthetic SCSI Controller", "", nodenumber, false);
                    }
                    if (wmiSystemClassV2 == gbVars.wmiType)
                    {
                        controllerObject = Utility.GetResourceAllocationsettingData(
                            targetComputer, ResourceType.ParallelSCSIHba,
                            "Microsoft:Hyper-V:Synthetic SCSI Controller", "", nodenumber, false);
                    }
                }
                else
                {
                    // An unknown name leaves controllerObject null, so the null check below also
                    // sets ErrorGetContoller.
                    nRet = ErrorCodes.ErrorGetContoller;
                }

                if (controllerObject == null)
                {
                    nRet = ErrorCodes.ErrorGetContoller;
                }
                else
                {
                    // 1000 marks the optical drive case. No host disk is looked up, and the
                    // combined test below lets that case continue with objPhyDisk still null.
                    if (1000 != nPhyHardDiskNum)
                    {
                        // Get the physical hard disk
                        objPhyDisk = Utility.GetSystemDisk(nPhyHardDiskNum, gbVars.m_MngScope);
                    }

                    if (1000 != nPhyHardDiskNum && objPhyDisk == null)
                    {
                        nRet = ErrorCodes.ErrorGetPhyDisk;
                    }
                    else
                    {
                        // For HyperV3Rtm
                        if (wmiSystemClassV1 == gbVars.wmiType)
                        {
                            // On V1 the setting is added through AddVirtualSystemResources with
                            // the VM as TargetSystem, and the unit number becomes the address
                            // string on the controller.
                            inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                            if (1000 == nPhyHardDiskNum)
                            {
                                inParams["ResourcesettingData"] = new string[] { GetOpticalDrive(gbVars.m_MngScope, "",	controllerObject.Path.Path,	String.Format("{0}", nControllerUnitNum), gbVars) };
                            }
                            else
                            {
                                inParams["ResourcesettingData"] = new string[] { GetPhysicalDiskSettings(gbVars.m_MngScope, objPhyDisk.Path.Path, controllerObject.Path.Path, String.Format("{0}", nControllerUnitNum), gbVars) };
                            }

                            inParams["TargetSystem"] = targetComputer.Path.Path;
                            outParams = gbVars.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
                        }

                        // For Win2012
                        if (wmiSystemClassV2 == gbVars.wmiType)
                        {
                            // Need to get embedded object - Target vm settings
                            objEmbeddedInstance = Utility.GetVirtualMachineSettings(targetComputer);

                            // V2 AddResourceSettings takes the VM's settings object, fetched just
                            // above, as AffectedConfiguration.
                            inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                            if (1000 == nPhyHardDiskNum)
                            {
                                inParams["ResourceSettings"] = new string[] { GetOpticalDrive(gbVars.m_MngScope, "", controllerObject.Path.Path, String.Format("{0}", nControllerUnitNum), gbVars) };
                            }
                            else
                            {
                                inParams["ResourceSettings"] = new string[] { GetPhysicalDiskSettings(gbVars.m_MngScope, objPhyDisk.Path.Path, controllerObject.Path.Path, String.Format("{0}", nControllerUnitNum), gbVars) };
                            }

                            inParams["AffectedConfiguration"] = objEmbeddedInstance.Path.Path;
                            outParams = gbVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);
                        }

                        // On failure the method returns ErrorSetPhyDisk and also shows a modal
                        // message box, so the call does not return until the user dismisses it.
                        if (WMI_JOB_STARTED == (uint)outParams.Properties["ReturnValue"].Value)
                        {
                            if (!Utility.JobCompleted(outParams, gbVars.m_MngScope))
                            {
                                nRet = ErrorCodes.ErrorSetPhyDisk;
                                MessageBox.Show("error");
                            }
                        }
                        else if (0 != (uint)outParams.Properties["ReturnValue"].Value)
                        {
                            nRet = ErrorCodes.ErrorSetPhyDisk;
                            MessageBox.Show("error");
                        }
                        Logger.WriteLogLine("AttachPhysicalDisk End");
                    }
                }
            }

            // Cleanup runs on every path after the connection step. objPhyDisk is disposed only
            // when a host disk was actually looked up.
            if (inParams != null)
            {
                inParams.Dispose();
            }
            if (targetComputer != null)
            {
                targetComputer.Dispose();
            }
            if (objPhyDisk != null)
            {
                objPhyDisk.Dispose();
            }
            if (controllerObject != null)
            {
                controllerObject.Dispose();
            }
            if (targetComputer != null)
            {
                targetComputer.Dispose();
            }

            return nRet;
        }

        /// <summary>
        /// Runs one storage operation on the host disk whose Number equals nPhyDiskNum, using
        /// MSFT_Disk in the session's storage scope. nOperation selects Offline, Online, Clear or
        /// Initialize from PhyDiskOperation. The session for strTargetMachine is opened or reused.
        /// The method returns the operation's ReturnValue, ErrorSetPhyDisk if the operation throws,
        /// or a session error code.
        /// </summary>
        public static int PhysicalDiskOperation(int nOperation, int nPhyDiskNum,
            string strTargetMachine,
            string strDomain,
            string strUsername,
            string strPassword)
        {
            Logger.WriteLogLine("PhysicalDiskOperation Start");
            Logger.WriteLogLine(string.Format("Operation: {0}, PhyDiskNum: {1}", nOperation,nPhyDiskNum));

            int nRet = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
            // The session result is handled as in AttachVirtualDisk. An already open session is
            // reused, and ErrorGetHypervApi becomes ErrorConnection.
            if (nRet > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nRet)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == nRet)
                {
                    nRet = 0;
                }
                else
                {
                    return nRet;
                }
            }

            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (gbVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }
            try
            {
                string strQuery = "";
                ManagementObjectSearcher moSearcher;
                ManagementObjectCollection mocDisks;
                ManagementBaseObject inParam;
                uint dNumber;
                string strMethodName;
                ManagementBaseObject outParam;

                //Query system for all Disks
                strQuery = "";
                // The query returns every MSFT_Disk in the storage scope, and the target disk is
                // picked in the loop by its Number.
                strQuery = "select * from MSFT_Disk";
                moSearcher = new ManagementObjectSearcher(gbVars.m_StorageScope, new ObjectQuery(strQuery));
                mocDisks = moSearcher.Get();
                inParam = null;

                //Loop through each Disk
                foreach (ManagementObject DiskDrive in mocDisks)
                {
                    //Access Disk properties
                    dNumber = (uint)DiskDrive["Number"];
                    // Number is unsigned, so comparing it with the int argument widens both to
                    // long, and a negative nPhyDiskNum never matches. For example, with disks 0, 1
                    // and 2 and nPhyDiskNum 2, disks 0 and 1 are skipped and disk 2 is acted on.
                    if (dNumber != nPhyDiskNum)
                    {
                        continue;
                    }

                    try
                    {
                        ManagementClass diskClass = new ManagementClass(gbVars.m_StorageScope, new ManagementPath("MSFT_Disk"), null);
                        Logger.WriteLogLine("Target physical disk found.");

                        strMethodName = "";
                        switch (nOperation)
                        {
                            case (int)PhyDiskOperation.Offline:         // offline
                                Logger.WriteLogLine("Setting up operation -offline-.");

                                inParam = DiskDrive.GetMethodParameters("Offline");
                                strMethodName = "Offline";
                                break;

                            case (int)PhyDiskOperation.Online:         // online
                                Logger.WriteLogLine("Setting up operation -online-.");

                                inParam = DiskDrive.GetMethodParameters("Online");
                                strMethodName = "Online";
                                break;

                            case (int)PhyDiskOperation.Clear:         // clear
                                Logger.WriteLogLine("Setting up operation -clear-.");

                                inParam = DiskDrive.GetMethodParameters("Clear");
                                // Clear is asked to remove data and OEM partitions but not to
                                // overwrite the entire disk with zeros.
                                inParam["RemoveData"] = true;
                                inParam["RemoveOEM"] = true;
                                inParam["ZeroOutEntireDisk"] = false;
                                strMethodName = "Clear";
                                break;

                            case (int)PhyDiskOperation.Initialize:         // initialize
                                Logger.WriteLogLine("Setting up operation -initialize-.");

                                inParam = DiskDrive.GetMethodParameters("Initialize");
                                inParam["PartitionStyle"] = (int)1;
                                strMethodName = "Initialize";
                                break;

                            // Any other nOperation leaves strMethodName empty, and that empty name
                            // is still passed to InvokeMethod below. Any exception from that call
                            // is caught and turns into ErrorSetPhyDisk.
                            default:
                                break;
                        }

                        outParam = DiskDrive.InvokeMethod(strMethodName, inParam, null);
                        // ReturnValue is converted through its string form, so any integer type
                        // WMI reports is accepted. A value above int range would throw and be
                        // caught as ErrorSetPhyDisk.
                        nRet = System.Convert.ToInt32(outParam.Properties["ReturnValue"].Value.ToString());

                        if (nRet != 0)
                        {
                            Logger.WriteLogLine(string.Format("{1} ReturnValue: {0}", nRet, strMethodName));
                        }
                        // The method returns right after the first matching disk, so the end of
                        // the method is reached only when no disk matched or an exception was
                        // caught.
                        return nRet;
                    }
                    catch (Exception e)
                    {
                        // A failure on the matching disk is logged and recorded as
                        // ErrorSetPhyDisk, and the loop goes on through the remaining disks.
                        Logger.WriteLogLine("**Exception occured :" + e.ToString());
                        nRet = ErrorCodes.ErrorSetPhyDisk;
                    }
                }
            }
            catch (Exception e)
            {
                // A failure in the query or enumeration itself is logged, and nRet keeps its value
                // from the session step.
                Logger.WriteLogLine("**Exception occured :" + e.ToString());
            }

            // If no disk has the requested number, nRet still holds the value left by the session
            // step.
            Logger.WriteLogLine("PhysicalDiskOperation End");
            return nRet;
        }

        /// <summary>
        /// Get network switch list
        /// </summary>
        public static int GetEthernetSwitchList(
            out List<string> lstNetWorkSwitch,
            string strTargetMachine,
            string strDomain,
            string strUsername,
            string strPassword)
        {
            Logger.WriteLogLine("GetEthernetSwitchList Start");
            List<string> lstTempSwitch = new List<string>();
            // The out list is assigned before any early return, so callers receive an empty,
            // non-null list when the session cannot be opened.
            lstNetWorkSwitch = lstTempSwitch;
            // The session result is handled as in PhysicalDiskOperation. An already open session
            // is reused, and ErrorGetHypervApi becomes ErrorConnection.
            int nRet = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
            if (nRet > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nRet)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == nRet)
                {
                    nRet = 0;
                }
                else
                {
                    return nRet;
                }
            }

            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (gbVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }

            // Enumerate all of the network switches.
            ManagementObjectCollection moSwitches = GetEthernetSwitchs(gbVars);

            // Each switch's ElementName is added in the order the collection from
            // GetEthernetSwitchs yields it, so the list holds display names rather than WMI paths.
            foreach (ManagementObject moSwitch in moSwitches)
            {
                lstTempSwitch.Add(moSwitch["ElementName"].ToString());
            }

            lstNetWorkSwitch = lstTempSwitch;

            Logger.WriteLogLine("GetEthernetSwitchList End");
            return nRet;
        }
    }
}
