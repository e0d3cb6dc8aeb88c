/*
 * Wraps three native controller objects (proxy server settings, communication settings and the IP
 * configuration provider) in managed classes behind interfaces. Each settings class creates its
 * native object in its constructor. On the first getter call it copies the native fields into a
 * managed object and caches it. Save writes that cached object back before the native Save, and
 * Reload re-reads natively and drops the cache so the next getter rebuilds it. Address lists cross
 * the boundary as one ';'-joined native string. The IP configuration provider is built from the
 * native pointers of the other two, so it accepts only the Impl classes made by these factories.
 */
using System;
using System.Collections.Generic;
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
        /// Hands the raw native pointer to other wrappers (IpConfigurationProviderImpl,
        /// ProxyServerManager) that build native objects on top of it; after Dispose it returns
        /// null.
        /// </summary>
        unsafe public ControllerSettings.ProxyServerSettings* GetNativeObject()
        {
            return proxyServerSettings;
        }

        /// <summary>
        /// Owned native object: created in the constructor, destroyed once by Cleanup.
        /// </summary>
        unsafe ControllerSettings.ProxyServerSettings* proxyServerSettings;
        /// <summary>
        /// Managed cache of the native proxy fields; null means not read yet, or discarded by
        /// Reload.
        /// </summary>
        ProxyServer proxyServer;

        unsafe public ProxyServerSettingsImpl()
        {
            proxyServerSettings = Interop.CreateProxyServerSettings();
        }

        unsafe void Cleanup()
        {
            // The null check makes Cleanup idempotent, so a second Dispose does not destroy the
            // native object again.
            if (proxyServerSettings != null)
            {
                Interop.Destroy(proxyServerSettings);
                proxyServerSettings = null;
            }
        }

        /// <summary>
        /// The cached object is what callers edit and what Save writes back, so every call until
        /// Reload returns the same instance.
        /// </summary>
        unsafe public ProxyServer GetProxyServer()
        {
            if (proxyServer == null)
            {
                proxyServer = new ProxyServer();
                // Native addresses are one ';'-separated string, and RemoveEmptyEntries drops
                // empty pieces: "a;;b;" becomes ["a", "b"], and an empty native string gives an
                // empty list.
                proxyServer.addresses = new List<string>(new string(proxyServerSettings->proxyServer.addresses.c_str()).Split(';', StringSplitOptions.RemoveEmptyEntries));
                proxyServer.port = proxyServerSettings->proxyServer.port;
            }
            return proxyServer;
        }

        unsafe public void Save()
        {
            // Calling GetProxyServer() here fills the cache, so the next line can read proxyServer
            // directly; if no getter was called before Save, the values just read from native are
            // written back unchanged.
            proxyServerSettings->proxyServer.addresses.assign(string.Join(";", GetProxyServer().addresses));
            proxyServerSettings->proxyServer.port = proxyServer.port;
            // The native Save runs only after both fields are assigned, so it persists the managed
            // edits.
            proxyServerSettings->Save();
        }

        unsafe public void Reload()
        {
            proxyServerSettings->Reload();
            // Dropping the cache makes the next GetProxyServer return reloaded values; edits to an
            // object returned before Reload are no longer seen by Save.
            proxyServer = null;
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
            // Both branches end in Cleanup, which destroys the native object.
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
            // The ProxyServerSettings interface does not include IDisposable, so callers must cast
            // the result to IDisposable to release the native object.
            return new ProxyServerSettingsImpl();
        }
    }
    #endregion

    #region CommSettings
    /// <summary>
    /// Same lazy-cache and write-back pattern as ProxyServerSettingsImpl, with two cached parts
    /// over one native object.
    /// </summary>
    internal class CommSettingsImpl : CommSettings, IDisposable
    {
        unsafe public ControllerSettings.CommSettings* GetNativeObject()
        {
            return commSettings;
        }

        unsafe ControllerSettings.CommSettings* commSettings;
        IntegratorComm integratorComm;
        AgentComm agentComm;

        unsafe public CommSettingsImpl()
        {
            // This native pointer is what IpConfigurationProviderImpl receives through
            // GetNativeObject.
            commSettings = Interop.CreateCommSettings();
        }

        unsafe void Cleanup()
        {
            if (commSettings != null)
            {
                Interop.Destroy(commSettings);
                commSettings = null;
            }
        }

        unsafe public IntegratorComm GetIntegratorComm()
        {
            if (integratorComm == null)
            {
                integratorComm = new IntegratorComm();
                // The integrator address is a single string and is copied as is, not split like
                // the agent address list.
                integratorComm.address = new string(commSettings->integratorComm.address.c_str());
                integratorComm.port = commSettings->integratorComm.port;
            }
            return integratorComm;
        }

        unsafe public AgentComm GetAgentComm()
        {
            if (agentComm == null)
            {
                agentComm = new AgentComm();
                // The agent address list uses the same ';'-joined form as the proxy addresses:
                // "x;y" becomes ["x", "y"].
                agentComm.addresses = new List<string>(new string(commSettings->agentComm.addresses.c_str()).Split(';', StringSplitOptions.RemoveEmptyEntries));
                agentComm.port = commSettings->agentComm.port;
            }
            return agentComm;
        }

        unsafe public void Save()
        {
            // The GetIntegratorComm() and GetAgentComm() calls fill both caches first, so the
            // lines that follow can read integratorComm and agentComm directly.
            commSettings->integratorComm.address.assign(GetIntegratorComm().address);
            commSettings->integratorComm.port = integratorComm.port;
            commSettings->agentComm.addresses.assign(string.Join(";", GetAgentComm().addresses));
            commSettings->agentComm.port = agentComm.port;
            // One native Save persists both parts together.
            commSettings->Save();
        }

        unsafe public void Reload()
        {
            commSettings->Reload();
            // Both caches are cleared, so each getter re-reads the reloaded native values on its
            // next call.
            integratorComm = null;
            agentComm = null;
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
    /// Communication settings factory.
    /// </summary>
    public class CommSettingsFactory
    {
        /// <summary>
        /// Create the object.
        /// </summary>
        /// <returns>Reference to the object.</returns>
        /// <example>
        /// <code>
        ///     CommSettings commSettings = CommSettingsFactory.Create();
        /// </code>
        /// </example>
        static public CommSettings Create()
        {
            return new CommSettingsImpl();
        }
    }
    #endregion

    #region IpConfigurationProvider
    public partial class IpConfigurationProviderImpl : IpConfigurationProvider, IDisposable
    {
        /// <summary>
        /// The two casts throw InvalidCastException unless the arguments are the Impl objects made
        /// by the factories in this file.
        /// </summary>
        unsafe public IpConfigurationProviderImpl(
            ProxyServerSettings proxyServerSettings, 
            CommSettings communicationSettings)
        {
            disposed = false;
            CommSettingsImpl commSettings = (CommSettingsImpl)communicationSettings;
            ProxyServerSettingsImpl proxySettings = (ProxyServerSettingsImpl)proxyServerSettings;

            // The native provider is built from both native settings objects, and the addresses it
            // returns come from them.
            ipConfigurationProvider_ = Interop.GetIpConfigurationProvider(proxySettings.GetNativeObject(), commSettings.GetNativeObject());
        }

        unsafe public ControllerSettings.IpConfigurationProvider* GetNativeObject()
        {
            return ipConfigurationProvider_;
        }

        unsafe ControllerSettings.IpConfigurationProvider* ipConfigurationProvider_;
        /// <summary>
        /// Set only by DisposeManaged; Cleanup's null check guards the finalizer path
        /// independently.
        /// </summary>
        bool disposed;

        unsafe void Cleanup()
        {
            if (ipConfigurationProvider_ != null)
            {
                Interop.Destroy(ipConfigurationProvider_);
                ipConfigurationProvider_ = null;
            }
        }

        /// <summary>
        /// Returns only the first address of the type and class, or "" when there is none.
        /// </summary>
        public string GetAddressString(ConfigurationType type, AddressClass clazz)
        {
            List<Tuple<string, string, int, string>> addresses = GetAddresses(type, clazz);
            return addresses.Count > 0 ? addresses[0].Item1 : "";
        }

        /// <summary>
        /// Each call makes the native provider refill its own addresses and size, so the managed
        /// list is built from the most recent native call only.
        /// </summary>
        unsafe public List<Tuple<string, string, int, string>> GetAddresses(ConfigurationType type, AddressClass addressClass)
        {
            List<Tuple<string, string, int, string>> addresses = new List<Tuple<string, string, int, string>>();
            // Both enums are cast by numeric value, so the managed and native AddressClass and
            // ConfigurationType values must stay equal.
            ipConfigurationProvider_->getAddresses((ControllerSettings.ConfigurationType)type, (ControllerSettings.AddressClass)addressClass);
            for (int i = 0; i < ipConfigurationProvider_->size; i++)
            {
                ControllerSettings.IpAddress* address = &ipConfigurationProvider_->addresses[i];
                string host = new string(address->address.c_str());
                addresses.Add(Tuple.Create(host, ((AddressClass)address->addressClass).ToString(), address->port, new UriBuilder("http", host, address->port).Uri.ToString()));
            }
            return addresses;
        }

        #region Dispose
        void DisposeManaged()
        {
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
            // Passes both settings through to the constructor, which needs the concrete Impl
            // types.
            return new IpConfigurationProviderImpl(proxyServerSettings, communicationSettings);
        }
    }
    #endregion
}
