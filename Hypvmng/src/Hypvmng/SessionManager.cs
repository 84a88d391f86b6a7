/*
 * Holds one GlobalVars per target machine for the whole process, in a map whose keys ignore case.
 * BeginNewSession must run first for a machine. It builds a fresh GlobalVars, lets the iSCSI and
 * Hyper-V helpers fill its scopes, and stores it only when the Hyper-V step returns NoError.
 * FindSession later hands back that same object, or null. Both methods lock the map, so a connect
 * and a lookup never overlap.
 */
using System;
using System.Collections.Generic;
using ISCSI;

namespace Hypvmng
{
    /// <summary>
    /// Keeps one GlobalVars (scopes and service objects) per target machine for the life of the process
    /// </summary>
    public static class SessionManager
    {
        // 100: the session exists, the caller goes on with it
        public const int TransientConnectionErrorCode = ErrorCodes.ErrorSessionAlreadyExists;
        // 4: the connection could not be made
        public const int SessionAlreadyExistsErrorCode = ErrorCodes.ErrorGetHypervApi;
        public const int CylenoPluginInternalErrorCode = ErrorCodes.ErrorConnection;

        /// <summary>
        /// Keys compare case-insensitively, so "HOST01" and "host01" share one session. The map is
        /// also the object both methods lock on.
        /// </summary>
        private static readonly Dictionary<string, GlobalVars> m_sessions = new Dictionary<string, GlobalVars>(StringComparer.OrdinalIgnoreCase);

        public static int BeginNewSession(string strTargetMachine, string strDomain, string strUsername, string strPassword, bool bWriteLog = false)
        {
            lock (m_sessions)
            {
                if (m_sessions.ContainsKey(strTargetMachine))
                {
                    return ErrorCodes.ErrorSessionAlreadyExists;
                }

                GlobalVars gbVars = new GlobalVars();
                // bWriteLog is a static field, so the latest call's value replaces any earlier
                // one.
                HypOperations.bWriteLog = bWriteLog;
                MsiSCSIInitiator.GetManageObjectAndScope(strTargetMachine, strDomain, strUsername, strPassword, ref gbVars);
                // Only this result decides success. A machine that fails is not stored, so a later
                // call for it can try again.
                int nRet = HypOperations.GetManageObjectAndScope(strTargetMachine, strDomain, strUsername, strPassword, ref gbVars);
                if (nRet != ErrorCodes.NoError)
                {
                    Logger.WriteLogLine(string.Format("BeginNewSession for [{0}] failed with {1}", strTargetMachine, nRet));
                    return nRet;
                }

                // The session id is set only after both scope steps have run and the Hyper-V step
                // has succeeded.
                gbVars.nSessionId = Guid.NewGuid().ToString();
                m_sessions[strTargetMachine] = gbVars;
                return ErrorCodes.NoError;
            }
        }

        public static GlobalVars FindSession(string strTargetMachine)
        {
            lock (m_sessions)
            {
                GlobalVars gbVars;
                return m_sessions.TryGetValue(strTargetMachine, out gbVars) ? gbVars : null;
            }
        }
    }
}
