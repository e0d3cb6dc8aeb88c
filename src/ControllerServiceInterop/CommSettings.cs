using System;
using System.Runtime.ExceptionServices;
using std;
using ControllerSettings;
using AgentFramework;

namespace ControllerServiceInterop
{
    #region ProxyServerSettings
    internal partial class ProxyServerSettingsImpl: ProxyServerSettings, IDisposable
    {
        /// <summary>
        /// Borrowed pointer; the caller must not free it, and it is valid only while this object is
        /// alive.
        /// </summary>
        unsafe public ControllerSettings.ProxyServerSettings* GetNativeObject()
        {
            return proxyServerSettings;
        }

        unsafe ControllerSettings.ProxyServerSettings* proxyServerSettings;
        ProxyServer proxyServer;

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
            // Native memory is already released at this point, so the finalizer must not run
            // Cleanup a second time.
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// Proxy server settings factory.
    /// </summary>
    public class ProxyServerSettingsFactory
    {
        /// <summary>
        /// Create the object.
        /// </summary>
        /// <returns>Reference to the object.</returns>
        /// <example>
        /// <code>
        ///     ProxyServerSettings proxyServerSettings = ProxyServerSettingsFactory.Create();
        /// </code>
        /// </example>
        static public ProxyServerSettings Create()
        {
            return new ProxyServerSettingsImpl();
        }
    }
    #endregion

    #region IpConfigurationProvider
    public partial class IpConfigurationProviderImpl : IpConfigurationProvider, IDisposable
    {
        /// <summary>
        /// Both arguments must be the Impl classes from this assembly, or the casts throw
        /// InvalidCastException.
        /// </summary>
        unsafe public IpConfigurationProviderImpl(
            ProxyServerSettings proxyServerSettings, 
            CommSettings communicationSettings)
        {
            disposed = false;
            ProxyServerSettingsImpl proxySettings;
            CommSettingsImpl commSettings;

            commSettings = (CommSettingsImpl)communicationSettings;
            proxySettings = (ProxyServerSettingsImpl)proxyServerSettings;

            // The native provider keeps the two native settings pointers, so both settings objects
            // must outlive this one.
            ipConfigurationProvider_ = Interop.GetIpConfigurationProvider(proxySettings.GetNativeObject(), commSettings.GetNativeObject());
        }

        unsafe public ControllerSettings.IpConfigurationProvider* GetNativeObject()
        {
            return ipConfigurationProvider_;
        }

        unsafe ControllerSettings.IpConfigurationProvider* ipConfigurationProvider_;
        bool disposed;

        #region Dispose
        void DisposeManaged()
        {
            // Guards against a second Cleanup when Dispose is called more than once.
            if (!disposed)
            {
                Cleanup();

                disposed = true;
            }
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

    /// <summary>
    /// IP configuration provider factory.
    /// </summary>
    public class IpConfigurationProviderFactory
    {
        /// <summary>
        /// Create the object.
        /// </summary>
        /// <param name="communicationSettings"></param>
        /// <returns>Reference to the object.</returns>
        /// <example>
        /// <code>
        ///     IpConfigurationProviderImpl ipConfigurationProvider = IpConfigurationProviderFactory.Create((ProxyServerSettingsImpl)proxyServerSettings, (CommSettingsImpl)commSettings);
        /// </code>
        /// </example>
        static public IpConfigurationProvider Create(ProxyServerSettings proxyServerSettings, CommSettings communicationSettings)
        {
            return new IpConfigurationProviderImpl(proxyServerSettings, communicationSettings);
        }
    }
    #endregion
}
