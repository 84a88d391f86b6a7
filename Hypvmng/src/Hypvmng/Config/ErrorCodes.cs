/*
 * Integer error codes that the library's operations return and that callers compare against, plus
 * an enum that gives five of those same numbers Hyper-V specific names.
 */
namespace Hypvmng
{
	/// <summary>Errorcodes used as exceptionvalues</summary>
	public static class ErrorCodes
	{
		/// <summary>
		/// Zero is success, and the iSCSI entry points treat any session setup result above zero as
		/// a failure to inspect, so every other code here has to stay positive.
		/// </summary>
		public const int NoError = 0;
		public const int ErrorCreateVm = 1;
		public const int ErrorGetContoller = 2;
		public const int ErrorSetPhyDisk = 3;
		/// <summary>
		/// The iSCSI scope setup returns this value when either of its WMI namespaces fails to
		/// connect, and the iSCSI entry points then pass it on to their callers as ErrorConnection
		/// (14).
		/// </summary>
		public const int ErrorGetHypervApi = 4;
		public const int ErrorGetPhyDisk = 5;
		public const int ErrorCreateSCSICtrl = 6;
		public const int ErrorFindVm = 7;
		public const int ErrorBufferToSmall = 8;
		public const int ErrorGetVmSettings = 9;
		public const int ErrorCreateNetworkAdapter = 10;
		public const int ErrorChangeState = 11;
		public const int ErrorCreateVDisk = 12;
		public const int ErrorSystemInfo = 13;
		public const int ErrorConnection = 14;
		public const int ErrorGetCheckpoint = 15;
		public const int ErrorGeneralException = 16;
		public const int ErrorFindZeroVm = 17;
		public const int ErrorImportSystemDef = 18;
		public const int ErrorNotInCluster = 19;
		public const int ErrorSetVmMemory = 20;
		public const int ErrorStartProcess = 21;
		public const int ErrorMountFailed = 22;
		public const int ErrorUnMountFailed = 23;
		public const int ErrorSetParentVhdFailed = 24;
		public const int ErrorServiceAlreadyStarted = 25;
		public const int ErrorServiceAlreadyStopped = 26;
		public const int ErrorServiceOperation = 27;
        public const int ErrorConnectRootScope = 28;
        public const int ErrorShutdownRestart = 29;
        public const int ErrorCreateCheckpoint = 30;
        public const int ErrorCreateReferencePoint = 31;
        public const int ErrorExportCheckPoint = 32;
        public const int ErrorGetReferencePoints = 33;
	    /// <summary>
	    /// Values 34 to 39 are not assigned, so the numbering resumes at 40.
	    /// </summary>
	    public const int ErrorNoDeviceFound = 40;
        public const int ErrorRemoveDisk = 41;

        //ISCSI
	    public const int ErrorSessionAlreadyExists = 100;
        /// <summary>
        /// The iSCSI entry points treat ErrorSessionAlreadyExists (100) from session setup as
        /// success and reuse the existing session. The iSCSI failures from here on run from 200 to
        /// 207.
        /// </summary>
        public const int ErrorIscisiPotalNotFound = 200;
        public const int ErrorIscisiTargetNotFound = 201;
        public const int ErrorIscisiRefreshTargetList = 202;
        public const int ErrorIscisiConnectTarget = 203;
        public const int ErrorIscisiLogoutTarget = 204;
        public const int ErrorIscisiGetTargetDisks = 205;
        public const int ErrorIscisiGetPortalList = 206;
        public const int ErrorIscisiAddPortalItem = 207;

          
    }

	/// <summary>Errorcodes returned by the Hyper-V operations</summary>
	public enum HyperVErrorCodes
	{
		/// <summary>
		/// Each member reuses an ErrorCodes value, so an int cast to this enum reads 14 as
		/// InternalError and 7 as TargetComputerNotFound; any other number has no named member.
		/// </summary>
		InternalError = ErrorCodes.ErrorConnection,
		TargetComputerNotFound = ErrorCodes.ErrorFindVm,
		ChekpointNotFound = ErrorCodes.ErrorGetCheckpoint,
		GuestMachinesNotFound = ErrorCodes.ErrorFindZeroVm,
		GuestInfoFailed = ErrorCodes.ErrorGetVmSettings
	}
}
