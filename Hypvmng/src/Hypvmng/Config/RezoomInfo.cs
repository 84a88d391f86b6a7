using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;
namespace Hypvmng
{
  /// <summary>
  /// Disk Information Structure
  /// </summary>
  public struct RezoomDiskInfo
  {
    /// <summary>
    /// Stored in List&lt;RezoomDiskInfo&gt;, an entry cannot be changed in place: copy it out, set
    /// the field, then write it back to the list.
    /// </summary>
    public string strFileName;
    /// <summary>
    /// A plain int, so any value is accepted and nothing in this struct limits it to known
    /// controller kinds.
    /// </summary>
    public int nControllerType;
    /// <summary>
    /// Defaults to 0, so an entry that was never set looks the same as unit 0.
    /// </summary>
    public int nUnitNum;
    /// <summary>
    /// The two flags are independent and both default to false. Nothing here stops both being true
    /// at once.
    /// </summary>
    public bool isTarget;
    public bool isConfigFile;
  };

  /// <summary>
  /// VM snapshot Information structure
  /// </summary>
  public struct RezoomVmSnapshotInfo
  {
    /// <summary>
    /// Final Name of Snapshot
    /// </summary>
    public string strSSname;
    /// <summary>
    /// Creation date
    /// </summary>
    public string strSSCreateDate;
    /// <summary>
    /// System GUID
    /// </summary>
    public string strSSGUID;
    /// <summary>
    /// VMCX or XML file, depending on HypV API version
    /// </summary>
    public string strSSConfigFile;
    /// <summary>
    /// GUID os Parent (Snapshot or base)
    /// </summary>
    public string strSSParentGUID;
    /// <summary>
    /// on Saved system, default not ussed
    /// </summary>
    public string strSSSavedBin;
    /// <summary>
    /// on saved system, default not used
    /// </summary>
    public string strSSSavedVsv;
    /// <summary>
    /// on saved system, default not used
    /// </summary>
    public string strSSSavedVMRS;
    /// <summary>
    /// True, if system is saved
    /// </summary>
    public bool isSaved;
    /// <summary>
    /// true, if system has HDD on IDE controller
    /// </summary>
    public bool isIDEPresent;
    /// <summary>
    /// Number of SCSI disk
    /// </summary>
    public int nSCSIPresent;
    /// <summary>
    /// Disk Information
    /// </summary>
    public List<RezoomDiskInfo> lstVirtualDisk;
  };
    /// <summary>
    /// VM Information structure
    /// </summary>
    public struct RezoomVmInfo
    {
      /// <summary>
      /// Name of VM
      /// </summary>
      public string strVMname;
      /// <summary>
      /// System GUID
      /// </summary>
      public string strVMGUID;
      /// <summary>
      /// config file name, .xml or .vmcx
      /// </summary>
      public string strVmConfigFile;
      /// <summary>
      /// Operating System
      /// </summary>
      public string strVmOsName;
      /// <summary>
      /// Date of configuration update
      /// </summary>
      public string strVmDumpDate;
      /// <summary>
      /// DNS name of system
      /// </summary>
      public string strDnsName;
      /// <summary>
      /// List of IPv4 addresses
      /// </summary>
      public string strIpV4List;
      /// <summary>
      /// List of IPv6 addresses
      /// </summary>
      public string strIpV6List;
      /// <summary>
      /// Versio of OS
      /// </summary>
      public string strOsVersion;
      /// <summary>
      /// Memory
      /// </summary>
      public string strMemory;
      /// <summary>
      /// CPU Count
      /// </summary>
      public string strProcessorCount;
      /// <summary>
      /// Number of snapshots
      /// </summary>
      public string strSnapshotCount;
      /// <summary>
      /// If saved, .bin file
      /// </summary>
      public string strSavedBin;
      /// <summary>
      /// If saved, .vsv file
      /// </summary>
      public string strSavedVsv;
      /// <summary>
      /// If saved, VMRS file for 2012
      /// </summary>
      public string strSavedVMRS;
      /// <summary>
      /// default snapshot location
      /// </summary>
      public string strSnapLocation;
      /// <summary>
      /// True, if IDE disk is present
      /// </summary>
      public bool isIDEPresent;
      /// <summary>
      /// number of SCSI disk present
      /// </summary>
      public int nSCSIPresent;
      /// <summary>
      /// True, if system is saved
      /// </summary>
      public bool isSaved;
      /// <summary>
      /// Hyper-V version
      /// </summary>
      public int nHypVersion;
      /// <summary>
      /// Parent disk GUID
      /// </summary>
      public string strParentGUID;
      /// <summary>
      /// Disk information
      /// </summary>
      public List<RezoomDiskInfo> lstVirtualDisk;
      /// <summary>
      /// Snapshot information
      /// </summary>
      public List<RezoomVmSnapshotInfo> lstVirtualSnapshots;
  };

  /// <summary>
  /// error structure used in API when error were found on target system
  /// </summary>
  public struct RezoomImageError
  {
    /// <summary>
    /// Zero is also the default value, so an unset error looks the same as an error coded 0.
    /// </summary>
    public int errorCode;
    /// <summary>
    /// Null in a default instance, so readers should not assume text is present.
    /// </summary>
    public string errorStr;
  }

}
