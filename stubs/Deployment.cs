// Stand-in for the native agent deployment: it resolves the target computer as this machine does,
// installs nothing, and reports the agent record of that computer with the outcome through the
// callback it was given, before it returns.
using System;
using System.Net.Sockets;
using NativeAgentFramework;

namespace Deployment
{
    public unsafe struct DeploymentComputerInfo
    {
        public char* computerName;
        public char* user;
        public char* password;
    }

    public unsafe struct DeploymentComputer : Interop.INativeObject
    {
        /// <summary>Called with the deployment type (0 install, 1 uninstall, 2 update).</summary>
        public delegate* unmanaged[Cdecl]<int, IntPtr, _ControllerErrorCode.Enum, int, void> onComplete;

        public void Deploy(int deploymentType, DeploymentComputerInfo* info)
        {
            string computerName = new string(info->computerName);
            bool found = Interop.Resolve(computerName) != null;
            var agent = (ControllerSettings.Agent*)Interop.@new((ulong)sizeof(ControllerSettings.Agent));
            agent->info.computerName.assign(computerName);
            onComplete(deploymentType, (IntPtr)agent, found ? _ControllerErrorCode.Enum.Success : _ControllerErrorCode.Enum.ComputerNotFound,
                found ? 0 : (int)SocketError.HostNotFound);
            agent->info.computerName.assign(null);
            Interop.delete(agent, 0);
        }

        public void Destruct()
        {
        }
    }
}
