/*
 * Drives Hyper-V through WMI to import a machine definition, list and export backup reference
 * points, turn a recovery checkpoint into a reference point, create checkpoints, save an 80x60 PNG
 * thumbnail and define a new machine. Most methods open or reuse a per-host session through
 * SessionManager and pull the host's shared GlobalVars (scope, service objects, WMI class version)
 * from it; the import instead builds its own GlobalVars. Each WMI call either finishes at once
 * (ReturnValue 0) or starts a job that Utility.JobCompleted waits on. Results are int codes where
 * any value above zero is a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace Hypvmng
{
    public partial class HypOperations
    {
        /// <summary>
        /// Imports a machine from an exported definition and returns 0 on success or an error code;
        /// credentials are split, a fresh GlobalVars is built for the host, and the path taken
        /// depends on sysGlobals.wmiType. On the v2 path the imported planned system is cleaned of
        /// certain checkpoints and then realized; the v1 path imports only.
        /// </summary>
        public static int StcImportFromXml(
            string strTargetMachine,
            string strDomain,
            string strUsername,
            string strPassword,
            string strPathToXml,
            string strPathToSsFolder)
        {

            Logger.WriteLogLine(string.Format("ImportSystemDefinition for {0} [{1}]", strPathToXml, strPathToSsFolder));

            int nResult = 0;
            ManagementBaseObject objInParamsDel = null;
            ManagementBaseObject objOutParamDel = null;


            // Both values are passed by reference so the helper can rewrite user name and domain
            // before they are used to connect.
            SplitAuthInfo(ref strUsername, ref strDomain);
            GlobalVars sysGlobals = new GlobalVars();
            // Fills sysGlobals with the management scope and service objects for the host; a
            // positive result means no usable connection and is returned unchanged.
            nResult = GetManageObjectAndScope(strTargetMachine, strDomain, strUsername, strPassword, ref sysGlobals);

            if (nResult > 0) // system globals where not found aka nor successfully created
            {
                return nResult;            
            }

            // Step 03. ImportSystem
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParam = null;

            // At most one of the two version branches runs, because wmiType holds a single value;
            // an unrecognised type skips both and the method returns 0.
            if (wmiSystemClassV1 == sysGlobals.wmiType)
            {
                try
                {
                    inParams = sysGlobals.m_virtualSystemService.GetMethodParameters("ImportVirtualSystem");
                    inParams["ImportDirectory"] = strPathToSsFolder;
                    // Keeps the identifier stored in the export instead of assigning a new one.
                    inParams["GenerateNewID"] = false;
                    outParam = sysGlobals.m_virtualSystemService.InvokeMethod("ImportVirtualSystem", inParams, null);

                    // A started job is waited on, and only a failed job sets the error code; an
                    // immediate 0 needs no further work.
                    if ((UInt32)outParam["ReturnValue"] == WMI_JOB_STARTED)
                    {
                        if (Utility.JobCompleted(outParam, sysGlobals.m_MngScope) == false)
                        {
                            Logger.WriteLogLine("Failed to ImportSystemDefinition for VM");
                            nResult = EC_ERROR_IMPORTDEF_FAILED;
                        }

                    }
                    else if ((UInt32)outParam["ReturnValue"] == 0)
                    {
                    }
                    else
                    {
                        // Any other return value from ImportVirtualSystem counts as a failed
                        // import.
                        nResult = EC_ERROR_IMPORTDEF_FAILED;
                    }
                }
                catch (Exception e)
                { 
                    Logger.WriteLogLine("StcImportFromXml Exception thrown.(v1)");
                    // Exceptions are logged and turned into the import error code, so nothing
                    // escapes to the caller.
                    nResult = EC_ERROR_IMPORTDEF_FAILED;
                }
              }      

            // The v2 import takes the definition file and the snapshot folder separately, then the
            // result is a planned system that still has to be realized.
            if (wmiSystemClassV2 == sysGlobals.wmiType)
            {
                try
                {

                    Logger.WriteLogLine("Calling funtion ImportSystemDefinition");

                    inParams = sysGlobals.m_virtualSystemService.GetMethodParameters("ImportSystemDefinition");
                    inParams["SystemDefinitionFile"] = strPathToXml;
                    inParams["SnapshotFolder"] = strPathToSsFolder;
                    // Keeps the system identifier from the definition file rather than generating
                    // a new one.
                    inParams["GenerateNewSystemIdentifier"] = false;


                    outParam = sysGlobals.m_virtualSystemService.InvokeMethod("ImportSystemDefinition", inParams, null);
                    Logger.WriteLogLine("Checking return value for funtion ImportSystemDefinition");

                    // Only a job that fails sets nResult here; the check below then decides
                    // whether to continue.
                    if ((UInt32)outParam["ReturnValue"] == WMI_JOB_STARTED)
                    {
                        if (Utility.JobCompleted(outParam, sysGlobals.m_MngScope) == false)
                        {
                            Logger.WriteLogLine("Failed to ImportSystemDefinition for VM");
                            nResult = EC_ERROR_IMPORTDEF_FAILED;
                        }
                    }
                    // Proceeds only when no job failure was recorded and the call either returned
                    // 0 or started a job. Example: a started job that then fails leaves nResult
                    // nonzero, so control reaches the else branch, which assigns the same error
                    // code again.
                    if (nResult == 0 && ((UInt32)outParam["ReturnValue"] == 0 || (UInt32)outParam["ReturnValue"] == WMI_JOB_STARTED))
                    {
                        Logger.WriteLogLine("ImportSystemDefinition for VM succeeded");
                        // ImportedSystem holds the WMI path of the planned system; binding it here
                        // lets both the checkpoint scan and RealizePlannedSystem refer to it.
                        ManagementObject systemSettings = new ManagementObject(outParam["ImportedSystem"].ToString());

                        // a: Removing undesired restore points.
                        {
                            Logger.WriteLogLine("Verify VSS created check points.");
                            ManagementObjectCollection so;
                            // An empty checkpoint id with false asks the helper for the
                            // checkpoints of the planned system in the out collection; the
                            // collection is fetched once and reused by every pass below.
                            Utility.GetVirtualSystemSnapshot(systemSettings, "", out so, false, sysGlobals.wmiType);
                            // Repeats the scan of the same collection up to five times; each pass
                            // destroys every entry whose type matches, whatever happened to it
                            // before.
                            for (int attempt = 0; attempt < 5; attempt++)
                            {
                                foreach (ManagementObject mo in so)
                                {
                                    Logger.WriteLogLine(string.Format("Found CheckPoint{0}, of type - {1}.", mo["ElementName"], mo["VirtualSystemType"]));
                                    // Only checkpoints typed Missing or Recovery are destroyed,
                                    // compared case-insensitively; any other type is just logged.
                                    if (string.Equals(mo["VirtualSystemType"].ToString(), "Microsoft:Hyper-V:Snapshot:Missing", StringComparison.OrdinalIgnoreCase)
                                        ||
                                        string.Equals(mo["VirtualSystemType"].ToString(), "Microsoft:Hyper-V:Snapshot:Recovery", StringComparison.OrdinalIgnoreCase))
                                    {

                                        Logger.WriteLogLine(string.Format("Removing CheckPoint{0}, of type - {1}.", mo["ElementName"], mo["VirtualSystemType"]));

                                        objInParamsDel = sysGlobals.m_virtualSystemSnapshotService.GetMethodParameters("DestroySnapshot");
                                        // DestroySnapshot needs the full WMI path of the
                                        // checkpoint, not its element name.
                                        objInParamsDel["AffectedSnapshot"] = mo.Path.Path;

                                        objOutParamDel = sysGlobals.m_virtualSystemSnapshotService.InvokeMethod("DestroySnapshot", objInParamsDel, null);

                                        if ((UInt32)objOutParamDel["ReturnValue"] == WMI_JOB_STARTED)
                                        {
                                            if (Utility.JobCompleted(objOutParamDel, sysGlobals.m_MngScope))
                                            {
                                                Logger.WriteLogLine("1 Finished deleteing missing check point");
                                                // This continue moves on to the next checkpoint in
                                                // the foreach; a failed destroy is only logged and
                                                // also falls through to the next one, so failures
                                                // never stop the import.
                                                continue;
                                            }
                                            else
                                            {
                                                Logger.WriteLogLine("2 Failed deleteing missing check point");
                                            }
                                        }
                                        else if ((UInt32)objOutParamDel["ReturnValue"] == 0)
                                        {

                                            // An immediate 0 is handled like a started job,
                                            // passing the result to JobCompleted as well.
                                            if (Utility.JobCompleted(objOutParamDel, sysGlobals.m_MngScope))
                                            {
                                                Logger.WriteLogLine("1 Finished deleteing missing check point");
                                                continue;

                                            }
                                            else
                                            {
                                                Logger.WriteLogLine("2 Failed deleteing missing check point");
                                            }
                                        }
                                        else
                                        {
                                            Logger.WriteLogLine("4 Failed deleteing missing check point");

                                        }
                                    }
                                }
                            }
                            // b:  Now after removing defex - Realize sys.
                            Logger.WriteLogLine("Realizing planned imported config");
                            // Runs after the cleanup whether or not every destroy succeeded,
                            // turning the planned system into a registered one.
                            inParams = sysGlobals.m_virtualSystemService.GetMethodParameters("RealizePlannedSystem");
                            inParams["PlannedSystem"] = systemSettings.Path.Path;
                            outParam = sysGlobals.m_virtualSystemService.InvokeMethod("RealizePlannedSystem", inParams, null);

                            if ((UInt32)outParam["ReturnValue"] == WMI_JOB_STARTED)
                            {
                                if (Utility.JobCompleted(outParam, sysGlobals.m_MngScope) == false)
                                {
                                    Logger.WriteLogLine("RealizePlannedSystem for VM failed");
                                    nResult = EC_ERROR_IMPORTDEF_FAILED;
                                }
                                else
                                {
                                    Logger.WriteLogLine("RealizePlannedSystem for VM succeeded");
                                }
                            } // realize sys
                            else if ((UInt32)outParam["ReturnValue"] != 0)
                            {
                                // A return value that is neither 0 nor a started job means the
                                // realize step failed.
                                nResult = EC_ERROR_IMPORTDEF_FAILED;
                            }
                        }
                    }
                    else
                    {
                        // Reached when ImportSystemDefinition returned an unexpected value or its
                        // job failed.
                        nResult = EC_ERROR_IMPORTDEF_FAILED;
                    }
                }
                catch (Exception e1)
                {
                    Logger.WriteLogLine("StcImportFromXml Exception thrown.(v2)");
                    // Waits one second before writing the full exception text to the log, then
                    // reports the import error code.
                    Thread.Sleep(1000);
                    Logger.WriteLogLine(e1.ToString());
                    nResult = EC_ERROR_IMPORTDEF_FAILED;
                }
            }


            Logger.WriteLogLine("End Import returning next.");

            // 0 means the import, and on v2 the realize step, succeeded; otherwise
            // EC_ERROR_IMPORTDEF_FAILED or the connection error from GetManageObjectAndScope.
            return nResult;
        }// end StcImportFromXml

        /// <summary>
        /// Looks up the machine by name and UUID and returns, through the out collection, the
        /// reference points attached to it. The int result is 0 on success or an error code; the
        /// collection stays null on any early return.
        /// </summary>
        public static int VmGetReferencePoints(
            string strVmName,
            string strVmUUID,
            string strTargetMachine,
            string strDomain,
            string strUsername,
            string strPassword,
            out ManagementObjectCollection objReferencePoints
        )
        {
            Logger.WriteLogLine("VmGetReferencePoints Start");
            // Set before any return so callers always see a definite value, null unless the query
            // below runs.
            objReferencePoints = null;
            SplitAuthInfo(ref strUsername, ref strDomain);
            int nResult = 0;
            List<VmCheckPointData> lstCheckPoints = new List<VmCheckPointData>();

            // Opens or reuses the session for this host; an already-existing session becomes the
            // internal error code, a transient connection error is forgiven and the call carries
            // on, and any other positive code is returned as is.
            nResult = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword);

            if (nResult > 0)
            {
                // 100 == network connection not available (transient) error so we will try to run the op anyway
                if (SessionManager.SessionAlreadyExistsErrorCode == nResult)
                {
                    return SessionManager.CylenoPluginInternalErrorCode;
                }
                if (SessionManager.TransientConnectionErrorCode == nResult)
                {
                    nResult = 0;
                }
                else
                {
                    return nResult;
                }
            }

            // The session registry is keyed by host name; a missing entry here means no GlobalVars
            // to work with.
            GlobalVars sysGlobals = SessionManager.FindSession(strTargetMachine);
            if (sysGlobals == null)
            {
                return SessionManager.CylenoPluginInternalErrorCode;
            }

            // Finds the machine by name and UUID within the session scope; null means no match.
            ManagementObject sysTargetInstance = Utility.GetTargetComputer(strVmName, sysGlobals.m_MngScope, strVmUUID);
            if (sysTargetInstance == null)
            {
                nResult = EC_ERROR_VM_NOT_FOUND;
                return nResult;
            }

            try
            {
               // Associates the machine (in the Dependent role) with its
               // Msvm_VirtualSystemReferencePoint instances (in the Antecedent role), with no
               // association class filter.
               objReferencePoints = sysTargetInstance.GetRelated("Msvm_VirtualSystemReferencePoint", "", null, null, "Dependent", "Antecedent", false, null);
            }
            catch (Exception e)
            {
                Logger.WriteLogLine(string.Format("Exception: VmExportVmBackupCheckpoint failed with error {0}", e.ToString()));
                // A query failure is logged and reported as ErrorGetReferencePoints, leaving the
                // out collection null.
                nResult = ErrorCodes.ErrorGetReferencePoints;
            }

            Logger.WriteLogLine("VmGetReferencePoints End");
            return nResult;
        } // end VmGetReferencePoints

        /// <summary>
        /// Exports a machine's checkpoint as an incremental backup based on a named reference
        /// point: it finds the machine and the checkpoint, picks the reference point whose
        /// InstanceID equals strReferenceId, fills the export settings and calls
        /// ExportSystemDefinition into the destination folder.
        /// </summary>
        public static int VmExportVmBackupCheckpoint(
            string inStrVmName,
            string inStrIdGuid,
            string strChekpointUUIID,
            string strReferenceId,
            string strExportDestitnation,
            string strTargetMachine,
            string strDomain,
            string strUsername,
            string strPassword)
        {
            Logger.WriteLogLine("VmExportVmBackupCheckpoint Start");
            int nResult = 0;
            ManagementBaseObject outParam = null;
            ManagementBaseObject inParams = null;
            // Uses the credentials exactly as passed, then applies the same session outcome rules
            // as the other methods.
            nResult = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword);

            if (nResult > 0)
            {
                // 100 == network connection not available (transient) error so we will try to run the op anyway
                if (SessionManager.SessionAlreadyExistsErrorCode == nResult)
                {
                    return SessionManager.CylenoPluginInternalErrorCode;
                }
                if (SessionManager.TransientConnectionErrorCode == nResult)
                {
                    nResult = 0;
                }
                else
                {
                    return nResult;
                }
            }

            GlobalVars sysGlobals = SessionManager.FindSession(strTargetMachine);
            if (sysGlobals == null)
            {
                return SessionManager.CylenoPluginInternalErrorCode;
            }

            ManagementObject objVM = Utility.GetTargetComputer(inStrVmName, sysGlobals.m_MngScope, inStrIdGuid);
            if (objVM == null)
            {
                nResult = EC_ERROR_VM_NOT_FOUND;
            }
            else
            {
                // Get check points collection
                ManagementObjectCollection snapshots;
                Utility.GetVirtualSystemSnapshot(objVM, strChekpointUUIID, out snapshots, false, sysGlobals.wmiType);

                ManagementObject objCheckPoint;
                // Looks up the checkpoint by its UUID through a separate helper; a result of 0 or
                // below counts as success, and the checkpoint may still come back null.
                nResult = GetCheckPointObject(inStrVmName,
                    inStrIdGuid,
                    strChekpointUUIID,
                    strTargetMachine,
                    strDomain,
                    strUsername,
                    strPassword,
                    out objCheckPoint);

                // A positive result from the lookup is kept as the return code and the export is
                // skipped.
                if (nResult <= 0)
                {
                    if (objCheckPoint == null) // The VM does not have snapshot yet, so it can not be exported
                    {
                        nResult = EC_ERROR_CHECK_POINT_IS_MISSING;
                    }
                    else
                    {
                        try
                        {
                            ManagementObjectCollection referencePoints;
                            // Fetches all reference points of the machine again through
                            // VmGetReferencePoints, which runs its own session checks.
                            nResult = VmGetReferencePoints(inStrVmName, inStrIdGuid, strTargetMachine, strDomain, strUsername, strPassword, out referencePoints);



                            ManagementObject differentialReferencePoint = null;
                            // The match is an exact, case-sensitive comparison with InstanceID,
                            // and the loop stops at the first hit.
                            foreach (ManagementObject referencePoint in referencePoints)
                            {
                                if (strReferenceId.Equals(referencePoint["InstanceID"].ToString()))
                                {
                                    differentialReferencePoint = referencePoint;
                                    break;
                                }
                            }

                            ManagementObjectCollection systemExportSettings = objVM.GetRelated("Msvm_VirtualSystemExportSettingData", "Msvm_SystemExportSettingData", null, null, null, null, false, null);

                            // Takes the first export settings instance related to the machine as
                            // the template to modify.
                            ManagementObject systemExportSetting = Utility.GetFirstObjectFromCollection(systemExportSettings, false);

                            // The flags below copy disk storage but not runtime state, write
                            // straight into the destination without a per-machine subfolder,
                            // export from the checkpoint, and use the matched reference point as
                            // the base for the differential.
                            systemExportSetting["CopySnapshotConfiguration"] = 3;
                            systemExportSetting["CopyVmRuntimeInformation"] = false;
                            systemExportSetting["CopyVmStorage"] = true;
                            systemExportSetting["CreateVmExportSubdirectory"] = false;
                            systemExportSetting["SnapshotVirtualSystem"] = objCheckPoint.Path.Path;
                            systemExportSetting["DifferentialBackupBase"] = differentialReferencePoint.Path.Path;

                            // Call ExportSystemDefinition for the VM
                            inParams = sysGlobals.m_virtualSystemService.GetMethodParameters("ExportSystemDefinition");
                            inParams["ComputerSystem"] = objVM.Path.Path;
                            inParams["ExportDirectory"] = strExportDestitnation;
                            // The settings object is passed as CIM DTD 2.0 text, the
                            // embedded-instance form the method parameter takes.
                            inParams["ExportSettingData"] = systemExportSetting.GetText(TextFormat.CimDtd20);

                            outParam = sysGlobals.m_virtualSystemService.InvokeMethod("ExportSystemDefinition", inParams, null);

                            // A started job that fails, or any return value other than a started
                            // job or 0, becomes EC_ERROR_EXPORT_RCT_SNAPSHOT.
                            if ((UInt32)outParam["ReturnValue"] == WMI_JOB_STARTED)
                            {
                                if (Utility.JobCompleted(outParam, sysGlobals.m_MngScope) == true)
                                {
                                    Logger.WriteLogLine("VmExportVmBackupCheckpoint Task Completed");
                                }
                                else
                                {
                                    nResult = EC_ERROR_EXPORT_RCT_SNAPSHOT;
                                }
                            }    // Export virtual system operation run successfully
                            else if ((UInt32)outParam["ReturnValue"] == 0)
                            {
                                Logger.WriteLogLine("VmExportVmBackupCheckpoint Task Completed");
                            }
                            else
                            {
                                Logger.WriteLogLine(string.Format("VmExportVmBackupCheckpoint with error {0}", outParam["ReturnValue"]));
                                nResult = EC_ERROR_EXPORT_RCT_SNAPSHOT;
                            }

                        }
                        catch (Exception e)
                        {
                            Logger.WriteLogLine(string.Format("Exception: VmExportVmBackupCheckpoint failed with error {0}", e.ToString()));
                            // Any exception during lookup or export is logged and mapped to the
                            // export error code.
                            nResult = EC_ERROR_EXPORT_RCT_SNAPSHOT;
                        }
                    }
                }
            }

            // inParams and outParam hold only the last parameter objects assigned, and these are
            // released along with the machine object before returning.
            if (inParams != null)
            {
                inParams.Dispose();
            }
            if (outParam != null)
            {
                outParam.Dispose();
            }
            if (objVM != null)
            {
                objVM.Dispose();
            }

            Logger.WriteLogLine("VmExportVmBackupCheckpoint End");
            return nResult;
        } // end VmExportVmBackupCheckpoint

        /// <summary>
        /// Saves an 80x60 PNG thumbnail of the machine's screen to strFilename; returns true only
        /// when the image was written and false on session, lookup or WMI failure.
        /// </summary>
        public static bool GetVmThumbNail(string strFilename,
        string strVmName,
        string strVmUUID,
        string strTargetMachine,
        string strDomain,
        string strUsername,
        string strPassword)
        {
            Logger.WriteLogLine("GetVmThumbNail Start");
            SplitAuthInfo(ref strUsername, ref strDomain);
            int nResult = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword);
            // Any positive session code other than the transient one ends the call; a transient
            // error still lets it try.
            if (nResult > 0 && SessionManager.TransientConnectionErrorCode != nResult)
            {
                return false;
            }

            GlobalVars sysGlobals = SessionManager.FindSession(strTargetMachine);
            // Without a session there is no scope to search, so the machine is treated as not
            // found.
            ManagementObject objVM = sysGlobals == null ? null : Utility.GetTargetComputer(strVmName, sysGlobals.m_MngScope, strVmUUID);
            if (objVM == null)
            {
                return false;
            }

            // These sizes are both requested from WMI and used to walk the returned pixel buffer,
            // so they must stay in step.
            const int nWidth = 80;
            const int nHeight = 60;
            ManagementBaseObject inParams = sysGlobals.m_virtualSystemService.GetMethodParameters("GetVirtualSystemThumbnailImage");
            // The thumbnail call targets the machine's settings object, not the computer system
            // object itself.
            inParams["TargetSystem"] = Utility.GetVirtualMachineSettings(objVM).Path.Path;
            inParams["WidthPixels"] = (UInt16)nWidth;
            inParams["HeightPixels"] = (UInt16)nHeight;
            ManagementBaseObject outParam = sysGlobals.m_virtualSystemService.InvokeMethod("GetVirtualSystemThumbnailImage", inParams, null);
            // Anything other than 0 is a failure here; no job is waited on for this call.
            if ((UInt32)outParam["ReturnValue"] != 0)
            {
                Logger.WriteLogLine(string.Format("GetVirtualSystemThumbnailImage failed with error {0}", outParam["ReturnValue"]));
                return false;
            }

            // ImageData holds 16 bit RGB565 pixels
            byte[] imageData = (byte[])outParam["ImageData"];
            using (Bitmap thumbnail = new Bitmap(nWidth, nHeight))
            {
                for (int y = 0; y < nHeight; y++)
                {
                    for (int x = 0; x < nWidth; x++)
                    {
                        // Each pixel takes two bytes in row-major order, read little-endian as on
                        // x86. Example: x=2, y=1 reads bytes at offset (1*80+2)*2 = 164; the whole
                        // image needs 80*60*2 = 9600 bytes.
                        int pixel = BitConverter.ToUInt16(imageData, (y * nWidth + x) * 2);
                        // Splits RGB565 into 5-bit red, 6-bit green and 5-bit blue and scales each
                        // to 0..255. Example: 0xF800 gives red 31*255/31 = 255 with green and blue
                        // 0; 0x07E0 gives green 63*255/63 = 255.
                        thumbnail.SetPixel(x, y, Color.FromArgb((pixel >> 11) * 255 / 31, ((pixel >> 5) & 63) * 255 / 63, (pixel & 31) * 255 / 31));
                    }
                }
                // The bitmap is written as PNG whatever the file extension, then released by the
                // using block.
                thumbnail.Save(strFilename, ImageFormat.Png);
            }
            Logger.WriteLogLine("GetVmThumbNail End");
            return true;
        } // end GetVmThumbNail




        /// <summary>
        /// Converts a Recovery-type checkpoint into a reference point and, when the conversion runs
        /// as a job, fills refPointInfo from the reference point linked to that job. Returns 0 on
        /// success or an error code; a checkpoint of any other type is refused.
        /// </summary>
        public static int VmConvertVmBackupCheckpoint(
            string inStrVmName,
            string inStrIdGuid,
            string strChekpointUUIID, // reference point instance Id
            string strTargetMachine,
            string strDomain,
            string strUsername,
            string strPassword,
            out VmReferencePoint refPointInfo)
        {
            Logger.WriteLogLine("ConvertVmBackupCheckpoint Start");
            // A fresh VmReferencePoint is assigned first so the out value exists on every return,
            // including the early ones.
            refPointInfo = new VmReferencePoint();
            SplitAuthInfo(ref strUsername, ref strDomain);
            int nResult = 0;

            ManagementBaseObject objOutParam = null;
            ManagementBaseObject objInParams = null;

            nResult = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword);

            if (nResult > 0)
            {
                // 100 == network connection not available (transient) error so we will try to run the op anyway
                if (SessionManager.SessionAlreadyExistsErrorCode == nResult)
                {
                    return SessionManager.CylenoPluginInternalErrorCode;
                }
                if (SessionManager.TransientConnectionErrorCode == nResult)
                {
                    nResult = 0;
                }
                else
                {
                    return nResult;
                }
            }

            GlobalVars sysGlobals = SessionManager.FindSession(strTargetMachine);
            if (sysGlobals == null)
            {
                return SessionManager.CylenoPluginInternalErrorCode;
            }

            ManagementObject objVM = Utility.GetTargetComputer(inStrVmName, sysGlobals.m_MngScope, inStrIdGuid);
            if (objVM == null)
            {
                nResult = EC_ERROR_VM_NOT_FOUND;
            }
            else
            {
                // Get check points collection
                ManagementObjectCollection snapshots;
                Utility.GetVirtualSystemSnapshot(objVM, strChekpointUUIID, out snapshots, false, sysGlobals.wmiType);

                ManagementObject objCheckPoint;
                // Resolves the checkpoint from its UUID; a positive result is returned as is, and
                // a null checkpoint with a non-positive result becomes
                // EC_ERROR_CHECK_POINT_IS_MISSING.
                nResult = GetCheckPointObject(inStrVmName,
                    inStrIdGuid,
                    strChekpointUUIID,
                    strTargetMachine,
                    strDomain,
                    strUsername,
                    strPassword,
                    out objCheckPoint);

                if (nResult <= 0)
                {
                    if (objCheckPoint == null) // The VM does not have such snapshot, so it can not be converted
                    {

                        nResult = EC_ERROR_CHECK_POINT_IS_MISSING;
                    }
                    else
                    {
                        // Vm is ready to convert from checkpoint into restore point
                        try
                        {
                            // Only the type string decides whether conversion is allowed, compared
                            // case-insensitively.
                            string strChType = (string)objCheckPoint["VirtualSystemType"];
                            Logger.WriteLogLine(string.Format("Target ConvertVmBackupCheckpoint {0}, type {1}", objCheckPoint.Path.Path, strChType));
                            // We can convert only Recovery type to restore point type, otherwise, it is wrong type
                            if (strChType.Equals("Microsoft:Hyper-V:Snapshot:Recovery", StringComparison.InvariantCultureIgnoreCase))
                            {

                                // Convert the checkpoint to RCT restore point
                                try
                                {

                                    // ConvertToReferencePoint is called on the snapshot service,
                                    // taking the checkpoint's full WMI path.
                                    objInParams = sysGlobals.m_virtualSystemSnapshotService.GetMethodParameters("ConvertToReferencePoint");
                                    objInParams["AffectedSnapshot"] = objCheckPoint.Path.Path;

                                    objOutParam = sysGlobals.m_virtualSystemSnapshotService.InvokeMethod("ConvertToReferencePoint", objInParams, null);


                                    if ((UInt32)objOutParam["ReturnValue"] == WMI_JOB_STARTED)
                                    {
                                        if (Utility.JobCompleted(objOutParam, sysGlobals.m_MngScope))
                                        {
                                            Logger.WriteLogLine("ConvertVmBackupCheckpoint Task Completed");

                                            // The job path in the output lets the method bind to
                                            // the finished job and reach the reference point it
                                            // produced.
                                            ManagementObject jobInstance = new ManagementObject(
                                            sysGlobals.m_MngScope, new ManagementPath((string)objOutParam["Job"]), null);

                                            PropertyDataCollection jobProperties = jobInstance.Properties;
                                            ManagementObjectCollection refPointCol = jobInstance.GetRelated("Msvm_VirtualSystemReferencePoint");
                                            // Takes the first related reference point of the job;
                                            // its properties are copied field by field into
                                            // refPointInfo.
                                            ManagementObject refPoint = Utility.GetFirstObjectFromCollection(refPointCol, false);
                                            PropertyDataCollection refPointProperties = refPoint.Properties;

                                            refPointInfo.srtInstanceID = (string)refPoint["InstanceID"];
                                            refPointInfo.strElementName = (string)refPoint["ElementName"];
                                            refPointInfo.strVirtualSystemIdentifier = (string)refPoint["VirtualSystemIdentifier"];
                                            refPointInfo.nReferencePointType = (UInt16)refPoint["ReferencePointType"];
                                            refPointInfo.nConsistencyLevel = (UInt16)refPoint["ConsistencyLevel"];
                                            refPointInfo.lstVirtualDiskIdentifiers = new List<string>((string[])refPoint["VirtualDiskIdentifiers"]);
                                            refPointInfo.ResilientChangeTrackingIdentifiers = new List<string>((string[])refPoint["ResilientChangeTrackingIdentifiers"]);
                                        }
                                        else
                                        {
                                            nResult = EC_ERROR_CONVERT_RCT_SNAPSHOT;
                                        }
                                    }
                                    else if ((UInt32)objOutParam["ReturnValue"] == 0)
                                    {
                                        // When the call finishes at once, no job is available, so
                                        // refPointInfo keeps the values it was created with.
                                        Logger.WriteLogLine("ConvertVmBackupCheckpoint Task Completed");
                                    }
                                    else
                                    {
                                        Logger.WriteLogLine(string.Format("ConvertVmBackupCheckpointfailed with error {0}",
                                                            objOutParam["ReturnValue"]));
                                        nResult = EC_ERROR_CONVERT_RCT_SNAPSHOT;
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.WriteLogLine(string.Format("Exception: ConvertVmBackupCheckpoint failed with error {0}", e.ToString()));
                                    nResult = EC_ERROR_CONVERT_RCT_SNAPSHOT;
                                }
                                // Writes the collected reference point fields to the log; any
                                // exception here is swallowed so logging never changes nResult.
                                try
                                {
                                    Logger.WriteLogLine("RCT Reference object");
                                    Logger.WriteLogLine("--------------------");
                                    Logger.WriteLogLine(string.Format("   refPointInfo.srtInstanceID {0}", refPointInfo.srtInstanceID));
                                    Logger.WriteLogLine(string.Format("   refPointInfo.strElementName {0}", refPointInfo.strElementName));
                                    Logger.WriteLogLine(string.Format("   refPointInfo.strVirtualSystemIdentifier {0}", refPointInfo.strVirtualSystemIdentifier));
                                    Logger.WriteLogLine(string.Format("   refPointInfo.nReferencePointType {0}", refPointInfo.nReferencePointType));
                                    Logger.WriteLogLine(string.Format("   refPointInfo.nConsistencyLevel {0}", refPointInfo.nConsistencyLevel));
                                    foreach (string strDisk in refPointInfo.lstVirtualDiskIdentifiers)
                                    {
                                        Logger.WriteLogLine(string.Format("   refPointInfo.lstVirtualDiskIdentifiers {0}", strDisk));
                                    }
                                    foreach (string strIdent in refPointInfo.ResilientChangeTrackingIdentifiers)
                                    {
                                        Logger.WriteLogLine(string.Format("   refPointInfo.ResilientChangeTrackingIdentifiers {0}", strIdent));
                                    }
                                    Logger.WriteLogLine("--------------------");
                                }
                                catch (Exception e)
                                {
                                }
                            }
                            else
                            {
                                // A checkpoint of any type other than Recovery is refused with the
                                // conversion error code.
                                Logger.WriteLogLine(string.Format("Checkpoint type mismatch, CP type {0}", strChType));
                                nResult = EC_ERROR_CONVERT_RCT_SNAPSHOT;
                            }

                        }
                        catch (Exception e)
                        {
                            Logger.WriteLogLine(string.Format("Exception: ConvertVmBackupCheckpoint failed with error {0}", e.ToString()));
                            nResult = EC_ERROR_CONVERT_RCT_SNAPSHOT;
                        }
                    }
                }

            }

            // Only the last parameter objects and the machine object are released; the job and
            // reference point objects are not disposed here.
            if (objInParams != null)
            {
                objInParams.Dispose();
            }
            if (objOutParam != null)
            {
                objOutParam.Dispose();
            }
            if (objVM != null)
            {
                objVM.Dispose();
            }

            Logger.WriteLogLine("ConvertVmBackupCheckpoint End");
            return nResult;
        }

        /// <summary>
        /// Takes a checkpoint of the machine, optionally renames it and returns its id plus the
        /// machine's virtual disk paths. On v2 hosts nType may be a code at or above 40000 that
        /// picks both a snapshot type and a consistency level; lower values go to CreateSnapshot
        /// unchanged.
        /// </summary>
        public static int VmCreateCheckpoint(string inStrVmName,
            string inStrIdGuid,
            string strChekpointName,
            int nType,
            string strTargetMachine,
            string strDomain,
            string strUsername,
            string strPassword,
            out string outStrCheckPointId,
            out List<string> lstVirtualDisks)
        {
            Logger.WriteLogLine("VmCreateCheckpoint Start");
            SplitAuthInfo(ref strUsername, ref strDomain);
            int nResult = 0;

            ManagementBaseObject outParam = null;
            ManagementBaseObject objInParams = null;

            List<string> sysVirtualDisks = new List<string>();
            // The out list and the local list are the same object, so disks added later show up in
            // the caller's list without reassignment.
            lstVirtualDisks = sysVirtualDisks;
            // Empty until a checkpoint is found; on failure paths the caller gets an empty id and
            // an empty disk list.
            outStrCheckPointId = "";

            nResult = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword);

            if (nResult > 0)
            {
                // 100 == network connection not available (transient) error so we will try to run the op anyway
                if (SessionManager.SessionAlreadyExistsErrorCode == nResult)
                {
                    return SessionManager.CylenoPluginInternalErrorCode;
                }
                if (SessionManager.TransientConnectionErrorCode == nResult)
                {
                    nResult = 0;
                }
                else
                {
                    return nResult;
                }
            }

            GlobalVars sysGlobals = SessionManager.FindSession(strTargetMachine);
            if (sysGlobals == null)
            {
                return SessionManager.CylenoPluginInternalErrorCode;
            }

            ManagementObject objVM = Utility.GetTargetComputer(inStrVmName, sysGlobals.m_MngScope, inStrIdGuid);
            if (objVM == null)
            {

                Logger.WriteLogLine("No Matching VM found");
                nResult = EC_ERROR_VM_NOT_FOUND;
            }
            else
            {
                ManagementObject sysTargetVMSettingDataInstance;
                ManagementObjectCollection sysSnapshotSettingDataInstances;

                // Reads the machine's current settings before the checkpoint is taken; its related
                // devices supply the disk list later.
                ManagementObjectCollection sysTargetVMHarddiskSettings = objVM.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null, null, null, false, null);
                sysTargetVMSettingDataInstance = Utility.GetFirstObjectFromCollection(sysTargetVMHarddiskSettings, false);
                // Step 02. Perform the snapshot.
                if (wmiSystemClassV1 == sysGlobals.wmiType) // Windows 2008
                {
                    // The v1 call takes only the source machine path; no type or consistency
                    // options exist on this path.
                    objInParams = sysGlobals.m_virtualSystemService.GetMethodParameters("CreateVirtualSystemSnapshot");
                    objInParams["SourceSystem"] = objVM.Path.Path;
                    outParam = sysGlobals.m_virtualSystemService.InvokeMethod("CreateVirtualSystemSnapshot", objInParams, null);

                }
                if (wmiSystemClassV2 == sysGlobals.wmiType) // Windows 2012
                {
                    try
                    {
                        // The settings class is only instantiated when a code at or above 40000
                        // needs explicit consistency options.
                        ManagementClass mgmtClass = new ManagementClass(sysGlobals.m_MngScope, new ManagementPath("Msvm_VirtualSystemSnapshotSettingData"), null);
                        ManagementObject vsSnapshotSettings = null;
                        int applicationId = 0;
                        Logger.WriteLogLine(string.Format("snapshotType is set to: {0}",nType)); 
                        // Codes 40000-40002 become snapshot type 32768 and codes 40010-40012
                        // become type 2, each with consistency level 0, 1 or 2 from the last
                        // digit. Example: 40011 sends type 2 with ConsistencyLevel 1. Any other
                        // code from 40000 up is sent unchanged with level 0.
                        if (nType >= 40000)
                        {
                            if (nType == 40000)
                            {
                                nType = 32768;
                                applicationId = 0;
                            }
                            if (nType == 40001)
                            {
                                nType = 32768;
                                applicationId = 1;
                            }
                            if (nType == 40002)
                            {
                                nType = 32768;
                                applicationId = 2;
                            }
                            if (nType == 40010)
                            {
                                nType = 2;
                                applicationId = 0;
                            }
                            if (nType == 40011)
                            {
                                nType = 2;
                                applicationId = 1;
                            }
                            if (nType == 40012)
                            {
                                nType = 2;
                                applicationId = 2;
                            }
                            vsSnapshotSettings = mgmtClass.CreateInstance();
                            vsSnapshotSettings["ConsistencyLevel"] = applicationId;
                            // Disks that cannot be included in a checkpoint are skipped instead of
                            // making the call fail.
                            vsSnapshotSettings["IgnoreNonSnapshottableDisks"] = true;
                            vsSnapshotSettings.GetText(TextFormat.WmiDtd20);

                            Logger.WriteLogLine(vsSnapshotSettings.ToString());
                        }
                        objInParams = sysGlobals.m_virtualSystemSnapshotService.GetMethodParameters("CreateSnapshot");
                        objInParams["AffectedSystem"] = objVM.Path.Path;
                        objInParams["SnapshotType"] = nType;
                        // Settings are sent only when created above; otherwise the parameter is
                        // null and the service uses its defaults.
                        objInParams["SnapshotSettings"] = vsSnapshotSettings == null ? null : vsSnapshotSettings.GetText(TextFormat.WmiDtd20);

                        outParam = sysGlobals.m_virtualSystemSnapshotService.InvokeMethod("CreateSnapshot", objInParams, null);
                    }
                    catch (Exception e)
                    {
                        Logger.WriteLogLine(string.Format("Exception: Create virtual system snapshot failed with error {0}", e.ToString()));
                        nResult = EC_ERROR_CP_NOT_CREATE;
                    }
                }


                // Only continues when no exception was recorded while creating the checkpoint.
                if (nResult == 0)
                {
                    if ((UInt32)outParam["ReturnValue"] == WMI_JOB_STARTED)
                    {
                        if (Utility.JobCompleted(outParam, sysGlobals.m_MngScope))
                        {
                            ManagementObject objSnapshot = null;
                            // Fetches a single checkpoint object of the machine through the
                            // helper, called with an empty id and true; its settings are renamed
                            // and its InstanceID gives the id.
                            objSnapshot = Utility.GetVirtualSystemSnapshot(objVM, "", out sysSnapshotSettingDataInstances, true, sysGlobals.wmiType);

                            // Step 03: Change snapshot name/element name.
                            if (wmiSystemClassV1 == sysGlobals.wmiType && strChekpointName.Length > 0)
                            {
                                // v1 renames through ModifyVirtualSystem with the machine path, v2
                                // through ModifySystemSettings with the checkpoint settings alone;
                                // neither result is checked, and an empty name skips the rename.
                                objInParams = sysGlobals.m_virtualSystemService.GetMethodParameters("ModifyVirtualSystem");
                                objSnapshot["ElementName"] = strChekpointName;
                                objInParams["SystemSettingData"] = objSnapshot.GetText(TextFormat.WmiDtd20);
                                objInParams["ComputerSystem"] = objVM.Path.Path;

                                outParam = sysGlobals.m_virtualSystemService.InvokeMethod("ModifyVirtualSystem", objInParams, null);
                            }

                            if (wmiSystemClassV2 == sysGlobals.wmiType && strChekpointName.Length > 0)
                            {
                                objInParams = sysGlobals.m_virtualSystemService.GetMethodParameters("ModifySystemSettings");
                                objSnapshot["ElementName"] = strChekpointName;
                                objInParams["SystemSettings"] = objSnapshot.GetText(TextFormat.WmiDtd20);
                                outParam = sysGlobals.m_virtualSystemService.InvokeMethod("ModifySystemSettings", objInParams, null);
                            }

                            // Get snapshot guid, need this info to post to plugin
                            outStrCheckPointId = objSnapshot["InstanceID"].ToString().Substring(10, 36);

                            // Step 04: Form list of virtual disks which have to be backuped.
                            if (wmiSystemClassV1 == sysGlobals.wmiType)
                            {
                                // On v1 only resources whose subtype is exactly the virtual hard
                                // disk string count, and the first Connection entry is taken as
                                // the disk path.
                                ManagementObjectCollection allocDevs = sysTargetVMSettingDataInstance.GetRelated("Msvm_ResourceAllocationSettingData", "", null, null, null, null, false, null);
                                foreach (ManagementObject mgObj in allocDevs)
                                {
                                    try
                                    {
                                        // Resources missing the property or a connection throw and
                                        // are skipped by the empty catch, so one bad device does
                                        // not end the scan.
                                        if (Equals(mgObj["ResourceSubType"].ToString(), "Microsoft Virtual Hard Disk"))
                                        {
                                            var disks = (string[])mgObj["Connection"];
                                            Console.WriteLine(disks[0]);
                                            sysVirtualDisks.Add(disks[0]);
                                        }
                                    }
                                    catch (Exception e2)
                                    {
                                    }
                                }
                            }
                            if (wmiSystemClassV2 == sysGlobals.wmiType)
                            {
                                // On v2 the first HostResource of each storage allocation is taken
                                // as the disk path; failures per entry are skipped the same way.
                                ManagementObjectCollection allocDevs = sysTargetVMSettingDataInstance.GetRelated("Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null);
                                foreach (ManagementObject mgObj in allocDevs)
                                {
                                    try
                                    {
                                        var disks = (string[])mgObj["HostResource"];
                                        Console.WriteLine(disks[0]);
                                        sysVirtualDisks.Add(disks[0]);
                                    }
                                    catch (Exception e2)
                                    {
                                    }
                                }
                                Logger.WriteLogLine((string)objSnapshot["ConfigurationFile"]);
                                Logger.WriteLogLine((string)objSnapshot["SnapshotDataRoot"]);
                                Logger.WriteLogLine((string)objSnapshot["SnapshotDataRoot"]);
                            }

                            // Disks are collected only on the job path; an immediate return of 0
                            // below leaves the list empty.
                            if (objSnapshot != null)
                            {
                                objSnapshot.Dispose();
                            }


                        }
                        else
                        {
                            Logger.WriteLogLine("Failed to create snapshot VM");
                            nResult = EC_ERROR_CP_NOT_CREATE;
                        }
                    }    // Snapshot created successfully.
                    else if ((UInt32)outParam["ReturnValue"] == 0)
                    {
                        Logger.WriteLogLine("Snapshot was created successfully.");
                        ManagementObjectCollection cpol;
                        // store the created checkpoint id
                        ManagementObject objCheckPoint = Utility.GetVirtualSystemSnapshot(objVM, "", out cpol, true, sysGlobals.wmiType);
                        if (objCheckPoint != null)
                        {
                            // Takes the 36 characters starting at index 10, the length of a
                            // hyphenated GUID, from the checkpoint's InstanceID.
                            outStrCheckPointId = objCheckPoint["InstanceID"].ToString().Substring(10, 36);
                            objCheckPoint.Dispose();
                        }

                    }
                    else
                    {
                        // Any other return value is logged, together with the full output object,
                        // and reported as EC_ERROR_CP_NOT_CREATE.
                        Logger.WriteLogLine(string.Format("Create virtual system snapshot failed with error {0}", outParam["ReturnValue"]));
                        Logger.WriteLogLine(string.Format("Create virtual system snapshot failed with error {0}", outParam.ToString()));
                        nResult = EC_ERROR_CP_NOT_CREATE;
                    }
                }
            }

            // Only the last parameter objects held in these variables and the machine object are
            // released.
            if (objInParams != null)
            {
                objInParams.Dispose();
            }
            if (outParam != null)
            {
                outParam.Dispose();
            }
            if (objVM != null)
            {
                objVM.Dispose();
            }

            Logger.WriteLogLine("VmCreateCheckpoint End");
            return nResult;
        }


        /// <summary>
        /// Defines a new machine, reads its GUID from the returned path, then sets notes (v1 only),
        /// memory, CPU count and extra SCSI controllers. The GUID comes back in outStrGuid; the
        /// result is 0 or the code of the last failing step.
        /// </summary>
        public static int VmCreateMachine(string inStrVmName,
            int nRam,
            int nCpu,
            out string outStrGuid,
            int nVer,
            int nAddSCSI,
            string strNotes,
            string strTargetMachine,
            string strDomain,
            string strUsername,
            string strPassword,
            string strConfigPath,
            bool nEnbSecureBoot)
        {
            Logger.WriteLogLine("VmCreateMachine started");
            Logger.WriteLogLine(
                string.Format("strNotes [{0}], nVer [{1}], nCpu [{2}]], nRam [{3}], nAddSCSI [{4}], config-path [{5}], secureboot [{6}], vm-ver[{7}]",
                strNotes,
                nVer,
                nCpu,
                nRam,
                nAddSCSI,
                strConfigPath,
                nEnbSecureBoot,
                nVer));

            int nResult = 0;
            ManagementObject vmUUID = null;
            string strGuid = "";
            // The out GUID starts empty so every early return hands back an empty string.
            outStrGuid = strGuid;

            // The credentials go to the session exactly as passed; session outcomes follow the
            // same rules as the other methods.
            nResult = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword);

            if (nResult > 0)
            {
                // 100 == network connection not available (transient) error so we will try to run the op anyway
                if (SessionManager.SessionAlreadyExistsErrorCode == nResult)
                {
                    return SessionManager.CylenoPluginInternalErrorCode;
                }
                if (SessionManager.TransientConnectionErrorCode == nResult)
                {
                    nResult = 0;
                }
                else
                {
                    return nResult;
                }
            }

            GlobalVars sysGlobals = SessionManager.FindSession(strTargetMachine);
            if (sysGlobals == null)
            {
                return SessionManager.CylenoPluginInternalErrorCode;
            }

            ManagementBaseObject inParams = null;
            ManagementBaseObject outParam = null;
            if (wmiSystemClassV1 == sysGlobals.wmiType)
            {
                inParams = sysGlobals.m_virtualSystemService.GetMethodParameters("DefineVirtualSystem");
                // The machine's name, notes, version and configuration path go into the global
                // settings instance; secure boot is always passed as false on v1.
                inParams["SystemsettingData"] = GetVirtualSystemGlobalSettingDataInstance(
                                                    sysGlobals.m_MngScope, inStrVmName, strNotes, nVer,
                                                    sysGlobals.wmiType, strConfigPath, false);
                inParams["ResourcesettingData"] = null;
                inParams["Sourcesetting"] = null;
                Logger.WriteLogLine("DefineVirtualSystem started");
                outParam = sysGlobals.m_virtualSystemService.InvokeMethod("DefineVirtualSystem", inParams, null);
            }
            if (wmiSystemClassV2 == sysGlobals.wmiType)
            {
                inParams = sysGlobals.m_virtualSystemService.GetMethodParameters("DefineSystem");
                // On v2 the secure boot flag from the caller is passed on, and no resource
                // settings or reference configuration are supplied.
                inParams["SystemSettings"] = GetVirtualSystemGlobalSettingDataInstance(
                                                    sysGlobals.m_MngScope, inStrVmName, strNotes, nVer,
                                                    sysGlobals.wmiType, strConfigPath, nEnbSecureBoot);
                inParams["ResourceSettings"] = null;
                inParams["ReferenceConfiguration"] = null;
                Logger.WriteLogLine("DefineSystem started");
                Logger.WriteLogLine(inParams["SystemSettings"].ToString());
                outParam = sysGlobals.m_virtualSystemService.InvokeMethod("DefineSystem", inParams, null);                
            }

            // A started job must complete before the new machine path can be read; a failed job or
            // any return value other than 0 ends the call with EC_ERROR_VM_NOT_CREATE and an empty
            // GUID.
            if ((UInt32)outParam["ReturnValue"] == WMI_JOB_STARTED)
            {
                if (Utility.JobCompleted(outParam, sysGlobals.m_MngScope))
                {
                    Logger.WriteLogLine("Completed creating the VM");
                    if (wmiSystemClassV1 == sysGlobals.wmiType)
                    {
                        // v1 returns the new machine's path in DefinedSystem, v2 in
                        // ResultingSystem.
                        vmUUID = new ManagementObject(outParam["DefinedSystem"].ToString());
                    }
                    if (wmiSystemClassV2 == sysGlobals.wmiType)
                    {
                        vmUUID = new ManagementObject(outParam["ResultingSystem"].ToString());
                    }
                }
                else
                {
                    Logger.WriteLogLine(string.Format("ERROR: Couldn't create the machine {0}", 1));
                    nResult = EC_ERROR_VM_NOT_CREATE;
                    if (inParams != null)
                    {
                        inParams.Dispose();
                    }
                    if (outParam != null)
                    {
                        outParam.Dispose();
                    }
                    outStrGuid = strGuid;
                    Logger.WriteLogLine("VmCreateMachine end");
                    return nResult;
                }

            }
            else if ((UInt32)outParam["ReturnValue"] == 0)
            {
                Logger.WriteLogLine("Completed creating the VM");
                if (wmiSystemClassV1 == sysGlobals.wmiType)
                {
                    vmUUID = new ManagementObject(outParam["DefinedSystem"].ToString());
                }
                if (wmiSystemClassV2 == sysGlobals.wmiType)
                {
                    vmUUID = new ManagementObject(outParam["ResultingSystem"].ToString());
                }

            }
            else
            {

                // the VM was not successfully created
                nResult = EC_ERROR_VM_NOT_CREATE;
                if (inParams != null)
                {
                    inParams.Dispose();
                }
                if (outParam != null)
                {
                    outParam.Dispose();
                }
                outStrGuid = strGuid;

                Logger.WriteLogLine("VmCreateMachine end");
                return nResult;
            }

            // Splits the machine's WMI object path on commas and takes the key that starts with
            // Name=; Substring(6, 36) skips the five characters of Name= plus the opening quote.
            // Example: Name="<36-character GUID>" yields just the GUID. If no such key exists,
            // strGuid keeps the whole path.
            strGuid = vmUUID.ToString();
            String[] strings = strGuid.Split(',');
            for (int i = 0; i < strings.Length; i++)
            {
                if (strings[i].StartsWith("Name="))
                {
                    strGuid = strings[i].Substring(6, 36);
                    Logger.WriteLogLine(string.Format("Aquired new system ID: {0}", strGuid));
                    break;
                }
            }

            // The new machine is looked up again by name and GUID, so later settings are applied
            // to a fresh object.
            ManagementObject vm = Utility.GetTargetComputer(inStrVmName, sysGlobals.m_MngScope, strGuid);
            if (vm == null)
            {
                Logger.WriteLogLine("Couldn't find the target vm ");
                nResult = EC_ERROR_VM_NOT_FOUND;
            } else 
            {
                if (wmiSystemClassV1 == sysGlobals.wmiType)
                {
                    // Notes are applied separately only on v1; the v2 settings instance already
                    // carried them into DefineSystem.
                    SetVmNotes(vm, strNotes, sysGlobals);
                }

                Logger.WriteLogLine(string.Format("Setting RAM size to {0}", nRam));
                // Memory is passed as a decimal string; a failure is logged and kept as the
                // result, but the later steps still run.
                nResult = SetVmRamSize(vm, string.Format("{0}", nRam), sysGlobals);
                if (nResult > 0)
                {
                    Logger.WriteLogLine(string.Format("ERROR: Setting RAM size to {0}", nRam));
                }

                Logger.WriteLogLine(string.Format("Setting CPU number {0}", nCpu));
                // A failing CPU step overwrites any earlier error code, so the last failing step
                // decides the result.
                int nStepResult = SetCpuCount(vm, (ulong)nCpu, sysGlobals);
                if (nStepResult > 0)
                {
                    Logger.WriteLogLine(string.Format("ERROR: Setting CPU number {0}", nCpu));
                    nResult = nStepResult;
                }

                // Adds one SCSI controller per count; zero or a negative count adds none, and each
                // failure replaces nResult.
                for (int i = 0; i < nAddSCSI; i++)
                {
                    Logger.WriteLogLine(string.Format("Adding SCSI controller({0})", i));
                    nStepResult = AddSCSIController(inStrVmName, strGuid, sysGlobals);
                    if (nStepResult > 0)
                    {
                        nResult = nStepResult;
                    }
                }
            }


            // Releases the define call's parameter objects; the machine objects are not disposed
            // here.
            if (inParams != null)
            {
                inParams.Dispose();
            }
            if (outParam != null)
            {
                outParam.Dispose();
            }
            // The GUID is returned even when a later settings step failed, so the caller can still
            // find the machine.
            outStrGuid = strGuid;

            Logger.WriteLogLine("VmCreateMachine end");
            return nResult;
        }
    }
}
