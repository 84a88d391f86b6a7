/*
 * Parses Hyper-V virtual machine dumps, one XML file per VM with an Msvm_ComputerSystem root, into
 * RezoomVmInfo records. From those records it builds the lists of configuration, saved-state and
 * disk files needed to rezoom a VM or one snapshot chain. It also checks that those files can be
 * reached through drive mappings, and it mounts an image through the local iSCSI initiator.
 * GetRezoomVMInfo is the only parser: GetListRezoomFiles, GetListRezoomSnapshotFiles and
 * IsVmRezoomable each call it first and then walk its disk and snapshot lists. Host checks and
 * disk operations are delegated to HypOperations, and the static Stc methods create a fresh
 * instance for every call. Failures come back as numeric codes, with details written through
 * Logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Xml;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Xml.XPath;
using Hypvmng;

namespace Hypvmng
{
    /// <summary>
    /// Declares no fields, so every method works only from its arguments, the dump files, the
    /// registry and system services, and any instance behaves the same as any other.
    /// </summary>
    public class RezoomOperations
    {
        /// <summary>
        /// Rewrites a cluster shared volume prefix in strFileName into a "CSVFS\Disk n Volume 0"
        /// form, using the CSVn entries of an already loaded dump. Example:
        /// "C:\ClusterStorage\Volume1\vm.vhdx" gives the prefix "C:\ClusterStorage\Volume1". If
        /// CSV2/Path equals that prefix and CSV2/Disk holds 3, the name becomes "CSVFS\Disk 3
        /// Volume 0\vm.vhdx".
        /// </summary>
        void ReplaceClusterPath(ref string strFileName, ref XmlDocument xml)
        {
            // Names without the cluster storage marker return unchanged, so the fixed-length
            // prefix below is only taken from cluster paths.
            if (strFileName.Contains("\\ClusterStorage\\Volume") == false)
            {
                return;
            }

            // The prefix is a fixed 25 characters, which is exactly the length of a drive letter
            // plus "\ClusterStorage\Volume" and one volume digit.
            string searchString = strFileName.Substring(0, 25);
            System.Diagnostics.Trace.WriteLine(searchString);
            
            int total = 0;
            // CVS_Total is parsed when present, but the bound is set to 4 just below, so entries
            // CSV1 through CSV4 are examined either way.
            if (xml.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/CVS_Total") != null)
            {
                total = Int32.Parse(xml.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/CVS_Total").InnerText);
            }

            // These are declared outside the loop, so a CSV entry that lacks its Path or Disk
            // child reuses the value read from the previous entry.
            string path = "";
            string disk = "";
            total = 4;
            for (int loop = 1; loop < total+1; ++loop)
            {
                if (xml.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/CSV{0}", loop)) != null)
                {
                    if(xml.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/CSV{0}/Path", loop)) != null)
                    {
                        path = xml.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/CSV{0}/Path", loop)).InnerText;
                    }
                    if (xml.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/CSV{0}/Disk", loop)) != null)
                    {
                        disk = xml.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/CSV{0}/Disk", loop)).InnerText;
                    }
                    // The comparison ignores case. String.Replace swaps every occurrence of the
                    // prefix, not only the leading one.
                    if(path.Equals(searchString, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        strFileName = strFileName.Replace(searchString,string.Format("CSVFS\\Disk {0} Volume 0", disk));
                    }
                }
            }
        }

        /// <summary>
        /// Loads "&lt;strXmlFiledumpPath&gt;&lt;strTargetVmGUID&gt;.xml" and fills rzmInfoData with
        /// VM identity, guest details, the config file path, the saved-state file names, memory and
        /// CPU, the current disks and every snapshot with its own disks. Returns 0 on success and
        /// 500 when any exception is raised. In that case rzmInfoData keeps whatever was filled
        /// before the failure, because the object is created before the try block.
        /// </summary>
        public int GetRezoomVMInfo(string strXmlFiledumpPath, string strTargetVmGUID, out RezoomVmInfo rzmInfoData)
        {
            Logger.WriteLogLine("**");
            Logger.WriteLogLine("Start RezoomOperations::GetRezoomVMInfo");

            int retval = 0;
            // Defaults are set before the try, so a caller always gets an object: no IDE, no SCSI
            // and Hyper-V version 1 unless the dump says otherwise.
            rzmInfoData = new RezoomVmInfo();

            rzmInfoData.isIDEPresent = false;
            rzmInfoData.isSaved = false;
            rzmInfoData.nSCSIPresent = 0;
            rzmInfoData.nHypVersion = 1;

            try
            {
                XmlDocument myXmlDoc = new XmlDocument();
                Logger.WriteLogLine(string.Format("Loading XML: {0}", strXmlFiledumpPath + strTargetVmGUID + ".xml"));
                // No separator is inserted between the folder and the GUID, so strXmlFiledumpPath
                // must already end with a directory separator.
                myXmlDoc.Load(strXmlFiledumpPath + strTargetVmGUID + ".xml");

                //Get Hyper-V Version
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/hyperv_version") != null)
                {
                    // Int32.Parse throws on non-numeric text; that is caught below and turns into
                    // the 500 return.
                    rzmInfoData.nHypVersion = Int32.Parse(myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/hyperv_version").InnerText);
                }

                //Get VM Name
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/ElementName") != null)
                {
                    rzmInfoData.strVMname = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/ElementName").InnerText;
                }

                //Get VMGUID
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Name") != null)
                {
                    rzmInfoData.strVMGUID = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Name").InnerText;
                }

                //Dump Date
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/DumpDate") != null)
                {
                    rzmInfoData.strVmDumpDate = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/DumpDate").InnerText;
                }

                //OSname
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Guest_OSname") != null)
                {
                    rzmInfoData.strVmOsName = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Guest_OSname").InnerText;
                }
                //DNS
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Guest_FullyQualifiedDomainName") != null)
                {
                    rzmInfoData.strDnsName = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Guest_FullyQualifiedDomainName").InnerText;
                }
                //IPV4
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Guest_NetworkAddressIPv4") != null)
                {
                    rzmInfoData.strIpV4List = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Guest_NetworkAddressIPv4").InnerText;
                }
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Guest_NetworkAddressIPv6") != null)
                {
                    rzmInfoData.strIpV6List = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Guest_NetworkAddressIPv6").InnerText;
                }
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Guest_OSVersion") != null)
                {
                    rzmInfoData.strOsVersion = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Guest_OSVersion").InnerText;
                }
				
				
				// The config path is ConfigurationDataRoot + "\" + ConfigurationFile when both
				// exist. Otherwise it is ExternalDataRoot + "\Virtual Machines\<GUID>.xml". If
				// neither exists, strVmConfigFile keeps its default value.
				if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/VirtualSystemSettingData/ConfigurationDataRoot") != null &&
                     myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/VirtualSystemSettingData/ConfigurationFile") != null)
                {
                    rzmInfoData.strVmConfigFile = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/VirtualSystemSettingData/ConfigurationDataRoot").InnerText + "\\" + myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/VirtualSystemSettingData/ConfigurationFile").InnerText;
                }
                else if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/VirtualSystemSettingData/ExternalDataRoot") != null)
                {
                    rzmInfoData.strVmConfigFile = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/VirtualSystemSettingData/ExternalDataRoot").InnerText + "\\Virtual Machines\\" + rzmInfoData.strVMGUID + ".xml";
                }
                

                // These saved-state names are relative. The VMRS file sits beside the config file,
                // and the bin and vsv files sit in a subfolder named after the GUID.
                // GetListRezoomFiles later prefixes them with the config file's directory. isSaved
                // is set without any check, so every successful parse reports it as true.
                rzmInfoData.strSavedVMRS = rzmInfoData.strVMGUID + ".VMRS";
                rzmInfoData.isSaved = true;
                rzmInfoData.strSavedBin = rzmInfoData.strVMGUID + "\\" + rzmInfoData.strVMGUID + ".bin";
                rzmInfoData.strSavedVsv = rzmInfoData.strVMGUID + "\\" + rzmInfoData.strVMGUID + ".vsv";

                //Memory assigned to the VM
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Msvm_MemorySettingData/VirtualQuantity") != null)
                {
                    rzmInfoData.strMemory = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Msvm_MemorySettingData/VirtualQuantity").InnerText;

                    // The quantity is scaled by 1024 and stored back as text. Example: 2048
                    // becomes "2097152". Non-numeric text throws and ends the parse with 500.
                    Int64 vmMemoryMB = Int64.Parse(rzmInfoData.strMemory);
                    vmMemoryMB *= 1024;
                    rzmInfoData.strMemory = string.Format("{0}", vmMemoryMB);
                }

                //Virtual quantity of processors installed
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Msvm_ProcessorSettingData/VirtualQuantity") != null)
                {
                    rzmInfoData.strProcessorCount = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Msvm_ProcessorSettingData/VirtualQuantity").InnerText;
                }

                // If totalSnapshots is absent, strSnapshotCount stays unset, and Convert.ToInt32
                // further down then yields zero snapshots.
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/totalSnapshots") != null)
                {
                    rzmInfoData.strSnapshotCount = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/totalSnapshots").InnerText;
                }

                int nVirtualDiskNum = 0;
                rzmInfoData.strParentGUID = "";

                // The parent is taken from the settings data first and from currentPoint second.
                // An empty string means no parent, which GetListRezoomSnapshotFiles detects by its
                // length.
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/VirtualSystemSettingData/Parent") != null)
                {
                    rzmInfoData.strParentGUID = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/VirtualSystemSettingData/Parent").InnerText;
                }
                else if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/currentPoint/Parent") != null)
                {
                    rzmInfoData.strParentGUID = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/currentPoint/Parent").InnerText;
                }

                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/VirtualSystemSettingData/SnapshotDataRoot") != null)
                {
                    // The snapshot folder is SnapshotDataRoot with "\Snapshots" appended.
                    rzmInfoData.strSnapLocation = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/VirtualSystemSettingData/SnapshotDataRoot").InnerText + "\\Snapshots";
                }           

                string current = ""; 
                // Newer dumps keep the running state under currentPoint, and older ones keep it
                // under VirtualSystemSettingData. Every disk and controller lookup below is made
                // relative to the prefix chosen here.
                if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/currentPoint") != null)
                {
                    current = "/Msvm_ComputerSystem/currentPoint/";
                }
                else
                {
                    //legacy
                    current = "/Msvm_ComputerSystem/VirtualSystemSettingData/";
                }


                if (myXmlDoc.DocumentElement.SelectSingleNode(current + "VirtualDiskNum") != null)
                {
                    // lstVirtualDisk is assigned only inside this block. When VirtualDiskNum is
                    // absent, the list is left as RezoomVmInfo creates it, and callers that
                    // iterate it depend on that.
                    nVirtualDiskNum = System.Convert.ToInt32(myXmlDoc.DocumentElement.SelectSingleNode(current + "VirtualDiskNum").InnerText);

                    //virtualDisk
                    List<RezoomDiskInfo> lstDisks = new List<RezoomDiskInfo>();
                    // Indices run from 0 to nVirtualDiskNum - 1. A missing virtualDiskN element is
                    // skipped rather than treated as an error.
                    for (int vl = 0; vl < nVirtualDiskNum; ++vl)
                    {
                        if (myXmlDoc.DocumentElement.SelectSingleNode(current + string.Format("virtualDisk{0}", vl)) != null)
                        {
                            // RezoomDiskInfo is a struct, since its fields are assigned without
                            // construction. Each Add therefore stores an independent copy.
                            RezoomDiskInfo rzmInfo;
                            rzmInfo.strFileName = "";
                            rzmInfo.nUnitNum = 0;
                            rzmInfo.nControllerType = 0;
                            rzmInfo.isTarget = false;
                            rzmInfo.isConfigFile = false;

                            // The path child is required. If it is missing, InnerText is read from
                            // null, and the whole parse ends with 500.
                            rzmInfo.strFileName = myXmlDoc.DocumentElement.SelectSingleNode(current + string.Format("virtualDisk{0}/path", vl)).InnerText;

                            // The instance id appears with two spellings, InstanceID and
                            // InstanceId. If neither exists, the parse fails with 500.
                            string strInstanceID = "";
                            if (myXmlDoc.DocumentElement.SelectSingleNode(current + string.Format("virtualDisk{0}/InstanceID", vl)) != null)
                            {
                                strInstanceID = myXmlDoc.DocumentElement.SelectSingleNode(current + string.Format("virtualDisk{0}/InstanceID", vl)).InnerText;
                            }
                            else
                            {
                                strInstanceID = myXmlDoc.DocumentElement.SelectSingleNode(current + string.Format("virtualDisk{0}/InstanceId", vl)).InnerText;
                            }

                            string strTarget = "";
                            // The single character at index 84 of the instance id selects the IDE
                            // controller element IDE_CONTROLER_n that is checked first. Ids
                            // shorter than 85 characters throw.
                            int nControler = System.Int32.Parse(strInstanceID.Substring(84, 1));
                            if (myXmlDoc.DocumentElement.SelectSingleNode(current + string.Format("IDE_CONTROLER_{0}", nControler)) != null)
                            {
                                rzmInfoData.isIDEPresent = true;
                                strTarget = myXmlDoc.DocumentElement.SelectSingleNode(current + string.Format("IDE_CONTROLER_{0}/InstanceID", nControler)).InnerText;

                                // Equal first 83 characters of the disk and controller instance
                                // ids mean that the disk is attached to this controller.
                                if (strInstanceID.Substring(0, 83) == strTarget.Substring(0, 83))
                                {
                                    rzmInfo.nControllerType = nControler;

                                    // The unit number comes from the two characters at index 86. A
                                    // trailing backslash is dropped, so "1\" parses as 1 and "12"
                                    // parses as 12.
                                    string tmp = strInstanceID.Substring(86, 2);
                                    if (tmp.EndsWith("\\"))
                                    {
                                        tmp = tmp.Substring(0, 1);
                                    }
                                    rzmInfo.nUnitNum = Int32.Parse(tmp);
                                    lstDisks.Add(rzmInfo);
                                    // continue skips the SCSI scan, so a disk matched to an IDE
                                    // controller is added only once.
                                    continue;
                                }
                            }

                            // Up to four SCSI controllers are checked, with indices 0 to 3, and
                            // each match sets the controller type to 2 + index. nSCSIPresent
                            // tracks the highest matched index plus one. Example: a disk on index
                            // 1 gets type 3 and raises nSCSIPresent to at least 2.
                            for (int nPara = 0; nPara < 4; ++nPara)
                            {
                                if (myXmlDoc.DocumentElement.SelectSingleNode(current + string.Format("ParallelSCSIHBA2_{0}", nPara)) != null)
                                {
                                    strTarget = myXmlDoc.DocumentElement.SelectSingleNode(current + string.Format("ParallelSCSIHBA2_{0}/InstanceID", nPara)).InnerText;

                                    if (strInstanceID.Substring(0, 83) == strTarget.Substring(0, 83))
                                    {
                                        if(rzmInfoData.nSCSIPresent <= nPara)
                                        {
                                            rzmInfoData.nSCSIPresent = nPara + 1;
                                        }
                                        rzmInfo.nControllerType = 2 + nPara;

                                        string tmp = strInstanceID.Substring(86, 2);
                                        if (tmp.EndsWith("\\"))
                                        {
                                            tmp = tmp.Substring(0, 1);
                                        }

                                        rzmInfo.nUnitNum = Int32.Parse(tmp);
                                        lstDisks.Add(rzmInfo);
                                    }
                                }
                            }
                        }
                    } //virtualDisk

                    rzmInfoData.lstVirtualDisk = lstDisks;
                }

                // Convert.ToInt32 returns 0 for a null string, so a dump without totalSnapshots
                // produces an empty snapshot list instead of an exception.
                int nTotalSnapshots = Convert.ToInt32(rzmInfoData.strSnapshotCount);
                List<RezoomVmSnapshotInfo> lstVss = new List<RezoomVmSnapshotInfo>();
                for (int i = 0; i < nTotalSnapshots; ++i)
                {
                    RezoomVmSnapshotInfo item = new RezoomVmSnapshotInfo();
                    item.isSaved = false;

                    // Only when ElementName exists are the snapshot name and creation time read.
                    // The GUID, parent and paths below are filled either way.
                    if (myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/ElementName", i)) != null)
                    {
                        item.strSSname = myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/ElementName", i)).InnerText;

                        string strTime = "";
                        if (myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/CreationTime", i)) != null)
                        {
                            strTime = myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/CreationTime", i)).InnerText;
                            // The first 14 characters, in the form yyyyMMddHHmmss, are rearranged
                            // into yyyy-MM-ddTHH:mm:ssZ. Text shorter than 14 characters throws.
                            strTime = string.Format("{0}-{1}-{2}T{3}:{4}:{5}Z", strTime.Substring(0, 4), strTime.Substring(4,2), strTime.Substring(6,2), strTime.Substring(8,2), strTime.Substring(10,2), strTime.Substring(12,2));
                            DateTime dtTime = System.DateTime.Parse(strTime);
                            // Parsing a value that ends in Z yields local time, and ToString
                            // formats it with the current culture, so the stored text depends on
                            // the machine that runs the parse.
                            item.strSSCreateDate = dtTime.ToLocalTime().ToString();
                        }
                    }

                    // The snapshot GUID is ConfigurationID when present. Otherwise it is the
                    // InstanceID with its first 10 characters removed.
                    if (myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/ConfigurationID", i)) != null)
                    { 
                        item.strSSGUID = myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/ConfigurationID", i)).InnerText;
                    }
                    else
                    {
                        item.strSSGUID = myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/InstanceID", i)).InnerText;
                        item.strSSGUID = item.strSSGUID.Substring(10);
                    }

                    if (myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/Parent", i)) != null)
                    {
                        string tmp = myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/Parent", i)).InnerText;
                        // The parent GUID is the 36 characters before the last character of the
                        // Parent text. It is left unset when there is no Parent element, and that
                        // unset value is what ends the chain walk in GetListRezoomSnapshotFiles.
                        item.strSSParentGUID = tmp.Substring(tmp.Length - 37, 36);
                    }

                    // Saved-state names use the same relative layout as the VM's names, built from
                    // the snapshot GUID.
                    item.strSSSavedBin = item.strSSGUID + "\\" + item.strSSGUID + ".bin";
                    item.strSSSavedVsv = item.strSSGUID + "\\" + item.strSSGUID + ".vsv";
                    item.strSSSavedVMRS = item.strSSGUID + ".VMRS";
                    item.isSaved = true;

                    // The snapshot config path is ConfigurationDataRoot + "\" + ConfigurationFile
                    // when both exist. Otherwise it is the VM-level SnapshotDataRoot +
                    // "\Snapshots\<snapshot GUID>.xml".
                    if (myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/ConfigurationDataRoot", i)) != null &&
                        myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/ConfigurationFile", i)) != null)
                    {
                        item.strSSConfigFile = myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/ConfigurationDataRoot", i)).InnerText + "\\" + myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/ConfigurationFile", i)).InnerText;
                    }
                    else if (myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/VirtualSystemSettingData/SnapshotDataRoot") != null)
                    {
                        item.strSSConfigFile = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/VirtualSystemSettingData/SnapshotDataRoot").InnerText + "\\Snapshots\\" + item.strSSGUID + ".xml";
                    }

                    // A snapshot is added to lstVss only inside this block. Snapshots without a
                    // VirtualDiskNum element are dropped, so the list can be shorter than
                    // totalSnapshots.
                    if (myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/VirtualDiskNum", i)) != null)
                    {
                        string TempStr = myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/VirtualDiskNum", i)).InnerText;
                        if (TempStr.Length > 0)
                        {
                            // Empty text leaves nVirtualDiskNum at the count from the previous
                            // read, which is either the current point's or the previous
                            // snapshot's.
                            nVirtualDiskNum = System.Convert.ToInt32(TempStr);
                        }

                        List<RezoomDiskInfo> lstDisks = new List<RezoomDiskInfo>();
                        for (int hd = 0; hd < nVirtualDiskNum; ++hd)
                        {
                            Logger.WriteLogLine(string.Format("Reading Disk information {0}", hd));
                            if (myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/virtualDisk{1}", i, hd)) != null)
                            {
                                RezoomDiskInfo rzmInfo;
                                rzmInfo.strFileName = myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/virtualDisk{1}/path", i, hd)).InnerText;
                                Logger.WriteLogLine(string.Format("Disk found {0}", rzmInfo.strFileName));
                                rzmInfo.nUnitNum = 0;
                                rzmInfo.nControllerType = 0;
                                rzmInfo.isTarget = false;
                                rzmInfo.isConfigFile = false;

                                string strTarget = "";
                                string v1 = string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/virtualDisk{1}/InstanceID", i, hd);
                                // Snapshot disks are read with the InstanceID spelling only. A
                                // missing element throws and ends the parse with 500.
                                string instanceId = myXmlDoc.DocumentElement.SelectSingleNode(v1).InnerText;

                                int nControler = System.Int32.Parse(instanceId.Substring(84, 1));
                                string v2 = string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/IDE_CONTROLER_{1}", i, nControler);
                                if (myXmlDoc.DocumentElement.SelectSingleNode(v2) != null)
                                {
                                    item.isIDEPresent = true;
                                    strTarget = myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/IDE_CONTROLER_{1}/InstanceID", i, nControler)).InnerText;

                                    if (instanceId.Substring(0, 83) == strTarget.Substring(0, 83))
                                    {
                                        rzmInfo.nControllerType = nControler;
                                        // TrimEnd gives the same result as the earlier substring
                                        // step: "3\" becomes 3.
                                        rzmInfo.nUnitNum = Int32.Parse(instanceId.Substring(86, 2).TrimEnd('\\'));

                                        lstDisks.Add(rzmInfo);

                                        Logger.WriteLogLine(string.Format("SS {0} - ADDING DISK(PARAMS {1} - {2} - {3})", i, rzmInfo.nControllerType, rzmInfo.nUnitNum, rzmInfo.isTarget));

                                        // continue moves to the next disk so that an IDE-matched
                                        // disk is not added again through the SCSI scan.
                                        continue;
                                    }
                                }

                                // The SCSI scan mirrors the current-point scan, but it updates the
                                // snapshot's own nSCSIPresent.
                                for (int nPara = 0; nPara < 4; ++nPara)
                                {
                                    if (myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/ParallelSCSIHBA2_{1}", i, nPara)) != null)
                                    {
                                        strTarget = myXmlDoc.DocumentElement.SelectSingleNode(string.Format("/Msvm_ComputerSystem/virtualSnapshot{0}/ParallelSCSIHBA2_{1}/InstanceID", i, nPara)).InnerText;

                                        if (instanceId.Substring(0, 83) == strTarget.Substring(0, 83))
                                        {
                                            if(item.nSCSIPresent <= nPara)
                                            {
                                                item.nSCSIPresent = nPara + 1;
                                            }
                                            rzmInfo.nControllerType = 2 + nPara;
                                            rzmInfo.nUnitNum = Int32.Parse(instanceId.Substring(86, 2).TrimEnd('\\'));
                                            lstDisks.Add(rzmInfo);
                                            Logger.WriteLogLine(string.Format("SS {0} - ADDING DISK(PARAMS {1} - {2} - {3})", i, rzmInfo.nControllerType, rzmInfo.nUnitNum, rzmInfo.isTarget));
                                        }
                                    }
                                }
                            }
                        }
                        item.lstVirtualDisk = lstDisks;

                        lstVss.Add(item);
                    }
                }

                // Assigned after the loop, so on an exception the snapshot list keeps its default
                // and the 500 return signals that it is incomplete.
                rzmInfoData.lstVirtualSnapshots = lstVss;
            }
            catch (System.Exception ex_t)
            {
                Logger.WriteLogLine(string.Format("EXCEPTION ERROR: {0}", ex_t.ToString()));
                // 500 is the single failure code. Callers turn any nonzero value into their own
                // codes: 602 in the list builders and 600 in IsVmRezoomable.
                retval = 500;
            }

            Logger.WriteLogLine("End RezoomOperations::GetRezoomVMInfo");
            return retval;
        }


        /// <summary>
        /// Scans the dump folder and collects the Name value of each XML file that looks like a VM
        /// GUID. lstVirtualMachines is replaced by a new list rather than appended to. retval never
        /// changes, so 0 is returned whenever the method returns; a failure of Directory.GetFiles
        /// propagates as an exception.
        /// </summary>
        public int GetVirtualMachineList(string strXmlFiledumpPath, ref List<string> lstVirtualMachines)
        {
            Logger.WriteLogLine("**");
            Logger.WriteLogLine("Start RezoomOperations::GetVirtualMachineList");
            int retval = 0;
            List<string> lstVms = new List<string>();

            //parse the directory
            Logger.WriteLogLine(string.Format("Parsing XML dir: {0}", strXmlFiledumpPath));
            string[] files = Directory.GetFiles(strXmlFiledumpPath);
            foreach(string file in files)
            {
                XmlDocument myXmlDoc = new XmlDocument();

                // The extension test is case-sensitive, so files ending in ".XML" are not read.
                if (file.Substring(file.Length - 4, 4) == ".xml")
                {
                    Logger.WriteLogLine(string.Format("Loading XML file: {0}", file));
                    try
                    {
                        // Files that fail to load or lack /Msvm_ComputerSystem/Name are logged and
                        // skipped; they do not stop the scan.
                        myXmlDoc.Load(file);
                        string name = myXmlDoc.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Name").InnerText;
                        int numDashes = name.Split('-').Length - 1;

                        // A GUID-shaped name has 36 characters and exactly four dashes, as in the
                        // 8-4-4-4-12 layout. Other names, such as host dumps in the same folder,
                        // are ignored.
                        if (36 == name.Length && 4 == numDashes)
                        {
                            lstVms.Add(name);
                            Logger.WriteLogLine(string.Format("Found VM-ID: {0}", name));
                        }
                    }
                    catch (System.Exception)
                    {
                        Logger.WriteLogLine(string.Format("ERROR parsing XML file: {0}", file));
                    }
                }
            }

            lstVirtualMachines = lstVms;

            Logger.WriteLogLine("End- RezoomOperations::GetVirtualMachineList");
            return retval;
        }

        /// <summary>
        /// Checks that every disk in lstDisks exists once its first two characters, the drive such
        /// as "D:", are swapped for the mapped root. Errors are appended to lstRezoomErrors, and
        /// the result is true only if every disk passes.
        /// </summary>
        bool IsVmRezoomableDisk(List<RezoomDiskInfo> lstDisks, Dictionary<string, string> driveMaps, ref List<RezoomImageError> lstRezoomErrors)
        {
            bool isRezoomable = true;
            foreach (RezoomDiskInfo rzmInfo in lstDisks)
            {
                string strFileMap;

                try
                {
                    // The dictionary indexer throws on an unknown drive key, and that exception
                    // serves as the "no mapping" test here.
                    strFileMap = driveMaps[rzmInfo.strFileName.Substring(0, 2)];
                }
                catch (System.Exception)
                {
                    RezoomImageError rzmErr;
                    rzmErr.errorCode = 610;
                    rzmErr.errorStr = rzmInfo.strFileName.Substring(0, 2);
                    lstRezoomErrors.Add(rzmErr);
                    // A missing mapping adds code 610 and returns at once, so the remaining disks
                    // in the list are not checked.
                    return false;
                }

                // Every occurrence of the two-character drive is replaced. Example:
                // "D:\VMs\a.vhdx" with D: mapped to "E:\mnt\D" becomes "E:\mnt\D\VMs\a.vhdx".
                string strTmp = rzmInfo.strFileName.Replace(rzmInfo.strFileName.Substring(0, 2), driveMaps[rzmInfo.strFileName.Substring(0, 2)]);

                // A missing file adds code 601 but does not stop the loop, so one call reports
                // every missing disk.
                if (System.IO.File.Exists(strTmp) == false)
                {
                    RezoomImageError rzmErr;
                    rzmErr.errorCode = 601;
                    rzmErr.errorStr = strTmp;
                    lstRezoomErrors.Add(rzmErr);
                    isRezoomable = false;
                }
            }
            return isRezoomable;
        }

        /// <summary>
        /// Appends newItem unless it should be skipped; isNewItem actually means "skip". It starts
        /// as true for names ending in .iso, ignoring case, and is also set on an exact,
        /// case-sensitive name match. With duplicates the first entry wins, so an isTarget flag on
        /// a later copy is lost.
        /// </summary>
        void ListAddItem(ref List<RezoomDiskInfo> lstFiles, RezoomDiskInfo newItem)
        {
            //Check that the item is not already there; we are using ISO images for rezooming, ignore them
            bool isNewItem = newItem.strFileName.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);
            foreach (RezoomDiskInfo rzmInfo in lstFiles)
            {
                if (rzmInfo.strFileName == newItem.strFileName)
                {
                    isNewItem = true;
                }
            }
            if (isNewItem == false)
            {
                lstFiles.Add(newItem);
            }
        }


        /// <summary>
        /// Builds the file list for one restore point by walking the snapshot parent chain from
        /// strTargetSsGUID, or from the current point, back to the root. Returns 602 if the dump
        /// cannot be parsed and 620 on an exception.
        /// </summary>
        int GetListRezoomSnapshotFiles(string strXmlFiledumpPath, string strTargetVmGUID, string strTargetSsGUID, ref List<RezoomDiskInfo> lstRzmFiles)
        {
            Logger.WriteLogLine("**");
            Logger.WriteLogLine("Start RezoomOperations::GetListRezoomSnapshotFiles");

            int retval = 0;

            Logger.WriteLogLine("calling RezoomOperations::GetRezoomVMInfo");
            RezoomVmInfo rzmInfo;
            if(GetRezoomVMInfo(strXmlFiledumpPath, strTargetVmGUID, out rzmInfo) != 0)
            {
                Logger.WriteLogLine("RezoomOperations::GetRezoomVMInfo returned ERROR");
                retval = 602;
                return retval;
            }

            try
            {
                // With an empty target, the current disks are added without the target flag before
                // the chain walk runs.
                if (strTargetSsGUID == "")
                {
                    foreach (RezoomDiskInfo rzmInfoDisk in rzmInfo.lstVirtualDisk)
                    {
                        Logger.WriteLogLine("Add  lstRzmFiles rzmInfo.lstVirtualDisk");
                        ListAddItem(ref lstRzmFiles, rzmInfoDisk);
                    }
                }

                Logger.WriteLogLine("Looking for target snapshot GUID: " + strTargetSsGUID);

                //If the target snapshot GUID is given we need to search vith veritcal/parameter depth
                bool isComplete = false;
                string searchParent = strTargetSsGUID;
                int loop = 0;
                // The walk is bounded by the number of parsed snapshots, so it always ends even if
                // the chain never reaches a root.
                int ssTotal = rzmInfo.lstVirtualSnapshots.Count;

                // Stays true only until the first snapshot is matched, so only the requested
                // snapshot's own disks are marked as the target.
                bool isIndexZero = true;

                //Handle the special case for current point
                if (string.Equals(strTargetSsGUID, "Current Point", StringComparison.OrdinalIgnoreCase) == true)
                {
                    Logger.WriteLogLine("Looking for current point info");
                    // Without a parent there are no checkpoints. Only the current disks are
                    // returned, all marked as target, with CDROM entries skipped.
                    if (rzmInfo.strParentGUID.Length == 0)
                    {
                        Logger.WriteLogLine("There are no checkpoints on this machine, gathering current files");
                        foreach (RezoomDiskInfo rzmInfoDisk in rzmInfo.lstVirtualDisk)
                        {
                            if (rzmInfoDisk.strFileName.Contains("CDROM&VEN"))
                            {
                                Logger.WriteLogLine("Skipping CDROM drive: " + rzmInfoDisk.strFileName);
                            }
                            else
                            {
                                Logger.WriteLogLine("Add  lstRzmFiles rzmInfo.lstVirtualSnapshots.lstVirtualDisk: " + rzmInfoDisk.strFileName);
                                // The struct is copied, so setting isTarget changes only the copy
                                // passed to ListAddItem and not the entry in rzmInfo.
                                RezoomDiskInfo rzmi = rzmInfoDisk;
                                rzmi.isTarget = true;
                                ListAddItem(ref lstRzmFiles, rzmi);
                            }
                        }

                       return retval;
                    }

                    Logger.WriteLogLine("Parent info found examine disks");
                    foreach (RezoomDiskInfo rzmInfoDisk in rzmInfo.lstVirtualDisk)
                    {
                        if (rzmInfoDisk.strFileName.Contains("CDROM&VEN"))
                        {
                            Logger.WriteLogLine("Skipping CDROM drive: " + rzmInfoDisk.strFileName);
                        }
                        else
                        {
                            Logger.WriteLogLine("Add  current point lstRzmFiles rzmInfo.lstVirtualSnapshots.lstVirtualDisk: " + rzmInfoDisk.strFileName);
                            RezoomDiskInfo rzmi = rzmInfoDisk;
                            rzmi.isTarget = true;
                            ListAddItem(ref lstRzmFiles, rzmi);
                        }
                    }
                    // The current disks are the target, so the snapshots reached from here on are
                    // added without the flag.
                    isIndexZero = false;
                    // Takes the 36 characters before the last character, the same extraction as
                    // for snapshot Parent values.
                    searchParent = rzmInfo.strParentGUID.Substring(rzmInfo.strParentGUID.Length - 37, 36);
                }

                // Each pass finds the snapshot whose GUID matches searchParent, adds its non-CDROM
                // disks and moves to its parent. Example: with three snapshots A, B and C and a
                // target of C, the first pass adds C as target, the second adds B and the third
                // adds A. A has no parent, which ends the walk.
                while (isComplete == false)
                {
                    Logger.WriteLogLine("The next target in the chain is : " + searchParent);

                    // Reached when no snapshot with a null parent was found within ssTotal passes,
                    // for instance when searchParent matches no snapshot at all.
                    if(loop == ssTotal)
                    {
                        Logger.WriteLogLine("No more relevant snapshot files were found");
                        break;
                    }

                    foreach (RezoomVmSnapshotInfo rzmInfoSs in rzmInfo.lstVirtualSnapshots)
                    {
                        if (string.Equals(rzmInfoSs.strSSGUID, searchParent, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            foreach (RezoomDiskInfo rzmInfoDisk in rzmInfoSs.lstVirtualDisk)
                            {
                                if (rzmInfoDisk.strFileName.Contains("CDROM&VEN"))
                                {
                                    Logger.WriteLogLine("Skipping CDROM drive: " + rzmInfoDisk.strFileName);
                                }
                                else
                                {
                                    Logger.WriteLogLine("Add  lstRzmFiles rzmInfo.lstVirtualSnapshots.lstVirtualDisk: " + rzmInfoDisk.strFileName);
                                    if(isIndexZero == true)
                                    {
                                        RezoomDiskInfo rzmi = rzmInfoDisk;
                                        rzmi.isTarget = true;
                                        ListAddItem(ref lstRzmFiles, rzmi);
                                    }
                                    else
                                    {
                                        ListAddItem(ref lstRzmFiles, rzmInfoDisk);
                                    }
                                }
                            }
                            // A missing parent marks the root, so the chain is complete. This
                            // break leaves the foreach, and isComplete then ends the while.
                            if (rzmInfoSs.strSSParentGUID == null)
                            {
                                Logger.WriteLogLine("All the relevant snapshot files were found");
                                isComplete = true;
                                break;
                            }
                            else
                            {
                                Logger.WriteLogLine("Looking at parent item: " + rzmInfoSs.strSSParentGUID);
                                searchParent = rzmInfoSs.strSSParentGUID; //move through the tree if i know snapGUID
                                isIndexZero = false;
                            }
                            // Leaves the foreach after a match, so the next pass searches the
                            // whole list again for the new searchParent.
                            break;
                        }
                    }

                    ++loop;
                }
            }
            catch (System.Exception ex_t)
            {
                Logger.WriteLogLine(string.Format("EXCEPTION ERROR: {0}", ex_t.ToString()));
                // 620 means the walk threw, for example when a disk list it iterates was never
                // assigned.
                return 620;
            }

            Logger.WriteLogLine("End- RezoomOperations::GetListRezoomFiles");
            return retval;
        }

        /// <summary>
        /// Returns the files needed for the rezoom. A 36-character snapshot GUID or "Current Point"
        /// goes to the chain walk in GetListRezoomSnapshotFiles. Any other value collects
        /// everything: the VM config file, its saved-state files, the current disks, and every
        /// snapshot's config, saved-state files and disks. Entries are appended to lstRzmFiles
        /// without clearing it first.
        /// </summary>
        public int GetListRezoomFiles(string strXmlFiledumpPath, string strTargetVmGUID, string strTargetSsGUID, ref List<RezoomDiskInfo> lstRzmFiles)
        {
            Logger.WriteLogLine("**");
            Logger.WriteLogLine("Start RezoomOperations::");
            Logger.WriteLogLine(string.Format("Snapshot Target set to : {0}", strTargetSsGUID));

            int retval = 0;

            //Option 2: We know v and p conbination
            //if strTargetSsGUID = 36 then we are looing at a snapshot and must take a vertical search rather than the agent specified parameters
            if (strTargetSsGUID.Length == 36 || string.Equals(strTargetSsGUID, "Current Point", StringComparison.OrdinalIgnoreCase) == true)
            {
                return GetListRezoomSnapshotFiles(strXmlFiledumpPath, strTargetVmGUID, strTargetSsGUID, ref lstRzmFiles);
            }

            //OPTION 1: We are using a fixed Target(V) and Parameter (P) for replication
            Logger.WriteLogLine("calling RezoomOperations::GetRezoomVMInfo");
            RezoomVmInfo rzmInfo;
            if (GetRezoomVMInfo(strXmlFiledumpPath, strTargetVmGUID, out rzmInfo) != 0)
            {
                Logger.WriteLogLine("RezoomOperations::GetRezoomVMInfo returned ERROR");
                retval = 602;
                return retval;
            }

            try
            {

                // Non-disk entries carry negative controller and unit codes that tell the file
                // kinds apart: -1 config, -2 bin, -3 vsv and -4 VMRS for the VM, and -5 to -8 for
                // the same files of each snapshot.
                RezoomDiskInfo rzmInfoConfig;
                Logger.WriteLogLine("Add  lstRzmFiles rzmInfo.strVmConfigFile: " + rzmInfo.strVmConfigFile);
                rzmInfoConfig.nControllerType = -1;
                rzmInfoConfig.nUnitNum = -1;
                rzmInfoConfig.strFileName = rzmInfo.strVmConfigFile;
                rzmInfoConfig.isTarget = false;

                rzmInfoConfig.isConfigFile = true;
                lstRzmFiles.Add(rzmInfoConfig);

                string strPath = "";
                if (rzmInfo.strVmConfigFile.Length > 0)
                {
                    //change the path section
                    strPath = rzmInfo.strVmConfigFile;
                    // The directory is kept up to and including the last backslash. Example:
                    // "C:\VMs\Virtual Machines\x.xml" becomes "C:\VMs\Virtual Machines\", and the
                    // relative GUID\GUID.bin name is appended to it.
                    strPath = strPath.Substring(0, strPath.LastIndexOf('\\') + 1);

                    // GetRezoomVMInfo sets isSaved before anything can fail after loading, so
                    // whenever it returned 0 this block runs.
                    if (rzmInfo.isSaved == true)
                    {
                        rzmInfoConfig.nControllerType = -2;
                        rzmInfoConfig.nUnitNum = -2;
                        rzmInfoConfig.strFileName = strPath + rzmInfo.strSavedBin;
                        rzmInfoConfig.isTarget = false;
                        rzmInfoConfig.isConfigFile = true;
                        // RezoomDiskInfo is a struct, so each Add stores a copy and rzmInfoConfig
                        // can be reused for the next entry.
                        lstRzmFiles.Add(rzmInfoConfig);

                        rzmInfoConfig.nControllerType = -3;
                        rzmInfoConfig.nUnitNum = -3;
                        rzmInfoConfig.strFileName = strPath + rzmInfo.strSavedVsv;
                        rzmInfoConfig.isTarget = false;
                        rzmInfoConfig.isConfigFile = true;
                        lstRzmFiles.Add(rzmInfoConfig);
                    }

                    rzmInfoConfig.nControllerType = -4;
                    rzmInfoConfig.nUnitNum = -4;
                    rzmInfoConfig.strFileName = strPath + rzmInfo.strSavedVMRS;
                    rzmInfoConfig.isTarget = false;
                    rzmInfoConfig.isConfigFile = true;
                    lstRzmFiles.Add(rzmInfoConfig);
                }

                // Unlike the chain walk, this path adds disks directly without ListAddItem, so
                // duplicates and .iso files are kept and only CDROM entries are skipped.
                foreach (RezoomDiskInfo rzmInfoDisk in rzmInfo.lstVirtualDisk)
                {
                    if (rzmInfoDisk.strFileName.Contains("CDROM&VEN"))
                    {
                        Logger.WriteLogLine("Skipping CDROM drive: " + rzmInfoDisk);
                    }
                    else
                    {
                        Logger.WriteLogLine("Add  lstRzmFiles rzmInfo.lstVirtualDisk: " + rzmInfoDisk);
                        lstRzmFiles.Add(rzmInfoDisk);
                    }
                }

                foreach (RezoomVmSnapshotInfo rzmInfoVms in rzmInfo.lstVirtualSnapshots)
                {
                    Logger.WriteLogLine("Add  lstRzmFiles rzmInfo.lstVirtualSnapshots: " + rzmInfoVms.strSSConfigFile);
                    // isTarget is not reset here; it keeps the false value written by the earlier
                    // entries.
                    rzmInfoConfig.nControllerType = -5;
                    rzmInfoConfig.nUnitNum = -5;
                    rzmInfoConfig.strFileName = rzmInfoVms.strSSConfigFile;
                    rzmInfoConfig.isConfigFile = true;
                    lstRzmFiles.Add(rzmInfoConfig);

                    // strPath is overwritten with each snapshot's config directory, so this test
                    // sees the value left by the previous snapshot, or by the VM config path for
                    // the first one.
                    if (strPath.Length > 0)
                    {
                        //change the path section
                        strPath = rzmInfoVms.strSSConfigFile;
                        strPath = strPath.Substring(0, strPath.LastIndexOf('\\') + 1);

                        rzmInfoConfig.nControllerType = -6;
                        rzmInfoConfig.nUnitNum = -6;
                        rzmInfoConfig.strFileName = strPath + rzmInfoVms.strSSSavedBin;
                        rzmInfoConfig.isTarget = false;
                        rzmInfoConfig.isConfigFile = true;
                        lstRzmFiles.Add(rzmInfoConfig);

                        rzmInfoConfig.nControllerType = -7;
                        rzmInfoConfig.nUnitNum = -7;
                        rzmInfoConfig.strFileName = strPath + rzmInfoVms.strSSSavedVsv;
                        rzmInfoConfig.isTarget = false;
                        rzmInfoConfig.isConfigFile = true;
                        lstRzmFiles.Add(rzmInfoConfig);

                        rzmInfoConfig.nControllerType = -8;
                        rzmInfoConfig.nUnitNum = -8;
                        rzmInfoConfig.strFileName = strPath + rzmInfoVms.strSSSavedVMRS;
                        rzmInfoConfig.isTarget = false;
                        rzmInfoConfig.isConfigFile = true;
                        lstRzmFiles.Add(rzmInfoConfig);
                    }

                    foreach (RezoomDiskInfo rzmInfoVmsDisk in rzmInfoVms.lstVirtualDisk)
                    {
                        if (rzmInfoVmsDisk.strFileName.Contains("CDROM&VEN"))
                        {
                            Logger.WriteLogLine("Skipping CDROM drive: " + rzmInfoVmsDisk);
                        }
                        else
                        {
                            Logger.WriteLogLine("Add  lstRzmFiles rzmInfo.lstVirtualSnapshots.lstVirtualDisk: " + rzmInfoVmsDisk);
                            lstRzmFiles.Add(rzmInfoVmsDisk);
                        }
                    }
                }
            }
            catch (System.Exception ex_t)
            {
                Logger.WriteLogLine(string.Format("EXCEPTION ERROR: {0}", ex_t.ToString()));
                return 620;
            }

            Logger.WriteLogLine(string.Format("found {0} files for rezooming", lstRzmFiles.Count));
            Logger.WriteLogLine("End- RezoomOperations::GetListRezoomFiles");
            return retval;
        }




        //Better to call these in a separate method so we have all the errors we need from once exec
        public bool IsVmRezoomable(string strXmlFiledumpPath, string strTargetVmGUID, Dictionary<string, string> driveMaps, ref List<RezoomImageError> lstRezoomErrors)
        {
            // Checks that the VM config, every current disk, and each snapshot's config and disks
            // can be reached through driveMaps, collecting every error in lstRezoomErrors. Missing
            // files are all reported in one call, but a missing drive mapping ends the check at
            // once.
            bool isRezoomable = true;
            RezoomVmInfo rzmInfo;
            if (GetRezoomVMInfo(strXmlFiledumpPath, strTargetVmGUID, out rzmInfo) != 0)
            {
                RezoomImageError rzmErr;
                // Code 600 carries the dump folder when the parse fails.
                rzmErr.errorCode = 600;
                rzmErr.errorStr = strXmlFiledumpPath;
                lstRezoomErrors.Add(rzmErr);
                isRezoomable = false;
                return isRezoomable;
            }

            //Test the config file exists
            string strTmp = rzmInfo.strVmConfigFile;
            string strFileMap;

            try
            {
                // The drive key is the first two characters of the config path; an unknown drive
                // throws, which is turned into code 610 with an immediate return.
                strFileMap = driveMaps[strTmp.Substring(0, 2)];
            }
            catch (System.Exception)
            {
                RezoomImageError rzmErr;
                rzmErr.errorCode = 610;
                rzmErr.errorStr = strTmp.Substring(0, 2);
                lstRezoomErrors.Add(rzmErr);
                isRezoomable = false;
                return isRezoomable;
            }

            // The drive is swapped for its mapped root as in IsVmRezoomableDisk, then the file's
            // existence is checked with code 601 on failure.
            strTmp = strTmp.Replace(strTmp.Substring(0, 2), driveMaps[strTmp.Substring(0, 2)]);

            if (System.IO.File.Exists(strTmp) == false)
            {
                RezoomImageError rzmErr;
                rzmErr.errorCode = 601;
                rzmErr.errorStr = strTmp;
                lstRezoomErrors.Add(rzmErr);
                isRezoomable = false;
            }

            // The disk check runs even when the config file is missing, so both kinds of error can
            // be reported together.
            if (IsVmRezoomableDisk(rzmInfo.lstVirtualDisk, driveMaps, ref lstRezoomErrors) == false)
            {
                isRezoomable = false;
            }

            // Each snapshot gets the same config and disk checks. An unmapped drive returns false
            // at once and skips the snapshots after it.
            foreach (RezoomVmSnapshotInfo rzmInfoVms in rzmInfo.lstVirtualSnapshots)
            {
                strTmp = rzmInfoVms.strSSConfigFile;
                try
                {
                    strFileMap = driveMaps[strTmp.Substring(0, 2)];
                }
                catch (System.Exception)
                {
                    RezoomImageError rzmErr;
                    rzmErr.errorCode = 610;
                    rzmErr.errorStr = strTmp.Substring(0, 2);
                    lstRezoomErrors.Add(rzmErr);
                    isRezoomable = false;
                    return isRezoomable;
                }

                strTmp = strTmp.Replace(strTmp.Substring(0, 2), driveMaps[strTmp.Substring(0, 2)]);

                if (System.IO.File.Exists(strTmp) == false)
                {
                    RezoomImageError rzmErr;
                    rzmErr.errorCode = 601;
                    rzmErr.errorStr = strTmp;
                    lstRezoomErrors.Add(rzmErr);
                    isRezoomable = false;
                }

                if (IsVmRezoomableDisk(rzmInfoVms.lstVirtualDisk, driveMaps, ref lstRezoomErrors) == false)
                {
                    isRezoomable = false;
                }
            }

            return isRezoomable;
        }

        /// <summary>
        /// Returns the ServiceControllerStatus value of the named service as a number, or 0 if the
        /// name is invalid or the service cannot be queried. The enum starts at 1 (Stopped), so 0
        /// cannot be mistaken for a real state.
        /// </summary>
        public UInt32 GetServiceStatus(string strServiceName)
        {
            try
            {
                ServiceController ctrlSrv = new ServiceController(strServiceName);
                return (UInt32)ctrlSrv.Status;
            }
            catch(System.ArgumentException)
            {
                return 0;
            }
            catch (System.InvalidOperationException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Starts the service for nOperation 0 and stops it for 1; any other value does nothing.
        /// Returns 1 when the service cannot be controlled and 0 otherwise.
        /// </summary>
        public UInt32 SetServiceStatus(string strServiceName, int nOperation)
        {
            ServiceController ctrlSrv;

            try
            {
                ctrlSrv = new ServiceController(strServiceName);

                switch (nOperation)
                {
                    case 0: //START
                        // ServiceController.Start returns without waiting for the service to reach
                        // Running, so callers that need it running must wait, as MountImageISCSI
                        // does.
                        ctrlSrv.Start();
                        break;
                    case 1: //STOP
                        ctrlSrv.Stop();
                        break;
                }
            }
            catch (System.ArgumentException)
            {
                return 1;
            }
            catch (System.InvalidOperationException)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Deletes the named target subkey and its subtree from the iSCSI service registry key.
        /// Returns 0 on success and 1 on any failure.
        /// </summary>
        public int RemoveISCSITarget(string strTargetName)
        {
            Logger.WriteLogLine("start RemoveISCSITarget");
            int retval = 0;

            // Opened writable, because deleting a subtree needs write access. OpenSubKey returns
            // null if the key does not exist.
            RegistryKey iScsiKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\NJISCSIService\\ISCSI", true);
            try
            {
                // With throwOnMissing false, a target that is not registered is not an error and
                // still returns 0.
                iScsiKey.DeleteSubKeyTree(strTargetName, false);
            }
            catch(System.Exception)
            {
                Logger.WriteLogLine("Error removing key: " + strTargetName);
                // This also covers a missing parent key: calling the method on null throws, and
                // that exception is caught here.
                retval = 1;
            }

            if (iScsiKey != null)
            {
                iScsiKey.Close();
            }

            Logger.WriteLogLine("finish RemoveISCSITarget");
            return retval;
        }

        public int MountImageISCSI(string strImagePath, string strPassword, string strNetworkUser, string strNetworkPassword, string strTargetId, out string strDriveNum)
        {
            Logger.WriteLogLine("start MountImageISCSI");
            strDriveNum = "";
            // Step 1 requires the target service to be in the Running state. Stopped, pending and
            // nonexistent states all return -1 before anything is written.
            int retval = 0;

            //1. Check to see if NJISCSIService exists and verify if it is on
            if ((UInt32)ServiceControllerStatus.Running != GetServiceStatus("NJISCSIService"))
            {
                Logger.WriteLogLine("NJISCSIService does not exist or is not running");
                return -1;
            }

            //2. Regester the image as a new target
            RegistryKey iScsiKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\NJISCSIService\\ISCSI", true);
            RegistryKey subKey;
            // If the service registry key is missing, registration is skipped silently and the
            // method still goes on to connect.
            if (iScsiKey != null)
            {
                // The subkey name is fixed, so each mount opens the same Target50 entry and
                // overwrites its values. TargetEnabled is written as 0 first and set to 1 only
                // after the image and credential values are in place.
                subKey = iScsiKey.CreateSubKey("Target50");
                subKey.SetValue("ImageNum", 1);
                subKey.SetValue("TargetEnabled", 0);
                subKey.SetValue("ImagePath0", strImagePath);
                subKey.SetValue("ImageAuth0", strPassword);
                subKey.SetValue("NetworkUser0", strNetworkUser);
                subKey.SetValue("NetworkAuth0", strNetworkPassword);
                subKey.SetValue("NetworkUserAix0", strNetworkUser);
                subKey.SetValue("NetworkAuthAix0", strNetworkPassword);
                subKey.SetValue("TargetId", strTargetId);
                subKey.SetValue("AixPath0", "c:\\windows\\temp");
                subKey.SetValue("SourceDisks0", "0");
                subKey.SetValue("SourceDisksType0", "1");
                subKey.SetValue("TargetEnabled", 1);
                subKey.Close();
                iScsiKey.Close();
            }

            Logger.WriteLogLine("Finished regestering target");


            //3. Check to see if MSiSCSI exists and is running
            if ((UInt32)ServiceControllerStatus.Running != GetServiceStatus("MSiSCSI"))
            {
                Logger.WriteLogLine("MSiSCSI is not running, attempting to start the service");
                // Start does not wait for the service, so a fixed five-second pause gives the
                // initiator time to come up before the portal queries.
                SetServiceStatus("MSiSCSI", 0); //START
                System.Threading.Thread.Sleep(5000);
            }

            //4. Locate the port mapper for 127.0.0.1
            ISCSI.CS_PORTAL_ITEM cs_portal_item = new ISCSI.CS_PORTAL_ITEM();
            bool isTargetPortalfound = false;
            List<ISCSI.CS_PORTAL_ITEM> pPortals = new List<ISCSI.CS_PORTAL_ITEM>();
            Logger.WriteLogLine("aquiring list of portals");
            ISCSI.iScsiOperator.IscsiGetPortalalList("", "", "", "", out pPortals);
            foreach(ISCSI.CS_PORTAL_ITEM portal in pPortals)
            {
                if(portal.strTargetPortalAddress.Contains("127.0.0.1"))
                {
                    cs_portal_item = portal;
                    isTargetPortalfound = true;
                    Logger.WriteLogLine("found portal 127.0.0.1");
                    break;
                }
            }

            if (isTargetPortalfound == false)
            {
                Logger.WriteLogLine("portal 127.0.0.1 cannot be found, regestering portal");
                // If no local portal exists, one is added on port 3260, the standard iSCSI port,
                // and the list is read again to obtain its item.
                ISCSI.iScsiOperator.IscsiAddTargetPortal("", "", "", "", "", "127.0.0.1", 3260, true);
                ISCSI.iScsiOperator.IscsiGetPortalalList("", "", "", "", out pPortals);
                foreach (ISCSI.CS_PORTAL_ITEM portal in pPortals)
                {
                    if (portal.strTargetPortalAddress.Contains("127.0.0.1"))
                    {
                        cs_portal_item = portal;
                        isTargetPortalfound = true;
                        Logger.WriteLogLine("found portal 127.0.0.1");
                        break;
                    }
                }
            }
            
            if(isTargetPortalfound == false)
            {
                Logger.WriteLogLine("Error, no portal found for 127.0.0.1");
                return -1;
            }

            //5. Now we can look for the target on that host
            List<ISCSI.CS_TARGET_ITEM> list_t = new List<ISCSI.CS_TARGET_ITEM>();
            ISCSI.iScsiOperator.IscsiGetTargetsOnPortal("", "", "", "", cs_portal_item.strTargetPortalAddress, out list_t);

            //6. Update the target
            ISCSI.CS_TARGET_ITEM pTarget = new ISCSI.CS_TARGET_ITEM();
            // There is no break, so when several node addresses contain strTargetId the last one
            // wins. If none matches, pTarget stays default-constructed.
            foreach (ISCSI.CS_TARGET_ITEM target in list_t)
            {
                if (target.strNodeAddress.Contains(strTargetId))
                {
                    Logger.WriteLogLine("we found your target");
                    pTarget = target;
                }
            }

            //7. Set the Target Online
            List<uint> pDiskIds = new List<uint>(); 
            // The portal port is stored as text and parsed here. Non-numeric text throws, and this
            // method does not catch it.
            ISCSI.iScsiOperator.IscsiConnectToTarget(out pDiskIds, true, "", "", "", "", cs_portal_item.strTargetPortalAddress, pTarget.strNodeAddress, (uint)Int32.Parse(cs_portal_item.strTargetPortalPortNumber));


            //8. Prepare the results
            foreach (uint id in pDiskIds)
            {
                int it = (int)id;
                // Each disk id is appended with a trailing semicolon. Example: ids 3 and 5 build
                // "3;5;", which becomes "3;5" after the trim below.
                strDriveNum = strDriveNum + string.Format("{0};", it);

                Logger.WriteLogLine(string.Format("Bring disk[{0}] online", it));
                // Each connected disk is passed to HypOperations.PhysicalDiskOperation with
                // operation 1 before the next one is handled.
                HypOperations.PhysicalDiskOperation(1, it, "", "", "", "");
            }

            if (strDriveNum.Length > 0)
            {
                // Removes only the final semicolon. When no disks connected, the string stays
                // empty.
                strDriveNum = strDriveNum.Substring(0, strDriveNum.Length - 1);
            }

            Logger.WriteLogLine("ISCSI disk mounted at pysical location(s) " + strDriveNum);
            Logger.WriteLogLine("Finish MountImageISCSI");
            return retval;
        }

        /// <summary>
        /// Compares the live host's name, model and system family with those cached in
        /// strCacheHostFile, ignoring case; all three must match. A positive return from
        /// GetSystemInformation gives false without reading the cache.
        /// </summary>
        public bool IsOriginalHost(string strTargetMachine, string strDomain, string strUsername, string strPassword, string strCacheHostFile)
        {
            new HypOperations();
            string strHostName, strModel, strSysFab, strOsType, strSysFamily, strDomainName, strOsRunningOn, strHypervisorType;
            bool isCluster;
            int numProc;
            List<string> IpV4List, IpV6List;

            int nRetval = HypOperations.GetSystemInformation(strTargetMachine, strDomain, strUsername, strPassword, out strHostName, out strModel, out strSysFab, out strOsType, out strSysFamily, out strDomainName, out strOsRunningOn, out isCluster, out numProc, out strHypervisorType, out IpV4List, out IpV6List);
            // Only values above zero count as failure; zero or negative values go on to the
            // comparison.
            if (nRetval > 0)
            {
                return false;
            }

            XmlDocument theDocument = new XmlDocument();
            string hostName = "";
            string model = "";
            string sysFam = "";
            Logger.WriteLogLine(string.Format("Loading XML for host compliance check: {0}", strCacheHostFile));
            // Load errors are not caught here, so a missing or malformed cache file raises an
            // exception to the caller.
            theDocument.Load(strCacheHostFile);
            // Missing cache elements stay empty strings, and these match only when the live value
            // is also empty.
            if(theDocument.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Msvm_ComputerSystem_host/host_name") != null)
            {
			    hostName = theDocument.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Msvm_ComputerSystem_host/host_name").InnerText;
            }
            if(theDocument.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Msvm_ComputerSystem_host/host_model") != null)
            {
                model = theDocument.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Msvm_ComputerSystem_host/host_model").InnerText;
            }
            if(theDocument.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Msvm_ComputerSystem_host/host_sys_fam") != null)
            {
			    sysFam = theDocument.DocumentElement.SelectSingleNode("/Msvm_ComputerSystem/Msvm_ComputerSystem_host/host_sys_fam").InnerText;
            }

             if (string.Equals(hostName, strHostName, StringComparison.OrdinalIgnoreCase) == true &&
                        string.Equals(model, strModel, StringComparison.OrdinalIgnoreCase) == true &&
                            string.Equals(sysFam, strSysFamily, StringComparison.OrdinalIgnoreCase) == true)
             {
                 Logger.WriteLogLine(string.Format("The image file and host match: {0}", hostName));
                 return true;
             }

            Logger.WriteLogLine(string.Format("ERROR: The image file and host don't match: {0}", hostName));
            return false;
        }

        /// <summary>
        /// Returns true if any guest reported by HypOperations.VmGetGuestMachines has strGuestUUID
        /// equal to strVmGuid, ignoring case. An empty guest list returns false.
        /// </summary>
        public bool DoesVmExistOnHost(string strTargetMachine, string strDomain, string strUsername, string strPassword, string strVmGuid)
        {
            Logger.WriteLogLine("Enter RezoomOperations:DoesVmExistOnHost");
            Logger.WriteLogLine("Searching for target VM: "+ strVmGuid);
            HypOperations hyp = new HypOperations();
            List<VmGuestInfo> vmGuestInfoList = new List<VmGuestInfo>();
            // The list is filled through ref. A query that returns no guests simply leads to
            // false.
            hyp.VmGetGuestMachines(strTargetMachine, strDomain, strUsername, strPassword, ref vmGuestInfoList);

            Logger.WriteLogLine(string.Format("There are {0} items", vmGuestInfoList.Count));
            foreach (VmGuestInfo vmGuestInfo in vmGuestInfoList)
            {
                Logger.WriteLogLine(string.Format("Compare {0} - {1} ", vmGuestInfo.strGuestUUID, strVmGuid));
                if (string.Equals(vmGuestInfo.strGuestUUID, strVmGuid, StringComparison.OrdinalIgnoreCase) == true)
                {
                    return true;
                }
            }
            Logger.WriteLogLine("End RezoomOperations:DoesVmExistOnHost (false)");
            return false;
        }


        /**static method area*/
        public static int GetListRezoomFilesStc(string strXmlFiledumpPath, string strTargetVmGUID, string strTargetSsGUID, ref List<RezoomDiskInfo> lstRzmFiles)
        {
            // Each static wrapper creates a fresh RezoomOperations; since the class keeps no
            // state, this behaves like calling the instance method directly.
            RezoomOperations rezoomOp = new RezoomOperations();
            return rezoomOp.GetListRezoomFiles(strXmlFiledumpPath, strTargetVmGUID, strTargetSsGUID, ref lstRzmFiles);
        }

        public static int DumpAllVirtualMachinesStc(string strTargetMachine, string strDomain, string strUsername, string strPassword, string strDumpPath)
        {
            // This wrapper goes straight to HypOperations.DumpAllVirtualMachines, which writes the
            // dump files the other methods read.
            HypOperations hypOperation = new HypOperations();
            return hypOperation.DumpAllVirtualMachines(strTargetMachine, strDomain, strUsername, strPassword, strDumpPath);
        }

        public static int GetAllVirtualMachinesStc(string strXmlFiledumpPath, ref List<string> lstVirtualMachines)
        {
            // These progress messages go to the console, not through Logger.
            Console.WriteLine("Called GetAllVirtualMachinesStc, instanciating RezoomOperations");
            RezoomOperations rezopObj = new RezoomOperations();

            Console.WriteLine("Calling  GetVirtualMachineList");
            return rezopObj.GetVirtualMachineList(strXmlFiledumpPath, ref lstVirtualMachines);
        }

        public static int GetRezoomVMInfoStc(string strXmlFiledumpPath, string strTargetVmGUID, ref RezoomVmInfo rzmInfoData)
        {
            RezoomOperations rezoomOp = new RezoomOperations();
            // The ref argument is passed on as out, so whatever the caller's rzmInfoData held is
            // replaced by the parsed result.
            return rezoomOp.GetRezoomVMInfo(strXmlFiledumpPath, strTargetVmGUID, out rzmInfoData);
        }

        public static bool DoesVmExistOnHostStc(string strTargetMachine, string strDomain, string strUsername, string strPassword, string strVmGuid)
        {
            RezoomOperations rezoomOp = new RezoomOperations();
            // Forwards to DoesVmExistOnHost on a new instance.
            return rezoomOp.DoesVmExistOnHost(strTargetMachine, strDomain, strUsername, strPassword, strVmGuid);
        }

        public static bool IsOriginalHostStc(string strTargetMachine, string strDomain, string strUsername, string strPassword, string strCacheHostFile)
        {
            RezoomOperations rezoomOp = new RezoomOperations();
            // Forwards to IsOriginalHost on a new instance, so a load failure of the cache file
            // propagates from here too.
            return  rezoomOp.IsOriginalHost(strTargetMachine, strDomain, strUsername, strPassword, strCacheHostFile);
        }

        public static int MountImageISCSIStc(string strImagePath, string strPassword, string strNetworkUser, string strNetworkPassword, string strTargetId, out string strPhyDrives)
        {
            RezoomOperations rezoomOp = new RezoomOperations();
            // Forwards to MountImageISCSI; strPhyDrives receives the semicolon-separated disk
            // numbers.
            return rezoomOp.MountImageISCSI(strImagePath, strPassword, strNetworkUser, strNetworkPassword, strTargetId, out strPhyDrives);
        }

        public static int RemoveISCSITargetStc(string strTargetName)
        {
            RezoomOperations rezoomOp = new RezoomOperations();
            // Forwards to RemoveISCSITarget; 0 means deleted or not present, and 1 means failure.
            return rezoomOp.RemoveISCSITarget(strTargetName);
        }
    }
}
