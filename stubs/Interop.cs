// Stand-in for the native core's entry points that the interop module calls (the global class
// Interop, Native.Interop) and for std::wstring. Native objects are unmanaged structs in unmanaged
// memory; the heap refuses a block that it does not hold, as a debug heap reports a double free.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NativeAgentFramework;
using std;

public static unsafe class Interop
{
    /// <summary>What a native destructor releases besides the object's own block.</summary>
    public interface INativeObject
    {
        void Destruct();
    }

    static readonly HashSet<IntPtr> blocks = new HashSet<IntPtr>();
    static ControllerSettings.GeneralSettings* generalSettings;

    public static void* @new(ulong size)
    {
        void* block = NativeMemory.AllocZeroed((nuint)size);
        lock (blocks) blocks.Add((IntPtr)block);
        return block;
    }

    public static void delete(void* block, ulong size)
    {
        lock (blocks)
        {
            if (!blocks.Remove((IntPtr)block)) throw new InvalidOperationException("delete of a block that is not allocated");
        }
        NativeMemory.Free(block);
    }

    /// <summary>Runs the object's destructor and frees its block.</summary>
    public static void Destroy<T>(T* native) where T : unmanaged, INativeObject
    {
        native->Destruct();
        delete(native, (ulong)sizeof(T));
    }

    public static wstring* ConstructString(wstring* s, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        s->assign(value);
        return s;
    }

    public static void Tidy(wstring* s, bool built, ulong newSize) => s->assign(null);

    public static ControllerSettings.ProxyServerSettings* CreateProxyServerSettings() => Load<ControllerSettings.ProxyServerSettings>();
    public static ControllerSettings.CommSettings* CreateCommSettings() => Load<ControllerSettings.CommSettings>();
    public static ControllerSettings.DiscoverySettings* CreateDiscoverySettings() => Load<ControllerSettings.DiscoverySettings>();

    /// <summary>The module's one general settings object; it is never released.</summary>
    public static ControllerSettings.GeneralSettings* GetGeneralSettings()
    {
        lock (blocks) return generalSettings != null ? generalSettings : generalSettings = Load<ControllerSettings.GeneralSettings>();
    }

    static T* Load<T>() where T : unmanaged, ControllerSettings.ISettings
    {
        T* settings = (T*)@new((ulong)sizeof(T));
        settings->Reload();
        return settings;
    }

    public static ControllerSettings.IpConfigurationProvider* GetIpConfigurationProvider(ControllerSettings.ProxyServerSettings* proxyServerSettings, ControllerSettings.CommSettings* commSettings)
    {
        var provider = (ControllerSettings.IpConfigurationProvider*)@new((ulong)sizeof(ControllerSettings.IpConfigurationProvider));
        provider->proxyServerSettings = proxyServerSettings;
        provider->commSettings = commSettings;
        return provider;
    }

    public static ControllerSettings.Security* CreateSecurity() => (ControllerSettings.Security*)@new(4);

    /// <summary>Starts listening on 127.0.0.1 at the proxy server's port until the manager is released.</summary>
    public static ProxyServer.ProxyServerManager* CreateProxyServerManager(ControllerSettings.ProxyServerSettings* settings)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, settings->proxyServer.port);
        listener.Start();
        var manager = (ProxyServer.ProxyServerManager*)@new((ulong)sizeof(ProxyServer.ProxyServerManager));
        manager->listener = GCHandle.ToIntPtr(GCHandle.Alloc(listener));
        return manager;
    }

    public static Discovery.ComputerDiscovery* CreateComputerDiscovery(IntPtr onFinished)
    {
        var discovery = (Discovery.ComputerDiscovery*)@new((ulong)sizeof(Discovery.ComputerDiscovery));
        discovery->onFinished = (delegate* unmanaged[Cdecl]<IntPtr, int, _ControllerErrorCode.Enum, int, Discovery.DiscoveryResultDetail, void>)onFinished;
        return discovery;
    }

    public static Deployment.DeploymentComputer* CreateDeploymentComputer(IntPtr onComplete)
    {
        var computer = (Deployment.DeploymentComputer*)@new((ulong)sizeof(Deployment.DeploymentComputer));
        computer->onComplete = (delegate* unmanaged[Cdecl]<int, IntPtr, _ControllerErrorCode.Enum, int, void>)onComplete;
        return computer;
    }

    /// <summary>
    /// Resolves a computer name as this machine does without asking a name server: an address
    /// literal, this machine's own name, or an entry of the hosts file. Null where none fits.
    /// </summary>
    internal static IPAddress Resolve(string name)
    {
        if (IPAddress.TryParse(name, out IPAddress address)) return address;
        if (string.Equals(name, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)) return IPAddress.Loopback;
        foreach (string line in File.ReadLines("/etc/hosts"))
        {
            string[] fields = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Skip(1).Contains(name, StringComparer.OrdinalIgnoreCase) && IPAddress.TryParse(fields[0], out address)) return address;
        }
        return null;
    }
}

namespace std
{
    /// <summary>std::wstring: owns a NUL-terminated UTF-16 copy of its text.</summary>
    public unsafe struct wstring
    {
        char* text;

        public char* c_str() => text;

        public void assign(string value)
        {
            Marshal.FreeHGlobal((IntPtr)text);
            text = (char*)Marshal.StringToHGlobalUni(value);
        }

        public override string ToString() => new string(text);
    }
}

namespace Native
{
    public static unsafe class Interop
    {
        public static string agentGetURI(ControllerSettings.AgentInfo* info) => "http://" + info->computerName + "/";
    }
}
