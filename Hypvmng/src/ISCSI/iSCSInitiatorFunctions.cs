/*
 * Manages the iSCSI initiator of a local or remote Windows machine over WMI. It lists, adds and
 * removes target portals, lists the targets on a portal, and logs in to or out of a target while
 * collecting the disk numbers that target exposes. The static iScsiOperator methods each build a
 * fresh MsiSCSIInitiator and forward their arguments to it. Every public operation first calls
 * SessionManager.BeginNewSession and then looks up the session by machine name with FindSession.
 * The GlobalVars it gets back carries two connected scopes: root\Microsoft\Windows\Storage for the
 * MSFT_iSCSI classes and root\WMI for the MSIscsiInitiator classes. Results come back as
 * ErrorCodes integers, and lists come back through out parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Hypvmng;

namespace ISCSI
{
  /// <summary>
  /// One target reachable through a portal, filled by GetTargetsOnPortal from the NodeAddress and
  /// IsConnected properties of each related MSFT_iSCSITarget.
  /// </summary>
  public struct CS_TARGET_ITEM
  {
    public string strNodeAddress;
    public bool bisConnected;
    List<int> nPhyDiskNumber;
  }

  /// <summary>
  /// One MSFT_iSCSITargetPortal instance, where each field is the ToString of the WMI property with
  /// the same name, so the port number is kept as text.
  /// </summary>
  public struct CS_PORTAL_ITEM
  {
    public string strTargetPortalAddress;
    public string strTargetPortalPortNumber;
    public string strInitiatorInstanceName;
  }

  /// <summary>
  /// Static entry points that hand on to a new MsiSCSIInitiator
  /// </summary>
  public static class iScsiOperator
  {
    /// <summary>
    /// Each call creates its own MsiSCSIInitiator, so the m_strQuery field is not shared between
    /// calls, while the WMI connection state lives in the session store.
    /// </summary>
    public static int IscsiGetPortalalList(string strTargetMachine, string strDomain, string strUserName, string strPassword, out List<CS_PORTAL_ITEM> lstPortals)
    {
      return new MsiSCSIInitiator().GetPortalalList(strTargetMachine, strDomain, strUserName, strPassword, out lstPortals);
    }

    /// <summary>
    /// When bAddRemove is true, a portal is added at strIpAddress and nPortNumber; when it is
    /// false, the existing portal whose address matches strIpAddress is removed, and the initiator
    /// name and port are ignored.
    /// </summary>
    public static int IscsiAddTargetPortal(string strTargetMachine, string strDomain, string strUserName, string strPassword,
     string strInitiatorname, string strIpAddress, ushort nPortNumber, bool bAddRemove)
    {
      return new MsiSCSIInitiator().AddTargetPortal(strTargetMachine, strDomain, strUserName, strPassword, strInitiatorname, strIpAddress, nPortNumber, bAddRemove);
    }

    public static int IscsiGetTargetsOnPortal(string strTargetMachine, string strDomain, string strUserName, string strPassword, string strPortalName, out List<CS_TARGET_ITEM> lstPortalTargets)
    {
      return new MsiSCSIInitiator().GetTargetsOnPortal(strTargetMachine, strDomain, strUserName, strPassword, strPortalName, out lstPortalTargets);
    }

    public static int IscsiConnectToTarget(out List<UInt32> nPhyDiskNums, bool bConnect, string strTargetMachine, string strDomain, string strUserName, string strPassword,
        string TargetPortalAddress, string strTargetNodeAddress, UInt32 nPortNum)
    {
      return new MsiSCSIInitiator().ConnectToTarget(out nPhyDiskNums, bConnect, strTargetMachine, strDomain, strUserName, strPassword, TargetPortalAddress, strTargetNodeAddress, nPortNum);
    }
  }

  public class MsiSCSIInitiator
  {
    /// <summary>
    /// Holds the WQL text of the most recent query built by a method, since each query overwrites
    /// it.
    /// </summary>
    private string m_strQuery;
    //All the info of storage endpoint we are working with!

    GlobalVars m_gbVars;

    /// <summary>
    /// Constructor
    /// </summary>
    public MsiSCSIInitiator()
         {
    }


    private static void SplitAuthInfo(ref string strUserName, ref string strDomain)
   {
     var k = strUserName.IndexOf('\\');
     if (k >0 ) { 
       string[] claims = strUserName.Split(new char[] { '\\' });
       strDomain = claims[0];
       strUserName = claims[1];
     }
   }

        /// <summary>
        /// Get scopes to namespaces needed for API calls
        /// </summary>
        /// <param name="strTargetMachine"></param>
        /// <param name="strDomain"></param>
        /// <param name="strUserName"></param>
        /// <param name="strPassword"></param>
        /// <param name="gbVars"></param>
        /// <returns></returns>
        public static int GetManageObjectAndScope(string strTargetMachine, string strDomain, string strUserName, string strPassword, ref GlobalVars gbVars)
    {

      // Fills gbVars.m_StorageScope and gbVars.m_storageWmi with connected scopes, returning
      // NoError only when both connect and ErrorGetHypervApi otherwise. The split has to run first
      // because the remote branch builds the NTLMDOMAIN authority from the resulting strDomain.
      SplitAuthInfo(ref strUserName, ref strDomain);

      // An empty machine name means the local machine.
      bool isLocal = (strTargetMachine.Length == 0);
      int nReturn = ErrorCodes.NoError;
      string buff;

      var option = new ConnectionOptions();

      // The name localhost is handled like an empty name, and all credentials are dropped because
      // the local branch connects without a user name or password.
      if (strTargetMachine == "localhost") {
        strTargetMachine = "";
        strDomain = "";
        strUserName = "";
        strPassword = "";
        isLocal = true;
      }

      // A GlobalVars that is already initialised is left untouched and reported as success, so its
      // existing scopes are reused.
      if (gbVars.objectInitiated)
      {        
        return ErrorCodes.NoError;
      }

      // Local connections pass no credentials and use the "." machine path, while both branches
      // request impersonation, packet privacy and enabled privileges.
      if (isLocal)
      {
        option.Impersonation = ImpersonationLevel.Impersonate;
        option.Authentication = AuthenticationLevel.PacketPrivacy;
        option.EnablePrivileges = true;
        strTargetMachine = ".";

      }
      else
      {
        option.Username = strUserName;
        option.Password = strPassword;
        option.Impersonation = ImpersonationLevel.Impersonate;
        option.Authentication = AuthenticationLevel.PacketPrivacy;
        option.EnablePrivileges = true;
        option.Authority = String.Format("NTLMDOMAIN:{0}", strDomain);

      }

      // This is the first attempt at the Storage namespace, which hosts the MSFT_iSCSITargetPortal
      // and MSFT_iSCSITarget classes used below; a failure is recorded rather than thrown so that
      // the fallbacks further down can run.
      buff = String.Format(@"\\{0}\root\Microsoft\Windows\Storage", strTargetMachine);
     

      bool bstorage = false;

      try
      {
        gbVars.m_StorageScope = new ManagementScope(buff, option);
        gbVars.m_StorageScope.Connect();
        bstorage = true;
      }
      catch (Exception)
      {
        bstorage = false;
      }

      // The root\WMI namespace carries the MSIscsiInitiator classes used for target refresh, login
      // sessions and logout. It gets a single attempt with no fallback, so its failure alone makes
      // the method return ErrorGetHypervApi.
      buff = String.Format(@"\\{0}\root\WMI", strTargetMachine);
      bool bwmi = false;

      try
      {
        gbVars.m_storageWmi = new ManagementScope(buff, option);
        gbVars.m_storageWmi.Connect();
        bwmi = true;
      }
      catch (Exception)
      {
        bwmi = false;
      }

      // This is the second Storage attempt: locally it uses default connection options instead of
      // the ones built above, and remotely it reuses the same options.
      if (!bstorage)
      {
        try
        {
          buff = String.Format(@"\\{0}\root\Microsoft\Windows\Storage", strTargetMachine);
          if (isLocal) { 
            gbVars.m_StorageScope = new ManagementScope(buff, null);
          } else
          {
            gbVars.m_StorageScope = new ManagementScope(buff, option);
            option.Authority = String.Format("NTLMDOMAIN:{0}", strDomain);

        }
          gbVars.m_StorageScope.Connect();
          bstorage = true;
        }
        catch (Exception)
        {
          bstorage = false;
        }
      }

      // Remote fallbacks retry the Storage namespace with Authority cleared, so the connection no
      // longer names an NTLM domain.
      if (!bstorage && !isLocal)
      {
        buff = String.Format(@"\\{0}\root\Microsoft\Windows\Storage", strTargetMachine);
        option.Authority = "";
        try
        {
          gbVars.m_StorageScope = new ManagementScope(buff, option);

          gbVars.m_StorageScope.Connect();
          bstorage = true;
        }
        catch (Exception)
        {
          bstorage = false;
        }
      }

      // This runs only when the identical attempt just before it also failed, and gives the
      // connection with the cleared authority one more try.
      if (!bstorage && !isLocal)
      {
        buff = String.Format(@"\\{0}\root\Microsoft\Windows\Storage", strTargetMachine);
        option.Authority = "";
        try
        {
          gbVars.m_StorageScope = new ManagementScope(buff, option);
          gbVars.m_StorageScope.Connect();
          bstorage = true;
        }
        catch (Exception)
        {
          bstorage = false;
        }
      }

      // Both scopes are needed, because the portal and target calls use the Storage scope and the
      // session, logout and refresh calls use the WMI scope.
      if (!bstorage || !bwmi)
      {
        nReturn = ErrorCodes.ErrorGetHypervApi;
      }
      return nReturn;
    }

    public int AddTargetPortal(string strTargetMachine, string strDomain, string strUserName, string strPassword,
     string strInitiatorname, string strIpAddress, ushort nPortNumber, bool bAddRemove)
    {
      Logger.WriteLogLine("Begin AddTargetPortal");
      int nReturn = 0;

      // This session handling is shared by every public operation. BeginNewSession results above
      // zero are failures, except ErrorSessionAlreadyExists (100), which lets the session be
      // reused. ErrorGetHypervApi (4) is reported as ErrorConnection (14), and any other code is
      // returned unchanged.
      nReturn = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword);
      if (nReturn > 0)
      {
        if (ErrorCodes.ErrorGetHypervApi == nReturn) return ErrorCodes.ErrorConnection;
        if (ErrorCodes.ErrorSessionAlreadyExists == nReturn)
        {
          nReturn = ErrorCodes.NoError;
        }
        else
        {
          return nReturn;
        }

      }

      // The session is looked up by machine name, and a null result is reported as
      // ErrorConnection.
      GlobalVars gb = SessionManager.FindSession(strTargetMachine);
      if (gb == null)
      {
        return ErrorCodes.ErrorConnection;
      }



      if (bAddRemove) // Add a new portal
      {
        Logger.WriteLogLine("Option Add Portal");
        // New is invoked on the MSFT_iSCSITargetPortal class itself because no instance exists
        // yet, and its parameters name the initiator, address and port of the portal to register.
        ManagementClass msIscsiTargetPortalClass = new ManagementClass(gb.m_StorageScope, new ManagementPath("MSFT_iSCSITargetPortal"), null);
        ManagementBaseObject newParams = msIscsiTargetPortalClass.GetMethodParameters("New");
        newParams["InitiatorInstanceName"] = strInitiatorname;
        newParams["TargetPortalAddress"] = strIpAddress;
        newParams["TargetPortalPortNumber"] = nPortNumber;
        try
        {
          Logger.WriteLogLine(String.Format("New Portal Target,  InitiatorName {0}:IP Address {1}: Port {2} ", strInitiatorname, strIpAddress, nPortNumber));
          msIscsiTargetPortalClass.InvokeMethod("New", newParams, null);
        }
        catch (Exception m_exc)
        {
          // A failed New only sets ErrorIscisiAddPortalItem (207), and the method still logs its
          // end and returns normally.
          nReturn = ErrorCodes.ErrorIscisiAddPortalItem;
          Logger.WriteLogLine(String.Format("Exception GetPortalList :{0}", m_exc.ToString()));        
        }
        if (newParams != null) {
          newParams.Dispose();
        }
      }
      else // Remove a portal
      {
        Logger.WriteLogLine("Option Remove Portal");
        // Removal finds the portal by address alone, and that lookup also invokes Update on the
        // matching portal.
        ManagementObject item = GetOnePortalItem(gb, strIpAddress);
        if (item != null)
        {
          ManagementBaseObject remParams = item.GetMethodParameters("Remove");
          // The Remove parameters are copied from the found instance, so the initiator, initiator
          // portal address and port match the existing portal rather than the caller's arguments.
          remParams["InitiatorInstanceName"] = item["InitiatorInstanceName"];
          remParams["InitiatorPortalAddress"] = item["InitiatorPortalAddress"];
          remParams["TargetPortalPortNumber"] = item["TargetPortalPortNumber"];
          remParams["TargetPortalAddress"] = item["TargetPortalAddress"];
          try
          {
            item.InvokeMethod("Remove", remParams, null);
          }
          catch (Exception msExc)
          {
            Logger.WriteLogLine(String.Format("Exception Remove portal :{0}", msExc.ToString()));
            nReturn = ErrorCodes.ErrorIscisiAddPortalItem;
          }
          item.Dispose();
          remParams.Dispose();
        }
        else
        {
          // When no portal has that address, the result is ErrorIscisiPotalNotFound (200).
          nReturn = ErrorCodes.ErrorIscisiPotalNotFound;
        }

      }

      Logger.WriteLogLine("End AddTargetPortal");
      return nReturn;
    }

    private ManagementObject GetOnePortalItem(GlobalVars gVars, string strPortalName)
    {
      // Returns the MSFT_iSCSITargetPortal whose TargetPortalAddress equals strPortalName,
      // ignoring case, or null when there is none. The loop does not stop at a match, so when
      // several portals share the address the last one wins. Update is invoked on each match with
      // its own address, and failures of Update are ignored.
      ManagementObject rscObj = null;

      m_strQuery = "SELECT * FROM MSFT_iSCSITargetPortal";
      try
      {
        var oQuery = new ObjectQuery(m_strQuery);
        var osrch = new ManagementObjectSearcher(gVars.m_StorageScope, oQuery);
        ManagementObjectCollection oItemList = osrch.Get();

        foreach (ManagementObject item in oItemList)
        {
          // A portal whose TargetPortalAddress is null throws here, which ends the search through
          // the outer catch; that catch logs the exception and the method returns whatever was
          // matched before.
          Logger.WriteLogLine(String.Format("Search for {0}- Found Portal:{1}", strPortalName, item["TargetPortalAddress"].ToString()));
          if (String.Equals(strPortalName, item["TargetPortalAddress"].ToString(), StringComparison.OrdinalIgnoreCase))
          {
            rscObj = item;
            ManagementBaseObject securityParams = rscObj.GetMethodParameters("Update");
            securityParams["TargetPortalAddress"] = rscObj["TargetPortalAddress"];
            try
            {
              rscObj.InvokeMethod("Update", securityParams, null);
            }
            catch (Exception)
            {
            }
          }

        }
      }
      catch (Exception msExc)
      {
        Logger.WriteLogLine(String.Format("Exception GetOnePortalItem :{0}", msExc.ToString()));
      }
      return rscObj;
    }


    /// <summary>
    /// Get a list of current portals
    /// </summary>
    /// <param name="lstPortals"></param>
    /// <param name="strTargetMachine"></param>
    /// <param name="strDomain"></param>
    /// <param name="strUserName"></param>
    /// <param name="strPassword"></param>
    /// <returns></returns>
    public int GetPortalalList(string strTargetMachine, string strDomain, string strUserName, string strPassword, out List<CS_PORTAL_ITEM> lstPortals)
    {
      Logger.WriteLogLine("Begin GetPortalList");


      // The out list is assigned before any early return, so callers always receive a list, and it
      // is empty when the session cannot be used.
      List<CS_PORTAL_ITEM> clsPortalItems = new List<CS_PORTAL_ITEM>();
      lstPortals = clsPortalItems;
      int nReturn = 0;
      nReturn = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword);
      if (nReturn > 0)
      {
        if (ErrorCodes.ErrorGetHypervApi == nReturn) return ErrorCodes.ErrorConnection;
        if (ErrorCodes.ErrorSessionAlreadyExists == nReturn)
        {
          nReturn = ErrorCodes.NoError;
        }
        else
        {
          return nReturn;
        }


      }

      GlobalVars gb = SessionManager.FindSession(strTargetMachine);
      if (gb == null)
      {
        return ErrorCodes.ErrorConnection;
      }


      // Every portal known to the initiator in the Storage namespace is listed, with no filtering.
      m_strQuery = "SELECT * FROM MSFT_iSCSITargetPortal";
      try
      {
        var oQuery = new ObjectQuery(m_strQuery);
        var osrch = new ManagementObjectSearcher(gb.m_StorageScope, oQuery);
        ManagementObjectCollection oItemList = osrch.Get();
        if (oItemList != null)
        {
          foreach (ManagementObject item in oItemList)
          {
            // Each property is converted with ToString, so a null address, port or initiator name
            // throws and ends the loop. Portals read before that stay in the list, and the return
            // value becomes ErrorIscisiGetPortalList (206).
            CS_PORTAL_ITEM newItem;
            Logger.WriteLogLine(String.Format("Portal Address {0}:Port {1}.", item["TargetPortalAddress"].ToString(), item["TargetPortalPortNumber"].ToString()));
            newItem.strTargetPortalAddress = item["TargetPortalAddress"].ToString();
            newItem.strTargetPortalPortNumber = item["TargetPortalPortNumber"].ToString();
            newItem.strInitiatorInstanceName = item["InitiatorInstanceName"].ToString();
            clsPortalItems.Add(newItem);

           
          }
        }
      }

      catch (Exception msExc)
      {
        nReturn = ErrorCodes.ErrorIscisiGetPortalList;
        Logger.WriteLogLine(String.Format("Exception GetPortalList :{0}", msExc.ToString()));
      }

      lstPortals = clsPortalItems;

      Logger.WriteLogLine("End GetPortalList");

      return nReturn;
    }

    private ManagementObject GetOneTargetOnPortal(GlobalVars gVars, string strPortalName, string strTargetNodeAddress)
    {
      // Finds the portal by address, then walks the MSFT_iSCSITarget instances associated with it
      // and returns the first whose NodeAddress matches, ignoring case. It returns null when
      // either the portal or the target is missing.
      Logger.WriteLogLine("Begin GetOneTargetOnPortal");

      ManagementObject pPortlItem = GetOnePortalItem(gVars, strPortalName);
      if (pPortlItem == null)
      {
        return pPortlItem;
      }

      ManagementObjectCollection targets = pPortlItem.GetRelated(@"MSFT_iSCSITarget");
      foreach (ManagementObject item in targets)
      {
        string strTarget = item["NodeAddress"].ToString();
        if (String.Equals(strTargetNodeAddress, strTarget, StringComparison.OrdinalIgnoreCase))
        {
          ManagementObject rscObj;
          rscObj = item;
          return rscObj;
        }

      }
      Logger.WriteLogLine("End  GetOneTargetOnPortal");
      return null;

    }

    /// <summary>
    /// Get a list of current targets
    /// </summary>
    /// <param name="lstPortalTargets"></param>
    /// 
    /// <returns></returns>
    public int GetTargetsOnPortal(string strTargetMachine, string strDomain, string strUserName, string strPassword, string strPortalName, out List<CS_TARGET_ITEM> lstPortalTargets)
    {
      Logger.WriteLogLine("Begin GetTargetsOnPortal");
      // The out list is handed back empty on every early return.
      List<CS_TARGET_ITEM> clsTargetItems = new List<CS_TARGET_ITEM>();
      lstPortalTargets = clsTargetItems;
      int nReturn = 0;
      nReturn = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword);
      if (nReturn > 0)
      {
        if (ErrorCodes.ErrorGetHypervApi == nReturn) return ErrorCodes.ErrorConnection;
        if (ErrorCodes.ErrorSessionAlreadyExists == nReturn)
        {
          nReturn = ErrorCodes.NoError;
        }
        else
        {
          return nReturn;
        }


      }

      GlobalVars gb = SessionManager.FindSession(strTargetMachine);
      if (gb == null)
      {
        return ErrorCodes.ErrorConnection;
      }

      // Unlike the portal listing, a missing portal is an error here (200), and the empty list is
      // returned with it.
      ManagementObject pPortlItem = GetOnePortalItem(gb, strPortalName);
      lstPortalTargets = clsTargetItems;
      if (pPortlItem == null)
      {
        return ErrorCodes.ErrorIscisiPotalNotFound;
      }

      // GetRelated follows the WMI associations from the portal to its targets. Exceptions from
      // this call or from reading the properties are not caught in this method and reach the
      // caller.
      ManagementObjectCollection targets = pPortlItem.GetRelated(@"MSFT_iSCSITarget");
      foreach (ManagementObject item in targets)
      {
        CS_TARGET_ITEM cTargetItem = new CS_TARGET_ITEM();
        cTargetItem.strNodeAddress = item["NodeAddress"].ToString();
        // IsConnected is unboxed directly, so the property has to hold a Boolean.
        cTargetItem.bisConnected = (Boolean)(item["IsConnected"]);
        clsTargetItems.Add(cTargetItem);
      }

      Logger.WriteLogLine("End  GetTargetsOnPortal");
      lstPortalTargets = clsTargetItems;
      return nReturn;
    }

    private int RefreshTargetList(GlobalVars gVars, string TargetPortalAddress)
    {
      // Asks the initiator to rediscover targets behind a portal: Refresh is invoked on every
      // MSIscsiInitiator_SendTargetPortalClass instance in the WMI namespace with that
      // PortalAddress. Any failure sets ErrorIscisiRefreshTargetList (202) while the remaining
      // instances are still refreshed. The portal lookup before the query also invokes Update on
      // the matching Storage portal.
      int nReturn = 0;
      ManagementObject rscObj;
      rscObj = GetOnePortalItem(gVars, TargetPortalAddress);

      // Backslashes and single quotes are escaped for the WQL string literal, so a'b becomes a\'b,
      // and a null address becomes an empty literal.
      string strEscapedAddress = (TargetPortalAddress ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
      m_strQuery = string.Format("SELECT * FROM MSIscsiInitiator_SendTargetPortalClass where PortalAddress='{0}'", strEscapedAddress);

      var oQuery = new ObjectQuery(m_strQuery);
      var osrch = new ManagementObjectSearcher(gVars.m_storageWmi, oQuery);
      ManagementObjectCollection oItemList = osrch.Get();

      foreach (ManagementObject item in oItemList)
      {
        try
        {
          item.InvokeMethod("Refresh", new Object[] { });
        }
        catch (Exception mExec)
        {
          nReturn = ErrorCodes.ErrorIscisiRefreshTargetList;
          Logger.WriteLogLine(String.Format("Exception Refresh Targets :{0}", mExec.ToString()));
          continue;
        }
      }
      return nReturn;
    }

    /// <summary>
    /// Connect to or disconnect from a target and get the numbers of its disks
    /// </summary>
    /// <param name="nPhyDiskNums"></param>
    /// <param name="bConnect"></param>
    /// <param name="strTargetMachine"></param>
    /// <param name="strDomain"></param>
    /// <param name="strUserName"></param>
    /// <param name="strPassword"></param>
    /// <param name="TargetPortalAddress"></param>
    /// <param name="strTargetNodeAddress"></param>
    /// <param name="nPortNum"></param>
    /// <returns></returns>
    public int ConnectToTarget(out List<UInt32> nPhyDiskNums, bool bConnect, string strTargetMachine, string strDomain, string strUserName, string strPassword,
        string TargetPortalAddress, string strTargetNodeAddress, UInt32 nPortNum)
    {
      Logger.WriteLogLine("Begin ConnectToTarget");
      List<UInt32> phyDiskNums = new List<UInt32>();
      // The out list is assigned up front so every return path hands back a list, and it is empty
      // when a failure occurs before connect or logout.
      nPhyDiskNums = phyDiskNums;
      int nReturn = 0;
      nReturn = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword);
      if (nReturn > 0)
      {
        if (ErrorCodes.ErrorGetHypervApi == nReturn) return ErrorCodes.ErrorConnection;
        if (ErrorCodes.ErrorSessionAlreadyExists == nReturn)
        {
          nReturn = ErrorCodes.NoError;
        }
        else
        {
          return nReturn;
        }


      }

      GlobalVars gb = SessionManager.FindSession(strTargetMachine);
      if (gb == null)
      {
        return ErrorCodes.ErrorConnection;
      }

      // The target has to be visible through the given portal for both connect and disconnect;
      // otherwise the method returns ErrorIscisiTargetNotFound (201).
      ManagementObject rscObj = GetOneTargetOnPortal(gb, TargetPortalAddress, strTargetNodeAddress);

      if (rscObj == null)
      {
        nPhyDiskNums = phyDiskNums;
        return ErrorCodes.ErrorIscisiTargetNotFound;
      }

      ManagementBaseObject logParameters = null;


      // Disconnect finds the first login session in the WMI namespace whose TargetName matches the
      // node address and logs it out. Only that first match is handled, and when none matches the
      // method still returns NoError.
      if (bConnect == false)
      {
        Logger.WriteLogLine("disconnect from target");
        m_strQuery = "SELECT * FROM MSIscsiInitiator_SessionClass";
        var myQuery = new ObjectQuery(m_strQuery);
        var mySrch = new ManagementObjectSearcher(gb.m_storageWmi, myQuery);
        ManagementObjectCollection oMItemList = mySrch.Get();

        foreach (ManagementObject item in oMItemList)
        {
          if (string.Equals(item["TargetName"].ToString(), strTargetNodeAddress, StringComparison.OrdinalIgnoreCase))
          {

            logParameters = item.GetMethodParameters("Logout");
            try
            {
              Logger.WriteLogLine("invoke Logout");
              ManagementBaseObject outParatest = item.InvokeMethod("Logout", logParameters, null); // << Logout target
              // Reading ReturnValue throws when the output or its value is missing, which is
              // reported as ErrorIscisiLogoutTarget (204); the parsed number does not change the
              // result.
              System.Convert.ToInt32(outParatest.Properties["ReturnValue"].Value.ToString());
              break;
            }
            catch (Exception msExc)
            {
              nReturn = ErrorCodes.ErrorIscisiLogoutTarget;
              Logger.WriteLogLine(String.Format("Exception Logout Target :{0}", msExc.ToString()));
              break;
            }
          }
        }

        Logger.WriteLogLine("Complete disconnect from target");
      }
      else
      {

        // Connect is invoked on the MSFT_iSCSITarget instance with the instance's own NodeAddress
        // and with the caller's portal address and port.
        logParameters = rscObj.GetMethodParameters("Connect");
        logParameters["NodeAddress"] = rscObj["NodeAddress"];
        logParameters["TargetPortalAddress"] = TargetPortalAddress;
        logParameters["TargetPortalPortNumber"] = nPortNum;
        try
        {
          rscObj.InvokeMethod("Connect", logParameters, null);
        }
        catch (Exception voExc)
        {
          // A failed Connect sets ErrorIscisiConnectTarget (203), but the session polling below
          // still runs, so the disks of an existing session are still collected.
          nReturn = ErrorCodes.ErrorIscisiConnectTarget;
          Logger.WriteLogLine(String.Format("Exception ConnectToTarget :{0}", voExc.ToString()));
        }

        // Polls the sessions until the target's session exposes devices that all have a
        // LegacyName. nTries counts the passes that found the session, so up to 9 retries with 500
        // ms pauses, about 4.5 seconds in all, happen before the tenth pass accepts whatever it
        // finds. A pass that finds no matching session ends the loop with an empty list.
        UInt32 nTries = 0;
        Logger.WriteLogLine("Query for MSIscsiInitiator_SessionClass");
        m_strQuery = "SELECT * FROM MSIscsiInitiator_SessionClass";

        bool bRetry = true;
        while (bRetry)
        {
          bRetry = false;
          var myQuery = new ObjectQuery(m_strQuery);
          var mySrch = new ManagementObjectSearcher(gb.m_storageWmi, myQuery);
          ManagementObjectCollection oMItemList = mySrch.Get();

          foreach (ManagementObject item in oMItemList)
          {
            if (string.Equals(item["TargetName"].ToString(), strTargetNodeAddress, StringComparison.OrdinalIgnoreCase))
            {
              nTries++;
              Logger.WriteLogLine(item["SessionId"].ToString());
              Logger.WriteLogLine(item["InitiatorName"].ToString());
              Logger.WriteLogLine(item["TargetName"].ToString());
              Logger.WriteLogLine(Convert.ToString(item["Devices"]));
              // A null Devices value is replaced by an empty array, so the check below handles it
              // as having no devices yet.
              var dmgtObject = (ManagementBaseObject[])(item["Devices"]) ?? new ManagementBaseObject[0];
              Logger.WriteLogLine(string.Format("There are {0} devices found ", dmgtObject.Count()));
              if (dmgtObject.Count() == 0)
              {
                if (nTries < 10)
                {
                  System.Threading.Thread.Sleep(500);
                  bRetry = true;
                }
                break;
              }
              foreach (var mObj in dmgtObject)
              {
                // A device without a LegacyName counts as not ready, so the numbers collected so
                // far are dropped and the whole pass is retried. On the tenth pass the retry is
                // skipped and this device's number is added anyway.
                if (mObj["LegacyName"].ToString().Length == 0)
                {
                  nPhyDiskNums.Clear();
                  if (nTries < 10)
                  {
                    System.Threading.Thread.Sleep(500);
                    bRetry = true;
                    break;
                  }
                }
                // DeviceNumber is unboxed straight to UInt32, and these are the disk numbers
                // returned to the caller.
                nPhyDiskNums.Add((UInt32)mObj["DeviceNumber"]);
                try
                {
                  Logger.WriteLogLine(mObj["LegacyName"].ToString());
                }
                catch (Exception)
                {
                  nReturn = ErrorCodes.ErrorIscisiGetTargetDisks;
                }
              }
              // Only the first session matching the target is examined in each pass.
              break;
            }
          }
        }
      }
      // An empty disk list after a connect is only logged and does not change the return code.
      if (bConnect && (nPhyDiskNums.Count == 0))
      {
        Logger.WriteLogLine(string.Format("No devices could be found on the target."));
      }

      phyDiskNums = nPhyDiskNums;
      Logger.WriteLogLine("End ConnectToTarget");
      // Disposes the connect or logout parameters and the target instance found above.
      if (logParameters != null)
      {
        logParameters.Dispose();
      }
      if (rscObj != null)
      {
        rscObj.Dispose();
      }
      return nReturn;
    }

  }

}
