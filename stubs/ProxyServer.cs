// Stand-in for the native bandwidth-saver proxy server manager: while it lives it listens on
// 127.0.0.1 at the proxy server's configured port (Interop.CreateProxyServerManager starts it).
// The proxy's own traffic is not rebuilt.
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ProxyServer
{
    public struct ProxyServerManager : Interop.INativeObject
    {
        /// <summary>GCHandle of the TcpListener.</summary>
        public IntPtr listener;

        public void Destruct()
        {
            GCHandle handle = GCHandle.FromIntPtr(listener);
            ((TcpListener)handle.Target).Stop();
            handle.Free();
        }
    }
}
