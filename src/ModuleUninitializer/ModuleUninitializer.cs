/*
 * Holds a single stack of EventHandlers that run when the app domain unloads or the process exits.
 * Callers register through AddHandler on the static instance, and handlers are never removed.
 * Enumerating a Stack yields the newest entry first, so later registrations run earlier.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;

namespace ModuleUninitializer
{
    class ModuleUninitializer: Stack
    {
        /// <summary>
        /// Guards both registration and the unload run, so a handler cannot be pushed while the
        /// stack is being enumerated.
        /// </summary>
        static object _lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler eh = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += eh;
            // The same handler is attached to both events, and handlers stay on the stack after
            // running, so each registered handler must tolerate being called more than once.
            AppDomain.CurrentDomain.ProcessExit += eh;
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            _lock = new object();
            // The static constructor creates the single instance and hooks the events before any
            // AddHandler call can reach it.
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [PrePrepareMethod]
        [SecurityCritical]
        void SingletonDomainUnload(object source, EventArgs arguments)
        {
            lock (_lock)
            {
                // Stack enumeration is last-in-first-out, so the handler added most recently runs
                // first.
                foreach (EventHandler f in this)
                {
                    f(source, arguments);
                }
            }
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            lock (_lock)
            {
                // Prepares the delegate ahead of time with RuntimeHelpers.PrepareDelegate, before
                // it is pushed onto the stack.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
        }
    }
}
