/*
 * Holds the shared WMI connection state as public fields that other code fills in and reads:
 * service and host management objects, a KVP exchange class, management scopes for several
 * namespaces, target machine credentials, a session id and a WMI type value. Nothing here opens
 * connections; it only stores the handles. When an instance is finalized, it disposes the
 * management objects and the class it holds. The scopes, strings and other values are left
 * untouched.
 */
using System;

using System.Management;

namespace Hypvmng
{
    public class GlobalVars
    {
        public bool objectInitiated;

        public ManagementObject m_virtualSystemService;
        public ManagementObject m_win32Share;
        public ManagementObject m_imageManagementSystemService;
        public ManagementObject m_virtualSystemSnapshotService;
        public ManagementObject m_virtualSystemSnapshotServiceHyp;
        public ManagementClass m_KvpExchangeDataItem;

        public ManagementObject m_hostInstance;

        public ManagementScope m_MngScope;
        public ManagementScope m_RootScope;
        public ManagementScope m_ClusterScope;
        public ManagementScope m_hypvClusterv2;
        public ManagementScope m_DedupeScope;
        public ManagementScope m_CimV2Scope;
        public ManagementScope m_StorageScope;
        public ManagementScope m_storageWmi;
        public int wmiType;

        // Specify the Domain and MachineName
        public string strTargetMachine = "";
        public string strDomain = "";

        // Specifiy the Username and Password
        public string strUsername = "";
        public string strPassword = "";

        public string nSessionId;

        //Destructor and CleanUp
        private void CleanUp()
        {
            // Each object field is disposed only if it was assigned, so cleanup works when just
            // some services were ever looked up; the scope fields are not released here.
            if (m_virtualSystemService != null)
            {
                m_virtualSystemService.Dispose();
            }
            if (m_win32Share != null)
            {
                m_win32Share.Dispose();
            }
            if (m_imageManagementSystemService != null)
            {
                m_imageManagementSystemService.Dispose();
            }
            if (m_virtualSystemSnapshotService != null)
            {
                m_virtualSystemSnapshotService.Dispose();
            }
            if (m_virtualSystemSnapshotServiceHyp != null)
            {
                m_virtualSystemSnapshotServiceHyp.Dispose();
            }
            if (m_KvpExchangeDataItem != null)
            {
                m_KvpExchangeDataItem.Dispose();
            }
            if (m_hostInstance != null)
            {
                m_hostInstance.Dispose();
            }
            // After the disposals, this asks the runtime for a full garbage collection.
            GC.Collect();
        }

        /// <summary>
        /// The finalizer is the only caller of CleanUp in this class, so the WMI objects are
        /// released whenever the garbage collector finalizes this instance, not at a point the
        /// caller picks.
        /// </summary>
        ~GlobalVars()
        {
            CleanUp();
        }

    }
}
