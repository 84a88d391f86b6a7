/*
 * Exports Hyper-V host and virtual machine configuration over WMI into one XML file per
 * computer-system object, and adds helpers for cluster cache cleanup, credential splitting,
 * network shares and remote folder creation. DumpAllVirtualMachines connects through
 * GetManageObjectAndScope, enumerates the systems, and writes guest KVP data, settings,
 * controllers, disks, memory, processor and checkpoints for each one. When a machine's
 * configuration lives on a cluster shared volume, its file is also copied into a cache folder on
 * that volume. MoveFileToCSVLocation and DeleteAllTempCacheFiles use the same
 * Windows\Temp\NJ\rzm_cache layout, and CreateFolder goes through SessionManager rather than
 * GetManageObjectAndScope.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Linq;
using System.Xml.XPath;
using System.Windows.Forms;

namespace Hypvmng
{
    public partial class HypOperations
    {
        /// <summary>
        /// Writes one XML file per object returned by Utility.GetAllComputers into strDumpPath,
        /// which is joined to the file name without a separator, so it must already end with one.
        /// Returns the positive connection error unchanged if connecting fails, before any file is
        /// written. Otherwise it returns 0, or ErrorCodes.ErrorGeneralException if any single
        /// machine (or the enumeration itself) threw; a failure on one machine does not stop the
        /// others.
        /// </summary>
        public int DumpAllVirtualMachines(string strTargetMachine, string strDomain, string strUsername, string strPassword, string strDumpPath)
        {
            Logger.WriteLogLine("**");
            Logger.WriteLogLine("Start HypervOperations::DumpAllVirtualMachines");
            // Stays 0 unless one of the catch blocks below sets it, so the return value only tells
            // whether some failure happened, not which machine failed.
            int errDump = 0;
            //strUsername, strDomain strUsername combination sometimes cause the program to fail to work,
            //so we need to deal with the case.
            SplitAuthInfo(ref strUsername, ref strDomain);

            int nReturnValue = 0;
            int j;
            // Scratch string reused by the IPv4 and IPv6 parsing below; it holds no value across
            // machines that matters.
            string strPath = "";

            // A fresh GlobalVars per call; GetManageObjectAndScope fills its scopes (management,
            // cluster, root) and wmiType, which steer every query below.
            GlobalVars m_globalVars = new GlobalVars();

            nReturnValue = GetManageObjectAndScope(strTargetMachine, strDomain, strUsername, strPassword, ref m_globalVars);
            // Any positive value from the connection step is an error code and is handed straight
            // back to the caller.
            if (nReturnValue > 0)
            {
                return nReturnValue;
            }

            // The collection can include the host itself as well as the virtual machines; the loop
            // tells them apart by name and description.
            ManagementObjectCollection fmsMgmts = Utility.GetAllComputers(m_globalVars.m_MngScope);
            // Reset for each machine inside the loop; set only when the machine's configuration
            // path is found under a ClusterStorage folder, which later triggers the copy to the
            // volume cache.
            bool isClusterVolume = false;
            string strClusterVolumePath = "";

            //Retrieve all the Virtual Machine names.
            try
            {
                foreach (ManagementObject fmsMgmt in fmsMgmts)
                {
                    // Declared outside the inner try so the per-machine catch can close a
                    // half-written file.
                    StreamWriter sw = null;
                    try
                    {
                    isClusterVolume = false;
                    strClusterVolumePath = "";

                    bool bIsHost = false;

                    string strVMName = fmsMgmt["Name"].ToString();
                    // Host detection. A VM name is a GUID: 36 characters with 4 hyphens
                    // (8-4-4-4-12). An object counts as the host only if its name fails the length
                    // test, also lacks exactly 4 hyphens, and has a non-null Description other
                    // than "Microsoft Virtual Machine". Example: name "HV01" (4 chars, 0 hyphens)
                    // with some other description becomes the host; a 36-character GUID name is
                    // never treated as the host.
                    if (strVMName.Length != 36)
                    {
                        Logger.WriteLogLine("Name is not 36 chars");

                        int count = strVMName.Count(f => f == '-');
                        Logger.WriteLogLine(String.Format("Name has {0} - chars", count));
                        if (count != 4 )
                        {
                            // A null Description leaves bIsHost false, so such an object is dumped
                            // as a VM under its own name.
                            if (fmsMgmt["Description"] != null)
                            {
                                if (fmsMgmt["Description"].ToString().Equals("Microsoft Virtual Machine", StringComparison.OrdinalIgnoreCase) == false)
                                {
                                    Logger.WriteLogLine("This item is the host item");
                                    bIsHost = true;
                                }
                            }
                        }
                    }

                    if (bIsHost)
                    {
                        // The host's file always gets the fixed name HOSTDATA.xml, and false
                        // overwrites any earlier dump; VM files are named after the VM's GUID
                        // name.
                        sw = new StreamWriter(strDumpPath + "HOSTDATA" + ".xml", false, System.Text.Encoding.UTF8);
                    }
                    else
                    {
                        sw = new StreamWriter(strDumpPath + strVMName + ".xml", false, System.Text.Encoding.UTF8);
                    }

                    Logger.WriteLogLine("Dump " + strDumpPath + strVMName + ".xml");
                    // The declaration matches the UTF-8 encoding the writer was opened with.
                    sw.WriteLine(@"<?xml version=""1.0"" encoding=""UTF-8"" ?>");

                    Logger.WriteLogLine("Dump Msvm_ComputerSystem");
                    // Root element for the whole file; it is closed only at the end of the
                    // per-machine block, so an exception part-way leaves the file without its
                    // closing tag.
                    sw.WriteLine("<Msvm_ComputerSystem>");

                    if (bIsHost)
                    {
                        sw.WriteLine("<Msvm_ComputerSystem_host>");
                        string strHost_Name = "";
                        string strModel = "";
                        string strManufacturer = "";
                        string strDomainName = "";
                        string strSysFam = "";
                        string strTotalVisPhyMemory = "";
                        string strNumOfProcessors = "";
                        string strOSVersion = "";
                        bool bRemovableStorage = false;
                        List<string> strIPv4Addr_List = new List<string>();
                        List<string> strIPv6Addr_List = new List<string>();

                        // Host details come from a separate query against the target machine using
                        // the same credentials; the returned processor-related j value and the IP
                        // address lists are received but not written to the file.
                        GetSystemInformation(strTargetMachine, strDomain, strUsername, strPassword, out strHost_Name,
                             out strModel, out strManufacturer, out strDomainName, out strSysFam,
                             out strTotalVisPhyMemory, out strNumOfProcessors, out bRemovableStorage, out j, out strOSVersion, out strIPv4Addr_List, out strIPv6Addr_List);

                        //Get the computer host name
                        sw.WriteLine(String.Format("<host_name>{0}</host_name>", strHost_Name));

                        sw.WriteLine(String.Format("<host_model>{0}</host_model>", strModel));
                        sw.WriteLine(String.Format("<host_manufacture>{0}</host_manufacture>", strManufacturer));
                        sw.WriteLine(String.Format("<host_domain_name>{0}</host_domain_name>", strDomainName));
                        sw.WriteLine(String.Format("<host_sys_fam>{0}</host_sys_fam>", strSysFam));
                        sw.WriteLine(String.Format("<host_os_version>{0}</host_os_version>", strOSVersion));

                        sw.WriteLine(String.Format("<host_memory>{0}</host_memory>", strTotalVisPhyMemory));
                        sw.WriteLine(String.Format("<host_cpu_num>{0}</host_cpu_num>", strNumOfProcessors));


                        sw.WriteLine("</Msvm_ComputerSystem_host>");
                    }
                    Logger.WriteLogLine("Debug 1");
                    // Timestamp uses colons between every field, e.g. 2024:01:31:14:05:09 pattern
                    // yyyy:MM:dd:HH:mm:ss, in local time.
                    sw.WriteLine(String.Format("<DumpDate>{0}</DumpDate>", DateTime.Now.ToString("yyyy:MM:dd:HH:mm:ss")));
                    // A non-null cluster scope from the connection step means the target belongs
                    // to a failover cluster; only then is the cluster shared volume layout
                    // queried.
                    if (m_globalVars.m_ClusterScope != null)
                    {
                        Logger.WriteLogLine("Debug 2");
                        sw.WriteLine("<iscluster>true</iscluster>");
                        Logger.WriteLogLine("Debug 2a");
                        // Two association classes are joined by hand: CSV-to-partition links each
                        // shared volume to a partition, and disk-to-partition links each partition
                        // to its disk.
                        ObjectQuery oq1 = new ObjectQuery("SELECT * FROM MSCluster_ClusterSharedVolumeToPartition");
                        ObjectQuery oq2 = new ObjectQuery("SELECT * FROM MSCluster_DiskToDiskPartition");
                        ManagementObjectSearcher MOS1 = new ManagementObjectSearcher(m_globalVars.m_ClusterScope, oq1);
                        ManagementObjectSearcher MOS2 = new ManagementObjectSearcher(m_globalVars.m_ClusterScope, oq2);

                        ManagementObjectCollection MOC1 = MOS1.Get();
                        ManagementObjectCollection MOC2 = MOS2.Get();
                        try
                        {
                            int index = 0;

                            // For every CSV association, obj1 is the volume (GroupComponent) and
                            // obj2 the partition (PartComponent).
                            foreach (ManagementObject MObj1 in MOC1)
                            {
                                ManagementObject obj1 = null;
                                ManagementObject obj2 = null;
                                obj1 = new ManagementObject(m_globalVars.m_ClusterScope, new ManagementPath(MObj1["GroupComponent"].ToString()), null);
                                obj2 = new ManagementObject(m_globalVars.m_ClusterScope, new ManagementPath(MObj1["PartComponent"].ToString()), null);

                                // Inner pass over all disk-to-partition associations; a match on
                                // the partition's path (case-insensitive) gives the disk that
                                // holds the volume.
                                foreach (ManagementObject MObj2 in MOC2)
                                {
                                    ManagementObject fobj1 = null;
                                    ManagementObject fobj2 = null;
                                    fobj1 = new ManagementObject(m_globalVars.m_ClusterScope, new ManagementPath(MObj2["GroupComponent"].ToString()), null);
                                    fobj2 = new ManagementObject(m_globalVars.m_ClusterScope, new ManagementPath(MObj2["PartComponent"].ToString()), null);

                                    // Both sides are compared as full WMI path strings, so they
                                    // must refer to the partition by the same path form to match.
                                    if (fobj2.Path.ToString().Equals(obj2.Path.ToString(), StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        index++;
                                        // Each match becomes a numbered element such as CSV1,
                                        // CSV2: the volume name, the disk Number and the
                                        // PartitionNumber. Example: two shared volumes on disks 3
                                        // and 4 produce CSV1 and CSV2 and then CSV_Total 2.
                                        sw.WriteLine(String.Format("<CSV{0}><Path>{1}</Path><Disk>{2}</Disk><Partnum>{3}</Partnum></CSV{0}>", index, obj1["Name"].ToString(), fobj1["Number"], obj2["PartitionNumber"]));
                                    }
                                }
                            }
                            // With no matches nothing is written, so readers must treat a missing
                            // CSV_Total as zero.
                            if (index > 0)
                            {
                                sw.WriteLine(String.Format("<CSV_Total>{0}</CSV_Total>", index));
                            }
                        }
                        catch (Exception) { }
                    }
                    else
                    {
                        sw.WriteLine("<iscluster>false</iscluster>");
                    }
                    //fmsMgmt is the Msvm_computersystem object instance
                    ManagementObjectCollection mngKvpExComps = fmsMgmt.GetRelated("Msvm_KvpExchangeComponent");
                    foreach (ManagementObject mngKvpExComp in mngKvpExComps)
                    {
                        Logger.WriteLogLine("Dump Msvm_KvpExchangeComponent");

                        // Each array entry is a separate XML document describing one name/data
                        // pair, so every key below is looked up in every entry and at most one key
                        // matches per entry.
                        string[] szGuestExchangeItems = (string[])mngKvpExComp["GuestIntrinsicExchangeItems"];

                        foreach (string szGuestExchangeItem in szGuestExchangeItems)
                        {
                            try
                            {
                                Logger.WriteLogLine("Dump GuestIntrinsicExchangeItems");
                                // A fresh XPathDocument per entry; the navigator is recreated from
                                // it before each key so one failed lookup does not affect the
                                // next.
                                XPathDocument doc2 = new XPathDocument(new StringReader(szGuestExchangeItem));
                                XPathNavigator nav2 = doc2.CreateNavigator();

                                //Check for OSName
                                nav2 = nav2.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'OSName']");
                                Logger.WriteLogLine("Dump OSName");
                                try
                                {
                                    if (nav2 != null)
                                    {
                                        // The leading slash makes this an absolute path, so it
                                        // reads the Data value from the same entry regardless of
                                        // where the Name match was.
                                        nav2 = nav2.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (nav2 != null)
                                        {
                                            // Escapes & first so that the &lt; and &gt; produced
                                            // afterwards are not escaped a second time.
                                            sw.WriteLine(String.Format("<Guest_OSname>{0}</Guest_OSname>", nav2.Value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")));
                                        }
                                    }
                                }
                                catch (Exception) { }


                                //Check for FullyQualifiedDomainName
                                try
                                {
                                    Logger.WriteLogLine("Dump FullyQualifiedDomainName");
                                    nav2 = doc2.CreateNavigator();
                                    nav2 = nav2.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'FullyQualifiedDomainName']");
                                    if (nav2 != null)
                                    {
                                        nav2 = nav2.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (nav2 != null)
                                        {
                                            sw.WriteLine(String.Format("<Guest_FullyQualifiedDomainName>{0}</Guest_FullyQualifiedDomainName>", nav2.Value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")));
                                        }
                                    }
                                }
                                catch (Exception) { }


                                //Check for NetworkAddressIPv4
                                Logger.WriteLogLine("Dump NetworkAddressIPv4");
                                try
                                {
                                    nav2 = doc2.CreateNavigator();
                                    nav2 = nav2.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'NetworkAddressIPv4']");
                                    if (nav2 != null)
                                    {
                                        nav2 = nav2.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (nav2 != null)
                                        {
                                            strPath = nav2.Value;
                                            List<string> nameList = strPath.Split(new char[] { ';' }).ToList<string>();
                                            //If the length of the nameList is one then it means there is no semicolon.
                                            if (nameList.Count > 1)
                                            {
                                                sw.WriteLine(String.Format("<Guest_NetworkAddressIPv4>{0}</Guest_NetworkAddressIPv4>", nameList[0]));
                                            }
                                            else if (strPath.Length <= 15)
                                            {
                                                sw.WriteLine(String.Format("<Guest_NetworkAddressIPv4>{0}</Guest_NetworkAddressIPv4>", strPath));
                                            }
                                        }
                                    }
                                }
                                catch (Exception) { }


                                //Check for NetworkAddressIPv6
                                Logger.WriteLogLine("Dump NetworkAddressIPv6");
                                try
                                {
                                    nav2 = doc2.CreateNavigator();
                                    nav2 = nav2.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'NetworkAddressIPv6']");
                                    if (nav2 != null)
                                    {
                                        nav2 = nav2.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (nav2 != null)
                                        {
                                            // Same rule as IPv4, with 45 characters as the limit
                                            // for a single value, the longest textual IPv6 form
                                            // (with an embedded IPv4 tail).
                                            strPath = nav2.Value;
                                            List<string> nameList = strPath.Split(new char[] { ';' }).ToList<string>();

                                            //If the length of the nameList is one then it means there is no semicolon.
                                            if (nameList.Count > 1)
                                            {
                                                sw.WriteLine(String.Format("<Guest_NetworkAddressIPv6>{0}</Guest_NetworkAddressIPv6>", nameList[0]));
                                            }
                                            else if (strPath.Length <= 45)
                                            {
                                                sw.WriteLine(String.Format("<Guest_NetworkAddressIPv6>{0}</Guest_NetworkAddressIPv6>", strPath));
                                            }
                                        }
                                    }
                                }
                                catch (Exception) { }

                                //Check for OSVersion
                                Logger.WriteLogLine("Dump OSVersion");
                                try
                                {
                                    nav2 = doc2.CreateNavigator();
                                    nav2 = nav2.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'OSVersion']");
                                    if (nav2 != null)
                                    {
                                        nav2 = nav2.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (nav2 != null)
                                        {
                                            sw.WriteLine(String.Format("<Guest_OSVersion>{0}</Guest_OSVersion>", nav2.Value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")));
                                        }
                                    }
                                }
                                catch (Exception) { }

                            }
                            catch(Exception err)
                            {
                                // Reached when an entry is not well-formed XML; that entry is
                                // skipped and the loop goes on with the next one.
                                Logger.WriteLogLine("Failed to get GuestIntrinsicExchangeItems " + err.ToString());
                            }
                        }

                    }

                    Logger.WriteLogLine("Debug 3");
                    // Writes the computer system's own WMI properties next, so they follow the
                    // host, cluster and guest elements inside Msvm_ComputerSystem.
                    PropertyDataCollection propColl = fmsMgmt.Properties;

                    Logger.WriteLogLine("Dump WriteOutProps");
                    WriteOutProps(ref sw, ref propColl);
                    Logger.WriteLogLine("Finish WriteOutProps");

                    // Stays null if the WMI type matches neither branch or the V1 query throws;
                    // the foreach below then throws, and the outer try logs it and moves on to
                    // memory settings.
                    ManagementObjectCollection mngStAllocDataComps = null;

                    // Older and newer Hyper-V WMI providers expose the settings under different
                    // class names; wmiType set by the connection step chooses which query runs.
                    if (wmiSystemClassV1 == m_globalVars.wmiType)
                    {
                        try
                        {
                            mngStAllocDataComps = fmsMgmt.GetRelated("Msvm_VirtualSystemGlobalSettingData");
                        }
                        catch (Exception) { }
                    }
                    if (wmiSystemClassV2 == m_globalVars.wmiType)
                    {
                        // The V2 query restricts the related objects to the state-defining
                        // settings association, so it returns the active configuration rather than
                        // snapshots.
                        mngStAllocDataComps = fmsMgmt.GetRelated("MSVM_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null, null, null, false, null);
                    }
                    try
                    {
                        foreach (ManagementObject mngStAllocData in mngStAllocDataComps)
                        {
                            Logger.WriteLogLine("Dump VirtualSystemSettingData");
                            propColl = mngStAllocData.Properties;
                            try
                            {
                                // Writes only the last character of VirtualSystemSubType, so a
                                // value ending in "2" yields 2. If the property is missing or null
                                // the ToString call throws and 1 is written instead.
                                sw.WriteLine(String.Format("<hyperv_version>{0}</hyperv_version>", mngStAllocData["VirtualSystemSubType"].ToString().Substring(mngStAllocData["VirtualSystemSubType"].ToString().Length - 1)));
                            }
                            catch (Exception)
                            {
                                sw.WriteLine("<hyperv_version>1</hyperv_version>");
                            }
                            sw.WriteLine("\r\n<VirtualSystemSettingData>");
                            if (wmiSystemClassV1 == m_globalVars.wmiType)
                            {
                                // V1 stores the configuration location in ExternalDataRoot and V2
                                // in ConfigurationDataRoot; either one decides whether the file
                                // must be copied to a cluster volume.
                                strClusterVolumePath = mngStAllocData["ExternalDataRoot"].ToString();
                            }
                            else
                            {
                                strClusterVolumePath = mngStAllocData["ConfigurationDataRoot"].ToString();
                            }

                            Logger.WriteLogLine("Path found in configuration data root - " + strClusterVolumePath);
                            // Trims the path back to the volume root. Example:
                            // "C:\ClusterStorage\Volume1\VMs\Cfg": the marker starts at index 2,
                            // 2+16 = 18 is where "Volume1" begins, the next backslash is at 25, so
                            // the result is "C:\ClusterStorage\Volume1". If no backslash follows,
                            // IndexOf returns -1 and the whole path is kept.
                            if (strClusterVolumePath.ToUpper().Contains(@"\CLUSTERSTORAGE\"))
                            {
                                isClusterVolume = true;
                                int iVolumeEnd = strClusterVolumePath.IndexOf('\\', strClusterVolumePath.ToUpper().IndexOf(@"\CLUSTERSTORAGE\") + 16);
                                strClusterVolumePath = strClusterVolumePath.Substring(0, iVolumeEnd > 0 ? iVolumeEnd : strClusterVolumePath.Length);
                                Logger.WriteLogLine("Cluster volume detected at CSV path - " + strClusterVolumePath);
                            }

                            // Counts only the disks written under this settings block; the count
                            // is written as VirtualDiskNum.
                            int iVirtualDiskNum = 0;

                            WriteOutProps(ref sw, ref propColl);
                            
                            {
                                ManagementObjectCollection mngResourceAllocationComps;

                                // The storage and controller queries go through the VM settings
                                // object returned here, not through the settings data object being
                                // iterated.
                                ManagementObject mngVmSetting = Utility.GetVirtualMachineSettings(fmsMgmt);
                                mngResourceAllocationComps = mngVmSetting.GetRelated("Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null);

                                //Pos 0
                                ManagementObject mDisks = null;
                                // Controller subtype strings differ between the two providers; the
                                // address "0" or "1" selects the IDE channel. A null result means
                                // no such controller, and its element is left out.
                                if (wmiSystemClassV2 == m_globalVars.wmiType)
                                {
                                    mDisks = Utility.GetResourceAllocationsettingDataMsd(mngVmSetting, ResourceType.IDE, @"Microsoft:Hyper-V:Emulated IDE Controller", "", "0", true);
                                }
                                else
                                {
                                    mDisks = Utility.GetResourceAllocationsettingDataMsd(mngVmSetting, ResourceType.IDE, @"Microsoft Emulated IDE Controller", "", "0", true);
                                }
                                if (mDisks != null)
                                {
                                    sw.WriteLine("<IDE_CONTROLER_0>");
                                    propColl = mDisks.Properties;
                                    WriteOutProps(ref sw, ref propColl);
                                    sw.WriteLine("</IDE_CONTROLER_0>");
                                }
                                //Pos 1
                                if (wmiSystemClassV2 == m_globalVars.wmiType)
                                {
                                    mDisks = Utility.GetResourceAllocationsettingDataMsd(mngVmSetting, ResourceType.IDE, @"Microsoft:Hyper-V:Emulated IDE Controller", "", "1", true);
                                }
                                else
                                {
                                    mDisks = Utility.GetResourceAllocationsettingDataMsd(mngVmSetting, ResourceType.IDE, @"Microsoft Emulated IDE Controller", "", "1", true);
                                }
                                if (mDisks != null)
                                {
                                    sw.WriteLine("<IDE_CONTROLER_1>");
                                    propColl = mDisks.Properties;
                                    WriteOutProps(ref sw, ref propColl);
                                    sw.WriteLine("</IDE_CONTROLER_1>");
                                }

                                //Write out parallelSCSIHBA2_0-3
                                for (int iChannel = 0; iChannel < 4; iChannel++)
                                {
                                    if (wmiSystemClassV2 == m_globalVars.wmiType)
                                    {
                                        mDisks = Utility.GetResourceAllocationsettingDataMsd(mngVmSetting, ResourceType.ParallelSCSIHba, @"Microsoft:Hyper-V:Synthetic SCSI Controller", "", String.Format("{0}", iChannel), false);
                                    }
                                    else
                                    {
                                        mDisks = Utility.GetResourceAllocationsettingDataMsd(mngVmSetting, ResourceType.ParallelSCSIHba, @"Microsoft Synthetic SCSI Controller", "", String.Format("{0}", iChannel), false);
                                    }
                                    if (mDisks != null)
                                    {
                                        sw.WriteLine(String.Format("<ParallelSCSIHBA2_{0}>", iChannel));
                                        propColl = mDisks.Properties;
                                        WriteOutProps(ref sw, ref propColl);
                                        sw.WriteLine(String.Format("</ParallelSCSIHBA2_{0}>", iChannel));
                                    }
                                }

                                //Get Path as property
                                foreach (ManagementObject mngResource in mngResourceAllocationComps)
                                {
                                    try
                                    {
                                        string[] paths = (string[])mngResource["HostResource"];

                                        {
                                            sw.WriteLine(String.Format("<virtualDisk{0}>", iVirtualDiskNum));
                                            // Only & is escaped in the path; an entry that throws
                                            // (for example an empty HostResource) is skipped
                                            // without advancing the counter, so numbering stays
                                            // contiguous.
                                            sw.WriteLine(String.Format("<path>{0}</path>", paths[0].Replace("&", "&amp;")));
                                            sw.WriteLine(String.Format("<InstanceId>{0}</InstanceId>", mngResource["InstanceId"]));
                                            sw.WriteLine(String.Format("</virtualDisk{0}>", iVirtualDiskNum));
                                            iVirtualDiskNum++;
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }
                            sw.WriteLine(String.Format("<VirtualDiskNum>{0}</VirtualDiskNum>\r\n", iVirtualDiskNum));

                            sw.WriteLine("</VirtualSystemSettingData>\r\n");
                            // Leaves after the first settings object, so exactly one
                            // VirtualSystemSettingData block is written even if the query returned
                            // more.
                            break;
                            
                        }
                    }
                    catch(Exception err)
                    {
                        // Logs and continues, so memory, processor and checkpoint data are still
                        // written for this machine.
                        Logger.WriteLogLine("Exception - " + err.ToString());
                    }
                    Logger.WriteLogLine("Debug 4");
                    try
                    {
                        ManagementObject msdManagement = null;
                        msdManagement = Utility.GetVirtualMachineSettings(fmsMgmt);
                        // Memory and processor settings share one try; if the memory query throws,
                        // processor settings are skipped too, and nothing is logged.
                        ManagementObjectCollection mngStAllocDataCompsOps = msdManagement.GetRelated("Msvm_MemorySettingData");
                        Logger.WriteLogLine("Dump Msvm_MemorySettingData");
                        foreach (ManagementObject mngStAllocData in mngStAllocDataCompsOps)
                        {
                            sw.WriteLine("\r\n<Msvm_MemorySettingData>");
                            propColl = mngStAllocData.Properties;
                            WriteOutProps(ref sw, ref propColl);
                            sw.WriteLine("</Msvm_MemorySettingData>\r\n");
                        }
                        mngStAllocDataCompsOps = msdManagement.GetRelated("Msvm_ProcessorSettingData");
                        Logger.WriteLogLine("Dump Msvm_ProcessorSettingData");
                        foreach (ManagementObject mngStAllocData in mngStAllocDataCompsOps)
                        {
                            sw.WriteLine("\r\n<Msvm_ProcessorSettingData>");
                            propColl = mngStAllocData.Properties;
                            WriteOutProps(ref sw, ref propColl);
                            sw.WriteLine("</Msvm_ProcessorSettingData>\r\n");
                        }
                    }
                    catch (Exception) { }

                    ManagementObjectCollection mngColVirtualSystemSnapshotSetting;
                    // Fills the collection with the machine's checkpoint settings, using wmiType
                    // to pick the provider's form of the query.
                    Utility.GetVirtualSystemSnapshot(fmsMgmt, "", out mngColVirtualSystemSnapshotSetting, false, m_globalVars.wmiType);

                    int iVirtualSnapShotNum = 0;
                    // Guards against the same checkpoint appearing more than once in the
                    // collection; only its first occurrence is written.
                    List<string> snapShotInstanceIds = new List<string>();
                    // Holds the closing tag chosen for the open element, so the element is closed
                    // at the end of the block with a tag that matches how it was opened.
                    string closeTag = "";

                    foreach (ManagementObject mngVirtualSystemSnapshot in mngColVirtualSystemSnapshotSetting)
                    {
                        Logger.WriteLogLine("Dump Checkpoint");
                        propColl = mngVirtualSystemSnapshot.Properties;

                        if (snapShotInstanceIds.Contains(mngVirtualSystemSnapshot["InstanceId"].ToString()) == false)
                        {
                            // Under V1, a setting of type 3 is written as currentPoint and is not
                            // counted; every other checkpoint becomes virtualSnapshotN and
                            // increments the count reported in totalSnapshots.
                            if ((wmiSystemClassV1 == m_globalVars.wmiType) && mngVirtualSystemSnapshot["SettingType"].ToString().Equals("3"))
                            {
                                sw.WriteLine("\r\n<currentPoint>");
                                WriteOutProps(ref sw, ref propColl);
                                snapShotInstanceIds.Add(mngVirtualSystemSnapshot["InstanceId"].ToString());
                                closeTag = "</currentPoint>\r\n";
                            }
                            else
                            {
                                sw.WriteLine(String.Format("\r\n<virtualSnapshot{0}>", iVirtualSnapShotNum));
                                WriteOutProps(ref sw, ref propColl);
                                snapShotInstanceIds.Add(mngVirtualSystemSnapshot["InstanceId"].ToString());
                                closeTag = String.Format("</virtualSnapshot{0}>\r\n", iVirtualSnapShotNum);
                                iVirtualSnapShotNum++;
                            }

                            ManagementObjectCollection mngResourceAllocationComps = null;
                            // Shared by the V1 disk loop and the storage allocation loop below.
                            // Under V1, two VirtualDiskNum lines are written and the second is
                            // cumulative: with 2 V1 disks and 1 storage allocation, the output has
                            // virtualDisk0..2 and VirtualDiskNum 2 then 3.
                            int iVirtualDiskNum2 = 0;

                            //if WMI version 1
                            if (wmiSystemClassV1 == m_globalVars.wmiType)
                            {
                                // V1 only: reads disks from resource allocation data and keeps
                                // those whose subtype names a virtual hard disk; their path is the
                                // first entry of Connection.
                                ManagementObjectCollection mngVirtualSystemSettingDatas = mngVirtualSystemSnapshot.GetRelated("Msvm_ResourceAllocationSettingData", "", null, null, null, null, false, null);

                                foreach (ManagementObject mngVirtualDisk in mngVirtualSystemSettingDatas)
                                {
                                    try
                                    {
                                        if (mngVirtualDisk["ResourceSubType"].ToString() == "Microsoft Virtual Hard Disk" ||
                                        mngVirtualDisk["ResourceSubType"].ToString() == "Microsoft:Hyper-V:Virtual Hard Disk")
                                        {
                                            string[] paths = (string[])mngVirtualDisk["Connection"];

                                            sw.WriteLine(String.Format("<virtualDisk{0}>", iVirtualDiskNum2));
                                            propColl = mngVirtualDisk.Properties;
                                            WriteOutProps(ref sw, ref propColl);
                                            sw.WriteLine(String.Format("<path>{0}</path>", paths[0].Replace("&", "&amp;")));
                                            sw.WriteLine(String.Format("<InstanceID>{0}</InstanceID>", mngVirtualDisk["InstanceID"]));
                                            sw.WriteLine(String.Format("</virtualDisk{0}>", iVirtualDiskNum2));
                                            iVirtualDiskNum2++;
                                        }
                                    }
                                    catch (Exception) { }
                                }
                                sw.WriteLine(String.Format("<VirtualDiskNum>{0}</VirtualDiskNum>\r\n", iVirtualDiskNum2));

                            }

                            /* Pos 0 */
                            ManagementObject mDisks = null;
                            // The same IDE and SCSI controller lookups as for the live settings,
                            // but run against the checkpoint's settings object.
                            if (wmiSystemClassV2 == m_globalVars.wmiType)
                            {
                                mDisks = Utility.GetResourceAllocationsettingDataMsd(mngVirtualSystemSnapshot, ResourceType.IDE, @"Microsoft:Hyper-V:Emulated IDE Controller", "", "0", true);
                            }
                            else
                            {
                                mDisks = Utility.GetResourceAllocationsettingDataMsd(mngVirtualSystemSnapshot, ResourceType.IDE, @"Microsoft Emulated IDE Controller", "", "0", true);
                            }
                            if (mDisks != null)
                            {
                                sw.WriteLine("<IDE_CONTROLER_0>");
                                propColl = mDisks.Properties;
                                WriteOutProps(ref sw, ref propColl);
                                sw.WriteLine("</IDE_CONTROLER_0>");
                            }
                            /* Pos 1 */
                            if (wmiSystemClassV2 == m_globalVars.wmiType)
                            {
                                mDisks = Utility.GetResourceAllocationsettingDataMsd(mngVirtualSystemSnapshot, ResourceType.IDE, @"Microsoft:Hyper-V:Emulated IDE Controller", "", "1", true);
                            }
                            else
                            {
                                mDisks = Utility.GetResourceAllocationsettingDataMsd(mngVirtualSystemSnapshot, ResourceType.IDE, @"Microsoft Emulated IDE Controller", "", "1", true);
                            }
                            if (mDisks != null)
                            {
                                sw.WriteLine("<IDE_CONTROLER_1>");
                                propColl = mDisks.Properties;
                                WriteOutProps(ref sw, ref propColl);
                                sw.WriteLine("</IDE_CONTROLER_1>");
                            }

                            //Write out parallelSCSIHBA2_0-3
                            for (int iChannel = 0; iChannel < 4; iChannel++)
                            {
                                if (wmiSystemClassV2 == m_globalVars.wmiType)
                                {
                                    mDisks = Utility.GetResourceAllocationsettingDataMsd(mngVirtualSystemSnapshot, ResourceType.ParallelSCSIHba, @"Microsoft:Hyper-V:Synthetic SCSI Controller", "", String.Format("{0}", iChannel), false);
                                }
                                else
                                {
                                    mDisks = Utility.GetResourceAllocationsettingDataMsd(mngVirtualSystemSnapshot, ResourceType.ParallelSCSIHba, @"Microsoft Synthetic SCSI Controller", "", String.Format("{0}", iChannel), false);
                                }
                                if (mDisks != null)
                                {
                                    sw.WriteLine(String.Format("<ParallelSCSIHBA2_{0}>", iChannel));
                                    propColl = mDisks.Properties;
                                    WriteOutProps(ref sw, ref propColl);
                                    sw.WriteLine(String.Format("</ParallelSCSIHBA2_{0}>", iChannel));
                                }
                            }

                            // Storage allocations linked to the checkpoint through the component
                            // association; these are numbered after any V1 disks.
                            mngResourceAllocationComps = mngVirtualSystemSnapshot.GetRelated("Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null);

                            //Get Path as property
                            foreach (ManagementObject mngResource in mngResourceAllocationComps)
                            {
                                try
                                {
                                    string[] paths = (string[])mngResource["HostResource"];
                                    sw.WriteLine(String.Format("<virtualDisk{0}>", iVirtualDiskNum2));
                                    sw.WriteLine(String.Format("<path>{0}</path>", paths[0].Replace("&", "&amp;")));
                                    sw.WriteLine(String.Format("<InstanceID>{0}</InstanceID>", mngResource["InstanceID"]));
                                    sw.WriteLine(String.Format("</virtualDisk{0}>", iVirtualDiskNum2));
                                    iVirtualDiskNum2++;
                                }
                                catch (Exception) { }
                            }

                            sw.WriteLine(String.Format("<VirtualDiskNum>{0}</VirtualDiskNum>\r\n", iVirtualDiskNum2));
                            // closeTag was set in whichever branch opened the element, so it
                            // always matches that opening tag.
                            sw.WriteLine(closeTag);
                        }
                    }
                    Logger.WriteLogLine("Debug 5");
                    // Counts virtualSnapshot elements only; a V1 currentPoint is not included.
                    sw.WriteLine(String.Format("<totalSnapshots>{0}</totalSnapshots>", iVirtualSnapShotNum));
                    sw.WriteLine("</Msvm_ComputerSystem>");

                    // Closed before the copy so the XML is fully flushed before it is read for
                    // copying.
                    sw.Close();
                    if (isClusterVolume)
                    {
                        // Uses strVMName for the source file name, and MoveFileToCSVLocation
                        // copies with overwrite, leaving the original dump in strDumpPath.
                        MoveFileToCSVLocation(strDumpPath + strVMName + ".xml", strClusterVolumePath);
                    }
                    }
                    catch (Exception err)
                    {
                        // Per-machine failure: records the error code, closes whatever was written
                        // so far, and lets the loop go on to the next machine. The partial file is
                        // left on disk.
                        Logger.WriteLogLine("Exception creating XML files " + err.Message);
                        errDump = ErrorCodes.ErrorGeneralException;
                        if (sw != null)
                        {
                            sw.Close();
                        }
                    }
                }
                }
            catch (Exception err)
            {
                // Reached only if enumerating the computer collection itself fails, which ends the
                // dump for all remaining machines.
                Logger.WriteLogLine("Exception creating XML files " + err.Message);
                errDump = ErrorCodes.ErrorGeneralException;
            }

            Logger.WriteLogLine("Dump End");

            return errDump;
        }

        /// <summary>
        /// Copies a dump file into Windows\Temp\NJ\rzm_cache under the given cluster volume root,
        /// keeping only the file name from the source path. Example: "D:\dump\abc.xml" with
        /// "C:\ClusterStorage\Volume1" becomes
        /// "C:\ClusterStorage\Volume1\Windows\Temp\NJ\rzm_cache\abc.xml". Any IO error propagates
        /// to the caller.
        /// </summary>
        private static void MoveFileToCSVLocation(string strCurrentPath, string strNewPath)
        {
            string strFilePath = "";

            // Adds a separator only when the volume root lacks one, so both "...\Volume1" and
            // "...\Volume1\" give the same folder.
            if (strNewPath.EndsWith("\\"))
            {
                strFilePath = strNewPath + "Windows\\Temp\\NJ\\rzm_cache\\";
            }
            else
            {
                strFilePath = strNewPath + "\\Windows\\Temp\\NJ\\rzm_cache\\";
            }
            // Creating a folder that already exists does nothing, so repeated dumps reuse it.
            System.IO.Directory.CreateDirectory(strFilePath);
            strFilePath = strFilePath + strCurrentPath.Substring(strCurrentPath.LastIndexOf("\\") + 1);
            
            Logger.WriteLogLine("Copy cluster related files to path - " + strFilePath);

            // true lets a later dump replace an earlier copy with the same name.
            System.IO.File.Copy(strCurrentPath, strFilePath, true);
        } 

     

      


        /// <summary>
        /// Clears the cache folders that MoveFileToCSVLocation fills, plus the local cache. Errors
        /// are only logged.
        /// </summary>
        public static void DeleteAllTempCacheFiles()
        {
            Logger.WriteLogLine("DeleteAllTempCacheFiles");
            try
            {
                // Checks C:\ClusterStorage\Volume0 through Volume29; volumes outside that range
                // are not cleaned. An exception on one volume ends this loop, so later volumes are
                // skipped, but the local cleanup below still runs.
                for (int i = 0; i < 30; i++)
                {
                    String path = String.Format(@"C:\ClusterStorage\Volume{0}\Windows\Temp\NJ\rzm_cache", i);

                    Logger.WriteLogLine("Checking cache " + path);

                    if (Directory.Exists(path))
                    {
                        Logger.WriteLogLine(String.Format("Deleteing folder {0}", path));
                        // Recursive delete removes the whole rzm_cache folder with its contents;
                        // MoveFileToCSVLocation creates it again when needed.
                        Directory.Delete(path, true);                       
                    }
                }
            }
            catch (Exception err)
            {
                Logger.WriteLogLine("Exception when deleting files: " + err.Message);
            }

            try
            {
                // Deletes only the files directly inside the local cache folder and keeps the
                // folder and any subfolders; a missing folder throws and is logged.
                Array.ForEach(Directory.GetFiles(@"c:\windows\temp\NJ\rzm_cache"), File.Delete);
            }
            catch (Exception err)
            {
                Logger.WriteLogLine("Exception when deleting files: " + err.Message);
            }
        }

        

        public static void SplitAuthInfo(ref string strUserName, ref string strDomain)
        {
            int iDomainLeft = strUserName.IndexOf('\\');
            if (iDomainLeft > 0)
            {
                string[] splits = strUserName.Split(new char[] { '\\' });
                strDomain = splits[0];
                strUserName = splits[1];
            }
        }

        /// <summary>
        /// With bShare true, creates a share through Win32_Share.Create, granting full control
        /// either to Everyone or to the local Administrators group, and returns the method's
        /// ReturnValue (0 on success). With bShare false, deletes the named share if
        /// FindNetworkShare returns it, otherwise returns -555. A positive connection error is
        /// returned as it is.
        /// </summary>
        public static int SetNetworkShare(bool bShare, bool bEveryone, string strFolderPath, string strShareName, int type, uint? maximumAllowed, string description,
            string password, string strTargetMachine, string strDomain, string strUserName, string strPassword)
        {
            Logger.WriteLogLine("Enter SetNetworkShare");
            GlobalVars m_globalVars = new GlobalVars();

            //strUsername, strDomain strUsername combination sometimes cause the program to fail to work,
            //so we need to deal with the case.
            SplitAuthInfo(ref strUserName, ref strDomain);

            int iReturnValue = GetManageObjectAndScope(strTargetMachine, strDomain, strUserName, strPassword, ref m_globalVars);
            if (iReturnValue > 0)
            {
                return iReturnValue;
            }
            // Win32_Share lives in the root scope filled by the connection step, not in the
            // Hyper-V scope.
            ManagementClass manager = new ManagementClass(m_globalVars.m_RootScope, new ManagementPath("Win32_Share"), null);
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams;
            // Obtain in-parameters for the method
            if (bShare)
            {
                Logger.WriteLogLine("create share " + strFolderPath);
                inParams = manager.GetMethodParameters("Create");

                // Add the input parameters.
                inParams["Path"] = strFolderPath;
                inParams["Name"] = strShareName;
                // type is cast straight to uint, so a negative value wraps around rather than
                // failing here.
                inParams["Type"] = (uint)type;
                inParams["Description"] = description;


                System.Security.Principal.SecurityIdentifier id = null;
                if (bEveryone)
                {
                    // S-1-1-0 is the well-known Everyone SID; S-1-5-32-544 is the built-in
                    // Administrators group.
                    id = new System.Security.Principal.SecurityIdentifier("S-1-1-0");
                }
                else
                {
                    id = new System.Security.Principal.SecurityIdentifier("S-1-5-32-544");
                }
                // WMI takes the trustee SID as a byte array, so the SID is serialized into a
                // buffer sized from BinaryLength.
                byte[] binaryId = new byte[id.BinaryLength];
                id.GetBinaryForm(binaryId, 0);


                // Win32_Ace instance for access allowed
                ManagementClass aceClass = new ManagementClass(new ManagementPath("Win32_Trustee"), null);
                aceClass["SID"] = binaryId;

                // Win32_Ace for full control
                ManagementClass aceClass2 = new ManagementClass(new ManagementPath("Win32_Ace"), null);
                aceClass2["AccessMask"] = 2032127; // Full Control
                // The two inherit flags are distinct bits, so adding them equals OR-ing them;
                // folders and files created under the share inherit the entry.
                aceClass2["AceFlags"] = (uint)AceFlags.ContainerInherit + (uint)AceFlags.ObjectInherit;
                aceClass2["AceType"] = (uint)AceType.AccessAllowed;
                aceClass2["Trustee"] = aceClass;

                ManagementClass security = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
                // Sets the DACL-present control bit so the DACL below is applied rather than
                // ignored.
                security["ControlFlags"] = 4;
                security["DACL"] = new object[] { aceClass2 };

                if (maximumAllowed != null)
                {
                    // Left out when null, so the share gets no user limit.
                    inParams["MaximumAllowed"] = maximumAllowed;
                }
                inParams["Access"] = security;
                outParams = manager.InvokeMethod("Create", inParams, null);

                // The ReturnValue comes back as an unsigned WMI number; converting through its
                // string form gives the int returned to the caller.
                iReturnValue = Convert.ToInt32(outParams.Properties["ReturnValue"].Value.ToString());
                if (iReturnValue != 0)
                {
                    Logger.WriteLogLine(String.Format("Create share ReturnValue: {0}", iReturnValue));
                }

                return iReturnValue;
            }
            else
            {
               ManagementObject objShare =  FindNetworkShare(strShareName, strTargetMachine, strDomain, strUserName, strPassword);
               if (objShare != null)
               {
                   // Delete takes no arguments; its result is converted to int and returned as the
                   // status.
                   object objValue = objShare.InvokeMethod("Delete", new object[] { });
                   return Convert.ToInt32(objValue);
               }

                Logger.WriteLogLine("End SetNetworkShare");
                // -555 reports that no share with that name was found; only this path logs the
                // exit message.
                return -555;
            }
        }

       

        /// <summary>
        /// Creates a folder on the target by running "cmd.exe /c md" through Win32_Process.Create
        /// over a session from SessionManager. Returns the Create ReturnValue of the md process
        /// (whether it was launched, not whether md succeeded), 21 for a path with invalid
        /// characters, or a session error code. With all steps, the 100 ms sleeps add about half a
        /// second.
        /// </summary>
        public static int CreateFolder(string strFolderPath, string strTargetMachine, string strDomain, string  strUserName, string strPassword)
        {
            Logger.WriteLogLine("Enter CreateFolder");
            System.Threading.Thread.Sleep(100);
            int iReturnValue = 0;

            // An already existing session for the target is treated as success; a failure to reach
            // the Hyper-V API is reported as ErrorConnection, and other positive codes are
            // returned as they are.
            iReturnValue = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword, false);
            // Cleared right after the session call, before its result is checked.
            bWriteLog = false;
            if (iReturnValue > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == iReturnValue)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == iReturnValue)
                {   
                    iReturnValue = 0;
                }
                else
                {
                    return iReturnValue;
                }
            }

            // The session registry is looked up by target name; without a session entry the call
            // reports a connection error.
            GlobalVars m_globalVars = SessionManager.FindSession(strTargetMachine);
            
            if (m_globalVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }
            System.Threading.Thread.Sleep(100);

            ManagementClass manager = new ManagementClass(m_globalVars.m_RootScope, new ManagementPath("Win32_Process"), null);
            ManagementBaseObject inParams = manager.GetMethodParameters("Create");

            System.Threading.Thread.Sleep(100);

            // The command text has no placeholder, so strFolderPath does not enter it; this result
            // is parsed and then replaced by the md call's result below.
            inParams["CommandLine"] = String.Format(@"cmd.exe /c 'exit 10'", strFolderPath);

            ManagementBaseObject outParams = manager.InvokeMethod("Create", inParams, null);
            iReturnValue = int.Parse(outParams.Properties["ReturnValue"].Value.ToString());

            System.Threading.Thread.Sleep(100);
            // Validation happens after the first remote process has already run. A null path
            // passes this check and produces md "".
            if (strFolderPath != null && strFolderPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                Logger.WriteLogLine("Invalid characters in folder path");
                return 21;
            }
            // Quotes the path so spaces do not split it into several md arguments; the same
            // inParams object is reused with only CommandLine changed.
            inParams["CommandLine"] = String.Format("cmd.exe /c md \"{0}\"", strFolderPath);
            outParams = manager.InvokeMethod("Create", inParams, null);
            System.Threading.Thread.Sleep(100);
            Logger.WriteLogLine("Complete CreateFolder");
            // Win32_Process.Create returns as soon as the process starts, so a 0 here does not
            // prove the folder now exists.
            return int.Parse(outParams.Properties["ReturnValue"].Value.ToString());
            
        }
    }
}
