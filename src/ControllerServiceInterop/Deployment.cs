/*
 * Runs agent install, update and uninstall through a native deployment object and routes each
 * completion back to managed code. The constructor keeps a native-callable delegate alive with a
 * GCHandle and gives its function pointer to the native object. When native code reports a
 * completion, OnDeploymentCompleteLocal converts the agent and calls either a one-shot callback
 * registered for that agent's URI or the default callback given to the constructor. Credentials
 * are copied into three natively allocated strings owned by the instance: each Deploy frees the
 * previous set first, and Dispose frees the last.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using AgentFramework;
using std;
using NativeAgentFramework;
using Deployment;
using System.Runtime.InteropServices;
using ControllerSettings;
using System.Net.NetworkInformation;

namespace ControllerServiceInterop
{
    public class DeploymentComputerInfo
    {
        public string computerName;
        public string user;
        public string password;
    }

    /// <summary>
    /// Pairs a per-call callback with the GCHandle allocated for it in Deploy, which is freed when
    /// the callback fires.
    /// </summary>
    unsafe internal class DeploymentComputerCallback
    {
        public OnDeploymentComplete onDeploymentComplete;
        public GCHandle gch;
    }

    unsafe public class DeploymentComputer : IDisposable
    {
        OnDeploymentComplete onDeploymentComplete;
        DeploymentCompleteLocalEvent onDeploymentCompleteLocal;
        /// <summary>
        /// Keeps onDeploymentCompleteLocal reachable while native code may still call its function
        /// pointer.
        /// </summary>
        GCHandle gch;
        /// <summary>
        /// Maps agent URI to a one-shot callback, which is removed after it fires.
        /// </summary>
        Dictionary<string, DeploymentComputerCallback> callbacks;

        unsafe global::Deployment.DeploymentComputer* deploymentComputer;
        /// <summary>
        /// Native copies of the last deployment's strings; the native info struct points into them
        /// until the next Deploy or Cleanup.
        /// </summary>
        global::std.wstring* computerName;
        global::std.wstring* user;
        global::std.wstring* password;

        unsafe public DeploymentComputer(OnDeploymentComplete onDeploymentComplete)
        {
            this.onDeploymentComplete = onDeploymentComplete;
            onDeploymentCompleteLocal = new DeploymentCompleteLocalEvent(OnDeploymentCompleteLocal);
            gch = GCHandle.Alloc(onDeploymentCompleteLocal);
            callbacks = new Dictionary<string, DeploymentComputerCallback>();
            // The native object calls back through this pointer, which leads to
            // OnDeploymentCompleteLocal.
            deploymentComputer = Interop.CreateDeploymentComputer(Marshal.GetFunctionPointerForDelegate(onDeploymentCompleteLocal));
        }

        /// <summary>
        /// Installs an agent; the completion reaches the OnDeploymentComplete given to the constructor.
        /// </summary>
        public void Install(DeploymentComputerInfo deploymentComputerInfo)
        {
            Deploy(DeploymentType.Install, deploymentComputerInfo, null, null);
        }

        /// <summary>
        /// Updates the agent; the completion reaches onUpdateComplete once, or the OnDeploymentComplete
        /// given to the constructor where it is null.
        /// </summary>
        public void Update(Agent agent, string user, string password, OnDeploymentComplete onUpdateComplete)
        {
            Deploy(DeploymentType.Update, new DeploymentComputerInfo { computerName = agent.computerName, user = user, password = password }, agent.uri, onUpdateComplete);
        }

        /// <summary>
        /// Uninstalls the agent; the completion is routed as for Update.
        /// </summary>
        public void Uninstall(Agent agent, string user, string password, OnDeploymentComplete onUninstallComplete)
        {
            Deploy(DeploymentType.Uninstall, new DeploymentComputerInfo { computerName = agent.computerName, user = user, password = password }, agent.uri, onUninstallComplete);
        }

        unsafe void Deploy(DeploymentType deploymentType, DeploymentComputerInfo deploymentComputerInfo, string uri, OnDeploymentComplete callback)
        {
            // Install passes a null callback, so its completion always goes to the constructor's
            // default handler.
            if (callback != null)
            {
                DeploymentComputerCallback deploymentComputerCallback = new DeploymentComputerCallback();
                deploymentComputerCallback.onDeploymentComplete = callback;
                deploymentComputerCallback.gch = GCHandle.Alloc(callback);
                // Keyed by agent URI; a second Update or Uninstall for the same URI before
                // completion replaces the pending entry, so only the newest callback fires.
                callbacks[uri] = deploymentComputerCallback;
            }
            // A stack struct whose string pointers refer to the instance's native strings, not to
            // this frame, so they outlive the call.
            global::Deployment.DeploymentComputerInfo s;
            deploymentComputer->Deploy((int)deploymentType, DeploymentComputerInfoToNative(&s, deploymentComputerInfo));
        }

        #region Dispose
        bool disposed;

        void DisposeManaged()
        {
            if (!disposed)
            {
                Cleanup();

                disposed = true;
            }
        }

        unsafe global::Deployment.DeploymentComputerInfo* DeploymentComputerInfoToNative(
            global::Deployment.DeploymentComputerInfo* s,
            DeploymentComputerInfo deploymentComputerInfo)
        {
            // Frees the strings of the previous deployment before new ones are allocated.
            Cleanup();

            // 24 bytes is the block size also passed to delete in Cleanup and in the failure path
            // below.
            global::std.wstring* buffer = (global::std.wstring*)Interop.@new(24);
            bool constructed = false;
            try
            {
                computerName = buffer != null ? Interop.ConstructString(buffer, deploymentComputerInfo.computerName) : null;
                constructed = true;
            }
            finally
            {
                // If ConstructString throws, constructed stays false and the raw block is released
                // before the exception propagates, so nothing leaks.
                if (!constructed)
                {
                    Interop.delete(buffer, 24);
                }
            }

            buffer = (global::std.wstring*)Interop.@new(24);
            constructed = false;
            try
            {
                user = buffer != null ? Interop.ConstructString(buffer, deploymentComputerInfo.user) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Interop.delete(buffer, 24);
                }
            }

            buffer = (global::std.wstring*)Interop.@new(24);
            constructed = false;
            try
            {
                password = buffer != null ? Interop.ConstructString(buffer, deploymentComputerInfo.password) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Interop.delete(buffer, 24);
                }
            }

            // These c_str pointers stay valid until Cleanup destroys the strings, which happens at
            // the next Deploy or at Dispose.
            s->computerName = computerName->c_str();
            s->user = user->c_str();
            s->password = password->c_str();

            return s;
        }

        /// <summary>
        /// Called by native code through the function pointer registered in the constructor.
        /// </summary>
        unsafe void OnDeploymentCompleteLocal(DeploymentType deploymentType, IntPtr agent, _ControllerErrorCode.Enum errorCode, int systemErrorCode)
        {
            ControllerSettings.Agent* pAgent = (ControllerSettings.Agent*)agent;
            string uri = global::Native.Interop.agentGetURI(&pAgent->info);
            Agent ag = AgentsImpl.AgentFromNative(pAgent);
            // Only Update and Uninstall with a non-null callback register an entry; every other
            // completion takes the default path.
            if (callbacks.ContainsKey(uri))
            {
                callbacks[uri].onDeploymentComplete(deploymentType, ag, (ControllerErrorCode)errorCode, systemErrorCode);

                // Clean up
                callbacks[uri].gch.Free();
                // Removing the entry makes the callback one-shot; a later completion for the same
                // URI goes to the default handler.
                callbacks.Remove(uri);
            }
            else
            {
                onDeploymentComplete(deploymentType, ag, (ControllerErrorCode)errorCode, systemErrorCode);
            }
        }

        /// <summary>
        /// Tidy destroys the string contents before the 24-byte block is released. The fields are
        /// set to null afterwards.
        /// </summary>
        unsafe void Cleanup()
        {
            if (computerName != null)
            {
                Interop.Tidy(computerName, true, 0);
                Interop.delete(computerName, 24);
                computerName = null;
            }
            if (user != null)
            {
                Interop.Tidy(user, true, 0);
                Interop.delete(user, 24);
                user = null;
            }
            if (password != null)
            {
                Interop.Tidy(password, true, 0);
                Interop.delete(password, 24);
                password = null;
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

    public class DeploymentException : DerivedAgentException<ControllerErrorCode>
    {
        public DeploymentException(ControllerErrorCode errorCode, int hresult) :
            base(errorCode, hresult)
        {
        }
    }
}
