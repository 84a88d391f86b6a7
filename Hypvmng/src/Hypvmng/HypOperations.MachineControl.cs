using System.ServiceProcess;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Diagnostics;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.XPath;

namespace Hypvmng
{
    public partial class HypOperations
    {
        /// <summary>
        /// Connect the network interface to the specified network switch
        /// </summary>
        /// <param name="virtualMachine">    The target virtual machine
        /// </param>
        /// <param name="networkInterfaceName">    The target network adapter
        /// </param>
        /// <param name="ethernetSwitch">    The target virtual switch
        /// </param>
        public static void ConnectInterfaceToSwitch(ManagementObject virtualMachine, string networkInterfaceName,
            ManagementObject ethernetSwitch,GlobalVars gbNetWork)
        {
            // The VM's current settings object is the anchor, because the VM's adapters are
            // reached from it through the Msvm_VirtualSystemSettingDataComponent association.
            ManagementObject virtualMachineSettings = Utility.GetVirtualMachineSettings(virtualMachine);
            ManagementObjectCollection virtualMachineResources = virtualMachineSettings.GetRelated(
                "Msvm_SyntheticEthernetPortSettingData", "Msvm_VirtualSystemSettingDataComponent",
                null, null, null, null, false, null);
            foreach (ManagementObject resource in virtualMachineResources)
            {
                // ElementName is compared with exact, case-sensitive string equality, and the loop
                // does not stop at the first match, so every adapter with this display name is
                // rewired.
                if (resource["ElementName"].Equals(networkInterfaceName))
                {
                    Console.WriteLine("Adapter found: " + networkInterfaceName);
                    ManagementObjectCollection ports = resource.GetRelated(
                        "Msvm_EthernetPortAllocationSettingData");
                    // An adapter's connection is held in its related port allocation settings
                    // rather than on the adapter itself, so each related allocation is pointed at
                    // the switch and written back separately.
                    foreach (ManagementObject port in ports)
                    {
                        // modify the port to connect to the new switch
                        port["HostResource"] = new string[] { ethernetSwitch.Path.Path };

                        // enable the port
                        port["EnabledState"] = 2;

                        // gbNetWork supplies the virtual system management service that performs
                        // the change. ModifyResourceSettings takes embedded instances as strings,
                        // so the edited port is serialized as WMI DTD 2.0 text.
                        ManagementBaseObject changeParams = gbNetWork.m_virtualSystemService.GetMethodParameters("ModifyResourceSettings");
                        changeParams["ResourceSettings"] = new string[] { port.GetText(TextFormat.WmiDtd20) };
                        gbNetWork.m_virtualSystemService.InvokeMethod("ModifyResourceSettings", changeParams, null);
                    }
                }
            }
        }
        /// <summary>
        /// Create a new instance of a network adapter and connect it to the specified virtual switch
        /// </summary>
        public static int AddNetworkAdapter(string strVmName, string strIdGuid,
            string strTargetMachine, string strDomain, string strUsername, string strPassword,
            string strNetworkName, string strAddressMAc)
        {
            // Works in two phases: first it creates a synthetic adapter on the VM, then, only if a
            // switch named strNetworkName exists, it adds a port allocation that connects the
            // adapter to that switch. When no switch matches, the adapter is created but left
            // unconnected. The result is 0 or an ErrorCodes value.
            Logger.WriteLogLine("AddNetworkAdapter start");
            
            int nReturn = 0;
            ManagementObject targetComputer = null;
            ManagementObject virtualMachineSettings = null;
            ManagementBaseObject setResult = null;
            ManagementBaseObject changeParams = null;
            ManagementObject ethSynthesticAdapter = null;
            
            // Any positive result from the handshake is an error except ErrorSessionAlreadyExists,
            // which means an existing session for this host is reused and is treated as success.
            // ErrorGetHypervApi is reported to the caller as ErrorConnection.
            nReturn = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
            bWriteLog = false;
            if (nReturn > 0)
            {
                if (nReturn == ErrorCodes.ErrorGetHypervApi)
                    return ErrorCodes.ErrorConnection;
                if (nReturn == ErrorCodes.ErrorSessionAlreadyExists)
                    nReturn = 0;
                else
                    return nReturn;
            }
            // The session found here carries the management scope, the wmiType generation flag and
            // the service objects used by every later step.
            GlobalVars NetWorkItems = SessionManager.FindSession(strTargetMachine);
            if (null == NetWorkItems)
            {
                return ErrorCodes.ErrorConnection;
            }

            targetComputer = Utility.GetTargetComputer(strVmName, NetWorkItems.m_MngScope, strIdGuid);
            if (targetComputer == null)
            {
                return ErrorCodes.ErrorFindVm;
            }

            // Both creation branches need this settings object: the second generation addresses
            // the new resource to its path, and the connect phase reads it again later.
            virtualMachineSettings = Utility.GetVirtualMachineSettings(targetComputer);
            if (virtualMachineSettings == null)
            {
                return ErrorCodes.ErrorGetVmSettings;
            }

            // Find switch
            ManagementObjectCollection switchs = GetEthernetSwitchs(NetWorkItems);
            // The first switch whose ElementName exactly equals strNetworkName is used. If none
            // matches, foundSwitch stays null and the whole connect phase below is skipped.
            ManagementObject foundSwitch = null;
            foreach (ManagementObject sw in switchs)
            {
                string forSwName = sw["ElementName"].ToString();
                if (forSwName.Equals(strNetworkName))
                {
                    foundSwitch = sw;
                    break;
                }
            }

            // random string
            Random rnd = new Random();
            // Draws 10 characters from the 36 uppercase letters and digits, giving a name such as
            // "NetWork Adapter(K3Z9Q0B7LM)". The connect phase finds the new adapter again by this
            // exact name, so any existing adapter with the same name would also be matched there.
            string strName = String.Format("NetWork Adapter({0})", new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 10).Select(s => s[rnd.Next(s.Length)]).ToArray()));
            
            // The first WMI generation adds resources with AddVirtualSystemResources, addressed to
            // the VM's own path, with the template serialized as CIM DTD 2.0.
            if (NetWorkItems.wmiType == wmiSystemClassV1)
            {
                string strResourceName = foundSwitch == null ? "" : foundSwitch.Path.Path;
                // The default synthetic adapter template is copied from the session and then
                // customized. It is not used as it stands.
                ethSynthesticAdapter = GetDefaultSyntheticAdapter(NetWorkItems);
                ethSynthesticAdapter["ElementName"] = strName;
                // Every new adapter gets a freshly generated GUID, wrapped in braces, as its
                // identifier.
                ethSynthesticAdapter["VirtualSystemIdentifiers"] = new string[] { "{" + Guid.NewGuid() + "}" };
                // An empty MAC string leaves the template's address settings untouched. Any other
                // string is written unchanged and the address is marked static.
                if (strAddressMAc.Length > 0)
                {
                    ethSynthesticAdapter["Address"] = strAddressMAc;
                    ethSynthesticAdapter["StaticMacAddress"] = true;
                }

                changeParams = NetWorkItems.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                changeParams["TargetSystem"] = targetComputer.Path.Path;
                changeParams["ResourcesettingData"] = new string[] { ethSynthesticAdapter.GetText(TextFormat.CimDtd20) };
                setResult = NetWorkItems.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", changeParams, null);

            }
            ManagementObject createdResources = null;
            // The second generation uses AddResourceSettings instead. That method is addressed to
            // the settings object's path rather than the VM path, and takes the template
            // serialized as WMI DTD 2.0.
            if (NetWorkItems.wmiType == wmiSystemClassV2)
            {
                // create a new network adapter
                ethSynthesticAdapter = GetDefaultSyntheticAdapter(NetWorkItems);
                ethSynthesticAdapter["ElementName"] = strName;
                ethSynthesticAdapter["VirtualSystemIdentifiers"] = new string[] { "{" + Guid.NewGuid() + "}" };
                if (strAddressMAc.Length > 0)
                {
                    ethSynthesticAdapter["Address"] = strAddressMAc;
                    ethSynthesticAdapter["StaticMacAddress"] = true;
                }

                changeParams = NetWorkItems.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                changeParams["AffectedConfiguration"] = virtualMachineSettings.Path.Path;
                changeParams["ResourceSettings"] = new string[] { ethSynthesticAdapter.GetText(TextFormat.WmiDtd20) };
                setResult = NetWorkItems.m_virtualSystemService.InvokeMethod("AddResourceSettings", changeParams, null);

            }

            // if the host is creating the resource, create it
            if ((uint)setResult.Properties["ReturnValue"].Value == WMI_JOB_STARTED && !Utility.JobCompleted(setResult, NetWorkItems.m_MngScope))
            {
                // Reached when the host started an asynchronous job and Utility.JobCompleted
                // reports that the job did not complete.
                nReturn = ErrorCodes.ErrorCreateNetworkAdapter;
            }
            else if ((uint)setResult.Properties["ReturnValue"].Value == 0 || (uint)setResult.Properties["ReturnValue"].Value == WMI_JOB_STARTED)
            {
                // Reached on synchronous success, or on a job that completed. The created
                // adapter's path is the first element of an output array, and that array's
                // property name differs between the generations.
                nReturn = 0;
                if (NetWorkItems.wmiType == wmiSystemClassV1)
                {
                    string[] resources = (string[])setResult.Properties["NewResources"].Value;
                    createdResources = new ManagementObject(resources[0]);
                }
                if (NetWorkItems.wmiType == wmiSystemClassV2)
                {
                    string[] resources = (string[])setResult.Properties["ResultingResourceSettings"].Value;
                    createdResources = new ManagementObject(resources[0]);
                }
            }
            else
            {
                // Any other return value from the add method is reported as a creation failure.
                nReturn = ErrorCodes.ErrorCreateNetworkAdapter;
            }

            if (foundSwitch != null)
            {
                // The settings are fetched again so that the related adapter collection includes
                // the adapter that was just added.
                virtualMachineSettings = Utility.GetVirtualMachineSettings(targetComputer);
                ManagementObjectCollection virtualMachineResources = virtualMachineSettings.GetRelated(
                    "Msvm_SyntheticEthernetPortSettingData", "Msvm_VirtualSystemSettingDataComponent",
                    null, null, null, null, false, null);
                foreach (ManagementObject resource in virtualMachineResources)
                {
                    string adapterName = resource["ElementName"].ToString();
                    // Matches the random display name chosen above, exactly and case-sensitively.
                    if (adapterName.Equals(strName))
                    {
                        Console.WriteLine("Adapter found: " + strName);
                                                
                        // connect the adapter to the specified network
                        ManagementObject newPort = GetDefaultEthernetPortAllocationSettingData(NetWorkItems);
                        // A default port allocation template is filled in differently for each
                        // generation to link the adapter to foundSwitch.
                        ManagementBaseObject setfinalResult = null;
                        if (NetWorkItems.wmiType == wmiSystemClassV1)
                        {
                            // The first generation names the switch in Connection and applies the
                            // change with ModifyVirtualSystemResources on the VM.
                            newPort["Connection"] = new string[] { foundSwitch.Path.Path };

                            changeParams = NetWorkItems.m_virtualSystemService.GetMethodParameters("ModifyVirtualSystemResources");
                            changeParams["ComputerSystem"] = targetComputer.Path.Path;
                            changeParams["ResourcesettingData"] = new string[] { newPort.GetText(TextFormat.WmiDtd20) };
                            setfinalResult = NetWorkItems.m_virtualSystemService.InvokeMethod("ModifyVirtualSystemResources", changeParams, null);
                        }
                        if (NetWorkItems.wmiType == wmiSystemClassV2)
                        {
                            // The second generation adds a new allocation whose Parent is the
                            // adapter created above and whose HostResource is the switch. This
                            // relies on createdResources having been set from the creation result.
                            newPort["Parent"] = createdResources.Path.Path;
                            newPort["HostResource"] = new string[] { foundSwitch.Path.Path };

                            changeParams = NetWorkItems.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                            changeParams["AffectedConfiguration"] = virtualMachineSettings.Path.Path;
                            changeParams["ResourceSettings"] = new string[] { newPort.GetText(TextFormat.WmiDtd20) };
                            setfinalResult = NetWorkItems.m_virtualSystemService.InvokeMethod("AddResourceSettings", changeParams, null);
                        }
                        // The connect result is judged like the creation result: a started job is
                        // waited on, 0 is success, and any other value is
                        // ErrorCreateNetworkAdapter.
                        if ((uint)setfinalResult.Properties["ReturnValue"].Value == WMI_JOB_STARTED)
                        {
                            if (!Utility.JobCompleted(setfinalResult, NetWorkItems.m_MngScope))
                            {
                                nReturn = ErrorCodes.ErrorCreateNetworkAdapter;
                            }
                        }
                        else if ((uint)setfinalResult.Properties["ReturnValue"].Value == 0)
                        {
                            nReturn = 0;
                        }
                        else
                        {
                            nReturn = ErrorCodes.ErrorCreateNetworkAdapter;
                        }
                    }
                }
            }
            // Cleanup disposes only the objects held in these locals. When the connect phase ran,
            // virtualMachineSettings refers to the re-read settings object at this point.
            Logger.WriteLogLine("AddNetworkAdapter End");
            // cleanup
            if (targetComputer != null)
            {
                targetComputer.Dispose();
            }
            if (virtualMachineSettings != null)
            {
                virtualMachineSettings.Dispose();
            }
            if (setResult != null)
            {
                setResult.Dispose();
            }
            if (changeParams != null)
            {
                changeParams.Dispose();
            }
            if (ethSynthesticAdapter != null)
            {
                ethSynthesticAdapter.Dispose();
            }

            return nReturn;
        }


        public static int GetServiceState(string svcName, GlobalVars gbVars)
        {
            // Returns -1 when no service matches or when its State text is not one of the seven
            // strings below. Otherwise it returns 0 to 6 as mapped, so "Stop Pending" gives 4.
            // ServiceOperation polls this method for 1 (stopped) and 0 (running).
            int nState = -1;
            String strState = string.Empty;

            // Backslashes are doubled and each single quote gets a backslash in front, so the name
            // stays inside the WQL string literal; a null name becomes empty. For example, O'Svc
            // becomes O\'Svc in the query.
            string strQuery = "Select * From Win32_Service Where name = '" + (svcName ?? "").Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher(gbVars.m_RootScope,
                new ObjectQuery(strQuery));
            if (null == searcher)
            {
                return nState;
            }
            // Each call runs a fresh query against the root scope of the session, so repeated
            // calls observe the service's current state.
            ManagementObjectCollection moc = searcher.Get();
            // If several instances were returned, the last recognized state would win, because
            // each match overwrites nState.
            foreach (ManagementObject mo in moc)
            {
                try
                {
                    strState = mo.Properties["State"].Value.ToString().Trim();
                    switch (strState)
                    {
                        case "Running": nState = 0; Logger.WriteLogLine("The status is: Running"); break;
                        case "Stopped": nState = 1; Logger.WriteLogLine("The status is: Stopped"); break;
                        case "Paused": nState = 2; Logger.WriteLogLine("The status is: Paused"); break;
                        case "Start Pending": nState = 3; Logger.WriteLogLine("The status is: Start Pending"); break;
                        case "Stop Pending": nState = 4; Logger.WriteLogLine("The status is: Stop Pending"); break;
                        case "Continue Pending": nState = 5; Logger.WriteLogLine("The status is: Continue Pending"); break;
                        case "Pause Pending": nState = 6; Logger.WriteLogLine("The status is: Pause Pending"); break;
                        default: break;
                    }
                }
                catch (Exception e)
                {
                    // Any failure while reading or converting State, such as a null value,
                    // propagates to the caller.
                    throw e;
                }
            }
            return nState;
        }

        public static int ShutRestOperation(string strTargetMachine, string strDomain, string strUsername, string strPassword, int nOperation)
        {
            // nOperation 0 shuts down and 1 reboots the target machine through
            // Win32_OperatingSystem. It returns 0, ErrorShutdownRestart when the WMI method
            // reports a nonzero code, or the literal 27 when anything throws.
            Logger.WriteLogLine("Call ShutRestOperation start");

            int nReturn = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
            if (nReturn > 0)
            {
                if (nReturn == ErrorCodes.ErrorGetHypervApi)
                    return ErrorCodes.ErrorConnection;
                if (nReturn == ErrorCodes.ErrorSessionAlreadyExists)
                    nReturn = 0;
                else
                    return nReturn;
            }
            GlobalVars ServiceItems = SessionManager.FindSession(strTargetMachine);
            if (null == ServiceItems)
            {
                return ErrorCodes.ErrorConnection;
            }
            
            // The query runs in the session's root scope, so it addresses the operating system of
            // strTargetMachine itself rather than a virtual machine.
            string strQuery = "Select * From Win32_OperatingSystem";
            try
            {
                ManagementBaseObject returnValue=null;
                ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher(ServiceItems.m_RootScope,
                    new ObjectQuery(strQuery));
                if (null == searcher)
                {
                    return nReturn;
                }
                ManagementObjectCollection moc = searcher.Get();
                // The chosen method is invoked on every returned operating system instance, and
                // returnValue keeps only the last result.
                foreach (ManagementObject mo in moc)
                {
                    switch (nOperation)
                    {
                        case 0:
                            {
                                Logger.WriteLogLine("operation shutdown");
                                returnValue = mo.InvokeMethod("Shutdown",null,null);
                                break;
                            }
                        case 1:
                            {
                                Logger.WriteLogLine("operation reboot");
                                returnValue = mo.InvokeMethod("Reboot", null, null);
                                break;
                            }
                        default:
                            break;
                    }
                }
                // With an nOperation other than 0 or 1, no method runs and returnValue stays null.
                // Reading it here then throws, which the catch below turns into 27.
                if ((uint)returnValue.Properties["ReturnValue"].Value != 0)
                {
                    Logger.WriteLogLine("ShutRestOperation error:"+returnValue.Properties["ReturnValue"].Value.ToString());
                    nReturn = ErrorCodes.ErrorShutdownRestart;
                }
            }
            catch (Exception e)
            {
                Logger.WriteLogLine("ShutRestOperation exception:" + e.ToString());
                return 27;
            }
            Logger.WriteLogLine("Finish ShutRestOperation start");
            return nReturn;
        }

        public static int ServiceOperation(string strTargetMachine, string strDomain, string strUsername, string strPassword ,int nOperation,int serviceID,bool bWait)
        {
            // nOperation 0 starts, 1 stops and 2 restarts one of five fixed services chosen by
            // serviceID. bWait decides whether the method polls until the service reaches its
            // target state. It returns 0, a handshake code, one of the already-in-state codes, or
            // ErrorServiceOperation.
            Logger.WriteLogLine("Call ServiceOperation start");

            int nReturn = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
            if (nReturn > 0)
            {
                if (nReturn == ErrorCodes.ErrorGetHypervApi)
                    return ErrorCodes.ErrorConnection;
                if (nReturn == ErrorCodes.ErrorSessionAlreadyExists)
                    nReturn = 0;
                else
                    return nReturn;
            }
            GlobalVars ServiceItems = SessionManager.FindSession(strTargetMachine);
            if (null == ServiceItems)
            {
                return ErrorCodes.ErrorConnection;
            }



            string serviceName="";

            // An unknown serviceID leaves the name empty. The query then finds nothing, the loop
            // never runs, and nReturn (0 after the handshake) is returned.
            switch (serviceID)
	        {
                case 0:
                    serviceName = "AipService";
                    break;
                case 1:
                    serviceName = "MCService";
                    break;
                case 2:
                    serviceName = "SbyAipService";
                    break;
                case 3:
                    serviceName = "ICService";
                    break;
                case 4:
                    serviceName = "MSiSCSI";
                    break;
                default:
                    break;
	        }
            

            // The name is always one of the fixed values above or empty, and is inserted into the
            // query without escaping.
            string strQuery = "Select * From Win32_Service Where name = '" + serviceName + "'";
            ManagementBaseObject returnValue=null;
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher(ServiceItems.m_RootScope,
                new ObjectQuery(strQuery));
            if (null == searcher)
            {
                return nReturn;
            }
            ManagementObjectCollection moc = searcher.Get();
            try
            {
                foreach (ManagementObject mo in moc)
                {
                    if (nOperation == 0)
                    {
                        Logger.WriteLogLine("Service Start operation:"+serviceName);
                        // The state comparison ignores case. If the service is already running,
                        // the method returns at once without invoking anything.
                        if (mo["State"].ToString().Equals("Running", StringComparison.InvariantCultureIgnoreCase))
                        {
                            //Service already at target state:
                            return ErrorCodes.ErrorServiceAlreadyStarted;
                        }
                        returnValue = mo.InvokeMethod("StartService", null, null);
                    }

                    if (nOperation == 1)
                    {
                        Logger.WriteLogLine("Service Stop operation:"+serviceName);
                        if (mo["State"].ToString().Equals("Stopped", StringComparison.InvariantCultureIgnoreCase))
                        {
                            //Service already at target state:
                            return ErrorCodes.ErrorServiceAlreadyStopped;
                        }
                        returnValue = mo.InvokeMethod("StopService", null, null);
                    }

                    // nCnt counts one-second polls. Each wait gives up after 10 polls, so it lasts
                    // about 10 seconds plus the time spent on the queries.
                    int nCnt = 0;
                    // Restart issues a stop, polls for up to 10 seconds for state 1, and then
                    // issues a start. The start happens whether the stop succeeded, failed or
                    // timed out.
                    if (nOperation == 2)
                    {
                        Logger.WriteLogLine("Restart Service:"+serviceName);
                        Logger.WriteLogLine("Service Stop operation:"+serviceName);
                        returnValue = mo.InvokeMethod("StopService", null, null);
                        

                        // The wait for the stopped state happens only when StopService returned 0.
                        // Otherwise the error is logged and the start is still attempted.
                        if ((uint)returnValue.Properties["ReturnValue"].Value == 0)
                        {
                            nCnt = 0;
                            while (1 != GetServiceState(serviceName, ServiceItems))
                            {
                                Thread.Sleep(1000);
                                nCnt++;
                                if (nCnt == 10)
                                {
                                    nReturn = ErrorCodes.ErrorServiceOperation;
                                    Logger.WriteLogLine("The stop operation timed out");
                                    break;
                                }
                            }
                        }
                        else
                        {
                            Logger.WriteLogLine("operation returned error:" + returnValue.Properties["ReturnValue"].Value);
                        }

                        Logger.WriteLogLine("Service Start operation:"+serviceName);
                        // Only this start's result is kept in returnValue, and it feeds the checks
                        // below.
                        returnValue = mo.InvokeMethod("StartService", null, null);
                    }

                    // Without bWait, the loop exits right after the request. The method then
                    // returns nReturn without reading the start or stop result; nReturn is still 0
                    // unless the restart's stop wait timed out.
                    if (!bWait)
                    {
                        break;
                    }
                    // With bWait, a zero return resets nReturn to 0. A restart whose stop wait
                    // timed out therefore still reports 0 when its start succeeds and the service
                    // reaches running.
                    if ((uint)returnValue.Properties["ReturnValue"].Value == 0)
                    {
                        nReturn = 0;
                        // A stop is confirmed by polling for state 1, and then the loop exits
                        // without the running-state wait below.
                        if (nOperation == 1)
                        {
                            nCnt = 0;
                            while (1 != GetServiceState(serviceName, ServiceItems))
                            {
                                Thread.Sleep(1000);
                                nCnt++;
                                if (nCnt == 10)
                                {
                                    nReturn = ErrorCodes.ErrorServiceOperation;
                                    Logger.WriteLogLine("The stop operation timed out");
                                    break;
                                }
                            }
                        }

                        if (nOperation == 1)
                        {
                            break;
                        }

                        nCnt = 0;
                        // Start and restart are confirmed by polling for state 0 (running), with
                        // the same 10-poll limit.
                        while (0 != GetServiceState(serviceName, ServiceItems))
                        {
                            Thread.Sleep(1000);
                            nCnt++;
                            if (nCnt == 10)
                            {
                                nReturn = ErrorCodes.ErrorServiceOperation;
                                Logger.WriteLogLine("The start operation timed out");
                                break;
                            }
                        }
                    }
                    else
                    {
                        Logger.WriteLogLine("operation returned error:" + returnValue.Properties["ReturnValue"].Value);
                        nReturn = ErrorCodes.ErrorServiceOperation;
                    }
                    // Only the first matching service instance is ever handled.
                    break;
                }
            }
            catch (Exception e)
            {
                // Any exception, for example reading returnValue when nOperation is not 0, 1 or 2
                // and bWait is set, ends the method with ErrorServiceOperation.
                Logger.WriteLogLine("Service operation exception:" + e.ToString());
                return ErrorCodes.ErrorServiceOperation;
            }
            return nReturn;
        }
        public static int AddSCSIController(string strVmName, string strIdGuid, GlobalVars gbVars)
        {
            // Adds one synthetic SCSI controller to a VM using an already open session. It returns
            // 0, the literal 2 when the VM is not found, or ErrorCreateSCSICtrl when the host
            // rejects the request or the job fails.
            int nReturn = 0;
            ManagementObject virtualMachine = null;
            ManagementObject virtualMachineSettings = null;
            ManagementObject ginstance = null;
            ManagementBaseObject inParams = null;
            ManagementBaseObject returnValue = null;

            virtualMachine = Utility.GetTargetComputer(strVmName, gbVars.m_MngScope, strIdGuid);
            if (virtualMachine == null)
            {
                return 2;
            }

            virtualMachineSettings = Utility.GetVirtualMachineSettings(virtualMachine);

            // The first generation adds the controller with AddVirtualSystemResources, addressed
            // to the VM's own path.
            if (gbVars.wmiType == wmiSystemClassV1)
            {
                Logger.WriteLogLine("Calling AddVirtualSystemResources");
                // The template is looked up by resource type plus a subtype string, and that
                // subtype string is spelled differently for each WMI generation.
                ginstance = Utility.GetResourceAllocationSettingData(gbVars.m_MngScope, ResourceType.ParallelSCSIHba,
                  "Microsoft Synthetic SCSI Controller", "");
                
                inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                // Add the resources to the VM.
                inParams["TargetSystem"] = virtualMachine.Path.Path;
                inParams["ResourcesettingData"] = new string[] { ginstance.GetText(TextFormat.CimDtd20) };
                returnValue = gbVars.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
            
            }

            // The second generation uses AddResourceSettings addressed to the settings path. Both
            // branches serialize the template as CIM DTD 2.0.
            if (gbVars.wmiType == wmiSystemClassV2)
            {
                Logger.WriteLogLine("Get GetResourceAllocationSettingData");
                ginstance = Utility.GetResourceAllocationSettingData(gbVars.m_MngScope, ResourceType.ParallelSCSIHba,
                  "Microsoft:Hyper-V:Synthetic SCSI Controller", "");

                Logger.WriteLogLine("Get AddResourceSettings method");
                inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                Logger.WriteLogLine("Set AffectedConfiguration");
                inParams["AffectedConfiguration"] = virtualMachineSettings.Path.Path;
                string strvmPath = ginstance.GetText(TextFormat.CimDtd20);
                Logger.WriteLogLine("Set ResourceSettings");
                inParams["ResourceSettings"] = new string[] { strvmPath };
                Logger.WriteLogLine("Call AddResourceSettings");
                returnValue = gbVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);
            }
            // A started job is waited on, 0 means synchronous success, and any other value is
            // ErrorCreateSCSICtrl.
            if ((uint)returnValue.Properties["ReturnValue"].Value == WMI_JOB_STARTED)
            {
                // If the job started successfully then wait for it to complete.
                if (!Utility.JobCompleted(returnValue, gbVars.m_MngScope))
                {
                    nReturn = ErrorCodes.ErrorCreateSCSICtrl;
                }
           }
           else if ((uint)returnValue.Properties["ReturnValue"].Value == 0)
           {
                nReturn = 0;
           }
           else
           {
                nReturn = ErrorCodes.ErrorCreateSCSICtrl;
           }

            // cleanup
            Logger.WriteLogLine("Clean up for AddSCSIController");
            if (virtualMachine != null)
            {
                virtualMachine.Dispose();
            }
            if (virtualMachineSettings != null)
            {
                virtualMachineSettings.Dispose();
            }
            if (ginstance != null)
            {
                ginstance.Dispose();
            }
            if (inParams != null)
            {
                inParams.Dispose();
            }
            if (returnValue != null)
            {
                returnValue.Dispose();
            }

            return nReturn;
        }
        
        public static int VMRunVMConnect(string inStrVmName, string inStrIdGuid)
        {
            // Starts the Hyper-V connection client on the local machine for one VM and does not
            // wait for it. The method always returns 0; failures are only logged.
            Logger.WriteLogLine("VMRunVMConnect Start");

            String vmConnect;
            int funcReturnVal = 0;
            try
            {
                // The first candidate is under Program Files. The fallback is Sysnative, the alias
                // that lets a 32-bit process on 64-bit Windows reach the real System32 folder.
                vmConnect = String.Format("{0}\\vmconnect.exe", "C:\\Program Files\\Hyper-V");

                if (File.Exists(vmConnect) != true)
                {
                    Logger.WriteLogLine("system32 vmconnect.exe not found");
                    vmConnect = String.Format("{0}\\vmconnect.exe", "C:\\Windows\\Sysnative");
                }

                // If neither file exists, only a log line is written and the start is still
                // attempted. The exception that follows is caught and logged below.
                if (File.Exists(vmConnect) != true)
                {
                    Logger.WriteLogLine("Sysnative vmconnect.exe not found");
                }
                // This log line shows the VM name before escaping. The actual arguments are built
                // from the escaped values below.
                Logger.WriteLogLine("" + vmConnect + " localhost \"" + inStrVmName + "\"" + " -G {" + inStrIdGuid + "}");
                // Follows Windows command-line quoting: backslashes in front of a quote are
                // doubled and the quote itself is escaped. For example, a"b becomes a\"b, and a\"b
                // becomes a\\\"b. A null name becomes empty.
                string escapedVmName = Regex.Replace(inStrVmName ?? "", @"(\\*)""", @"$1$1\""");
                // Trailing backslashes are doubled so they cannot escape the closing quote added
                // by the format. For example, the name dir\ becomes dir\\.
                escapedVmName = Regex.Replace(escapedVmName, @"(\\+)$", "$1$1");
                // Whitespace and double quotes are removed from the id so that it stays a single
                // argument inside its braces.
                string cleanIdGuid = Regex.Replace(inStrIdGuid ?? "", @"[\s""]", "");
                Process process = new Process();
                process.StartInfo.FileName = vmConnect;
                // The doubled braces in the format produce literal braces, so the arguments read:
                // localhost "name" -G {id}.
                process.StartInfo.Arguments = string.Format("localhost \"{0}\" -G {{{1}}}", escapedVmName,
                    cleanIdGuid);
                process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                process.Start();
            }
            catch (Exception e)
            {
                Logger.WriteLogLine(e.ToString());
            }
            Logger.WriteLogLine("VMRunVMConnect ");
            return funcReturnVal;
        }

        public static int VMGetMachineState(string inStrVmName, string inStrIdGuid,
            string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            // Returns the VM's EnabledState as an integer, exactly as WMI reports it, or a
            // handshake or session error code.
            int retVal = 0;
            retVal = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
            if (retVal > 0)
            {
                if (retVal == ErrorCodes.ErrorGetHypervApi)
                    return ErrorCodes.ErrorConnection;
                if (retVal == ErrorCodes.ErrorSessionAlreadyExists)
                    retVal = 0;
                else
                    return retVal;
            }
            GlobalVars bootSet = SessionManager.FindSession(strTargetMachine);
            if (null == bootSet)
            {
                return ErrorCodes.ErrorConnection;
            }

            ManagementObject targetComputer = Utility.GetTargetComputer(inStrVmName,
                bootSet.m_MngScope, inStrIdGuid);
            if (targetComputer == null)
            {
                // When no VM is found, -1 is kept because the indexer below then throws on the
                // null reference and the empty catch leaves retVal unchanged.
                retVal = -1;
            }
            try
            {
                // A parse failure is swallowed too, leaving retVal at the value it had before this
                // line.
                retVal = Int32.Parse(targetComputer["EnabledState"].ToString());
            }
            catch (Exception e)
            {
            }
            return retVal;
        }

        /// <summary>
        /// Change VM state
        /// </summary>
        /// <param name="inStrVmName">virtual machine name</param>
        /// <param name="inStrIdGuid">virtual machine id</param>
        /// <param name="nNewState">target new state</param>
        /// <returns>0:success,or error</returns>
        public static int VMChangeStateMachine(string inStrVmName, string inStrIdGuid, Int32 nNewState,
            string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            Logger.WriteLogLine("VMChangeStateMachine Start");
            ManagementBaseObject inParams = null;
            ManagementBaseObject returnValue = null;
            // nNewState is passed through unchanged as RequestedState. The method returns 0, a
            // handshake code, ErrorFindVm or ErrorChangeState.
            int retVal = 0;
            retVal = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
            if (retVal > 0)
            {
                if (retVal == ErrorCodes.ErrorGetHypervApi)
                    return ErrorCodes.ErrorConnection;
                if (retVal == ErrorCodes.ErrorSessionAlreadyExists)
                    retVal = 0;
                else
                    return retVal;
            }
            GlobalVars bootSet = SessionManager.FindSession(strTargetMachine);
            if (null == bootSet)
            {
                return ErrorCodes.ErrorConnection;
            }

            ManagementObject targetComputer = Utility.GetTargetComputer(inStrVmName,
                bootSet.m_MngScope, inStrIdGuid);
            if (targetComputer == null)
            {
                retVal = ErrorCodes.ErrorFindVm;
            }
            else
            {
                if (bootSet.wmiType == wmiSystemClassV1)
                {
                    // The parameter object is built from the management service's method
                    // definition and is then passed to the VM object's own RequestStateChange
                    // method.
                    inParams = bootSet.m_virtualSystemService.GetMethodParameters("RequestStateChange");
                    inParams["RequestedState"] = nNewState;
                    returnValue = targetComputer.InvokeMethod("RequestStateChange", inParams, null);
                }
                if (bootSet.wmiType == wmiSystemClassV2)
                {
                    inParams = bootSet.m_virtualSystemService.GetMethodParameters("RequestStateChange");
                    inParams["RequestedState"] = nNewState;

                    returnValue = targetComputer.InvokeMethod("RequestStateChange", inParams, null);
                }
                // A started job is waited on through Utility.JobCompleted. A synchronous 0 is
                // success, and any other value is ErrorChangeState.
                if ((uint)returnValue.Properties["ReturnValue"].Value == WMI_JOB_STARTED)
                {
                    if (Utility.JobCompleted(returnValue, bootSet.m_MngScope))
                    {
                        retVal = 0;
                    }
                    else
                    {
                        retVal = ErrorCodes.ErrorChangeState;
                    }
                }
                else if ((uint)returnValue.Properties["ReturnValue"].Value == 0)
                {
                    retVal = 0;
                }
                else
                {
                    retVal = ErrorCodes.ErrorChangeState;
                }
            }
            // cleanup
            if (inParams != null)
            {
                inParams.Dispose();
            }
            if (returnValue != null)
            {
                returnValue.Dispose();
            }
            Logger.WriteLogLine("VMChangeStateMachine End");
            return retVal;
        }
        public static void PrintProps(ref PropertyDataCollection properties)
        {
            // Writes each property to the console as an XML-like element, so EnabledState with
            // value 2 prints <EnabledState>2</EnabledState>. A null Value makes ToString throw,
            // and the catch prints a fallback line instead.
            foreach (PropertyData prop in properties)
            {
                try
                {
                    Console.WriteLine(String.Format("<{0}>{1}</{0}>", prop.Name, prop.Value.ToString()));
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to write out prop for " + prop.ToString());
                }
            }
        }
        public static void LogProps(ref PropertyDataCollection properties)
        {
            
            // Uses the same element format as PrintProps but sends it to the log between two
            // banner lines. The fallback message for a failing property still goes to the console.
            Logger.WriteLogLine("***********************************PropertyDataCollection*************************************");
            foreach (PropertyData prop in properties)
            {
                try
                {
                    Logger.WriteLogLine(String.Format("<{0}>{1}</{0}>", prop.Name, prop.Value.ToString()));
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to write out prop for " + prop.ToString());
                }
            }
            Logger.WriteLogLine("************************************End  PropertyDataCollection*******************************");
        }

        public static int VmGetKeyPairValue(string inStrVmName, string inStrIdGuid,string strKey, out string strValue,
            string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            // SplitAuthInfo receives the username and domain by reference and may rewrite them
            // before the handshake uses them.
            SplitAuthInfo(ref strUsername, ref strDomain);
            // strValue is set before any early return, so every exit path leaves it assigned, as
            // an empty string unless the key is found.
            strValue = "";

            int retVal = 0;
            retVal = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
            if (retVal > 0)
            {
                if (retVal == ErrorCodes.ErrorGetHypervApi)
                    return ErrorCodes.ErrorConnection;
                if (retVal == ErrorCodes.ErrorSessionAlreadyExists)
                    retVal = 0;
                else
                    return retVal;
            }
            GlobalVars NetWorkItems = SessionManager.FindSession(strTargetMachine);
            if (null == NetWorkItems)
            {
                return ErrorCodes.ErrorConnection;
            }

            ManagementObject virtualMachine = Utility.GetTargetComputer(inStrVmName,
                NetWorkItems.m_MngScope, inStrIdGuid);
            if (virtualMachine == null)
            {
                return ErrorCodes.ErrorFindVm;
            }
            // The first KVP component settings object related to the VM's settings holds the
            // host-side exchange items.
            ManagementObject kvpSettings = Utility.GetFirstObjectFromCollection(
                Utility.GetVirtualMachineSettings(virtualMachine).GetRelated("Msvm_KvpExchangeComponentSettingData"), false);
            // HostExchangeItems holds embedded instances as XML strings. A null array is treated
            // as empty, which leaves strValue empty.
            foreach (string strItem in (string[])kvpSettings["HostExchangeItems"] ?? new string[0])
            {
                // Each item is parsed on its own, for example <INSTANCE><PROPERTY
                // NAME="Name"><VALUE>k</VALUE></PROPERTY><PROPERTY
                // NAME="Data"><VALUE>v</VALUE></PROPERTY></INSTANCE>, which yields v for key k.
                XPathNavigator nav = new XPathDocument(new StringReader(strItem)).CreateNavigator();
                XPathNavigator name = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE");
                // The key comparison is ordinal and case-sensitive. A later item with the same
                // name overwrites an earlier match.
                if (name != null && name.Value == strKey)
                {
                    XPathNavigator data = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE");
                    strValue = data == null ? "" : data.Value;
                }
            }
            // Returns 0 even when the key was not found. In that case only the empty strValue
            // shows that no item matched.
            return retVal;
        }
        /// <summary>
        /// Add a KVP key value pair
        /// </summary>
        public static int VmAddKeyPair1(string inStrVmName, string inStrIdGuid,string strKey, string strValue,
            string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            // Adds one host-to-guest KVP item to the VM. It returns 0, a handshake code,
            // ErrorFindVm, or 1 when the host rejects the item or the job does not complete.
            ManagementBaseObject inParams = null;
            ManagementBaseObject returnValue = null;

            int retVal = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
            if (retVal > 0)
            {
                if (retVal == ErrorCodes.ErrorGetHypervApi)
                    return ErrorCodes.ErrorConnection;
                if (retVal == ErrorCodes.ErrorSessionAlreadyExists)
                    retVal = 0;
                else
                    return retVal;
            }
            GlobalVars NetWorkItems = SessionManager.FindSession(strTargetMachine);
            if (null == NetWorkItems)
            {
                return ErrorCodes.ErrorConnection;
            }



            ManagementObject virtualMachine = Utility.GetTargetComputer(inStrVmName,
                NetWorkItems.m_MngScope, inStrIdGuid);
            if (virtualMachine == null)
            {
                retVal = ErrorCodes.ErrorFindVm;
            }
            else
            {
                String[] dataItems = new String[1];
                // The item is created from the session's KVP data item class, with Source 0, and
                // serialized as WMI DTD 2.0 into a one-element array, because AddKvpItems takes
                // embedded instances as strings.
                ManagementBaseObject guestExchangeItem = NetWorkItems.m_KvpExchangeDataItem.CreateInstance();
                guestExchangeItem.Properties["Name"].Value = strKey;
                guestExchangeItem.Properties["Data"].Value = strValue;
                guestExchangeItem.Properties["Source"].Value = 0;

                dataItems[0] = guestExchangeItem.GetText(TextFormat.WmiDtd20);

                // Both generations call AddKvpItems on the session's host instance and address the
                // VM by its path in TargetSystem.
                if (NetWorkItems.wmiType == wmiSystemClassV1)
                {
                    inParams = NetWorkItems.m_hostInstance.GetMethodParameters("AddKvpItems");
                    inParams["TargetSystem"] = virtualMachine.Path.Path;
                    inParams["DataItems"] = dataItems;

                    returnValue = NetWorkItems.m_hostInstance.InvokeMethod("AddKvpItems", inParams, null);
                }
                if (NetWorkItems.wmiType == wmiSystemClassV2)
                {
                    inParams = NetWorkItems.m_hostInstance.GetMethodParameters("AddKvpItems");
                    inParams["TargetSystem"] = virtualMachine.Path.Path;
                    inParams["DataItems"] = dataItems;

                    returnValue = NetWorkItems.m_hostInstance.InvokeMethod("AddKvpItems", inParams, null);
                }
                // A started job is waited on, and 0 means synchronous success. Any other outcome
                // is reported as 1, not as an ErrorCodes value.
                if ((uint)returnValue.Properties["ReturnValue"].Value == WMI_JOB_STARTED)
                {
                    // If the job started successfully then wait for it to complete.
                    if (Utility.JobCompleted(returnValue, NetWorkItems.m_MngScope))
                    {
                        retVal = 0;
                    }
                    else
                    {
                        retVal = 1;
                    }
                }
                else if ((uint)returnValue.Properties["ReturnValue"].Value == 0)
                {
                    retVal = 0;
                }
                else
                {
                    retVal = 1;
                }
            }
            // cleanup
            if (inParams != null)
            {
                inParams.Dispose();
            }
            if (returnValue != null)
            {
                returnValue.Dispose();
            }
            return retVal;

        }

        public static int VmAddKeyPair(string inStrVmName, string inStrIdGuid, string strKey, string strValue,
            string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            // Performs the same steps and returns the same codes as VmAddKeyPair1: it adds one KVP
            // item, given by name and data, to the VM through the host instance.
            ManagementBaseObject inParams = null;
            ManagementBaseObject returnValue = null;

            int retVal = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
            if (retVal > 0)
            {
                if (retVal == ErrorCodes.ErrorGetHypervApi)
                    return ErrorCodes.ErrorConnection;
                if (retVal == ErrorCodes.ErrorSessionAlreadyExists)
                    retVal = 0;
                else
                    return retVal;
            }
            GlobalVars NetWorkItems = SessionManager.FindSession(strTargetMachine);
            if (null == NetWorkItems)
            {
                return ErrorCodes.ErrorConnection;
            }



            ManagementObject virtualMachine = Utility.GetTargetComputer(inStrVmName,
                NetWorkItems.m_MngScope, inStrIdGuid);
            if (virtualMachine == null)
            {
                retVal = ErrorCodes.ErrorFindVm;
            }
            else
            {
                String[] dataItems = new String[1];
                // Builds the item from the session's KVP data item class with Source 0, then packs
                // its WMI DTD 2.0 text into the single-element array that AddKvpItems expects.
                ManagementBaseObject guestExchangeItem = NetWorkItems.m_KvpExchangeDataItem.CreateInstance();
                guestExchangeItem.Properties["Name"].Value = strKey;
                guestExchangeItem.Properties["Data"].Value = strValue;
                guestExchangeItem.Properties["Source"].Value = 0;

                dataItems[0] = guestExchangeItem.GetText(TextFormat.WmiDtd20);

                if (NetWorkItems.wmiType == wmiSystemClassV1)
                {
                    inParams = NetWorkItems.m_hostInstance.GetMethodParameters("AddKvpItems");
                    inParams["TargetSystem"] = virtualMachine.Path.Path;
                    inParams["DataItems"] = dataItems;

                    returnValue = NetWorkItems.m_hostInstance.InvokeMethod("AddKvpItems", inParams, null);
                }
                if (NetWorkItems.wmiType == wmiSystemClassV2)
                {
                    inParams = NetWorkItems.m_hostInstance.GetMethodParameters("AddKvpItems");
                    inParams["TargetSystem"] = virtualMachine.Path.Path;
                    inParams["DataItems"] = dataItems;

                    returnValue = NetWorkItems.m_hostInstance.InvokeMethod("AddKvpItems", inParams, null);
                }
                // A started job is waited on through Utility.JobCompleted. A synchronous 0 is
                // success, and every other outcome becomes 1.
                if ((uint)returnValue.Properties["ReturnValue"].Value == WMI_JOB_STARTED)
                {
                    // If the job started successfully then wait for it to complete.
                    if (Utility.JobCompleted(returnValue, NetWorkItems.m_MngScope))
                    {
                        retVal = 0;
                    }
                    else
                    {
                        retVal = 1;
                    }
                }
                else if ((uint)returnValue.Properties["ReturnValue"].Value == 0)
                {
                    retVal = 0;
                }
                else
                {
                    retVal = 1;
                }
            }
            // cleanup
            if (inParams != null)
            {
                inParams.Dispose();
            }
            if (returnValue != null)
            {
                returnValue.Dispose();
            }
            return retVal;
        
        }
        public static int VmDeleteMachine(string inStrVmName, string inStrIdGuid,
            string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            // Deletes the VM from the host. It returns 0, a handshake code, ErrorFindVm, or 1 when
            // the host rejects the request or the job does not complete.
            Logger.WriteLogLine("VmDeleteMachine Start");
            ManagementBaseObject inParams = null;
            ManagementBaseObject returnValue = null;
            int retVal = 0;

            retVal = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
            if (retVal > 0)
            {
                if (retVal == ErrorCodes.ErrorGetHypervApi)
                    return ErrorCodes.ErrorConnection;
                if (retVal == ErrorCodes.ErrorSessionAlreadyExists)
                    retVal = 0;
                else
                    return retVal;
            }
            GlobalVars bootSet = SessionManager.FindSession(strTargetMachine);
            if (null == bootSet)
            {
                return ErrorCodes.ErrorConnection;
            }

            ManagementObject targetComputer = Utility.GetTargetComputer(inStrVmName,
                bootSet.m_MngScope, inStrIdGuid);
            if (targetComputer == null)
            {
                retVal = ErrorCodes.ErrorFindVm;
            }
            else
            {               
                // The first generation destroys the VM with DestroyVirtualSystem, passing
                // ComputerSystem. The second uses DestroySystem, passing AffectedSystem. Both
                // receive the VM's path.
                if (bootSet.wmiType == wmiSystemClassV1)
                {
                    inParams = bootSet.m_virtualSystemService.GetMethodParameters("DestroyVirtualSystem");
                    inParams["ComputerSystem"] = targetComputer.Path.Path;
                    returnValue = bootSet.m_virtualSystemService.InvokeMethod("DestroyVirtualSystem", inParams, null);
                }
                if (bootSet.wmiType == wmiSystemClassV2)
                {
                    inParams = bootSet.m_virtualSystemService.GetMethodParameters("DestroySystem");
                    inParams["AffectedSystem"] = targetComputer.Path.Path;
                    returnValue = bootSet.m_virtualSystemService.InvokeMethod("DestroySystem", inParams, null);
                }
                
                // A started job is waited on, 0 is success, and any other value becomes 1.
                if ((uint)returnValue.Properties["ReturnValue"].Value == WMI_JOB_STARTED)
                {
                    // If the job started successfully then wait for it to complete.
                    if (Utility.JobCompleted(returnValue, bootSet.m_MngScope))
                    {
                        retVal = 0;
                    }
                    else
                    {
                        retVal = 1;
                    }
                }
                else if ((uint)returnValue.Properties["ReturnValue"].Value == 0)
                {
                    retVal = 0;
                }
                else
                {
                    retVal = 1;
                }
            }
            // cleanup
            if (inParams != null)
            {
                inParams.Dispose();
            }
            if (returnValue != null)
            {
                returnValue.Dispose();
            }   
            Logger.WriteLogLine("VmDeleteMachine End");
            return retVal;
        }
    }
}
