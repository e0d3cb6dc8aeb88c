// Stand-in for the native computer discovery: it reads the saved scan area and finds the computers
// that its FQDN definitions name and this machine resolves, less the excluded ones. It browses no
// workgroup, queries no directory and scans no address range, so it reaches no other machine; a
// logon with an empty user name is refused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using NativeAgentFramework;
using std;

namespace Discovery
{
    public enum DiscoveryResultDetail { None, BrowserServiceStarted, BrowserServiceStartFailed }

    public unsafe struct DiscoveryInfo
    {
        public char* user;
        public char* password;
    }

    public struct ComputerInfo
    {
        public int type;
        public wstring operatingSystem;
        public wstring name;
        public wstring servicePack;
        public wstring osVersion;
        public long lastLogon;
    }

    public unsafe struct ComputerDiscovery : Interop.INativeObject
    {
        public delegate* unmanaged[Cdecl]<IntPtr, int, _ControllerErrorCode.Enum, int, DiscoveryResultDetail, void> onFinished;

        /// <summary>Runs one discovery and answers through onFinished before it returns.</summary>
        public void Discover(DiscoveryInfo* info)
        {
            const int ERROR_LOGON_FAILURE = 1326;
            if (new string(info->user).Length == 0)
            {
                onFinished(IntPtr.Zero, 0, _ControllerErrorCode.Enum.LogonFailure, ERROR_LOGON_FAILURE, DiscoveryResultDetail.None);
                return;
            }
            List<string> included = new List<string>(), excluded = new List<string>();
            ControllerSettings.DiscoverySettings* settings = Interop.CreateDiscoverySettings();
            for (int i = 0; i < settings->scanAreaSize; i++)
            {
                if (settings->scanArea[i].type == ControllerSettings.AreaType.atFQDN)
                    (settings->scanArea[i].action == ControllerSettings.AreaAction.aaIncludeRange ? included : excluded).Add(settings->scanArea[i].param.ToString());
            }
            Interop.Destroy(settings);
            included.RemoveAll(name => excluded.Contains(name, StringComparer.OrdinalIgnoreCase) || Interop.Resolve(name) == null);

            ComputerInfo* found = (ComputerInfo*)Interop.@new((ulong)(included.Count * sizeof(ComputerInfo)));
            for (int i = 0; i < included.Count; i++)
            {
                found[i].name.assign(included[i]);
                if (IPAddress.IsLoopback(Interop.Resolve(included[i])))
                {
                    found[i].operatingSystem.assign(RuntimeInformation.OSDescription);
                    found[i].osVersion.assign(Environment.OSVersion.Version.ToString());
                }
            }
            onFinished((IntPtr)found, included.Count, _ControllerErrorCode.Enum.Success, 0, DiscoveryResultDetail.None);
            for (int i = 0; i < included.Count; i++)
            {
                found[i].name.assign(null);
                found[i].operatingSystem.assign(null);
                found[i].osVersion.assign(null);
            }
            Interop.delete(found, 0);
        }

        public void Destruct()
        {
        }
    }
}
