using System;
using std;
using ControllerSettings;
using NativeAgentFramework;
using ModuleUninitializer;
using System.Runtime.CompilerServices;
using AgentFramework;
using IntegratorFraim;
using System.Runtime.ExceptionServices;
using HttpComm;

namespace ControllerServiceInterop
{
    unsafe public class Security : IDisposable
    {
        ControllerSettings.Security* security;

        unsafe public Security()
        {
            security = Interop.CreateSecurity();
            ModuleUninitializer.ModuleUninitializer._ModuleUninitializer.AddHandler(delegate { Cleanup(); });
        }

        #region Dispose
        /// <summary>
        /// Frees the 4-byte native Security object once: a second Dispose, or the process exit after
        /// Dispose, finds it released.
        /// </summary>
        unsafe void DisposeManaged()
        {
            Cleanup();
        }

        unsafe void Cleanup()
        {
            if (security != null)
            {
                Interop.delete(security, 4);
                security = null;
            }
        }

        /// <summary>
        /// Support for IDisposable
        /// </summary>
        /// <param name="disposing"></param>
        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
            else
            {
                Cleanup();
            }
        }


        /// <summary>
        /// IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
