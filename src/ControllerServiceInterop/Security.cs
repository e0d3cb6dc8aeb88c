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
        }

        #region Dispose
        /// <summary>
        /// Frees the 4-byte native Security object. A second Dispose would free it again, since no
        /// flag guards it.
        /// </summary>
        unsafe void DisposeManaged()
        {
            Interop.delete(security, 4);
        }

        unsafe void Cleanup()
        {
            Interop.delete(security, 4);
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
