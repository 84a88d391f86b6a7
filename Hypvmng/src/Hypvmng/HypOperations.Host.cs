/*
 * Runs host-level WMI queries for a Hyper-V management layer and sets up the connections they use.
 * Each public entry point opens or reuses a session with SessionManager.BeginNewSession, fetches
 * its GlobalVars with FindSession, and queries the scopes stored there. m_RootScope (root\cimv2)
 * serves shares, volumes and system data, m_MngScope (the virtualization namespace) serves
 * switches and resource pools, and m_ClusterScope serves cluster nodes. GetManageObjectAndScope
 * connects those scopes into a GlobalVars and records in wmiType whether the v2 or v1
 * virtualization namespace answered; later code reads wmiType to pick class and property names.
 * The private helpers turn resource allocation settings into CIM DTD 2.0 text or fetch default
 * settings from primordial resource pools.
 */
using System;
using System.Collections.Generic;
using System.IO;   
using System.Management;
using System.Management.Instrumentation;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace Hypvmng
{
    public partial class HypOperations
    {
        /// <summary>
        /// Returns 0 and fills listShares with one "Name-[Path]" string per Win32_Share instance on
        /// the target. For example, share ADMIN$ at C:\Windows becomes "ADMIN$-[C:\Windows]".
        /// Session failures come back as the return value, with listShares left as an empty list.
        /// </summary>
        static public int GetNetworkShares(
            string strTargetMachine
            , string strDomain
            , string strUserName
            , string strPassword
            , out List<string> listShares)
        {
            Logger.WriteLogLine("Start HypOperations::GetNetworkShares");
            List<string> listShareRet = new List<string>();
            // listShares is assigned before any early return so the out value always exists; it is
            // the same list object that the loop fills later.
            listShares = listShareRet;
            int nRet = 0;
            // A positive result is an error, except ErrorSessionAlreadyExists, which means a
            // session for this target can be reused and is turned into success. ErrorGetHypervApi
            // is reported to the caller as ErrorConnection. Zero or negative results fall through
            // as success.
            nRet = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword, false);
            if (0 < nRet)
            {
                if (nRet == ErrorCodes.ErrorGetHypervApi)
                {
                    return ErrorCodes.ErrorConnection;
                }
                if (nRet == ErrorCodes.ErrorSessionAlreadyExists)
                {
                    nRet = 0;
                }
                else
                {
                    return nRet;
                }
            }

            // The session is looked up by target name alone, so the domain and credentials passed
            // here do not select between sessions. A null lookup is reported as a connection
            // error.
            GlobalVars gvNetwork = SessionManager.FindSession(strTargetMachine);
            if (gvNetwork == null)
            {
                return ErrorCodes.ErrorConnection;
            }

            string queryStr = "select * from win32_share";
            // The query runs against m_RootScope, the root\cimv2 scope that
            // GetManageObjectAndScope connects after the virtualization namespace.
            ManagementObjectSearcher searcher =
                            new ManagementObjectSearcher(gvNetwork.m_RootScope, new ObjectQuery(queryStr));

            if (searcher == null)
            {
                return nRet;
            }

            ManagementObjectCollection moCol = searcher.Get();
            foreach (ManagementObject mo in moCol)
            {
                // Name is read without a null check while Path is optional; a share with no Path
                // still gets an entry, with empty brackets such as "IPC$-[]".
                string strName = mo["Name"].ToString();
                string strPath = "";
                if (mo["Path"] != null)
                {
                    strPath = mo["Path"].ToString();
                }
                Logger.WriteLogLine(string.Format("Add share: {0}-[{1}]", strName, strPath));
                listShareRet.Add(string.Format("{0}-[{1}]", strName, strPath));
            }

            listShares = listShareRet;
            return nRet;
        }

        // the caller need to do the dispose operation
        static private ManagementObject FindNetworkShare(
            string strShare,
            string strTargetMachine
            , string strDomain
            , string strUserName
            , string strPassword)
        {
            // Returns the first Win32_Share whose Name equals strShare, or null on any session
            // failure or when nothing matches. SplitAuthInfo takes the user name and domain by
            // ref, so its output replaces both before BeginNewSession sees them.
            SplitAuthInfo(ref strUserName, ref strDomain);
            string queryStr = "select * from win32_share";
            // The name goes inside a single-quoted WQL literal, so backslashes are doubled first
            // and quotes are escaped second: share a'b becomes Name = 'a\'b'. In the reverse
            // order, the backslash added for the quote would be doubled too. An empty strShare
            // keeps the unfiltered query.
            if (strShare.Length > 0)
            {
                queryStr = string.Format("select * from win32_share where Name = '{0}'",
                    strShare.Replace("\\", "\\\\").Replace("'", "\\'"));
            }

            // Follows the same session rule as GetNetworkShares, but every failure becomes a null
            // return, so a caller cannot tell a connection error from a missing share.
            int nRet = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword, false);
            if (0 < nRet)
            {
                if (nRet == ErrorCodes.ErrorGetHypervApi)
                {
                    return null;
                }
                if (nRet == ErrorCodes.ErrorSessionAlreadyExists)
                {
                    nRet = 0;
                }
                else
                {
                    return null;
                }
            }

            GlobalVars gvNetworkshare = SessionManager.FindSession(strTargetMachine);
            if (gvNetworkshare == null)
            {
                return null;
            }

            ManagementObjectSearcher searcher =
                            new ManagementObjectSearcher(gvNetworkshare.m_RootScope, new ObjectQuery(queryStr));

            if (searcher == null)
            {
                return null;
            }

            ManagementObjectCollection moCol = searcher.Get();
            // Each visited name is written to the console. With a name filter, the first match is
            // returned at once and the caller must dispose it. With an empty strShare, the loop
            // lists every share and the method still returns null.
            foreach (ManagementObject mo in moCol)
            {
                Console.WriteLine("{0}", mo["Name"]);
                if (strShare.Length > 0)
                {
                    return mo;
                }
            }
            return null;

        }


        /// <summary>
        /// Returns ErrorNotInCluster unless the session holds a connected m_ClusterScope;
        /// GetManageObjectAndScope sets that scope to null when root\MSCluster cannot be reached.
        /// On success, lstClusterInfo gets one ClusterInfo for each node-to-network-interface
        /// association.
        /// </summary>
        static public int GetClusterInformationStc(
            string strTargetMachine
            , string strDomain
            , string strUserName
            , string strPassword
            , out List<ClusterInfo> lstClusterInfo)
        {
            Logger.WriteLogLine("Start HypOperations::GetClusterInformation");
            int nRet = 0;
            List<ClusterInfo> listReturn = new List<ClusterInfo>();
            // lstClusterInfo and listReturn are the same list, so entries added before an
            // exception still reach the caller.
            lstClusterInfo = listReturn;
            nRet = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword, false);
            if (0 < nRet)
            {
                if (nRet == ErrorCodes.ErrorGetHypervApi)
                {
                    return ErrorCodes.ErrorConnection;
                }
                if (nRet == ErrorCodes.ErrorSessionAlreadyExists)
                {
                    nRet = 0;
                }
                else
                {
                    return nRet;
                }
            }

            GlobalVars gvClusterInfor = SessionManager.FindSession(strTargetMachine);
            if (gvClusterInfor == null)
            {
                return ErrorCodes.ErrorConnection;
            }

            if (gvClusterInfor.m_ClusterScope == null || !gvClusterInfor.m_ClusterScope.IsConnected)
            {
                return ErrorCodes.ErrorNotInCluster;
            }

            // get basic information of the cluster
            ObjectQuery oqueryClusterInfo = new ObjectQuery(
                    "SELECT * FROM \tMSCluster_Cluster"
                    );
            // The loop overwrites strClusterName each time, so with several MSCluster_Cluster
            // instances the last one wins. If there are none, or reading Name throws, the name
            // stays empty and the node scan still runs.
            ManagementObjectSearcher searchClusterInfo =
                    new ManagementObjectSearcher(gvClusterInfor.m_ClusterScope, oqueryClusterInfo);
            ManagementObjectCollection colClusterNets = searchClusterInfo.Get();
            string strClusterName = "";
            try
            {
                foreach (ManagementObject mo in colClusterNets)
                {
                    strClusterName = mo["Name"].ToString();
                }
            }
            catch(Exception excpt)
            {
                Logger.WriteLogLine(string.Format("MSCluster_Cluster Information Exception : {0}", excpt.Message));
            }

            ObjectQuery oquery = new ObjectQuery(
                    "SELECT * FROM MSCluster_NodeToNetworkInterface"
                    );
            ManagementObjectSearcher search =
                    new ManagementObjectSearcher(gvClusterInfor.m_ClusterScope, oquery);
            // Each association is resolved through two object paths opened in the cluster scope.
            // GroupComponent supplies Name and NodeInstanceID, and PartComponent supplies Address.
            ManagementObjectCollection colClusterNode = search.Get();
            try
            {
                foreach (ManagementObject moResult in colClusterNode)
                {
                    ManagementObject volNode = null;
                    ManagementObject volPlDev = null;

                    volNode = new ManagementObject(
                        gvClusterInfor.m_ClusterScope, new ManagementPath(moResult["GroupComponent"].ToString()), null);

                    volPlDev = new ManagementObject(
                        gvClusterInfor.m_ClusterScope, new ManagementPath(moResult["PartComponent"].ToString()), null);
                    PropertyDataCollection indexProps2 = volNode.Properties;
                    Logger.PrintProps(ref indexProps2);

                    indexProps2 = volPlDev.Properties;
                    Logger.PrintProps(ref indexProps2);


                    // ClusterInfo is filled field by field without new, so every field is given a
                    // value, defaulting to "NA", before the struct is added. Two associations for
                    // the same node yield two entries with the same node name and their own
                    // addresses.
                    ClusterInfo ci1;
                    ci1.strNodeInstanceID = "NA";
                    ci1.strNodeName = "NA";
                    ci1.strNodeAddress = "NA";
                    ci1.strClusterName = strClusterName;
                    if (volNode["Name"] != null)
                    {
                        ci1.strNodeName = volNode["Name"].ToString();
                    }

                    if (volNode["NodeInstanceID"] != null)
                    {
                        ci1.strNodeInstanceID = volNode["NodeInstanceID"].ToString();
                    }

                    if (volPlDev["Address"] != null)
                    {
                        ci1.strNodeAddress = volPlDev["Address"].ToString();
                    }
                    listReturn.Add(ci1);
                }

                lstClusterInfo = listReturn;
            }
            catch(System.Exception excpt)
            { 
                // An exception inside the loop stops the scan but keeps the entries already added,
                // and the method still returns nRet, which is 0 at this point.
                Logger.WriteLogLine(string.Format("Cluster Information Exception : {0}", excpt.Message));
            }
            Logger.WriteLogLine("End GetClusterInformation");
            return nRet;
        }

        /// <summary>
        /// Collects host facts into out parameters: switch names, computer system and OS
        /// properties, usable volumes and the WMI class version. Each property read has its own
        /// catch, so a missing value only logs a line and leaves that output at its default ("",
        /// false or 0). The return is nonzero only for session failures or an exception that
        /// escapes the inner handlers.
        /// </summary>
        static public int GetSystemInformation(
            string strTargetMachine
            , string strDomain
            , string strUserName
            , string strPassword
            , out string strName
            , out string strModel
            , out string strManufacture
            , out string strDomainName
            , out string strSystemFamily
            , out string strPhysicalMemory
            , out string strCPUCount
            , out bool bIsHypervisor
            , out int wmiHyperVersion
            , out string strOsVersion
            ,out List<string> lstNetWorkSwitch
            , out List<string> lstVolumes)
        {
            Logger.WriteLogLine("Start HypOperations::GetSystemInformation");

            int nRet = 0;
            List<string> retList = new List<string>();
            List<string> volumeList = new List<string>();
            lstVolumes = volumeList;
            lstNetWorkSwitch = retList;
            strSystemFamily = "";
            strName = "";
            strModel = "";
            strManufacture = "";
            bIsHypervisor = false;
            strDomainName = "";
            strCPUCount = "";
            strPhysicalMemory = "";
            strOsVersion = "";
            wmiHyperVersion = 0;
            // bWriteLog is shared static state that GetManageObjectAndScope reads to decide
            // whether to log. It is set here before BeginNewSession, which this method calls with
            // true as its last argument, unlike the other entry points in this file.
            bWriteLog = true;
            // check the global variables does exist
            nRet = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword, true);
            if (0 < nRet)
            {
                if (nRet == ErrorCodes.ErrorGetHypervApi)
                {
                    return ErrorCodes.ErrorConnection;
                }
                if (nRet == ErrorCodes.ErrorSessionAlreadyExists)
                {
                    nRet = 0;
                }
                else
                {
                    return nRet;
                }
            }

            GlobalVars gvSystemInformation = SessionManager.FindSession(strTargetMachine);
            if (gvSystemInformation == null)
            {
                return ErrorCodes.ErrorConnection;
            }

            Logger.WriteLogLine("GetEthernetSwitchs");
            try
            {
                // Switch names come from ElementName. A failure here, including in the query
                // itself, is logged and leaves lstNetWorkSwitch with whatever was added before it.
                ManagementObjectCollection moCol = GetEthernetSwitchs(gvSystemInformation);
                foreach (ManagementObject mo in moCol)
                {
                    retList.Add(mo["ElementName"].ToString());
                }
            }
            catch (System.Exception e)
            {
                Logger.WriteLogLine("No Switches could be found");
                Logger.WriteLogLine(e.Message);
            }

            // When Win32_ComputerSystem is unavailable, Win32_Processor is used and the same
            // property names are read from it. Any property it lacks throws in the reads below and
            // is logged; a null object makes every read fail the same way.
            ManagementObject moComputerSystem = Utility.GetServiceObject(gvSystemInformation.m_RootScope, "Win32_ComputerSystem");
            if (moComputerSystem == null)
            {

                Logger.WriteLogLine("moComputerSystem is null, querying other object for information");
                moComputerSystem = Utility.GetServiceObject(gvSystemInformation.m_RootScope, "Win32_Processor");

            }

            ManagementObject moOperatinSystem = Utility.GetServiceObject(gvSystemInformation.m_RootScope, "Win32_OperatingSystem");
            if (moOperatinSystem == null)
            {
                Logger.WriteLogLine("moOperatinSystem = null");
            }

            string query1 = "";
            ManagementObjectSearcher searcher1 = null;
            try
            {
                try
                {
                    strName = moComputerSystem["Name"].ToString();
                }
                catch (Exception)
                {
                    Logger.WriteLogLine("ComputerSystem null");
                }

                try
                {
                    strModel = moComputerSystem["Model"].ToString();
                }
                catch (Exception)
                {
                    Logger.WriteLogLine("Model null");
                }
                try
                {
                    strManufacture = moComputerSystem["Manufacturer"].ToString();
                }
                catch (Exception )
                {
                    Logger.WriteLogLine("Manufacturer null");
                }

                try
                {
                    // wmiSystemClassV1 means the session fell back to the older
                    // root\virtualization namespace; the host is then taken as a hypervisor
                    // without reading HypervisorPresent.
                    if (gvSystemInformation.wmiType == wmiSystemClassV1)
                    {
                        bIsHypervisor = true;
                    }
                    else
                    {
                        // HypervisorPresent is unboxed as bool; a missing or null value throws and
                        // leaves bIsHypervisor false.
                        bIsHypervisor = (bool)moComputerSystem["HypervisorPresent"];
                    }
                }
                catch (Exception )
                {
                    Logger.WriteLogLine("HypervisorPresent null");
                }

                try
                {
                    strDomainName = moComputerSystem["Domain"].ToString();
                }
                catch (Exception )
                {
                    Logger.WriteLogLine("Domain null");
                }

                try
                {
                    strCPUCount = moComputerSystem["NumberOfLogicalProcessors"].ToString();
                }
                catch (Exception )
                {
                    Logger.WriteLogLine("NumberOfLogicalProcessors null");
                }

                try
                {
                    strPhysicalMemory = moComputerSystem["TotalPhysicalMemory"].ToString();
                }
                catch (Exception )
                {
                    // As a fallback, the Capacity of each Win32_PhysicalMemory instance is summed:
                    // two modules of 8589934592 bytes give "17179869184". A failure part way
                    // through leaves strPhysicalMemory empty rather than a partial sum, because
                    // the string is written only after the loop.
                    Logger.WriteLogLine("TotalPhysicalMemory null, trying to acquire information from another source Win32_PhysicalMemory");
                    ManagementObjectCollection rCol = Utility.GetServiceObjects(gvSystemInformation.m_RootScope, "Win32_PhysicalMemory");
                    UInt64 TotalPhysicalMemory = 0;
                    try
                    {
                        foreach (ManagementObject mo in rCol)
                        {
                            TotalPhysicalMemory += (UInt64)mo["Capacity"];
                            Logger.WriteLogLine(string.Format("Memory in slot {0}",(UInt64)mo["Capacity"]));

                        }
                        strPhysicalMemory = string.Format("{0}", TotalPhysicalMemory);
                    }
                    catch (Exception )
                    {
                        Logger.WriteLogLine("TotalPhysicalMemory Capacity null");
                    }

                }
                
                try
                {
                    // strSystemFamily is the OS Caption. If moOperatinSystem is null, this read
                    // and the other OS reads each log a line and leave their outputs empty.
                    strSystemFamily = moOperatinSystem["Caption"].ToString();
                    Logger.WriteLogLine(string.Format("Detected System Family{0}",strSystemFamily));
                }
                catch (Exception )
                {
                    Logger.WriteLogLine("Caption null");
                }

                try
                {
                    // OSLanguage and OSArchitecture are read and discarded; the only effect is the
                    // log line when a read fails.
                    moOperatinSystem["OSLanguage"].ToString();
                }
                catch (Exception )
                {
                    Logger.WriteLogLine("OSLanguage null");
                }

                try
                {
                    moOperatinSystem["OSArchitecture"].ToString();
                }
                catch (Exception )
                {
                    Logger.WriteLogLine("OSArchitecture null");
                }

                try
                {
                    strOsVersion = moOperatinSystem["Version"].ToString();

                }
                catch (Exception)
                {
                    Logger.WriteLogLine("Version null");
                }
              
                
                // get drive disks
                try
                {
                    Logger.WriteLogLine("query Win32_Volume");
                    // Volumes are reported as "Name(FreeSpace)" text. A CSVFS volume is added by
                    // its Name when DriveType is 2, 3 or 4 and free space is positive. Any volume
                    // that has a drive letter and passes the same DriveType and free-space test is
                    // added by its letter, for example "C:(52428800000)".
                    query1 = "select * from Win32_Volume";
                    searcher1 = new ManagementObjectSearcher(gvSystemInformation.m_RootScope, new ObjectQuery(query1));
                    ManagementObjectCollection moVolumns = searcher1.Get();
                    foreach (ManagementObject mo in moVolumns)
                    {
                        string FileSystem = (string)mo["FileSystem"];
                        Logger.WriteLogLine(FileSystem);
                        if (FileSystem == "CSVFS")
                        {
                            // These casts sit outside the inner try. A CSVFS volume with a null
                            // DriveType or FreeSpace therefore throws to the outer Win32_Volume
                            // handler, which ends the whole scan but keeps the volumes already in
                            // volumeList.
                            UInt32 DriveType = (UInt32)(mo["DriveType"]);
                            UInt64 FreeSpace = (UInt64)(mo["FreeSpace"]);
                            if (DriveType == 2 || DriveType == 3 || DriveType == 4)
                            {
                                if (FreeSpace > 0)
                                {
                                    string strLocalPath = mo["Name"].ToString();
                                    string strLeftSpace = mo["FreeSpace"].ToString();
                                    Logger.WriteLogLine(string.Format("{0}({1})", strLocalPath, strLeftSpace));
                                    volumeList.Add(string.Format("{0}({1})", strLocalPath, strLeftSpace));

                                }
                            }
                        }
                        try
                        { 
                            if (mo["DriveLetter"] != null
                                && mo["DriveLetter"] != null
                                && mo["FreeSpace"] != null
                                && mo["DriveType"] != null)
                            {
                                UInt32 DriveType = (UInt32)(mo["DriveType"]);
                                UInt64 FreeSpace = (UInt64)(mo["FreeSpace"]);
                                if (DriveType == 2 || DriveType == 3 || DriveType == 4)
                                {
                                    if (FreeSpace > 0)
                                    {
                                        string driveLetter = mo["DriveLetter"].ToString();
                                        string strLeftSpace = mo["FreeSpace"].ToString();
                                        volumeList.Add(string.Format("{0}({1})", driveLetter, strLeftSpace));

                                    }
                                }
                            }
                        }
                        catch (Exception e1)
                        {
                            Logger.WriteLogLine("EXCEPTION : HypOperations::GetSystemInformation:DriveLetter");
                            Logger.WriteLogLine(e1.Message);
                        }
                    }
                } catch (Exception e1)
                {
                    Logger.WriteLogLine("EXCEPTION : HypOperations::GetSystemInformation:Win32_Volume");
                    Logger.WriteLogLine(e1.Message);

                }

                Logger.WriteLogLine(string.Format("total volumes found : {0}",volumeList.Count));
                // any local drive with free space is sufficient
                lstVolumes = volumeList;

                // hyper-v wim information
                wmiHyperVersion = gvSystemInformation.wmiType;
            }
            catch (Exception excpt)
            {
                Logger.WriteLogLine("EXCEPTION : HypOperations::GetSystemInformation");
                Logger.WriteLogLine(excpt.Message);

                // Only an exception that escapes the inner handlers reaches here; outputs already
                // set keep their values.
                nRet = ErrorCodes.ErrorGeneralException;
            }

            Logger.WriteLogLine("End HypOperations::GetSystemInformation");
            return nRet;
        }

        /// <summary>
        /// Returns the switch collection from the virtualization scope. v2 sessions query
        /// Msvm_VirtualEthernetSwitch and v1 sessions query Msvm_VirtualSwitch.
        /// </summary>
        static private ManagementObjectCollection GetEthernetSwitchs(GlobalVars gvEtherNet)
        {
            ManagementObjectCollection moRet = null;
            string query1 = "";
            query1 = "select * from Msvm_VirtualEthernetSwitch";
            if (gvEtherNet.wmiType == wmiSystemClassV1)
            {
                query1 = "select * from Msvm_VirtualSwitch";
            }

            ManagementObjectSearcher searcher1 =
                new ManagementObjectSearcher(gvEtherNet.m_MngScope, new ObjectQuery(query1));

            moRet = searcher1.Get();

            return moRet;
        }

        /// <summary>
        /// Connects only root\cimv2, into m_CimV2Scope, and labels the session wmiSystemClassV2. It
        /// returns 0 at once if objectInitiated is already set, but never sets that flag itself and
        /// stores no credentials in gbVars.
        /// </summary>
        static public int GetManageObjectAndScopeNonHypv(
            string strTargetMachine
            , string strDomain
            , string strUserName
            , string strPassword
            , ref GlobalVars gbVars)
        {
            Logger.WriteLogLine("GetManageObjectAndScope");
            SplitAuthInfo(ref strUserName, ref strDomain);

            bool isLocal = (strTargetMachine.Length == 0) ? true : false;

            string strWmiNameSpace = "root\\virtualization\\cimv2";
            ConnectionOptions conn = new ConnectionOptions();
            
            // An empty target and the literal "localhost" both mean a local connection; localhost
            // also clears the domain and credentials so none are sent.
            if (strTargetMachine == "localhost")
            {
                strTargetMachine = "";
                strDomain = "";
                strUserName = "";
                strPassword = "";
                isLocal = true;
            }
            if (gbVars.objectInitiated)
            {
                return 0;
            }

            if (isLocal)
            {
                // For a local connection, the ConnectionOptions are dropped so the scope gets
                // default options with no explicit credentials. "." names the local machine,
                // giving the path \\.\root\cimv2.
                conn = null;
                strTargetMachine = ".";
                Logger.WriteLogLine("Is local connection");
            }
            else
            {
               
                // Remote connections send the given credentials with impersonation, packet privacy
                // and privileges enabled, plus an NTLM authority built from the domain; domain
                // EXAMPLE gives NTLMDOMAIN:EXAMPLE.
                conn.Username = strUserName;
                conn.Password = strPassword;
                conn.Impersonation = ImpersonationLevel.Impersonate;
                conn.Authentication = AuthenticationLevel.PacketPrivacy;
                conn.EnablePrivileges = true;
                conn.Authority = string.Format("NTLMDOMAIN:{0}", strDomain);
            }

            // The earlier namespace value is replaced. If Connect throws, the method returns
            // ErrorConnectRootScope and m_CimV2Scope stays assigned but unconnected.
            strWmiNameSpace = string.Format("\\\\{0}\\root\\cimv2", strTargetMachine);
            try
            {
                gbVars.m_CimV2Scope = new ManagementScope(strWmiNameSpace, conn);
                gbVars.m_CimV2Scope.Connect();
                gbVars.wmiType = wmiSystemClassV2;
            }
            catch (System.Exception excpt)
            {
                Logger.WriteLogLine("1st failed to connect to [" + strWmiNameSpace + "]");
                Logger.WriteLogLine("1st details..." + excpt.Message);
                return ErrorCodes.ErrorConnectRootScope;
            }
            return 0; 
        }

        /// <summary>
        /// Fills gbVars with the scopes and service objects the other operations use. The first
        /// virtualization namespace attempt that connects sets m_MngScope and wmiType. Only then
        /// are root\cimv2 and the service objects loaded, and the cluster, Hyper-V cluster,
        /// deduplication and storage scopes attempted. Failures of those four optional scopes never
        /// change the return value.
        /// </summary>
        static public int GetManageObjectAndScope(
            string strTargetMachine
            , string strDomain
            , string strUserName
            , string strPassword
            , ref GlobalVars gbVars)
        {
            Logger.WriteLogLine("GetManageObjectAndScope");
            SplitAuthInfo(ref strUserName, ref strDomain);

            bool isLocal = (strTargetMachine.Length == 0) ? true : false;
            int nRet = 0;

            string strWmiNameSpace = "root\\virtualization\\v2";
            string strWmiNameSpaceBase = "root\\";
            string strWmiNameSpaceCluster = "root\\mscluster";
            string strWmiNameSpaceDedupe = "root\\Microsoft\\Windows\\Deduplication";
            string strWmiNameSpaceStorage = "root\\Microsoft\\Windows\\Deduplication";

            ConnectionOptions conn = new ConnectionOptions();
            if (strTargetMachine == "localhost")
            {
                strTargetMachine = "";
                strDomain = "";
                strUserName = "";
                strPassword = "";
                isLocal = true;
            }
            // A session already marked initiated returns 0 without reconnecting; the flag is set
            // only after the root scope and service objects load below.
            if (gbVars.objectInitiated)
            {
                return 0;
            }

            // The stored target, domain and credentials are the values after localhost clearing,
            // so a local session records an empty target rather than ".".
            gbVars.strTargetMachine = strTargetMachine;
            gbVars.strDomain = strDomain;
            gbVars.strUsername = strUserName;
            gbVars.strPassword = strPassword;
            if (isLocal)
            {
                conn = null;
                strTargetMachine = ".";
                if (bWriteLog)
                {
                    Logger.WriteLogLine("Is local connection");
                }
            }
            else
            {
               
                conn.Username = strUserName;
                conn.Password = strPassword;
                conn.Impersonation = ImpersonationLevel.Impersonate;
                conn.Authentication = AuthenticationLevel.PacketPrivacy;
                conn.EnablePrivileges = true;
                conn.Authority = string.Format("NTLMDOMAIN:{0}", strDomain);
            }

            strWmiNameSpace = string.Format("\\\\{0}\\root\\virtualization\\v2", strTargetMachine);
            if (bWriteLog)
            {
                Logger.WriteLogLine(strTargetMachine);
                Logger.WriteLogLine(strDomain);
                Logger.WriteLogLine(strUserName);

            }
            // The attempts run in this order: v2 with the NTLM authority, v1 with it, then, for
            // remote targets only, v2 and v1 with an empty Authority. A local target gets only the
            // first two. Success sets wmiType to wmiSystemClassV2 or wmiSystemClassV1;
            // GetSystemInformation, GetEthernetSwitchs, GetDiskSettings, GetOpticalDrive and the
            // pool helpers branch on that value.
            bool bSuccess = false;
            try
            {
                // Each attempt overwrites m_MngScope, so after a total failure it holds the last
                // unconnected scope.
                gbVars.m_MngScope = new ManagementScope(strWmiNameSpace, conn);
                gbVars.m_MngScope.Connect();
                gbVars.wmiType = wmiSystemClassV2;
                bSuccess = true;
            }
            catch (System.Exception excpt)
            {
                bSuccess = false;
                if (bWriteLog)
                {
                    Logger.WriteLogLine("1st failed to connect to [" + strWmiNameSpace + "]");
                    Logger.WriteLogLine("1st details..." + excpt.Message);
                }
                
            }

            if(!bSuccess) 
            {
                try
                {
                    strWmiNameSpace = string.Format("\\\\{0}\\root\\virtualization", strTargetMachine);
                    if (isLocal)
                    {
                        gbVars.m_MngScope = new ManagementScope(strWmiNameSpace, null);
                    }
                    else
                    { 
                        gbVars.m_MngScope = new ManagementScope(strWmiNameSpace, conn);
                        conn.Authority = string.Format("NTLMDOMAIN:{0}", strDomain);
                    }

                    gbVars.m_MngScope.Connect();
                    gbVars.wmiType = wmiSystemClassV1;
                    bSuccess = true;
                }
                catch (System.Exception excpt)
                {
                    bSuccess = false;
                    if (bWriteLog)
                    {
                        Logger.WriteLogLine("2nd failed to connect to ...[" + strWmiNameSpace + "]");
                        Logger.WriteLogLine("2nd details..." + excpt.Message);
                    }
                }
            }

            if (!bSuccess)
            {
                if (!isLocal)
                {
                    strWmiNameSpace = string.Format("\\\\{0}\\root\\virtualization\\v2", strTargetMachine);
                    // Clearing Authority changes the shared conn. If this attempt or the fourth
                    // succeeds, the root, cluster, deduplication and storage scopes below also
                    // connect with an empty Authority. For example, a remote host that rejects the
                    // NTLM authority but offers v2 fails attempts one and two, succeeds on the
                    // third, and ends with wmiType V2 and no authority on every later scope.
                    conn.Authority = "";
                    try
                    {
                        gbVars.m_MngScope = new ManagementScope(strWmiNameSpace, conn);
                        gbVars.m_MngScope.Connect();
                        gbVars.wmiType = wmiSystemClassV2;
                        bSuccess = true;
                    }
                    catch (System.Exception excpt)
                    {
                        bSuccess = false;
                        if (bWriteLog)
                        {
                            Logger.WriteLogLine("3rd failed to connect to ..." + strWmiNameSpace);
                            Logger.WriteLogLine("3rd details..." + excpt.Message);
                        }
                    }
                }
            }

            if (!bSuccess)
            {
                if (!isLocal)
                {
                    strWmiNameSpace = string.Format("\\\\{0}\\root\\virtualization", strTargetMachine);
                    conn.Authority = "";
                    try
                    {
                        gbVars.m_MngScope = new ManagementScope(strWmiNameSpace, conn);
                        gbVars.m_MngScope.Connect();
                        gbVars.wmiType = wmiSystemClassV1;
                        bSuccess = true;
                    }
                    catch (System.Exception excpt)
                    {
                        bSuccess = false;
                        if (bWriteLog)
                        {
                            Logger.WriteLogLine("4th failed to connect to ..." + strWmiNameSpace);
                            Logger.WriteLogLine("4th details..." + excpt.Message);
                        }
                    }
                }
            }

            if (!bSuccess)
            {
                if (bWriteLog)
                {
                    Logger.WriteLogLine("Connection failed, return failure.");
                }
                // No root or optional scopes are attempted in this case. The public methods here
                // turn ErrorGetHypervApi from BeginNewSession into ErrorConnection.
                return ErrorCodes.ErrorGetHypervApi;
            } else
            {
                try
                {
                    strWmiNameSpaceBase = string.Format("\\\\{0}\\root\\cimv2", strTargetMachine);
                    if (bWriteLog)
                    {
                        Logger.WriteLogLine("Connecting to root..." + strWmiNameSpaceBase);
                    }
                    // m_RootScope is root\cimv2 on the same machine with the same options;
                    // GetNetworkShares, FindNetworkShare and GetSystemInformation query through
                    // it.
                    gbVars.m_RootScope = new ManagementScope(strWmiNameSpaceBase, conn);
                    gbVars.m_RootScope.Connect();
                    if (bWriteLog)
                    {
                        Logger.WriteLogLine("Get object Win32_Share from :" + strWmiNameSpaceBase);
                    }
                    // Missing service objects are only logged, so objectInitiated can become true
                    // while some of these fields are null.
                    gbVars.m_win32Share = Utility.GetServiceObject(gbVars.m_RootScope, "Win32_Share");
                    if (gbVars.m_win32Share == null)
                    {
                        if (bWriteLog)
                        {
                            Logger.WriteLogLine("gbVars.m_win32Share is null");
                            Logger.WriteLogLine(gbVars.m_RootScope.ToString());
                        }
                    }

                    gbVars.m_virtualSystemService = Utility.GetServiceObject(gbVars.m_MngScope, "Msvm_VirtualSystemManagementService");
                    if (gbVars.m_virtualSystemService == null)
                    {
                        if (bWriteLog)
                        {
                            Logger.WriteLogLine("gbVars.m_virtualSystemService = null");
                            Logger.WriteLogLine(gbVars.m_MngScope.ToString());
                        }
                    }

                    // hyper-v imaging management service
                    gbVars.m_imageManagementSystemService = Utility.GetServiceObject(gbVars.m_MngScope, "Msvm_ImageManagementService");
                    if (gbVars.m_imageManagementSystemService == null)
                    {
                        if (bWriteLog)
                        {
                            Logger.WriteLogLine("gbVars.m_imageManagementSystemService = null");
                            Logger.WriteLogLine(gbVars.m_MngScope.ToString());
                        }
                    }

                    gbVars.m_KvpExchangeDataItem = new ManagementClass(
                        gbVars.m_MngScope, new ManagementPath("Msvm_KvpExchangeDataItem"), null);

                    // The snapshot service is looked up only for v2 sessions; v1 sessions leave
                    // m_virtualSystemSnapshotService unset here.
                    if (wmiSystemClassV2 == gbVars.wmiType)
                    {
                        gbVars.m_virtualSystemSnapshotService = Utility.GetServiceObject(gbVars.m_MngScope, "Msvm_VirtualSystemSnapshotService");
                        if (gbVars.m_virtualSystemSnapshotService == null)
                        {
                            if (bWriteLog)
                            {
                                Logger.WriteLogLine("gbVars.m_virtualSystemSnapshotService = null");
                                Logger.WriteLogLine(gbVars.m_MngScope.ToString());
                            }

                        }
                    }

                    ManagementPath path =
                        new ManagementPath("Msvm_VirtualSystemManagementService");

                    ManagementClass admin =
                                new ManagementClass(gbVars.m_MngScope, path, null);
                    // m_hostInstance takes the first Msvm_VirtualSystemManagementService instance.
                    // If there are none, it keeps its previous value.
                    foreach (ManagementObject instance in admin.GetInstances())
                    {
                        gbVars.m_hostInstance = instance;
                        break;
                    }
                    gbVars.objectInitiated = true;
                    // from here, the object's lifetime have to managed by  GlobalVars
                }
                catch (System.Exception excpt)
                {
                    // An exception anywhere in this block skips setting objectInitiated and makes
                    // the return ErrorConnection, but the optional scopes below are still tried.
                    Logger.WriteLogLine("Connection exception: " + excpt.Message);
                    nRet = ErrorCodes.ErrorConnection;
                }
            }

            // cluster namespace
            try
            { 
                // If the cluster scope fails, m_ClusterScope is set to null, which
                // GetClusterInformationStc reports as ErrorNotInCluster.
                strWmiNameSpaceCluster = string.Format("\\\\{0}\\root\\MSCluster", strTargetMachine);
                gbVars.m_ClusterScope = new ManagementScope(strWmiNameSpaceCluster, conn);
                gbVars.m_ClusterScope.Connect();
            }
            catch (System.Exception)
            {
                gbVars.m_ClusterScope = null;
                Logger.WriteLogLine("Cannot detect cluster wim object MSCluster, this is apparently not a clustered machine");
            }

            // hyper-v clustered Virtual systsem server  snapshot service
            try
            {
                // The clustered snapshot service is read from root\HyperVCluster\V2 only for v2
                // sessions. On failure, m_hypvClusterv2 becomes null, while
                // m_virtualSystemSnapshotServiceHyp keeps whatever it last held.
                strWmiNameSpaceCluster = string.Format("\\\\{0}\\root\\HyperVCluster\\V2", strTargetMachine);
                gbVars.m_hypvClusterv2 = new ManagementScope(strWmiNameSpaceCluster, conn);
                gbVars.m_hypvClusterv2.Connect();
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    gbVars.m_virtualSystemSnapshotServiceHyp = Utility.GetServiceObject(gbVars.m_hypvClusterv2, "Msvm_VirtualSystemSnapshotService");

                    if (gbVars.m_virtualSystemSnapshotServiceHyp == null)
                    {
                        if (bWriteLog)
                        {
                            Logger.WriteLogLine("Cannot obtain object Msvm_VirtualSystemSnapshotService from " + strWmiNameSpaceCluster);
                            Logger.WriteLogLine(gbVars.m_MngScope.ToString());
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                gbVars.m_hypvClusterv2 = null;
                if (bWriteLog)
                {
                    Logger.WriteLogLine("Cannot detect cluster wim object HyperVCluster, this is apparently not a hyper-v clustered machine");
                }

            }

            // dedupe
            try
            {

                // A failed deduplication or storage connect leaves the scope field assigned but
                // unconnected, rather than null as with the two cluster scopes.
                strWmiNameSpaceDedupe = string.Format("\\\\{0}\\root\\Microsoft\\Windows\\Deduplication", strTargetMachine);

                // scope do not support  microsoft namespace if asking credient
                gbVars.m_DedupeScope = new ManagementScope(strWmiNameSpaceDedupe, conn);
                gbVars.m_DedupeScope.Connect();
            }
            catch (System.Exception)
            {
                Logger.WriteLogLine("Cannot create dedup object @" + strWmiNameSpaceDedupe);

            }

            // storage
            try
            {

                strWmiNameSpaceStorage = string.Format("\\\\{0}\\root\\Microsoft\\Windows\\Storage", strTargetMachine);

                // scope do not support  microsoft namespace if asking credient
                gbVars.m_StorageScope = new ManagementScope(strWmiNameSpaceStorage, conn);
                gbVars.m_StorageScope.Connect();
            }
            catch (System.Exception)
            {
                Logger.WriteLogLine("Cannot create StorageObject @" + strWmiNameSpaceStorage);

            }

            // return here
            Logger.WriteLogLine("GetManageObjectAndScope End");
            return nRet;
        }

        /// <summary>
        /// Builds a new Msvm_ResourceAllocationSettingData in scope and returns it as CIM DTD 2.0
        /// XML text; the WMI objects are disposed before returning, so only the string outlives the
        /// call. v1 puts strChannel into Address and v2 into AddressOnParent. With isConnection
        /// set, strPDisk goes into Connection instead and strChannel is not used.
        /// </summary>
        static private string GetDiskSettings(
            ManagementScope scope,
            ushort n16ResourceType,
            string strResourceSubType,
            string strPDisk,
            string strPControll,
            string strChannel,
            GlobalVars gbVars,
            bool isConnection =false
            )
        {
            Logger.WriteLogLine("GetDiskSettings");
            Logger.WriteLogLine(string.Format("Parameters n16ResourceType{0}  strResourceSubType{1} strPDisk{2} strPControll{3} strChannel{4}",
                n16ResourceType, strResourceSubType, strPDisk, strPControll, strChannel));

            // Create a new setting data object placeholder
            ManagementPath MgntPath =
               new ManagementPath("Msvm_ResourceAllocationSettingData");
            ManagementClass admin =
                        new ManagementClass(scope, MgntPath, null);

            // Create a new setting data object
            ManagementObject mObjSetting = admin.CreateInstance();

            // Get the input parameters
            // Configure the allocation settings
            string[] strConn = new string[1];
            // strPDisk is wrapped in a one-element array because Connection and HostResource are
            // set as arrays. It must not be null, since its Length is read below.
            strConn[0] = strPDisk;
            
            mObjSetting["ResourceType"] = n16ResourceType;
            if (gbVars.wmiType == wmiSystemClassV1)
            {
                mObjSetting["ResourceSubType"] = strResourceSubType;
                if (isConnection)
                {
                    mObjSetting["Connection"] = strConn;
                }
                else
                {
                    mObjSetting["Address"] = strChannel;
                }
            }
            if (gbVars.wmiType == wmiSystemClassV2)
            {
                mObjSetting["ResourceSubType"] = strResourceSubType;
                if (isConnection)
                {
                    mObjSetting["Connection"] = strConn;
                }
                else
                {
                    mObjSetting["AddressOnParent"] = strChannel;
                }
            }

            // Parent, and HostResource for a non-empty strPDisk, are set for every version. A
            // wmiType that is neither v1 nor v2 gets only these two and ResourceType.
            mObjSetting["Parent"] = strPControll;
            if (strPDisk.Length > 0)
            {
                mObjSetting["HostResource"] = strConn;
            }
            // GetText runs before disposal, so the returned string carries every property set
            // above.
            string moText = mObjSetting.GetText(TextFormat.CimDtd20);
            if (admin != null)
            {
                admin.Dispose();
            }
            if (mObjSetting != null)
            {
                mObjSetting.Dispose();
            }
            Logger.WriteLogLine("GetDiskSettings value: " + moText.ToString());
            return moText;
        }

        /// <summary>
        /// Returns default DVD drive settings as CIM DTD 2.0 text, taken from gbVars.m_MngScope
        /// with resource type 16 and the subtype name for the session's version. strChannel goes
        /// into Address for v1 or AddressOnParent for v2. wmiType must be one of those two, since
        /// otherwise mObjSetting is still null when Parent is set.
        /// </summary>
        static private string GetOpticalDrive(
            ManagementScope scope,
            string strPDisk,
            string strPControll,
            string strChannel,
            GlobalVars gbVars)
        {
            // Set defaults
            ManagementObject mObjSetting = null;
            if (gbVars.wmiType == wmiSystemClassV1)
            {
                mObjSetting = Utility.GetResourceAllocationsettingDataDefault(gbVars.m_MngScope,
                16, "Microsoft Synthetic DVD Drive");
                mObjSetting["Address"] = strChannel;
            }
            if (gbVars.wmiType == wmiSystemClassV2)
            {
                mObjSetting = Utility.GetResourceAllocationsettingDataDefault(gbVars.m_MngScope,
                16, "Microsoft:Hyper-V:Synthetic DVD Drive");
                mObjSetting["AddressOnParent"] = strChannel;
            }
            mObjSetting["Parent"] = strPControll;
            string moText = mObjSetting.GetText(TextFormat.CimDtd20);

            if (mObjSetting != null)
            {
                mObjSetting.Dispose();
            }
            if (mObjSetting != null)
            {
                mObjSetting.Dispose();
            }

            return moText;
        }

        // This function gets the default setting object from an allocation pool
        static internal ManagementObject GetDefaultObjectFromResourcePool(ManagementObject resourcePool,
                                                                         ManagementScope scope)
        {
            // Follows the pool to its first Msvm_AllocationCapabilities through
            // Msvm_ElementCapabilities. It then scans that object's
            // Msvm_SettingsDefineCapabilities associations for ValueRole 0 and loads the object
            // named by that association's PartComponent. Throws ManagementException when no
            // association matches; the returned object is new and is not disposed here.
            ManagementObject resultObject = null;

            using (ManagementObjectCollection capCollection = resourcePool.GetRelated(
                    "Msvm_AllocationCapabilities",
                    "Msvm_ElementCapabilities",
                    null, null, null, null, false, null))
            {
                // get the first allocation capabilities
                using (ManagementObject pCapObj = Utility.GetFirstObjectFromCollection(capCollection, false))
                {
                    // Non-matching associations are disposed as the loop goes. The match is kept
                    // only long enough to read PartComponent.
                    foreach (ManagementObject capability in pCapObj.GetRelationships("Msvm_SettingsDefineCapabilities"))
                    {
                        if ((ushort)capability["ValueRole"] == 0)   // VR = DEFAULT
                        {
                            resultObject = capability;
                            break;
                        }
                        else
                        {
                            if (capability != null)
                            {
                                capability.Dispose();
                            }
                        }
                    }
                }
            }
            if (resultObject == null)
            {
                throw new ManagementException("Unable to find the default settings!");
            }

            // Get the default settings object

            // Dipose the result           
            string defaultSettingsPath = (string)resultObject["PartComponent"];

            if (resultObject != null)
            {
                resultObject.Dispose();
            }

            // The object is built from the path alone, then given the scope before Get loads its
            // properties. The default settings are therefore read through the caller's namespace
            // and connection.
            ManagementObject result = new ManagementObject(defaultSettingsPath);
            result.Scope = scope;
            result.Get();
            return result;

        }

    

        // This function gets the default ethernet port allocation setting data
        static private ManagementObject GetDefaultEthernetPortAllocationSettingData(GlobalVars gbVars)
        {
            // first looking for the appropriat resource pool
            ObjectQuery query = null;
            // Picks the primordial Msvm_ResourcePool by ResourceType (10 on v1 sessions, 33 on v2)
            // and returns its default settings through GetDefaultObjectFromResourcePool. Any other
            // wmiType leaves query null.
            if (gbVars.wmiType == wmiSystemClassV1)
            {
                query = new ObjectQuery("select * from Msvm_ResourcePool where ResourceType = 10 and Primordial = True");
            }
            if (gbVars.wmiType == wmiSystemClassV2)
            {
                query = new ObjectQuery("select * from Msvm_ResourcePool where ResourceType = 33 and Primordial = True");
            }

            // Returns the resource pool for "Microsoft Synthetic Ethernet Port"

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(gbVars.m_MngScope, query);

            // Only the first matching pool is used, and it is passed straight to
            // GetDefaultObjectFromResourcePool.
            ManagementObject result = Utility.GetFirstObjectFromCollection(searcher.Get(), false);

            return GetDefaultObjectFromResourcePool(result, gbVars.m_MngScope);
        }
        static private ManagementObject GetDefaultSyntheticAdapter(GlobalVars gbVars)
        {
            // first looking for the appropriat resource pool
            ObjectQuery query = null;

            // The pool is selected by ResourceSubType rather than type number. The v2 subtype name
            // is the default and is replaced only for wmiSystemClassV1, so any other wmiType is
            // queried as v2.
            query = new ObjectQuery("select * from Msvm_ResourcePool where ResourceSubType = 'Microsoft:Hyper-V:Synthetic Ethernet Port' and Primordial = True");
            if (gbVars.wmiType == wmiSystemClassV1)
            {
                query = new ObjectQuery("select * from Msvm_ResourcePool where ResourceSubType = 'Microsoft Synthetic Ethernet Port' and Primordial = True");
            }

            // Returns the resource pool for "Microsoft Synthetic Ethernet Port"

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(gbVars.m_MngScope, query);

            ManagementObject result = Utility.GetFirstObjectFromCollection(searcher.Get(), false);

            return GetDefaultObjectFromResourcePool(result, gbVars.m_MngScope);
        }
    }
    
}
