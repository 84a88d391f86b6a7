/*
 * Keeps a process-wide stack of event handlers and runs them when the current AppDomain unloads or
 * the process exits. The static constructor builds the lock and the single instance, whose
 * constructor subscribes one callback to both events. AddHandler pushes handlers under the lock,
 * and that callback walks the stack under the same lock, so handlers run newest first.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {
        [SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            System.EventHandler singletonDomainUnload = new System.EventHandler(SingletonDomainUnload);
            System.AppDomain.CurrentDomain.DomainUnload += singletonDomainUnload;
            System.AppDomain.CurrentDomain.ProcessExit += singletonDomainUnload;
        }

        [SecuritySafeCritical]
        internal void AddHandler(System.EventHandler handler)
        {
            bool acquiredLock = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // Enter takes acquiredLock by ref so the finally releases the lock only if it was
                // really taken.
                Monitor.Enter(@lock, ref acquiredLock);
                // PrepareDelegate readies the handler ahead of time, before it is needed on the
                // unload path.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (acquiredLock)
                    Monitor.Exit(@lock);
            }
        }

        [SecurityCritical, PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool acquiredLock = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref acquiredLock);
                foreach (object handler in this)
                    ((System.EventHandler)handler)(source, arguments);
            }
            finally
            {
                if (acquiredLock)
                    Monitor.Exit(@lock);
            }
        }

        internal static ModuleUninitializer _ModuleUninitializer;
        private static object @lock;
    }
}
