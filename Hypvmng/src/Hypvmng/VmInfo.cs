using System;
using System.Collections.Generic;
using System.Management;
using System.Xml.XPath;

  /// <summary>
  /// Disk size information
  /// </summary>
  public struct VmDiskInfo
  {
    /// <summary>
    /// system GUID
    /// </summary>
    public string strInstanceUUID;
    /// <summary>
    /// File name of VHD(X) file
    /// </summary>
    public string strVirtualDisk;
    /// <summary>
    /// Size of VHD(X) file
    /// </summary>
    public string strDiskSize; 
  };

  /// <summary>
  /// VM snapshot information
  /// </summary>
  public struct VmCheckPointData
  {
    /// <summary>
    /// Snapshot name
    /// </summary>
    public string strCheckpointName;
    /// <summary>
    /// System GUID
    /// </summary>
    public string strCheckpointID;
    /// <summary>
    /// snapshot creation date
    /// </summary>
    public string strCheckpointDate;
    /// <summary>
    /// disk information
    /// </summary>
    public List<VmDiskInfo> lstSnapshotVirtualDisk;
  };

  /// <summary>
  /// vm config data
  /// </summary>
  public struct VmGuestInfo
  {
    //
    // WMI properties
    //
    /// <summary>
    /// System name 
    /// </summary>
    public String strGuestName;        // (computer system) 
    /// <summary>
    /// System GUID
    /// </summary>
    public String strGuestUUID;        // (computer system)
    /// <summary>
    /// summary note about system
    /// </summary>
    public String strGuestNotes;       // (virtual system setting data)
    /// <summary>
    /// mac address of NICs
    /// </summary>
    public List<string> lstMacAddress; // I've only seen one address per VM, but for generality 
                                       //     it becomes a list. 
    //
    // KVPs
    //
    public String strGuestOsName;      // (FullyQualifiedOSName)
    /// <summary>
    /// VmGuestInfo is a struct, so assigning it copies these string references, but every copy
    /// shares the same lstMacAddress list. Changing the list through one copy is seen through all
    /// of them.
    /// </summary>
    public String strFullyQualifiedDomainName; // (domain name
    /// <summary>
    /// A single string rather than a list like lstMacAddress, so several addresses have to share
    /// this one value.
    /// </summary>
    public String strNetworkAddressIPv4;
    /// <summary>
    /// Kept apart from the IPv4 field, so either one can stay null while the other is set.
    /// </summary>
    public String strNetworkAddressIPv6; // (NICs)
    /// <summary>
    /// The version is kept as text, so it must be parsed before versions are compared. Plain
    /// ordinal string comparison puts "10.0" before "6.3", because '1' sorts before '6'.
    /// </summary>
    public String strGuestOSVersion;



    // Microsoft:Hypervisor\Partition Memory Size
    //     is it calculated at startup based on MemLimit/MemWeight?
    //Top guest: virtual quantity, dynamic memory enabled
    //Parent partion: min, limit, priority

    //
    // KVPs: memory
    //
    /// <summary>
    /// Guest memory,MB
    /// </summary>
    public String strMemLimit;
    /// <summary>
    /// memory priority
    /// </summary>
    public String strMemWeight;
    /// <summary>
    /// Memory, MB
    /// </summary>
    public String strMemVirtualQuantity;
    /// <summary>
    /// min, MB
    /// </summary>
    public String strMemTargetMemoryBuffer;
    /// <summary>
    /// true if dynamic memory option is true
    /// </summary>
    public String strMemDynamicMemoryEnabled; // (resource allocation) 

    // Microsoft:Hypervisor Virtual Processor\Guest Run Time%
    //    Percentage of time a VM is running
    //Top guest:
    //Parent partion: reservation, limit, priority, socket count, threads/core

    //
    // KVPs: processor allocation
    //
    /// <summary>
    /// count
    /// </summary>
    public String strCpuVirtualQuantity;      // (resource allocation)
    /// <summary>
    /// Minimum, count
    /// </summary>
    public String strCpuReservation;          // (resource allocation)
    /// <summary>
    /// Max count
    /// </summary>
    public String strCpuLimit;                // (resource allocation)
    /// <summary>
    /// priority
    /// </summary>
    public String strCpuWeight;               // (resource allocation)

    // (system feature capabilities)
    /// <summary>
    /// socket count per core
    /// </summary>
    public String strCpuSocketCount;
    /// <summary>
    /// threads per core
    /// </summary>
    public String strCpuThreadsEnabled;

    // (virtual system setting data)
    /// <summary>
    /// System generation,1/2
    /// </summary>
    public String strVmGeneration;
  }

  /// <summary>
  /// vm reference point data
  /// </summary>
  public struct VmReferencePoint
  {
    /// <summary>
    /// always 1
    /// </summary>
    public int nReferencePointType; // always 1: default
    /// <summary>
    /// 1 = crash, 2 application, 3 filesystem
    /// </summary>
    public int nConsistencyLevel;
    /// <summary>
    /// reference point name
    /// </summary>
    public string strElementName;
    /// <summary>
    /// reference point instance ID
    /// </summary>
    public string srtInstanceID;
    /// <summary>
    /// GUID of system
    /// </summary>
    public string strVirtualSystemIdentifier;
    /// <summary>
    /// list of disk GUIDs
    /// </summary>
    public List<string> lstVirtualDiskIdentifiers;
    /// <summary>
    /// Change tracking GUID
    /// </summary>
    public List<string> ResilientChangeTrackingIdentifiers;
  };
