/*
 * Copies the tenant ID and ID from the native general settings at construction and lets callers
 * change these managed copies. Both values are written back and saved natively only when the
 * object is disposed, whichever dispose path runs.
 */
using System;
using std;
using ControllerSettings;
using NativeAgentFramework;
using AgentFramework;
using IntegratorFraim;
using System.Runtime.ExceptionServices;
using HttpComm;

namespace ControllerServiceInterop
{
    public partial class GeneralSettings : IDisposable
    {
        /// <summary>
        /// Obtained with Get rather than Create, and never destroyed by this class.
        /// </summary>
        unsafe ControllerSettings.GeneralSettings* generalSettings;
        string tenantID;
        string ID;

        /// <summary>
        /// Reads the IDs from the module's one native general settings object.
        /// </summary>
        unsafe public GeneralSettings()
        {
            generalSettings = Interop.GetGeneralSettings();
            tenantID = new string(generalSettings->tenantID.c_str());
            ID = new string(generalSettings->ID.c_str());
        }

        public string GetTenantID()
        {
            return tenantID;
        }

        public void SetTenantID(string tenantID)
        {
            // Changes only the managed copy; native settings stay as they were until Dispose.
            this.tenantID = tenantID;
        }

        public string GetID()
        {
            return ID;
        }

        public void SetID(string id)
        {
            ID = id;
        }

        /// <summary>
        /// Both IDs are assigned before the native Save, so they are persisted together.
        /// </summary>
        unsafe void UpdateNativeSettings()
        {
            generalSettings->tenantID.assign(tenantID);
            generalSettings->ID.assign(ID);
            generalSettings->Save();
        }

        #region Dispose
        void DisposeManaged()
        {
            UpdateNativeSettings();
        }

        /// <summary>
        /// Support for IDisposable
        /// </summary>
        /// <param name="disposing"></param>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Both branches save, so every Dispose writes the values back, even unchanged ones.
            if (disposing)
            {
                UpdateNativeSettings();
            }
            else
            {
                UpdateNativeSettings();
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
