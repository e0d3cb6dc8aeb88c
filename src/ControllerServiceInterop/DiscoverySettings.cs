using System;
using ControllerSettings;
using System.Net.NetworkInformation;
using std;
using System.Runtime.ExceptionServices;

namespace ControllerServiceInterop
{
    #region DiscoverySettings
    internal partial class DiscoverySettingsImpl : DiscoverySettings, IDisposable
    {
        unsafe public ControllerSettings.DiscoverySettings* GetNativeObject()
        {
            return discoverySettings;
        }

        unsafe ControllerSettings.DiscoverySettings* discoverySettings;
        ScheduleInfo scheduleInfo;

        #region Conversion from/to native types
        /// <summary>
        /// Unknown native values throw rather than map to a default, so bad stored data is detected
        /// here.
        /// </summary>
        AreaType AreaTypeFromNative(ControllerSettings.AreaType val)
        {
            switch (val)
            {
                case ControllerSettings.AreaType.atFQDN:
                    return AreaType.FQDN;
                case ControllerSettings.AreaType.atWorkgroup:
                    return AreaType.Workgroup;
                case ControllerSettings.AreaType.atLDAP:
                    return AreaType.LDAP;
                case ControllerSettings.AreaType.atIPRange:
                    return AreaType.IPRange;
                case ControllerSettings.AreaType.atNetworkTable:
                    return AreaType.NetworkTable;
                default:
                    throw new Exception("Invalid AreaType");
            }
        }

        ControllerSettings.AreaType AreaTypeToNative(AreaType val)
        {
            switch (val)
            {
                case AreaType.FQDN:
                    return ControllerSettings.AreaType.atFQDN;
                case AreaType.Workgroup:
                    return ControllerSettings.AreaType.atWorkgroup;
                case AreaType.LDAP:
                    return ControllerSettings.AreaType.atLDAP;
                case AreaType.IPRange:
                    return ControllerSettings.AreaType.atIPRange;
                case AreaType.NetworkTable:
                    return ControllerSettings.AreaType.atNetworkTable;
                default:
                    throw new Exception("Invalid AreaType");
            }
        }

        AreaAction AreaActionFromNative(ControllerSettings.AreaAction val)
        {
            switch (val)
            {
                case ControllerSettings.AreaAction.aaIncludeRange:
                    return AreaAction.IncludeRange;
                case ControllerSettings.AreaAction.aaExcludeRange:
                    return AreaAction.ExcludeRange;
                default:
                    throw new Exception("Invalid AreaAction");
            }
        }

        ControllerSettings.AreaAction AreaActionToNative(AreaAction val)
        {
            switch (val)
            {
                case AreaAction.IncludeRange:
                    return ControllerSettings.AreaAction.aaIncludeRange;
                case AreaAction.ExcludeRange:
                    return ControllerSettings.AreaAction.aaExcludeRange;
                default:
                    throw new Exception("Invalid AreaAction");
            }
        }

        ControllerSettings.ScheduleType ScheduleTypeToNative(ScheduleType val)
        {
            switch (val)
            {
                case ScheduleType.Hourly:
                    return ControllerSettings.ScheduleType.stHourly;
                case ScheduleType.Daily:
                    return ControllerSettings.ScheduleType.stDaily;
                case ScheduleType.Weekly:
                    return ControllerSettings.ScheduleType.stWeekly;
                case ScheduleType.Monthly1:
                    return ControllerSettings.ScheduleType.stMonthly1;
                case ScheduleType.Monthly2:
                    return ControllerSettings.ScheduleType.stMonthly2;
                default:
                    throw new Exception("Invalid ScheduleType");
            }
        }

        /// <summary>
        /// Repeats the AreaTypeFromNative and AreaActionFromNative mappings inline; keep all of
        /// them in step when adding a value.
        /// </summary>
        unsafe AreaDefinition AreaDefinitionFromNative(ControllerSettings.AreaDefinition* val)
        {
            AreaDefinition areaDefinition = new AreaDefinition();
            switch (val->type)
            {
                case ControllerSettings.AreaType.atFQDN:
                    areaDefinition.type = AreaType.FQDN;
                    break;
                case ControllerSettings.AreaType.atWorkgroup:
                    areaDefinition.type = AreaType.Workgroup;
                    break;
                case ControllerSettings.AreaType.atLDAP:
                    areaDefinition.type = AreaType.LDAP;
                    break;
                case ControllerSettings.AreaType.atIPRange:
                    areaDefinition.type = AreaType.IPRange;
                    break;
                case ControllerSettings.AreaType.atNetworkTable:
                    areaDefinition.type = AreaType.NetworkTable;
                    break;
                default:
                    throw new Exception("Invalid AreaType");
            }
            switch (val->action)
            {
                case ControllerSettings.AreaAction.aaIncludeRange:
                    areaDefinition.action = AreaAction.IncludeRange;
                    break;
                case ControllerSettings.AreaAction.aaExcludeRange:
                    areaDefinition.action = AreaAction.ExcludeRange;
                    break;
                default:
                    throw new Exception("Invalid AreaAction");
            }
            // Copies the native text into a managed string, so the result does not depend on val
            // after return.
            areaDefinition.param = new string(val->param.c_str());
            return areaDefinition;
        }
        #endregion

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
    /// Discovery settings factory.
    /// </summary>
    public class DiscoverySettingsFactory
    {
        /// <summary>
        /// Create the object.
        /// </summary>
        /// <returns>Reference to the object.</returns>
        /// <example>
        /// <code>
        ///     DiscoverySettings discoverySettings = DiscoverySettingsFactory.Create();
        /// </code>
        /// </example>
        static public DiscoverySettings Create()
        {
            return new DiscoverySettingsImpl();
        }
    }
    #endregion
}
