/*
 * Creates a native proxy server manager from the native object of a ProxyServerSettingsImpl and
 * destroys it on Dispose, which can safely be called more than once.
 */
using System;
using std;
using ProxyServer;
using NativeAgentFramework;
using AgentFramework;
using IntegratorFraim;
using System.Runtime.ExceptionServices;
using ControllerSettings;
using HttpComm;

namespace ControllerServiceInterop
{
    public partial class ProxyServerManager : IDisposable
    {
        unsafe global::ProxyServer.ProxyServerManager* proxyServerManager;

        unsafe public ProxyServerManager(ProxyServerSettings proxyServerSettings)
        {
            // The cast throws InvalidCastException unless the settings came from
            // ProxyServerSettingsFactory.
            ProxyServerSettingsImpl proxyServerSettingsImpl = (ProxyServerSettingsImpl)proxyServerSettings;
            // The native manager is built on the settings object's native pointer.
            proxyServerManager = Interop.CreateProxyServerManager(proxyServerSettingsImpl.GetNativeObject());
        }

        unsafe void Cleanup()
        {
            // The null check makes a repeated Dispose a no-op.
            if (proxyServerManager != null)
            {
                Interop.Destroy(proxyServerManager);
                proxyServerManager = null;
            }
        }

        #region Dispose
        void DisposeManaged()
        {
            Cleanup();
        }

        /// <summary>
        /// Support for IDisposable
        /// </summary>
        /// <param name="disposing"></param>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Cleanup();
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
