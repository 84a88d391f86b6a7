namespace Hypvmng
{
  /// <summary>Resource type strings for Other Resources</summary>
  public static class OtherResourceType
  {
    public const string DisketteController = "Microsoft Virtual Diskette Controller";
  }

  /// <summary>CIM resource types used for controllers, drives and disks</summary>
  public static class ResourceType
  {
    /// <summary>
    /// Some names share a value (17, 31), so either name selects the same resources.
    /// </summary>
    public const ushort IDE = 5;
    public const ushort ParallelSCSIHba = 6;
    public const ushort DriveDisk = 17;
    public const ushort ResTypDiskDrive = 17;
    public const ushort LogicalDisk = 31;
    public const ushort ResTypVirtualDisk = 31;
  }

  /// <summary>Operations of PhysicalDiskOperation</summary>
  public enum PhyDiskOperation
  {
    Offline = 0,
    Online = 1,
    Clear = 2,
    Initialize = 3
  }

  /// <summary>All this is is the MSI constants rewritten as C# constants.</summary>
  public static class ReturnCode
  {
    /// <summary>
    /// Completed and Started are not errors. Every failure code starts at Failed (0x8000), so the
    /// two groups are told apart by that range.
    /// </summary>
    public const uint Completed = 0x00000000;     /* the job completed successfully */
    public const uint Started = 0x00001000;     /* the job started */
    public const uint Failed = 0x00008000;     /* the job failed */
    public const uint AccessDenied = 0x00008001;     /* caller has insufficient permissions */
    public const uint NotSupported = 0x00008002;     /* not supported */
    public const uint Unknown = 0x00008003;     /* unknown */
    public const uint Timeout = 0x00008004;     /* call timed out */
    public const uint InvalidParameter = 0x00008005;     /* one or more parameters are invalid */
    public const uint SystemInUse = 0x00008006;     /* requested system is busy */
    public const uint InvalidState = 0x00008007;     /* cannot perform the requested operation while the item is in its current state*/
    public const uint IncorrectDataType = 0x00008008;     /* data type mismatch */
    public const uint SystemNotAvailable = 0x00008009;     /* system not available */
    public const uint OutofMemory = 0x0000800A;     /* out of memory */
  }




}
