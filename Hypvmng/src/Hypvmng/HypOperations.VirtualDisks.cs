/*
 * Performs Hyper-V virtual hard disk operations over WMI: re-linking a differencing disk to its
 * parent, creating fixed, dynamic or differencing disks, attaching drives and disk files to a
 * virtual machine's IDE or SCSI controllers, and applying a checkpoint. SetParentVirtualDisk
 * connects through GetManageObjectAndScope. CreateVirtualDisk, AddVirtualDisk and
 * VmApplyCheckpoint start or reuse a session through SessionManager and then look it up by machine
 * name. Each method branches on gbTarget.wmiType between the V1 and V2 WMI method names and
 * parameters, then treats a job-started return as pending and lets Utility.JobCompleted decide, or
 * else requires a zero ReturnValue. Disk files are renamed between .vhd/.vhdx and .avhd/.avhdx
 * with File.Move on the machine running this process. Public methods return 0 on success or an
 * ErrorCodes value.
 */
using System;
using System.IO;
using System.Management;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Forms;


namespace Hypvmng
{
	public partial class HypOperations
	{
		/*****************************************************************
		 * SetParentVirtualDisk- this is used to reconnect a virtual hard disk back to it's parent
		 *
		 * **************************************************************/
		public static int SetParentVirtualDisk (string strFilePathChild, string strFileParentPath, Boolean bIgnoreIdMismatch, 
											    string strTargetMachine, string strDomain, string strUsername, string strPassword)
		{
			// Renames the child disk to the snapshot-style extension, then asks the image
			// management service to attach it to strFileParentPath. Returns 0, the positive code
			// from GetManageObjectAndScope, or ErrorSetParentVhdFailed. bIgnoreIdMismatch only
			// reaches WMI on the V2 path, because the V1 method takes only the two paths.
			Logger.WriteLogLine("SetParentVirtualHardDisk start");
			int nResult = 0; 

			// Both strings are passed by ref, so SplitAuthInfo may rewrite the user name and
			// domain in place; it has to run before they are handed to GetManageObjectAndScope.
			SplitAuthInfo (ref strUsername, ref strDomain);

			GlobalVars gbTarget = new GlobalVars();
			// A positive result is an error code and is returned before any file is renamed, so a
			// failed connection leaves the disk files untouched.
			nResult = 	GetManageObjectAndScope(strTargetMachine, strDomain, strUsername, strPassword, ref gbTarget);
			if (nResult > 0)
				return nResult;

			ManagementBaseObject inParams = null;
			ManagementBaseObject outParams = null;

			Logger.WriteLogLine("strFilePathChild="+strFilePathChild);
			Logger.WriteLogLine("strFileParentPath="+strFileParentPath);


			//Rename the child file so we can replace the parent file
			string strFilePathChildCopy=strFilePathChild;
			// The type is chosen from the last three characters of the path. "D:\disks\child.vhdx"
			// ends in "hdx" and becomes "D:\disks\child.avhdx"; "D:\disks\child.vhd" ends in "vhd"
			// and becomes "D:\disks\child.avhd". A path shorter than three characters makes
			// Substring throw. Replace acts on every match in the whole path, not just the
			// extension.
			if(strFilePathChild.Substring(strFilePathChild.Length-3).Equals("hdx", StringComparison.InvariantCultureIgnoreCase))
				strFilePathChildCopy=strFilePathChild.Replace(".vhdx", ".avhdx");
			// The two tests cannot both match a single path, because a path ending in "hdx" does
			// not also end in "vhd". A path ending in neither keeps its own name.
			if(strFilePathChild.Substring(strFilePathChild.Length-3).Equals("vhd", StringComparison.InvariantCultureIgnoreCase))
				strFilePathChildCopy=strFilePathChild.Replace(".vhd", ".avhd");
			try
			{
				// File.Move throws when the destination already exists, so any file already at the
				// new name is removed first. A missing file or any other delete error is ignored.
				File.Delete(strFilePathChildCopy);
			}
			catch (Exception)
			{
			}


			// File.Move runs on the machine executing this code, so the child path must be
			// reachable from there as a local or UNC path. An exception here is not caught and
			// ends the method before WMI is called.
			File.Move(strFilePathChild,strFilePathChildCopy);
			// From here on, WMI receives the renamed child path and not the name that was passed
			// in.
			strFilePathChild=strFilePathChildCopy;


            // On V1, ReconnectParentVirtualHardDisk takes only ChildPath and ParentPath.
            if (wmiSystemClassV1 == gbTarget.wmiType)
            {
                Logger.WriteLogLine("Calling  ReconnectParentVirtualHardDisk");
                //get the pointer to the method to be executed
                inParams = gbTarget.m_imageManagementSystemService.GetMethodParameters("ReconnectParentVirtualHardDisk");
                inParams["ChildPath"] = strFilePathChild;
                inParams["ParentPath"] = strFileParentPath;
                outParams = gbTarget.m_imageManagementSystemService.InvokeMethod("ReconnectParentVirtualHardDisk", inParams, null);
            }
            // On V2, SetParentVirtualHardDisk also takes IgnoreIDMismatch, so the caller can
            // choose to accept a parent whose identifier does not match the one recorded in the
            // child.
            if (wmiSystemClassV2 == gbTarget.wmiType)
            {
                Logger.WriteLogLine("Calling  SetParentVirtualHardDisk");
                //get the pointer to the method to be executed
                inParams = gbTarget.m_imageManagementSystemService.GetMethodParameters("SetParentVirtualHardDisk");
                inParams["ChildPath"] = strFilePathChild;
                inParams["ParentPath"] = strFileParentPath;
                inParams["IgnoreIDMismatch"] = bIgnoreIdMismatch;
                outParams = gbTarget.m_imageManagementSystemService.InvokeMethod("SetParentVirtualHardDisk", inParams, null);
            }

			// A job-started return means the work continues asynchronously, and
			// Utility.JobCompleted, given the out parameters and the scope, decides success. Any
			// other value is final, and only zero counts as success.
			if ((UInt32)outParams["ReturnValue"] == WMI_JOB_STARTED) //Need to check Job status
			{
                if (!Utility.JobCompleted(outParams, gbTarget.m_MngScope))
                    nResult = ErrorCodes.ErrorSetParentVhdFailed;
			}
			else
			{
				if((UInt32)outParams["ReturnValue"] != 0) // some error happened
				{
					// Logs the raw WMI return code so the reason for failure can be looked up; the
					// caller receives only ErrorSetParentVhdFailed.
					Logger.WriteLogLine(String.Format("SetParentVirtualHardDisk was not successful: error [{0}].", (UInt32)outParams["ReturnValue"]));
					nResult = ErrorCodes.ErrorSetParentVhdFailed;
				}

			}

			Logger.WriteLogLine("SetParentVirtualHardDisk End");
			return nResult; 
		}


		public static int CreateVirtualDisk(string strFileName, string strFilePath, string strFileParentPath, UInt16 nType, UInt16 nFormat, UInt64 nMaxInternalSize,
			string strTargetMachine, string strDomain, string strUsername, string strPassword)
		{
			// Creates strFilePath\strFileName. On V1, nType selects the method: 2 calls
			// CreateFixedVirtualHardDisk, 3 calls CreateDynamicVirtualHardDisk and 4 calls
			// CreateDifferencingVirtualHardDisk; any other value calls nothing. On V2, nType and
			// nFormat are written into a Msvm_VirtualHardDiskSettingData instance, which is passed
			// to CreateVirtualHardDisk. Returns 0, a connection or session error, or
			// ErrorCreateVDisk.
			Logger.WriteLogLine("CreateVirtualDisk start");
			// Collapses each doubled backslash to one so the paths joined with "\" below are well
			// formed; for example "D:\\VMs\\disks" becomes "D:\VMs\disks".
			strFilePath= strFilePath.Replace(@"\\", @"\");
			strFileParentPath =strFileParentPath.Replace(@"\\", @"\");
			// Set only when a parent ending in "vhd" is renamed. On V2 it forces MaxInternalSize
			// to 0 after the parent's settings have been copied.
			bool bChangeExt=false;

			int nResult = 0;
			// ErrorGetHypervApi is reported as ErrorConnection. ErrorSessionAlreadyExists is
			// treated as success, so an existing session for the machine is reused. Any other
			// positive code is returned as it is.
			nResult = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
			// bWriteLog is class-level state, so clearing it here still holds after this call
			// returns.
			bWriteLog = false;
			if (nResult > 0) {
				if (ErrorCodes.ErrorGetHypervApi == nResult) 
				{
					return ErrorCodes.ErrorConnection;
				}
				else
				{
					if (ErrorCodes.ErrorSessionAlreadyExists == nResult) 
					{
						nResult = 0;
					}
					else
					{
						return nResult;
					}
				}
			}
			// The session is looked up by target machine name; null means no session exists for
			// that machine, and the method reports ErrorConnection.
			GlobalVars gbTarget = SessionManager.FindSession(strTargetMachine);
			if (null == gbTarget)
			{
				return ErrorCodes.ErrorConnection;
			}
			Logger.WriteLogLine("CreateVirtualDisk creating objects");
			Logger.WriteLogLine("strFilePath -"+strFilePath+"\\"+strFileName);
			Logger.WriteLogLine("strFileParentPath -" + strFileParentPath);
			Logger.WriteLogLine(String.Format("nType - {0}",nType));

			ManagementBaseObject inParams = null;
			ManagementBaseObject outParams = null;

			ManagementPath vHDPath = null;
			ManagementClass vHDSettingClass = null;
			ManagementObject vHDSettingDataInstance = null;
			// These defaults describe a VHD, with 2MB blocks and 512-byte sectors. Only the V2
			// path reads them, and nFormat 3 or the parent's own settings can replace them.
			UInt32	vhdBlockSize=2097152;		// 2MB for VHD
			UInt32	vhdLogicalSectorSize = 512;	// 512
			UInt32	vhdPhysicalSectorSize =512;	// 512

			
			Logger.WriteLogLine("Delete existing files" + strFilePath+"\\"+strFileName);
			// Any existing file at the target name is removed first, on the machine running this
			// code. A missing file or a failed delete is only logged, and creation still goes
			// ahead.
			try
			{
				//first delete the disk file (executed on host mgmt machine)
				File.Delete(strFilePath+"\\"+strFileName);
			}
			catch (Exception)
			{
				Logger.WriteLogLine("No files deleted");
				//file doesn't exist, no need to delete
			}
            Thread.Sleep(1000);

            if (wmiSystemClassV1 == gbTarget.wmiType)
            {
                // Each nType value selects its own V1 creation method; 2 and 3 both pass the full
                // path and nMaxInternalSize.
                if (2 == nType)
                {
                    Logger.WriteLogLine("Call CreateFixedVirtualHardDisk on ntype 2");
                    inParams = gbTarget.m_imageManagementSystemService.GetMethodParameters("CreateFixedVirtualHardDisk");
                    inParams["Path"] = strFilePath + "\\" + strFileName;
                    inParams["MaxInternalSize"] = nMaxInternalSize;
                    outParams = gbTarget.m_imageManagementSystemService.InvokeMethod("CreateFixedVirtualHardDisk", inParams, null);
                }
                if (3 == nType)
                {
                    Logger.WriteLogLine("Call CreateFixedVirtualHardDisk on ntype 3");
                    inParams = gbTarget.m_imageManagementSystemService.GetMethodParameters("CreateDynamicVirtualHardDisk");
                    inParams["Path"] = strFilePath + "\\" + strFileName;
                    inParams["MaxInternalSize"] = nMaxInternalSize;
                    outParams = gbTarget.m_imageManagementSystemService.InvokeMethod("CreateDynamicVirtualHardDisk", inParams, null);
                }
                if (4 == nType)
                {
                    Logger.WriteLogLine("Call CreateDifferencingVirtualHardDisk on ntype 4");
                    string strParentPathExt;
                    // With an empty parent path the rename is skipped and an empty ParentPath is
                    // passed to WMI.
                    if (strFileParentPath.Length > 0)	//if parent path given
                    {
                        Logger.WriteLogLine("Parent path was found at " + strFileParentPath);
                        /*Rename parent file with different extension (this will only work on local machines)*/
                        strParentPathExt = strFileParentPath;
                        // This is the reverse of the rename in SetParentVirtualDisk: "base.avhdx"
                        // becomes "base.vhdx", and "base.avhd" (which also ends in "vhd") becomes
                        // "base.vhd" and sets bChangeExt. As above, Replace works on the whole
                        // path.
                        if (strFileParentPath.Substring(strFileParentPath.Length - 3).Equals("hdx", StringComparison.InvariantCultureIgnoreCase))
                            strParentPathExt = strFileParentPath.Replace(".avhdx", ".vhdx");
                        if (strFileParentPath.Substring(strFileParentPath.Length - 3).Equals("vhd", StringComparison.InvariantCultureIgnoreCase))
                        {
                            strParentPathExt = strFileParentPath.Replace(".avhd", ".vhd");
                            bChangeExt = true;
                        }

                        // The parent is renamed on the machine running this code. A failed move
                        // throws out of the method before the disk is created.
                        File.Move(strFileParentPath, strParentPathExt);
                        strFileParentPath = strParentPathExt;
                    }

                    string FilePath = strFilePath + @"\" + strFileName;
                    inParams = gbTarget.m_imageManagementSystemService.GetMethodParameters("CreateDifferencingVirtualHardDisk");
                    Logger.WriteLogLine("inParams[Path] -" + FilePath.Replace(@"\\", @"\"));
                    Logger.WriteLogLine("inParams[ParentPath] -" + strFileParentPath.Replace(@"\\", @"\"));
                    // Both paths have doubled backslashes collapsed again, because strFileName and
                    // the renamed parent path were not cleaned the way strFilePath was.
                    inParams["Path"] = FilePath.Replace(@"\\", @"\");
                    inParams["ParentPath"] = strFileParentPath.Replace(@"\\", @"\");

                    outParams = gbTarget.m_imageManagementSystemService.InvokeMethod("CreateDifferencingVirtualHardDisk", inParams, null);
                }
            }
            if (wmiSystemClassV2 == gbTarget.wmiType)
            {
                Logger.WriteLogLine("create Msvm_VirtualHardDiskSettingData");
                // On V2, the disk is described by a new Msvm_VirtualHardDiskSettingData instance
                // created in the session's scope. It is filled in, serialized, and passed to
                // CreateVirtualHardDisk.
                vHDPath = new ManagementPath("Msvm_VirtualHardDiskSettingData");
                Logger.WriteLogLine("create vHDSettingClass");
                vHDSettingClass = new ManagementClass(gbTarget.m_MngScope, vHDPath, null);
                Logger.WriteLogLine("vHDSettingClass CreateInstance");
                vHDSettingDataInstance = vHDSettingClass.CreateInstance();
                // nFormat 2 keeps the VHD values. nFormat 3 switches to 32MB blocks and 4096-byte
                // physical sectors. In both cases the logical sector size stays at 512, and any
                // other nFormat keeps the defaults.
                if (nFormat == 2)
                {
                    vhdBlockSize = 2097152;
                    vhdPhysicalSectorSize = 512;
                }

                if (nFormat == 3)
                {
                    vhdBlockSize = 33554432;	//32MB for VHDX
                    vhdPhysicalSectorSize = 4096;	//4096 bytes
                }

                // set data for vHDSettingDataInstance
                Logger.WriteLogLine("set data for vHDSettingDataInstance");
                string FilePath = strFilePath + @"\" + strFileName;
                ManagementPath tempPath = new ManagementPath("Msvm_VirtualHardDiskSettingData");
                vHDSettingDataInstance["Type"] = nType;
                vHDSettingDataInstance["Format"] = nFormat;
                vHDSettingDataInstance["Path"] = FilePath.Replace(@"\\", @"\");
                vHDSettingDataInstance["MaxInternalSize"] = nMaxInternalSize;
                vHDSettingDataInstance["BlockSize"] = vhdBlockSize;
                vHDSettingDataInstance["LogicalSectorSize"] = vhdLogicalSectorSize;
                vHDSettingDataInstance["PhysicalSectorSize"] = vhdPhysicalSectorSize;
                // When a parent is given, the parent's own size, sector sizes, block size and
                // format replace the values set above, so the child matches its parent whatever
                // nFormat was passed.
                if (strFileParentPath.Length > 0)	//if parent path given
                {
                    Logger.WriteLogLine("Parent path was found at " + strFileParentPath);
                    string strParentPathExt = strFileParentPath;
                    /*Rename parent file with different extension (this will only work on local machines)*/
                    if (strFileParentPath.Substring(strFileParentPath.Length - 3).Equals("hdx", StringComparison.InvariantCultureIgnoreCase))
                        strParentPathExt = strFileParentPath.Replace(".avhdx", ".vhdx");


                    if (strFileParentPath.Substring(strFileParentPath.Length - 3).Equals("vhd", StringComparison.InvariantCultureIgnoreCase))
                    {
                        strParentPathExt = strFileParentPath.Replace(".avhd", ".vhd");
                        bChangeExt = true;
                    }


                    // The move and the stored path both use collapsed backslashes, so ParentPath
                    // names the file as it exists after the rename.
                    File.Move(strFileParentPath.Replace(@"\\", @"\"), strParentPathExt.Replace(@"\\", @"\"));
                    strFileParentPath = strParentPathExt.Replace(@"\\", @"\");

                    vHDSettingDataInstance["ParentPath"] = strFileParentPath;

                    // GetVirtualHardDiskSettingData reads the renamed parent's settings back from
                    // the host as an embedded-instance XML string.
                    inParams = gbTarget.m_imageManagementSystemService.GetMethodParameters("GetVirtualHardDiskSettingData");
                    inParams["Path"] = strFileParentPath;
                    outParams = gbTarget.m_imageManagementSystemService.InvokeMethod("GetVirtualHardDiskSettingData", inParams, null);

                    // On a job-started return only the job outcome is checked and SettingData is
                    // not read, so the new disk keeps the values taken from the arguments.
                    if ((UInt32)outParams["ReturnValue"] == WMI_JOB_STARTED) //Need to check Job status
                    {
                        if (!Utility.JobCompleted(outParams, gbTarget.m_MngScope))
                            nResult = ErrorCodes.ErrorCreateVDisk;
                    }
                    else
                    {
                        if ((UInt32)outParams["ReturnValue"] == 0)
                        {
                            PropertyDataCollection parentProperties = outParams.Properties;
                            PrintProps(ref parentProperties);

                            // SettingData is the WmiDtd20 form of the parent's settings, laid out
                            // as INSTANCE/PROPERTY[@NAME]/VALUE. The reader ignores any DTD and
                            // has no resolver, so no external references are fetched while
                            // parsing.
                            string strSettingData = (string)outParams["SettingData"];
                            XmlReaderSettings readerSettings = new XmlReaderSettings();
                            readerSettings.DtdProcessing = DtdProcessing.Ignore;
                            readerSettings.XmlResolver = null;
                            XPathDocument doc = new XPathDocument(XmlReader.Create(new StringReader(strSettingData), readerSettings));
                            XPathNavigator nav = doc.CreateNavigator();

                            // For each property, the first select checks that the PROPERTY element
                            // exists, and the second takes the text of its VALUE. A missing
                            // property or an empty VALUE leaves the earlier value in place. Values
                            // are assigned as strings, and WMI converts them on assignment.
                            nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']");
                            if (null != nav)
                            {
                                nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']/VALUE/child::text()");
                                if (null != nav)
                                    vHDSettingDataInstance["MaxInternalSize"] = nav.Value;
                            }
                            // A fresh navigator is taken from the document for each property,
                            // because the previous select may have left nav null or positioned on
                            // a text node.
                            nav = doc.CreateNavigator().SelectSingleNode("/INSTANCE/PROPERTY[@NAME='PhysicalSectorSize']");
                            if (null != nav)
                            {
                                nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='PhysicalSectorSize']/VALUE/child::text()");
                                if (null != nav)
                                {
                                    vHDSettingDataInstance["PhysicalSectorSize"] = nav.Value;
                                }
                            }
                            nav = doc.CreateNavigator().SelectSingleNode("/INSTANCE/PROPERTY[@NAME='BlockSize']");
                            if (null != nav)
                            {
                                nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='BlockSize']/VALUE/child::text()");
                                if (null != nav)
                                {
                                    vHDSettingDataInstance["BlockSize"] = nav.Value;
                                }
                            }
                            nav = doc.CreateNavigator().SelectSingleNode("/INSTANCE/PROPERTY[@NAME='LogicalSectorSize']");
                            if (null != nav)
                            {
                                nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='LogicalSectorSize']/VALUE/child::text()");
                                if (null != nav)
                                {
                                    vHDSettingDataInstance["LogicalSectorSize"] = nav.Value;
                                }
                            }
                            // The parent's Format replaces nFormat, so a VHD parent gives a VHD
                            // child even when nFormat was 3.
                            nav = doc.CreateNavigator().SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Format']");
                            if (null != nav)
                            {
                                nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Format']/VALUE/child::text()");
                                if (null != nav)
                                {
                                    vHDSettingDataInstance["Format"] = nav.Value;
                                }
                            }
                            // need to set this so the new file will live until we replace the parent
                            if (bChangeExt)
                            {
                                // This runs after the parent's MaxInternalSize is copied, so a
                                // parent renamed from ".avhd" always produces 0 here, whatever the
                                // parent's size or nMaxInternalSize.
                                vHDSettingDataInstance["MaxInternalSize"] = 0;
                            }
                        }
                        else // some error happened
                        {
                            // nResult is set but CreateVirtualHardDisk still runs below. A
                            // successful create does not clear this error code.
                            Logger.WriteLogLine(String.Format("CreateVirtualHardDisk was not successful: error [{0}].", (UInt32)outParams["ReturnValue"]));
                            nResult = ErrorCodes.ErrorCreateVDisk;
                        }
                    }

                }
                Logger.WriteLogLine("Calling WMI method CreateVirtualHardDisk");
                inParams = gbTarget.m_imageManagementSystemService.GetMethodParameters("CreateVirtualHardDisk");
                // CreateVirtualHardDisk takes the settings as an embedded-instance string, so the
                // instance is serialized in the WmiDtd20 text format rather than passed by path.
                inParams["VirtualDiskSettingData"] = vHDSettingDataInstance.GetText(TextFormat.WmiDtd20);
                outParams = gbTarget.m_imageManagementSystemService.InvokeMethod("CreateVirtualHardDisk", inParams, null);

            }
			Logger.WriteLogLine("Check on CreateVirtualHardDisk progress");
			// This single check covers the last WMI call on either path: the V1 create, or the V2
			// CreateVirtualHardDisk.
			if ((UInt32)outParams["ReturnValue"] == WMI_JOB_STARTED) //Need to check Job status
			{
                if (!Utility.JobCompleted(outParams, gbTarget.m_MngScope))
                {
                    Logger.WriteLogLine(String.Format("CreateVirtualHardDisk was not successful: error [{0}].", (UInt32)outParams["ReturnValue"]));
                    Logger.WriteLogLine(strFilePath + @"\" + strFileName);
                    nResult = ErrorCodes.ErrorCreateVDisk;
				}
			}
			else
			{
				if((UInt32)outParams["ReturnValue"] != 0) // some error happened
				{
					Logger.WriteLogLine(String.Format("CreateVirtualHardDisk was not successful: error [{0}].", (UInt32)outParams["ReturnValue"]));
					nResult = ErrorCodes.ErrorCreateVDisk;
				}

			}


			// Only the V2 path creates these objects; on V1 they are still null and are skipped.
			if(null != vHDSettingClass)
				vHDSettingClass.Dispose();
			if(null != vHDSettingDataInstance)
				vHDSettingDataInstance.Dispose();
			Logger.WriteLogLine("CreateVirtualDisk End");

			return nResult;
		}

		public static int AddVirtualDisk (string inStrVmName, string inStrIdGuid, Int32 nPhyHardDiskNum, string strVirtualDiskFile, 
			string strContoller, Int32 nControllerUnitNum, string strTargetMachine, string strDomain, string strUsername, string strPassword)
		{
			// Adds a drive to the named controller of a VM found by name or GUID, then, when a
			// file name is given, inserts that file into the new drive. nPhyHardDiskNum 1000 adds
			// an optical drive, -1 adds a synthetic disk drive, and any other number passes
			// through the host physical disk with that number. The second call uses the path of
			// the drive returned by the first. On V2 the first two boot entries are then swapped.
			Logger.WriteLogLine("AddVirtualDisk");
			//needed to make unc work with the difference disk
			
			strVirtualDiskFile=strVirtualDiskFile.Replace(@"\\", @"\");
			strVirtualDiskFile=strVirtualDiskFile.Replace(@"\\", @"\");
			// Logs the disk file path after backslashes are collapsed, together with the
			// controller name and unit number the caller passed.
			Logger.WriteLogLine(String.Format("Disk: {0}, Controller: {1}, Unit: {2}", strVirtualDiskFile, strContoller, nControllerUnitNum));

			ManagementObject			DiskController = null;
			ManagementBaseObject		inParams = null;
			ManagementObject			vmSettings = null; 
			ManagementBaseObject		outParams = null;
			ManagementObject			phyHardDisk = null;
			ManagementObject			newDiskResourceSettings = null;

			int nResult = 0;
			// Handles the session result the same way as CreateVirtualDisk: an existing session is
			// reused, a missing Hyper-V API is reported as ErrorConnection, and any other error is
			// returned.
			nResult = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
			if (nResult > 0) {
				if (ErrorCodes.ErrorGetHypervApi == nResult) 
				{
					return ErrorCodes.ErrorConnection;
				}
				else
				{
					if (ErrorCodes.ErrorSessionAlreadyExists == nResult) 
					{
						nResult = 0;
					}
					else
					{
						return nResult;
					}
				}
			}
			GlobalVars gbTarget = SessionManager.FindSession(strTargetMachine);
			if (null == gbTarget)
			{
				return ErrorCodes.ErrorConnection;
			}

			// A null result means no VM matched inStrVmName and inStrIdGuid. The method then skips
			// straight to cleanup and returns ErrorFindVm.
			ManagementObject theTargetComputer = Utility.GetTargetComputer(inStrVmName, gbTarget.m_MngScope, inStrIdGuid);
			if(null == theTargetComputer)
			{
				nResult = ErrorCodes.ErrorFindVm;
			}
			else
			{
				// Only "IDE 0", "IDE 1" and "SCSI 0" to "SCSI 3" are recognized, ignoring case,
				// and the trailing digit becomes the controller instance ID. For example "scsi 2"
				// searches for instance "2". Any other name returns ErrorGetContoller.
				string strCtrlInstanceID = "";

				if(strContoller.Equals("IDE 0", System.StringComparison.InvariantCultureIgnoreCase))
				{
					Logger.WriteLogLine("FIND IDE 0");
					strCtrlInstanceID = "0";
                    // IDE controllers are looked up from the VM object and SCSI controllers from
                    // its settings object. The resource subtype string differs between the V1 and
                    // V2 class sets.
                    if (wmiSystemClassV1 == gbTarget.wmiType)
                        DiskController = Utility.GetResourceAllocationsettingData(theTargetComputer, ResourceType.IDE, "Microsoft Emulated IDE Controller", "", strCtrlInstanceID, true);
                    if (wmiSystemClassV2 == gbTarget.wmiType)
                        DiskController = Utility.GetResourceAllocationsettingData(theTargetComputer, ResourceType.IDE, "Microsoft:Hyper-V:Emulated IDE Controller", "", strCtrlInstanceID, true);
				}
				else
				if(strContoller.Equals("IDE 1", System.StringComparison.InvariantCultureIgnoreCase))
				{
					Logger.WriteLogLine("FIND IDE 1");
					strCtrlInstanceID = "1";
                    if (wmiSystemClassV1 == gbTarget.wmiType)
                        DiskController = Utility.GetResourceAllocationsettingData(theTargetComputer, ResourceType.IDE, "Microsoft Emulated IDE Controller", "", strCtrlInstanceID, true);
                    if (wmiSystemClassV2 == gbTarget.wmiType)
                        DiskController = Utility.GetResourceAllocationsettingData(theTargetComputer, ResourceType.IDE, "Microsoft:Hyper-V:Emulated IDE Controller", "", strCtrlInstanceID, true);
				}
				else
				if(strContoller.Equals("SCSI 0", System.StringComparison.InvariantCultureIgnoreCase))
				{
                    // SCSI controller lookups need the VM settings object, so it is fetched here;
                    // the IDE branches do not fetch it.
                    vmSettings = Utility.GetVirtualMachineSettings(theTargetComputer);

					Logger.WriteLogLine("FIND SCSI 0");
					strCtrlInstanceID = "0";
                    if (wmiSystemClassV1 == gbTarget.wmiType)
                        DiskController = Utility.GetResourceAllocationsettingDataMsd(vmSettings, ResourceType.ParallelSCSIHba, "Microsoft Synthetic SCSI Controller", "", strCtrlInstanceID, false);
                    if (wmiSystemClassV2 == gbTarget.wmiType)
                        DiskController = Utility.GetResourceAllocationsettingDataMsd(vmSettings, ResourceType.ParallelSCSIHba, "Microsoft:Hyper-V:Synthetic SCSI Controller", "", strCtrlInstanceID, false);

				}
				else
				if(strContoller.Equals("SCSI 1", System.StringComparison.InvariantCultureIgnoreCase))
				{
                    vmSettings = Utility.GetVirtualMachineSettings(theTargetComputer);
					Logger.WriteLogLine("FIND SCSI 1");
					strCtrlInstanceID = "1";
                    if (wmiSystemClassV1 == gbTarget.wmiType)
                        DiskController = Utility.GetResourceAllocationsettingDataMsd(vmSettings, ResourceType.ParallelSCSIHba, "Microsoft Synthetic SCSI Controller", "", strCtrlInstanceID, false);
                    if (wmiSystemClassV2 == gbTarget.wmiType)
                        DiskController = Utility.GetResourceAllocationsettingDataMsd(vmSettings, ResourceType.ParallelSCSIHba, "Microsoft:Hyper-V:Synthetic SCSI Controller", "", strCtrlInstanceID, false);
				}
				else
				if(strContoller.Equals("SCSI 2", System.StringComparison.InvariantCultureIgnoreCase))
				{
                    vmSettings = Utility.GetVirtualMachineSettings(theTargetComputer);
					Logger.WriteLogLine("FIND SCSI 2");
					strCtrlInstanceID = "2";
                    if (wmiSystemClassV1 == gbTarget.wmiType)
                        DiskController = Utility.GetResourceAllocationsettingDataMsd(vmSettings, ResourceType.ParallelSCSIHba, "Microsoft Synthetic SCSI Controller", "", strCtrlInstanceID, false);
                    if (wmiSystemClassV2 == gbTarget.wmiType)
                        DiskController = Utility.GetResourceAllocationsettingDataMsd(vmSettings, ResourceType.ParallelSCSIHba, "Microsoft:Hyper-V:Synthetic SCSI Controller", "", strCtrlInstanceID, false);

				}
				else
				if(strContoller.Equals("SCSI 3", System.StringComparison.InvariantCultureIgnoreCase))
				{
                    vmSettings = Utility.GetVirtualMachineSettings(theTargetComputer);

					Logger.WriteLogLine("FIND SCSI 3");
					strCtrlInstanceID = "3";
                    if (wmiSystemClassV1 == gbTarget.wmiType)
                        DiskController = Utility.GetResourceAllocationsettingDataMsd(vmSettings, ResourceType.ParallelSCSIHba, "Microsoft Synthetic SCSI Controller", "", strCtrlInstanceID, false);
                    if (wmiSystemClassV2 == gbTarget.wmiType)
                        DiskController = Utility.GetResourceAllocationsettingDataMsd(vmSettings, ResourceType.ParallelSCSIHba, "Microsoft:Hyper-V:Synthetic SCSI Controller", "", strCtrlInstanceID, false);

				}
				else
				{
					Logger.WriteLogLine("NO Controller set");
					nResult = ErrorCodes.ErrorGetContoller;
					// Jumping to EndofLine skips every WMI call but still runs the disposal code.
					goto EndofLine;
				}

				if(null == DiskController)
				{
					Logger.WriteLogLine("No Controller found");
					nResult = ErrorCodes.ErrorGetContoller;
				}
				else
				{
					// A host disk is looked up only for real disk numbers, because 1000 (optical)
					// and -1 (synthetic) do not refer to a host disk.
					if(1000 != nPhyHardDiskNum && -1 != nPhyHardDiskNum)
					{
						Logger.WriteLogLine("Set phyiscal disk");
                        // A missing host disk returns ErrorGetPhyDisk before any WMI add call is
                        // made.
                        phyHardDisk = Utility.GetSystemDisk(nPhyHardDiskNum, gbTarget.m_MngScope);
						if((null == phyHardDisk))
						{
							nResult = ErrorCodes.ErrorGetPhyDisk;
							goto EndofLine;
						}
					}
					/*************
				 * Windows Server 2008 version Add the connection to the disk and the dvd drive
				 * ***********/
                    if (wmiSystemClassV1 == gbTarget.wmiType)
                    {
                        // V1 adds resources with AddVirtualSystemResources, passing the serialized
                        // settings and the VM's path as TargetSystem.
                        inParams = gbTarget.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                        if (1000 == nPhyHardDiskNum)
                        {
                            // The optical drive has an empty host resource, the controller path as
                            // its parent, and the unit number as its address; for example unit 1
                            // is passed as "1".
                            inParams["ResourcesettingData"] = new string[] { GetOpticalDrive(gbTarget.m_MngScope, "", DiskController.Path.Path,
                            String.Format("{0}",nControllerUnitNum), gbTarget) };

                        }
                        else


                            if (-1 == nPhyHardDiskNum)
                            {
                                inParams["ResourcesettingData"] = new string[] { GetDiskSettings(gbTarget.m_MngScope, ResourceType.ResTypDiskDrive, "Microsoft Synthetic Disk Drive", "",
                            DiskController.Path.Path, String.Format("{0}", nControllerUnitNum), gbTarget, false)
                            };

                            }
                            else
                            {
                                inParams["ResourcesettingData"] = new string[] { GetDiskSettings(gbTarget.m_MngScope,ResourceType.ResTypDiskDrive, "Microsoft Physical Disk Drive", phyHardDisk.Path.Path,
                            DiskController.Path.Path,String.Format("{0}",nControllerUnitNum), gbTarget, false)
                            };
                            }

                        inParams["TargetSystem"] = theTargetComputer.Path.Path;
                        outParams = gbTarget.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
                    }
                    if (wmiSystemClassV2 == gbTarget.wmiType)
                    {
                        Logger.WriteLogLine("Prepare AddResourceSettings");
                        // The settings are fetched again, because on the IDE branches vmSettings
                        // has not been set yet and AffectedConfiguration needs its path.
                        vmSettings = Utility.GetVirtualMachineSettings(theTargetComputer);
                        // V2 adds resources with AddResourceSettings, passing the serialized
                        // settings and the settings object's path as AffectedConfiguration.
                        inParams = gbTarget.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                        if (1000 == nPhyHardDiskNum)
                        {
                            inParams["ResourceSettings"] = new string[] { GetOpticalDrive(gbTarget.m_MngScope, "", DiskController.Path.Path,
                            String.Format("{0}",nControllerUnitNum), gbTarget) };

                        }
                        else


                            if (-1 == nPhyHardDiskNum)
                            {
                                Logger.WriteLogLine("Setting up DiskSynthetic2, " + DiskController.Path.Path);
                                inParams["ResourceSettings"] = new string[] { GetDiskSettings(gbTarget.m_MngScope, ResourceType.ResTypDiskDrive, "Microsoft:Hyper-V:Synthetic Disk Drive", "",
                            DiskController.Path.Path, String.Format("{0}", nControllerUnitNum), gbTarget, false)
                            };

                            }
                            else
                            {
                                inParams["ResourceSettings"] = new string[] { GetDiskSettings(gbTarget.m_MngScope, ResourceType.ResTypDiskDrive, "Microsoft:Hyper-V:Physical Disk Drive", phyHardDisk.Path.Path,
                            DiskController.Path.Path,String.Format("{0}",nControllerUnitNum), gbTarget, false)
                            };
                            }

                        inParams["AffectedConfiguration"] = vmSettings.Path.Path;
                        outParams = gbTarget.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);

                    }

                    // If the job fails, the add fails. If it completes, control falls to the else
                    // branch, where a job-started return also counts as success so the new drive's
                    // path can be read.
                    if ((UInt32)outParams["ReturnValue"] == WMI_JOB_STARTED && !Utility.JobCompleted(outParams, gbTarget.m_MngScope)) //Need to check Job status
                    {
                        nResult = ErrorCodes.ErrorSetPhyDisk;
                    }
                    else
                    {
                        if ((UInt32)outParams["ReturnValue"] == 0 || (UInt32)outParams["ReturnValue"] == WMI_JOB_STARTED)
                        {
                            PropertyDataCollection properties = outParams.Properties;
                            Console.WriteLine("---------------------------------------");
                            if(wmiSystemClassV1==gbTarget.wmiType)
                            { 
                                // The first path in the returned array is taken as the new drive;
                                // it becomes the parent of the media added in the second call. V1
                                // returns it as NewResources and V2 as ResultingResourceSettings.
                                string[] newResources = (string[])outParams["NewResources"];
                                newDiskResourceSettings = new ManagementObject(newResources[0]);
                            }
                            if(wmiSystemClassV2==gbTarget.wmiType)
                            {
                                string[] resultingResourceSettings = (string[])outParams["ResultingResourceSettings"];
                                newDiskResourceSettings = new ManagementObject(resultingResourceSettings[0]);
                            }
                        }
                        else // some error happened
                            nResult = ErrorCodes.ErrorSetPhyDisk;
                    }
					// The media step runs only when a file name was given and the drive was added;
					// otherwise the caller receives an empty drive.
					if(strVirtualDiskFile.Length>0 && 0 == nResult) // was there a filename passed in, add it
					{
						//Attach the disk to the controller
						if(null != inParams)
							inParams.Dispose();
                        if (wmiSystemClassV1 == gbTarget.wmiType)
                        {
                            inParams = gbTarget.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                            if (1000 == nPhyHardDiskNum)
                            {
                                // On V1 the media type follows nPhyHardDiskNum: 1000 inserts a
                                // CD/DVD disk and -1 inserts a virtual hard disk, each parented to
                                // the new drive rather than to the controller.
                                inParams["ResourcesettingData"] = new string[] { GetDiskSettings(gbTarget.m_MngScope, ResourceType.ResTypVirtualDisk, "Microsoft Virtual CD/DVD Disk", strVirtualDiskFile,
                                newDiskResourceSettings.Path.Path, "", gbTarget, true) };

                            }
                            else


                                if (-1 == nPhyHardDiskNum)
                                {
                                    inParams["ResourcesettingData"] = new string[] { GetDiskSettings(gbTarget.m_MngScope, ResourceType.ResTypVirtualDisk, "Microsoft Virtual Hard Disk", strVirtualDiskFile,
                                newDiskResourceSettings.Path.Path, "", gbTarget, true)
                                };

                                }
                                else
                                {
                                    inParams["ResourcesettingData"] = new string[] { GetDiskSettings(gbTarget.m_MngScope, ResourceType.ResTypDiskDrive, "Microsoft Physical Disk Drive", phyHardDisk.Path.Path,
                                DiskController.Path.Path,String.Format("{0}",nControllerUnitNum), gbTarget, false)
                                };
                                }

                            inParams["TargetSystem"] = theTargetComputer.Path.Path;
                            outParams = gbTarget.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
                        }
                        if (wmiSystemClassV2 == gbTarget.wmiType)
                        {
                            Logger.WriteLogLine("Setting up AddResourceSettings, "+strVirtualDiskFile);
                            inParams = gbTarget.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                            // On V2 this media setting always uses the virtual hard disk type and
                            // is parented to the drive returned by the first call.
                            inParams["ResourceSettings"] = new string[] { GetDiskSettings(gbTarget.m_MngScope, ResourceType.ResTypVirtualDisk, "Microsoft:Hyper-V:Virtual Hard Disk", strVirtualDiskFile,
                                newDiskResourceSettings.Path.Path, "", gbTarget, true)
                            };
                            inParams["AffectedConfiguration"] = vmSettings.Path.Path;
                            outParams = gbTarget.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);
                        }

                       // The result of the media step is checked the same way as the drive step,
                       // and a failure is reported as ErrorSetPhyDisk.
                       if ((UInt32)outParams["ReturnValue"] == WMI_JOB_STARTED) //Need to check Job status
						{
                            if (!Utility.JobCompleted(outParams, gbTarget.m_MngScope))
								nResult = ErrorCodes.ErrorSetPhyDisk;
						}
						else
						{
							if((UInt32)outParams["ReturnValue"] != 0) // some error happened
							{
								nResult = ErrorCodes.ErrorSetPhyDisk;
							}

						}
					}
                    // On V2 this runs whenever a controller was found, even if an earlier step set
                    // an error.
                    if (wmiSystemClassV2 == gbTarget.wmiType)
                        SetGeneration2BootOrder(theTargetComputer, gbTarget);
				}
			}
// Every path out of the controller and disk steps, including both gotos, ends here, so the WMI
// objects are released before returning.
EndofLine:
			if(null != inParams)
				inParams.Dispose();
			if(null !=theTargetComputer)
				theTargetComputer.Dispose();
			if(null !=phyHardDisk)
				phyHardDisk.Dispose();
			if(null !=DiskController)
				DiskController.Dispose();
			if(null !=theTargetComputer)
				theTargetComputer.Dispose();

			Logger.WriteLogLine("Finish AddVirtualDisk");
			return nResult;
		}

        private static void SetGeneration2BootOrder(ManagementObject vm, GlobalVars gbDiskVars)
        {
            // Swaps the first two entries of the VM's BootSourceOrder and writes the settings back
            // with ModifySystemSettings; for example [A, B, C] becomes [B, A, C]. The array is
            // cloned so both original entries can still be read during the swap. Any exception,
            // such as fewer than two entries, is logged and swallowed. Success is logged once the
            // invoke returns, without checking ReturnValue.
            Logger.WriteLogLine("call SetGeneration2BootOrder");
            try
            {
                using (ManagementObject vmSettings = Utility.GetVirtualMachineSettings(vm))
                {
                    string strVirtualMachineSubType = (string)vmSettings["VirtualSystemSubType"];
                    string[] strcurBootOrder = (string[])vmSettings["BootSourceOrder"];
                    string[] strnewBootOrder = (string[])strcurBootOrder.Clone();

                    strnewBootOrder[0] = strcurBootOrder[1];
                    strnewBootOrder[1] = strcurBootOrder[0];

                    vmSettings["BootSourceOrder"] = strnewBootOrder;

                    // The using blocks release the parameter and result objects even if
                    // InvokeMethod throws.
                    using (ManagementBaseObject invokeParams = (ManagementBaseObject)gbDiskVars.m_virtualSystemService.GetMethodParameters("ModifySystemSettings"))
                    {
                        invokeParams["SystemSettings"] = vmSettings.GetText(TextFormat.WmiDtd20);
                        using (ManagementBaseObject outParams = (ManagementBaseObject)gbDiskVars.m_virtualSystemService.InvokeMethod("ModifySystemSettings", invokeParams, null))
                            Logger.WriteLogLine("Successfully modified boot order");
                    }
                }
            }
            catch (Exception)
            {
                Logger.WriteLogLine("Error setting boot order");
            }
        }

	/***********
	 * VmApplyCheckpoint - Apply the checkpoint
	 * ********/
		public static int VmApplyCheckpoint (string inStrVmName, string inStrIdGuid, string strChekpointUUIID,
			string strTargetMachine, string strDomain, string strUsername, string strPassword) 
		{
			// Finds the VM, looks up the checkpoint through GetCheckPointObject, and applies it:
			// on V1 with ApplyVirtualSystemSnapshot on the virtual system service, on V2 with
			// ApplySnapshot on the snapshot service. Returns 0, a session error, ErrorFindVm,
			// ErrorGetCheckpoint or ErrorGeneralException.
			Logger.WriteLogLine("VmApplyCheckpoint");
			int nResult = 0;

			ManagementBaseObject outParams = null;
			ManagementBaseObject inParams = null;

			// Uses the same session handling as the other methods: ErrorSessionAlreadyExists
			// reuses the open session, and other positive codes are returned at once.
			nResult = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false);
			if (nResult > 0) {
				if (ErrorCodes.ErrorGetHypervApi == nResult) 
				{
					return ErrorCodes.ErrorConnection;
				}
				else
				{
					if (ErrorCodes.ErrorSessionAlreadyExists == nResult) 
					{
						nResult = 0;
					}
					else
					{
						return nResult;
					}
				}
			}
			GlobalVars gbTarget = SessionManager.FindSession(strTargetMachine);
			if (null == gbTarget)
			{
				return ErrorCodes.ErrorConnection;
			}

			ManagementObject theTargetComputer = Utility.GetTargetComputer(inStrVmName, gbTarget.m_MngScope, inStrIdGuid);
			if(null == theTargetComputer)
			{
				nResult = ErrorCodes.ErrorFindVm;
			}
			else
			{
				ManagementObjectCollection sshotSettings;
				Utility.GetVirtualSystemSnapshot(theTargetComputer, strChekpointUUIID, out sshotSettings, false, gbTarget.wmiType);

				ManagementObject ssettinginst = null;
				// GetCheckPointObject receives the same VM and connection arguments and returns
				// the checkpoint through its out parameter. A result of zero or less means the
				// lookup itself succeeded, and a null object then means the checkpoint does not
				// exist.
				nResult = GetCheckPointObject(inStrVmName, inStrIdGuid, strChekpointUUIID, strTargetMachine, strDomain, strUsername, strPassword, out ssettinginst);
				if(nResult <= 0)
				{
					if(null == ssettinginst)
						nResult = ErrorCodes.ErrorGetCheckpoint; // checkpoint  not found

					else
					{


                        if (wmiSystemClassV1 == gbTarget.wmiType)
                        {
                            Logger.WriteLogLine("Calling ApplyVirtualSystemSnapshot");
                            inParams = gbTarget.m_virtualSystemService.GetMethodParameters("ApplyVirtualSystemSnapshot");
                            // V1 needs both the checkpoint settings path and the VM path, while
                            // the V2 ApplySnapshot call below takes only the checkpoint.
                            inParams["SnapshotSettingData"] = ssettinginst.Path.Path;
                            inParams["ComputerSystem"] = theTargetComputer.Path.Path;
                            outParams = gbTarget.m_virtualSystemService.InvokeMethod("ApplyVirtualSystemSnapshot", inParams, null);
                        }
                        if (wmiSystemClassV2 == gbTarget.wmiType)
                        {
                            Logger.WriteLogLine("Calling ApplySnapshot");
                            inParams = gbTarget.m_virtualSystemSnapshotService.GetMethodParameters("ApplySnapshot");
                            inParams["Snapshot"] = ssettinginst.Path.Path;
                            outParams = gbTarget.m_virtualSystemSnapshotService.InvokeMethod("ApplySnapshot", inParams, null);
                        }

                        // Any failure, whether a failed job or a nonzero return, is reported as
                        // ErrorGeneralException, and only the log keeps the WMI code.
                        if ((UInt32)outParams["ReturnValue"] == WMI_JOB_STARTED) //Need to check Job status
                        {
                            if (!Utility.JobCompleted(outParams, gbTarget.m_MngScope))
                            {
                                Logger.WriteLogLine("Failed to apply checkpoint");
                                nResult = ErrorCodes.ErrorGeneralException;
                            }
                        }
                        else
                        {
                            if ((UInt32)outParams["ReturnValue"] == 0)
                            {
                                Logger.WriteLogLine("checkpoint was applied successfully.");
                            }
                            else // some error happened
                            {
                                Logger.WriteLogLine(String.Format("apply virtual checkpoint failed with error {0}",outParams["ReturnValue"]));
                                nResult = ErrorCodes.ErrorGeneralException;
                            }
                        }
					}
				}
			}

			// The parameter, result and VM objects are disposed on every path that reaches this
			// point, including a missing VM or checkpoint.
			if(null != inParams)
				inParams.Dispose();
			if(null != outParams)
				outParams.Dispose();
			if(null !=theTargetComputer)
				theTargetComputer.Dispose();
			Logger.WriteLogLine("End VmApplyCheckpoint");
			return nResult;

		}

        public static void ListProps(ManagementObject theObj)
        {
        }

	}
}
