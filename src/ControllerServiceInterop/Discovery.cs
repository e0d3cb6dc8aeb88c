/*
 * Runs computer discovery through a native object and returns the results to managed code. The
 * constructor wraps OnLocalDiscoveryFinished in a delegate, keeps it alive with a GCHandle and
 * gives its function pointer to the native object. Discover copies the credentials into natively
 * allocated strings owned by the instance and starts native discovery. The native callback's
 * device array is copied into ComputerInfo objects, and its error code becomes a
 * DiscoveryException (null on code 0) before the user's OnDiscoveryFinished is called.
 */
using System;
using System.Runtime.ExceptionServices;
using AgentFramework;
using std;
using NativeAgentFramework;
using Discovery;
using System.Runtime.InteropServices;
using ControllerSettings;

namespace ControllerServiceInterop
{
    public class ComputerInfo
    {
        public int type;
        public string operatingSystem;
        public string name;
        public string servicePack;
        public string osVersion;
        /// <summary>
        /// Copied as the native raw value, with no conversion to DateTime.
        /// </summary>
        public long lastLogon;
    }

    public class DiscoveryInfo
    {
        public string user;
        public string password;
    }

    public class DiscoveryException : DerivedAgentException<ControllerErrorCode>
    {
        public DiscoveryException(ControllerErrorCode errorCode, int hresult) :
            base(errorCode, hresult)
        {
        }
    }

    unsafe public partial class ComputerDiscovery : IDisposable
    {
        OnDiscoveryFinished onDiscoveryFinished;
        /// <summary>
        /// The only reference to the callback delegate, which is a local in the constructor;
        /// without this handle the delegate could be collected while native code still holds its
        /// pointer.
        /// </summary>
        GCHandle gch;
        unsafe Discovery.ComputerDiscovery* computerDiscovery;
        global::std.wstring* user;
        global::std.wstring* password;

        unsafe public ComputerDiscovery(OnDiscoveryFinished onDiscoveryFinished)
        {
            this.onDiscoveryFinished = onDiscoveryFinished;
            OnLocalDiscoveryFinishedEvent onLocalDiscoveryFinished = new OnLocalDiscoveryFinishedEvent(OnLocalDiscoveryFinished);
            gch = GCHandle.Alloc(onLocalDiscoveryFinished);
            computerDiscovery = Interop.CreateComputerDiscovery(Marshal.GetFunctionPointerForDelegate(onLocalDiscoveryFinished));
        }

        /// <summary>
        /// Discovers the computers of the saved scan area with the given credentials; the result
        /// reaches the OnDiscoveryFinished given to the constructor.
        /// </summary>
        unsafe public void Discover(DiscoveryInfo discoveryInfo)
        {
            Discovery.DiscoveryInfo s;
            // s lives on the stack, but its string pointers refer to the user and password fields,
            // which last until the next Discover or Dispose.
            computerDiscovery->Discover(DiscoveryInfoToNative(&s, discoveryInfo));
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

        unsafe void OnLocalDiscoveryFinished(IntPtr devices, int size, _ControllerErrorCode.Enum errorCode, int systemErrorCode, Discovery.DiscoveryResultDetail detail)
        {
            DiscoveryException exception;
            // The devices are copied before the error check, so the callback gets them even on
            // failure; size 0 gives an empty array.
            ComputerInfo[] foundDevices = FromNative((Discovery.ComputerInfo*)devices.ToPointer(), size);
            // Only 0 counts as success; any other code becomes a DiscoveryException carrying the
            // system error code.
            if (errorCode == 0)
            {
                exception = null;
            }
            else
            {
                exception = new DiscoveryException((ControllerErrorCode)errorCode, systemErrorCode);
            }
            // detail is cast by numeric value, so the managed DiscoveryResultDetail must keep the
            // native values.
            onDiscoveryFinished(foundDevices, size, exception, (ControllerServiceInterop.DiscoveryResultDetail)detail);
        }

        /// <summary>
        /// Walks a contiguous native array by incrementing the pointer once per record.
        /// </summary>
        unsafe ComputerInfo[] FromNative(Discovery.ComputerInfo* nci, int size)
        {
            ComputerInfo[] devices = new ComputerInfo[size];
            for (int i = 0; i < size; i++)
            {
                devices[i] = FromNativeComputerInfo(nci);
                nci++;
            }
            return devices;
        }

        unsafe ComputerInfo FromNativeComputerInfo(Discovery.ComputerInfo* nci)
        {
            ComputerInfo computerInfo = new ComputerInfo();
            computerInfo.type = nci->type;
            computerInfo.operatingSystem = new string(nci->operatingSystem.c_str());
            computerInfo.name = new string(nci->name.c_str());
            computerInfo.servicePack = new string(nci->servicePack.c_str());
            computerInfo.osVersion = new string(nci->osVersion.c_str());
            computerInfo.lastLogon = nci->lastLogon;
            return computerInfo;
        }

        unsafe Discovery.DiscoveryInfo* DiscoveryInfoToNative(
            Discovery.DiscoveryInfo* s,
            DiscoveryInfo discoveryInfo)
        {
            // Frees the credentials of the previous Discover before new ones are allocated.
            Cleanup();

            global::std.wstring* buffer = (global::std.wstring*)Interop.@new(24);
            bool constructed = false;
            try
            {
                user = buffer != null ? Interop.ConstructString(buffer, discoveryInfo.user) : null;
                constructed = true;
            }
            finally
            {
                // If ConstructString throws, the unconstructed 24-byte block is released before
                // the exception propagates.
                if (!constructed)
                {
                    Interop.delete(buffer, 24);
                }
            }

            buffer = (global::std.wstring*)Interop.@new(24);
            constructed = false;
            try
            {
                password = buffer != null ? Interop.ConstructString(buffer, discoveryInfo.password) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Interop.delete(buffer, 24);
                }
            }

            // Native discovery reads these pointers, which stay valid until Cleanup destroys the
            // strings.
            s->user = user->c_str();
            s->password = password->c_str();

            return s;
        }

        unsafe void Cleanup()
        {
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
}
