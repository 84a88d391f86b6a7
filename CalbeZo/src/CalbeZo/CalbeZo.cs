/*
 * Exposes virtual-machine, disk, share, service and host operations to callers that hold raw
 * UTF-16 character pointers. Each method copies every pointer argument into a managed string. It
 * then forwards those strings, with its integer and boolean arguments, to the matching static
 * method of HypOperations and returns that integer result unchanged. Every operation except
 * WriteLogLine also takes a target machine, domain, user name and password. No state is kept
 * between calls, so the methods can be called in any order. Only the two checkpoint methods catch
 * exceptions, mapping them to 101.
 */
using System;
using System.Runtime.InteropServices;

using Hypvmng;

namespace CalbeZo
{
/// <summary>
/// The class has no fields, so one instance can serve every operation.
/// </summary>
public class IBOperations
{
    /// <summary>
    /// Passes the native vector to Module1.Tidy with arguments true and 0, the same call
    /// NativeVector.Release makes.
    /// </summary>
    unsafe public void WriteLogLine(NativeCpp.NativeVector* strLogLine)
    {
        Module1.Tidy(strLogLine, true, 0u);
    }    

    /// <summary>
    /// Each pointer is read as a null-terminated string, copying characters up to the first zero
    /// char, so every argument must point at a valid, terminated buffer or the read runs past it.
    /// </summary>
    unsafe public int VmDeleteMachine(char* chVmName, char* chIdGuid, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
        string sVmName = new string(chVmName);
        string sIdGuid = new string(chIdGuid);
        string sTargetMachine = new string(chTargetMachine);
        string sTargetDomain = new string(chTargetDomain);
        string sUsername = new string(chUsername);
        string sPassword = new string(chPassword);
        return HypOperations.VmDeleteMachine(sVmName, sIdGuid, sTargetMachine, sTargetDomain, sUsername, sPassword);
    }

    /// <summary>
    /// Key and value travel between the VM identity and the credentials, in the order
    /// HypOperations.VmAddKeyPair takes them.
    /// </summary>
    unsafe public int VmAddKeyPair(char* chVmName, char* chIdGuid, char* chKey, char* chValue, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
        string sVmName = new string(chVmName);
        string sIdGuid = new string(chIdGuid);
        string sKey = new string(chKey);
        string sValue = new string(chValue);
        string sTargetMachine = new string(chTargetMachine);
        string sTargetDomain = new string(chTargetDomain);
        string sUsername = new string(chUsername);
        string sPassword = new string(chPassword);
        return HypOperations.VmAddKeyPair(sVmName, sIdGuid, sKey, sValue, sTargetMachine, sTargetDomain, sUsername, sPassword);
    }

    /// <summary>
    /// bDoShare is marshalled as a one-byte boolean, so a native caller passes a single byte where
    /// zero means false.
    /// </summary>
    unsafe public int SetNetworkShare(
                                        [MarshalAs(UnmanagedType.U1)] bool bDoShare,
                                        char* chShareFolder,
                                        char* chShareName,
                                        char* chShareDesciption,
                                        char* chSharePassword,
                                        char* chTargetMachine,
                                        char* chTargetDomain,
                                        char* chUsername,
                                        char* chPassword
                                     )
    {
        string sShareFolder = new string(chShareFolder);
        string sShareName = new string(chShareName);
        string sShareDesciption = new string(chShareDesciption);
        string sSharePassword = new string(chSharePassword);

        string sTargetMachine = new string(chTargetMachine);
        string sTargetDomain = new string(chTargetDomain);
        string sUsername = new string(chUsername);
        string sPassword = new string(chPassword);
        
        // A nullable uint fixed at 99; together with the constants true and 0 in the call below,
        // these settings are not chosen by the caller.
        uint? share_accessability = 99;

        return HypOperations.SetNetworkShare(bDoShare, true, sShareFolder, sShareName, 0, share_accessability, sShareDesciption, sSharePassword, sTargetMachine, sTargetDomain, sUsername, sPassword);
    }

    unsafe public int HostCreateFolder(char* chFolderPath, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
        string sFolderPath = new string(chFolderPath);
        string sTargetMachine = new string(chTargetMachine);
        string sTargetDomain = new string(chTargetDomain);
        string sUsername = new string(chUsername);
        string sPassword = new string(chPassword);

        return HypOperations.CreateFolder(sFolderPath, sTargetMachine, sTargetDomain, sUsername, sPassword);
    }

    /// <summary>
    /// nNewState is forwarded as is with no range check here, so any int reaches
    /// VMChangeStateMachine.
    /// </summary>
    unsafe public int VmChangeStateMachine(char* chVmName, char* chIdGuid, int nNewState, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
        string sVmName = new string(chVmName);
        string sIdGuid = new string(chIdGuid);
        string sTargetMachine = new string(chTargetMachine);
        string sTargetDomain = new string(chTargetDomain);
        string sUsername = new string(chUsername);
        string sPassword = new string(chPassword);
        
        return HypOperations.VMChangeStateMachine(sVmName, sIdGuid, nNewState, sTargetMachine, sTargetDomain, sUsername, sPassword);
    }

    /// <summary>
    /// The network name and MAC address are passed to AddNetworkAdapter after the credentials,
    /// unlike this method's own parameter order; keep that order if either signature changes.
    /// </summary>
    unsafe public int VmAddNetWorkAdapter(char* chVmName, char* chIdGuid, char* chNetworkName, char* chAddressMAC, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
        string sVmName = new string(chVmName);
        string sIdGuid = new string(chIdGuid);
        string sNetworkName = new string(chNetworkName);
        string sAddressMAC = new string(chAddressMAC);
        string sTargetMachine = new string(chTargetMachine);
        string sTargetDomain = new string(chTargetDomain);
        string sUsername = new string(chUsername);
        string sPassword = new string(chPassword);
        return HypOperations.AddNetworkAdapter(sVmName, sIdGuid, sTargetMachine, sTargetDomain, sUsername, sPassword, sNetworkName, sAddressMAC);
    }

    /// <summary>
    /// Both integers pass through unchanged, and the controller text and unit are handed over next
    /// to the disk file.
    /// </summary>
    unsafe public int VmAddVirtualDisk(char* chVmName, char* chIdGuid, int nPhyDiskNum, char* chVirDiskFile, char* chController, int nControllerUnit, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
        string sVmName = new string(chVmName);
        string sIdGuid = new string(chIdGuid);
        string sVirDiskFile = new string(chVirDiskFile);
        string sChController = new string(chController);
        string sTargetMachine = new string(chTargetMachine);
        string sTargetDomain = new string(chTargetDomain);
        string sUsername = new string(chUsername);
        string sPassword = new string(chPassword);

        return HypOperations.AddVirtualDisk(sVmName, sIdGuid, nPhyDiskNum, sVirDiskFile, sChController, nControllerUnit, sTargetMachine, sTargetDomain, sUsername, sPassword);
    }

    /// <summary>
    /// Overload without a parent path; it sends an empty parent path and otherwise matches the
    /// overload below.
    /// </summary>
    unsafe public int CreateVirtualDisk(char* chVirDiskFilename, char* chVirDiskFilePath, int nType, int nFormat, UInt64 nMaxInternalSize, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
      String sTargetMachine = new String( chTargetMachine );
      String sTargetDomain = new String( chTargetDomain );
      String sUsername = new String( chUsername );
      String sPassword = new String( chPassword );  
      
      String sVirDiskFilename = new String( chVirDiskFilename );
      String sVirDiskFilePath = new String( chVirDiskFilePath );
      string sVirDiskParentPath = "";
      // nType and nFormat are narrowed to ushort without a check, so in an unchecked context only
      // their low 16 bits survive: 65537 becomes 1 and -1 becomes 65535.
      return HypOperations.CreateVirtualDisk(sVirDiskFilename, sVirDiskFilePath, sVirDiskParentPath, (ushort) nType, (ushort) nFormat, nMaxInternalSize, sTargetMachine, sTargetDomain, sUsername, sPassword);
    }

    /// <summary>
    /// Same as the overload above but reads the parent path from the caller, so that pointer must
    /// also be a valid terminated string.
    /// </summary>
    unsafe public int CreateVirtualDisk (char* chVirDiskFilename, char* chVirDiskFilePath, char* chVirDiskParentPath, int nType, int nFormat, UInt64 nMaxInternalSize, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
      String sTargetMachine = new String( chTargetMachine );
      String sTargetDomain = new String( chTargetDomain );
      String sUsername = new String( chUsername );
      String sPassword = new String( chPassword );  
      
      String sVirDiskFilename = new String( chVirDiskFilename );
      String sVirDiskFilePath = new String( chVirDiskFilePath );
      string sVirDiskParentPath = new String( chVirDiskParentPath );
      return HypOperations.CreateVirtualDisk(sVirDiskFilename, sVirDiskFilePath, sVirDiskParentPath, (ushort) nType, (ushort) nFormat, nMaxInternalSize, sTargetMachine, sTargetDomain, sUsername, sPassword);
    }
    
    /// <summary>
    /// Reads the VM, checkpoint and reference identifiers plus the export destination and forwards
    /// them ahead of the credentials.
    /// </summary>
    unsafe public int VmExportVmBackupCheckpoint(char* chVmName, char* chVmIdGuid, char* chCheckUUID, char* chReferenceID, char* chExportDestination, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
      String sTargetMachine = new String( chTargetMachine );
      String sTargetDomain = new String( chTargetDomain );
      String sUsername = new String( chUsername );
      String sPassword = new String( chPassword );  
      
      String sVmName = new String( chVmName );
      String sVmIdGuid = new String( chVmIdGuid );
      String sCheckUUID = new String( chCheckUUID );
      String sReferenceID = new String( chReferenceID );
      String sExportDestination = new String( chExportDestination );
      
      return HypOperations.VmExportVmBackupCheckpoint( sVmName, sVmIdGuid, sCheckUUID, sReferenceID, sExportDestination, sTargetMachine, sTargetDomain, sUsername, sPassword );
      
    }    

    /// <summary>
    /// Forwards to HypOperations.VmDeleteCheckpoint.
    /// </summary>
    unsafe public int VmGetDeleteCheckpoint(char* chVmName, char* chVmIdGuid, char* chCheckpointUUID, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
        String sVmName = new String( chVmName );
        String sVmIdGuid = new String( chVmIdGuid );
        String sCheckpointUUID = new String( chCheckpointUUID );
        String sTargetMachine = new String( chTargetMachine );
        String sTargetDomain = new String( chTargetDomain );
        String sUsername = new String( chUsername );
        String sPassword = new String( chPassword );  
        int ret = 0;
        try
        {
          ret = HypOperations.VmDeleteCheckpoint( sVmName, sVmIdGuid, sCheckpointUUID, sTargetMachine, sTargetDomain, sUsername, sPassword );
        }
        catch (Exception)
        {
          // Any exception from the delete becomes return code 101, so the caller gets a code
          // instead of an exception; the pointer reads above sit outside the try and are not
          // covered.
          return 101;
        }        
        return ret;
    }    
    
    unsafe public int VmGetApplyCheckpoint(char* chVmName, char* chVmIdGuid, char* chCheckpointUUID, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
        String sVmName = new String( chVmName );
        String sVmIdGuid = new String( chVmIdGuid );
        String sCheckpointUUID = new String( chCheckpointUUID );
        String sTargetMachine = new String( chTargetMachine );
        String sTargetDomain = new String( chTargetDomain );
        String sUsername = new String( chUsername );
        String sPassword = new String( chPassword );  
        int ret = 0;
        try
        {
          ret = HypOperations.VmApplyCheckpoint( sVmName, sVmIdGuid, sCheckpointUUID, sTargetMachine, sTargetDomain, sUsername, sPassword );
        }
        catch (Exception)
        {
          // Same mapping as the delete method: an exception during apply yields 101, otherwise the
          // callee's own code is returned.
          return 101;
        }        
        return ret;
    }    

    /// <summary>
    /// bWait is a one-byte boolean like bDoShare; the credentials go first and the operation,
    /// service id and wait flag last, matching HypOperations.ServiceOperation.
    /// </summary>
    unsafe public int ServiceOperation(int nOperation, int serviceID, 
         [MarshalAs(UnmanagedType.U1)] bool bWait, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
      String sTargetMachine = new String( chTargetMachine );
      String sTargetDomain = new String( chTargetDomain );
      String sUsername = new String( chUsername );
      String sPassword = new String( chPassword );  
      
      return HypOperations.ServiceOperation( sTargetMachine, sTargetDomain, sUsername, sPassword, nOperation, serviceID, bWait );
    }

    /// <summary>
    /// nOperation is forwarded unchecked, after the credentials.
    /// </summary>
    unsafe public int ShutRestOperation(int nOperation, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
        String sTargetMachine = new String(chTargetMachine);
        String sTargetDomain = new String(chTargetDomain);
        String sUsername = new String(chUsername);
        String sPassword = new String(chPassword);

        return HypOperations.ShutRestOperation(sTargetMachine, sTargetDomain, sUsername, sPassword, nOperation);
    }

    /// <summary>
    /// Unlike ServiceOperation, the operation and disk number precede the credentials here.
    /// </summary>
    unsafe public int PhysicalDiskOperation(int nOperation, int nPhyDiskNum, char* chTargetMachine, char* chTargetDomain, char* chUsername, char* chPassword)
    {
      String sTargetMachine = new String(chTargetMachine);
      String sTargetDomain = new String(chTargetDomain);
      String sUsername = new String(chUsername);
      String sPassword = new String(chPassword);

      return HypOperations.PhysicalDiskOperation(nOperation, nPhyDiskNum, sTargetMachine, sTargetDomain, sUsername, sPassword);
    }
}
}
