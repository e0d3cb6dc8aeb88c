/*
 * Wraps the native discovery settings: the scan area and the discovery schedule. The scan area is
 * not cached: GetScanArea builds a new list from the native array on every call, and SetScanArea
 * resizes that array and writes it straight away. The schedule is read once into a
 * ScheduleInfoImpl and cached, then written back by Save just before the native Save. Reload drops
 * the cache. The conversion helpers map enums with explicit switches and throw on unknown values;
 * the native schedule is a union selected by scheduleType, and its times are stored as DateTime
 * ticks.
 */
using System;
using System.Collections.Generic;
using ControllerSettings;
using System.Net.NetworkInformation;
using std;
using System.Runtime.ExceptionServices;

namespace ControllerServiceInterop
{
    #region DiscoverySettings
    internal partial class DiscoverySettingsImpl : DiscoverySettings, IDisposable
    {
        /// <summary>
        /// Exposes the raw native pointer; it is null after Dispose.
        /// </summary>
        unsafe public ControllerSettings.DiscoverySettings* GetNativeObject()
        {
            return discoverySettings;
        }

        unsafe ControllerSettings.DiscoverySettings* discoverySettings;
        /// <summary>
        /// Cached managed schedule; null until GetDiscoverySchedule first runs or after Reload.
        /// </summary>
        ScheduleInfo scheduleInfo;

        unsafe public DiscoverySettingsImpl()
        {
            discoverySettings = Interop.CreateDiscoverySettings();
        }

        unsafe void Cleanup()
        {
            if (discoverySettings != null)
            {
                Interop.Destroy(discoverySettings);
                discoverySettings = null;
            }
        }

        /// <summary>
        /// Returns a new list on each call, so edits to it reach native only through SetScanArea.
        /// </summary>
        unsafe public List<AreaDefinition> GetScanArea()
        {
            List<AreaDefinition> areaDefinitions = new List<AreaDefinition>();
            // If any native entry has an unknown type or action, AreaDefinitionFromNative throws
            // and the whole call fails.
            for (int i = 0; i < discoverySettings->scanAreaSize; i++)
            {
                areaDefinitions.Add(AreaDefinitionFromNative(&discoverySettings->scanArea[i]));
            }
            return areaDefinitions;
        }

        unsafe public void SetScanArea(List<AreaDefinition> areaDefinitions)
        {
            // Resizing first gives the native array exactly Count slots before they are filled; an
            // empty list leaves it with size 0.
            discoverySettings->resizeScanArea(areaDefinitions.Count);
            for (int i = 0; i < areaDefinitions.Count; i++)
            {
                // Written straight to native; Save is still needed to persist it.
                AreaDefinitionToNative(&discoverySettings->scanArea[i], areaDefinitions[i]);
            }
        }

        /// <summary>
        /// Returns the same cached object until Reload, so callers edit it in place before Save.
        /// </summary>
        unsafe public ScheduleInfo GetDiscoverySchedule()
        {
            if (scheduleInfo == null)
            {
                scheduleInfo = ScheduleInfoFromNative(&discoverySettings->schedule);
            }
            return scheduleInfo;
        }

        unsafe public void Save()
        {
            // Writes the cached schedule, or a freshly read copy if it was never requested; the
            // scan area is already in native from SetScanArea.
            ScheduleInfoToNative(&discoverySettings->schedule, GetDiscoverySchedule());
            discoverySettings->Save();
        }

        unsafe public void Reload()
        {
            discoverySettings->Reload();
            // Only the schedule is cached, so it is the only thing to discard; the scan area is
            // read anew on each GetScanArea.
            scheduleInfo = null;
        }

        #region Conversion from/to native types
        AreaType AreaTypeFromNative(ControllerSettings.AreaType val)
        {
            // Any native value outside the five known ones throws instead of producing an
            // undefined managed enum value.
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
            // The explicit mapping keeps managed and native numbering independent of each other.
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

        ScheduleType ScheduleTypeFromNative(ControllerSettings.ScheduleType val)
        {
            switch (val)
            {
                case ControllerSettings.ScheduleType.stHourly:
                    return ScheduleType.Hourly;
                case ControllerSettings.ScheduleType.stDaily:
                    return ScheduleType.Daily;
                case ControllerSettings.ScheduleType.stWeekly:
                    return ScheduleType.Weekly;
                case ControllerSettings.ScheduleType.stMonthly1:
                    return ScheduleType.Monthly1;
                case ControllerSettings.ScheduleType.stMonthly2:
                    return ScheduleType.Monthly2;
                default:
                    throw new Exception("Invalid ScheduleType");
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

        unsafe AreaDefinition AreaDefinitionFromNative(ControllerSettings.AreaDefinition* val)
        {
            AreaDefinition areaDefinition = new AreaDefinition();
            // Uses the same mapping as AreaTypeFromNative, including the throw on unknown values.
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
            // Uses the same mapping as AreaActionFromNative.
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
            // param is copied into a managed string, so the result holds no native pointer.
            areaDefinition.param = new string(val->param.c_str());
            return areaDefinition;
        }

        unsafe ControllerSettings.AreaDefinition* AreaDefinitionToNative(ControllerSettings.AreaDefinition* s, AreaDefinition val)
        {
            s->type = AreaTypeToNative(val.type);
            s->action = AreaActionToNative(val.action);
            // Each field is set from the managed definition, so the slot keeps no data from its
            // previous contents.
            s->param.assign(val.param);
            return s;
        }

        /// <summary>
        /// Reads the member of the native union that the schedule type names.
        /// </summary>
        unsafe Schedule ScheduleFromNative(ControllerSettings.ScheduleType type, ControllerSettings.Schedule* val)
        {
            // type must come from the same ScheduleInfo as val; otherwise another union member
            // would be read as this one.
            switch (type)
            {
                case ControllerSettings.ScheduleType.stHourly:
                    return new HourlySchedule { hours = val->hourly.hours };
                case ControllerSettings.ScheduleType.stDaily:
                    return new DailySchedule { days = val->daily.days };
                case ControllerSettings.ScheduleType.stWeekly:
                    return new WeeklySchedule { weeksRecurrence = val->weekly.weeksRecurrence, weekDay = val->weekly.weekDay };
                case ControllerSettings.ScheduleType.stMonthly1:
                    return new MonthlySchedule1 { day = val->monthly1.day, everyMonth = val->monthly1.everyMonth };
                case ControllerSettings.ScheduleType.stMonthly2:
                    return new MonthlySchedule2 { weeksNumber = val->monthly2.weeksNumber, weekDay = val->monthly2.weekDay, everyMonth = val->monthly2.everyMonth };
                default:
                    throw new Exception("Invalid ScheduleType");
            }
        }

        unsafe void ScheduleToNative(ControllerSettings.Schedule* s, Schedule val)
        {
            // Chooses the union member by the schedule's runtime class, not by scheduleType; a
            // null schedule matches no case and throws.
            switch (val)
            {
                case HourlySchedule hourly:
                    s->hourly.hours = hourly.hours;
                    break;
                case DailySchedule daily:
                    s->daily.days = daily.days;
                    break;
                case WeeklySchedule weekly:
                    s->weekly.weeksRecurrence = weekly.weeksRecurrence;
                    s->weekly.weekDay = weekly.weekDay;
                    break;
                case MonthlySchedule1 monthly1:
                    s->monthly1.day = monthly1.day;
                    s->monthly1.everyMonth = monthly1.everyMonth;
                    break;
                case MonthlySchedule2 monthly2:
                    s->monthly2.weeksNumber = monthly2.weeksNumber;
                    s->monthly2.weekDay = monthly2.weekDay;
                    s->monthly2.everyMonth = monthly2.everyMonth;
                    break;
                default:
                    throw new Exception("Invalid Schedule");
            }
        }

        unsafe ScheduleInfo ScheduleInfoFromNative(ControllerSettings.ScheduleInfo* val)
        {
            ScheduleInfoImpl scheduleInfo = new ScheduleInfoImpl();
            // scheduleType is read first, and the same native value selects the union member on
            // the next line, so type and schedule class agree after loading.
            scheduleInfo.scheduleType = ScheduleTypeFromNative(val->scheduleType);
            scheduleInfo.schedule = ScheduleFromNative(val->scheduleType, &val->schedule);
            scheduleInfo.autoSchedule = new string(val->autoSchedule.c_str());
            // The native value is taken as DateTime ticks (100 ns since 0001-01-01), matching the
            // Ticks written by ScheduleInfoToNative; the DateTime kind is Unspecified.
            scheduleInfo.scheduleStart = new DateTime(val->scheduleStart);
            scheduleInfo.lastSchedule = new DateTime(val->lastSchedule);
            return scheduleInfo;
        }

        unsafe void ScheduleInfoToNative(ControllerSettings.ScheduleInfo* s, ScheduleInfo val)
        {
            s->scheduleType = ScheduleTypeToNative(val.scheduleType);
            // ScheduleToNative writes the union member for the schedule's class while the line
            // above stores scheduleType separately, so the two must agree or later loads read the
            // wrong member.
            ScheduleToNative(&s->schedule, val.schedule);
            s->autoSchedule.assign(val.autoSchedule);
            s->scheduleStart = val.scheduleStart.Ticks;
            s->lastSchedule = val.lastSchedule.Ticks;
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
            // The DiscoverySettings interface does not include IDisposable, so releasing the
            // native object requires a cast.
            return new DiscoverySettingsImpl();
        }
    }
    #endregion
}
