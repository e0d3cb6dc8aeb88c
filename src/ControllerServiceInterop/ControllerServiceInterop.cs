/*
 * Declares the public surface of the interop layer. It contains enums whose values are cast to and
 * from native ones, callback delegates and interfaces over native settings, along with plain data
 * classes and schedule types. Delegates come in pairs: an IntPtr-based form that native code calls
 * through a function pointer, and a managed form handed to users once the wrapper has converted
 * the arguments. ScheduleInfoImpl computes the next run time from scheduleStart, lastSchedule and
 * the Schedule subclass that matches scheduleType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using std;
using AgentFramework;
using ControllerSettings;

namespace ControllerServiceInterop
{
    #region Enumerations
    /// <summary>
    /// Address classification for agents.
    /// </summary>
    public enum AddressClass
    {
        /// <summary>
        /// Values are cast by number to and from native ControllerSettings.AddressClass in
        /// IpConfigurationProviderImpl, so they must keep the native values.
        /// </summary>
        Any = 0,
        IPv4 = 1,
        IPv6 = 2,
        /// <summary>
        /// The names of these members become the class strings in GetAddresses tuples, such as
        /// "FQDN".
        /// </summary>
        FQDN = 3
    }

    /// <summary>
    /// Type of configuration.
    /// </summary>
    public enum ConfigurationType
    {
        /// <summary>
        /// Bandwidth saver.
        /// </summary>
        BandwidthSaver = 0,

        /// <summary>
        /// Controller.
        /// </summary>
        Controller = 1
    }

    /// <summary>
    /// HTTP message type flags. Enumerator constants in this enumerator are bit flags.
    /// </summary>
    public enum MessageFlags
    {
        /// <summary>
        /// REQUEST_TYPE
        /// </summary>
        RequestMessageFlag = 0,

        /// <summary>
        /// RESPONSE_TYPE
        /// </summary>
        ResponseMessageFlag = 1,

        /// <summary>
        /// ONE_WAY_TYPE
        /// </summary>
        OneWayMessageFlag = 2,

        /// <summary>
        /// HTTP_EXCEPTION_TYPE
        /// </summary>
        ExceptionMessageFlag = 4,
    }

    /// <summary>
    /// Discovery result detail.
    /// </summary>
    public enum DiscoveryResultDetail
    {
        /// <summary>
        /// No detail.
        /// </summary>
        None = 0,

        /// <summary>
        /// The browser service is started.
        /// </summary>
        BrowserServiceStarted = 1,

        /// <summary>
        /// The browser service start failure.
        /// </summary>
        BrowserServiceStartFailed = 2
    }

    /// <summary>
    /// Type of deployment.
    /// </summary>
    public enum DeploymentType
    {
        /// <summary>
        /// Passed to native Deploy as an int and handed back in the completion callback, so the
        /// values must match the native ones.
        /// </summary>
        Install = 0,
        Uninstall = 1,
        Update = 2
    }

    /// <summary>
    /// Type of schedule.
    /// </summary>
    public enum ScheduleType
    {
        /// <summary>
        /// Selects which Schedule subclass ScheduleInfoImpl casts its schedule to; a schedule of
        /// any other class throws InvalidCastException in CalculateNextScheduleTime.
        /// </summary>
        Hourly = 0,
        Daily = 1,
        Weekly = 2,
        /// <summary>
        /// Monthly1 runs on a day of the month, and Monthly2 on the n-th given weekday of the
        /// month.
        /// </summary>
        Monthly1 = 3,
        Monthly2 = 4
    }

    /// <summary>
    /// Kind of a scan area definition.
    /// </summary>
    public enum AreaType
    {
        /// <summary>
        /// DiscoverySettingsImpl maps these to native values by explicit switch, not by number, so
        /// reordering here does not change stored data.
        /// </summary>
        FQDN,
        Workgroup,
        LDAP,
        IPRange,
        NetworkTable
    }

    /// <summary>
    /// Mapped to native aaIncludeRange and aaExcludeRange by explicit switch in
    /// DiscoverySettingsImpl.
    /// </summary>
    public enum AreaAction
    {
        IncludeRange,
        ExcludeRange
    }
    #endregion

    #region Delegates
    /// <summary>
    /// The native-facing form: agent is a raw pointer to a native ControllerSettings.Agent, which
    /// DeploymentComputer converts before calling OnDeploymentComplete.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DeploymentCompleteLocalEvent(DeploymentType deploymentType, IntPtr agent, NativeAgentFramework._ControllerErrorCode.Enum errorCode, int systemErrorCode);

    /// <summary>
    /// The managed completion: the agent is already copied into managed strings, and errorCode is
    /// cast from the native enum by value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnDeploymentComplete(DeploymentType deploymentType, Agent agent, AgentFramework.ControllerErrorCode errorCode, int systemErrorCode);

    /// <summary>
    /// devices points to size contiguous native ComputerInfo records; ComputerDiscovery copies them
    /// before calling OnDiscoveryFinished.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void OnLocalDiscoveryFinishedEvent(IntPtr devices, int size, NativeAgentFramework._ControllerErrorCode.Enum errorCode, int systemErrorCode, global::Discovery.DiscoveryResultDetail detail);

    /// <summary>
    /// Managed form of the discovery callback: exception is null on success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnDiscoveryFinished(ComputerInfo[] devices, int size, DiscoveryException exception, DiscoveryResultDetail detail);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void OnLocalRequestEvent(IntPtr request, IntPtr parameter);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void OnLocalResponseEvent(IntPtr response, IntPtr parameter);

    /// <summary>
    /// Receives a managed HttpComm.Message.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnRequest(HttpComm.Message request);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnResponse(HttpComm.Message response);
    #endregion

    #region Interfaces
    public interface Agents
    {
        List<Agent> GetAgents();
        void SetAgent(Agent agent);
        void RemoveAgent(Agent agent);
        DeploymentSettings GetDeploymentSettings();
        void Save();
        void Reload();
        void Lock();
        void Unlock();
    }

    public interface AgentsRepository
    {
        string GetServerURL();
        AgentsServerProxy GetAgentsServerProxy();
        string GetLocalPath();
        void Reload();
        void Save();
    }

    public interface AgentsUpdate
    {
        AgentsUpdateScheduleSettings GetScheduleSettings();
        void Reload();
        void Save();
    }

    public interface AgentsVersions
    {
        List<AgentVersion> GetAgentsVersions();
        void SetAgentVersion(AgentVersion agentVersion);
        void RemoveAgentVersion(AgentVersion agentVersion);
        void Save();
        void Reload();
    }

    public interface Branding
    {
        string CompanyNameLong();
        string CompanyNameShort();
        string CompanyID();
        string Copyright();
        string ProductNameLong();
        string ProductNameShort();
        string ProductNameExtraShort();
        string ProductLink();
        string ProductMajorVer();
        string ProductMinorVer();
        string WebSiteCompanyName();
        string WebSiteCompanyURL();
        string WebSiteCompanyEmail();
        string WebSiteSalesName();
        string WebSiteSalesURL();
        string WebSitesEmail();
        string WebSitesSupportName();
        string WebSitesSupportURL();
        string WebSitesSupportEmail();
        string ServiceName();
        string ProductSuite();
        void Reload();
    }

    /// <summary>
    /// Implemented by CommSettingsImpl: the getters return cached objects, and edits to those
    /// objects are persisted only by Save.
    /// </summary>
    public interface CommSettings
    {
        IntegratorComm GetIntegratorComm();
        AgentComm GetAgentComm();
        void Save();
        void Reload();
    }

    public interface CrmiIni
    {
        string RegistryPath();
        string Build();
        string LanguageId();
        string Path();
        string DataDir();
        string LogDir();
        string AgentBuild();
        int Debug { get; set; }
        void Save();
        void Reload();
    }

    public interface CurrentSettings
    {
        List<CurrentSettingsEntry> Settings();
        void SetCurrentSettings(CurrentSettingsEntry settings);
        void RemoveCurrentSettings(CurrentSettingsEntry settings);
        void Reload();
        void Save();
        void Lock();
        void Unlock();
    }

    public interface DataAggregation
    {
        void AddData(HttpComm.Message message);
        HttpComm.Message GetResult();
    }

    /// <summary>
    /// Implemented by DiscoverySettingsImpl: SetScanArea writes straight into the native object,
    /// while the schedule is cached until Save.
    /// </summary>
    public interface DiscoverySettings
    {
        List<AreaDefinition> GetScanArea();
        void SetScanArea(List<AreaDefinition> areaDefinitions);
        ScheduleInfo GetDiscoverySchedule();
        void Save();
        void Reload();
    }

    public interface IpConfigurationProvider
    {
        string GetAddressString(ConfigurationType type, AddressClass clazz);
        /// <summary>
        /// One tuple for each configured address of the type that is of the class: the address, its
        /// class (IPv4, IPv6 or FQDN), the type's port, and the http URL made of the two.
        /// </summary>
        List<Tuple<string, string, int, string>> GetAddresses(ConfigurationType type, AddressClass addressClass);
    }

    /// <summary>
    /// Implemented by ProxyServerSettingsImpl with the same cache-then-Save pattern as
    /// CommSettings.
    /// </summary>
    public interface ProxyServerSettings
    {
        ProxyServer GetProxyServer();
        void Reload();
        void Save();
    }

    /// <summary>
    /// op_Equality is an ordinary interface method, not an operator, so == on ScheduleInfo
    /// references still compares references.
    /// </summary>
    public interface ScheduleInfo
    {
        ScheduleType scheduleType { get; set; }
        Schedule schedule { get; set; }
        string autoSchedule { get; set; }
        DateTime scheduleStart { get; set; }
        DateTime lastSchedule { get; set; }
        DateTime CalculateNextScheduleTime();
        bool op_Equality(ScheduleInfo second);
    }
    #endregion

    #region Classes
    /// <summary>
    /// How param is read depends on type (a name, a workgroup, an LDAP path, an IP range and so
    /// on); the code here passes it through as a string.
    /// </summary>
    public class AreaDefinition
    {
        public AreaType type;
        public AreaAction action;
        public string param;
    }

    public class Agent
    {
        /// <summary>
        /// The URI by which deployments are matched to their callbacks.
        /// </summary>
        public string uri;
        public string computerName;
    }

    /// <summary>
    /// The list is created empty, so addresses is non-null for a new object.
    /// </summary>
    public class ProxyServer
    {
        public List<string> addresses = new List<string>();
        public int port;
    }

    public class IntegratorComm
    {
        public string address;
        public int port;
    }

    /// <summary>
    /// The addresses at which agents reach the controller.
    /// </summary>
    public class AgentComm
    {
        public List<string> addresses = new List<string>();
        public int port;
    }

    public class AgentVersion { }
    public class AgentsServerProxy { }
    public class AgentsUpdateScheduleSettings { }
    public class CurrentSettingsEntry { }
    public class DeploymentSettings { }

    internal class AgentsImpl
    {
        /// <summary>
        /// Copies the URI and computer name into managed strings, so the returned Agent no longer
        /// refers to native memory.
        /// </summary>
        unsafe internal static Agent AgentFromNative(ControllerSettings.Agent* val)
        {
            Agent agent = new Agent();
            agent.uri = global::Native.Interop.agentGetURI(&val->info);
            agent.computerName = new string(val->info.computerName.c_str());
            return agent;
        }
    }
    #endregion

    #region Schedules
    /// <summary>
    /// Carries no data itself; ScheduleInfoImpl casts it to the subclass that scheduleType names.
    /// </summary>
    public class Schedule
    {
    }

    internal class ScheduleInfoImpl : ScheduleInfo
    {
        public ScheduleType scheduleType { get; set; }
        public Schedule schedule { get; set; }
        public string autoSchedule { get; set; }
        public DateTime scheduleStart { get; set; }
        public DateTime lastSchedule { get; set; }

        /// <summary>
        /// The first run after lastSchedule, or at or after scheduleStart where it has not run since,
        /// at scheduleStart's time of day, with the periods counted from scheduleStart.
        /// </summary>
        public DateTime CalculateNextScheduleTime()
        {
            // Tries periods k = 0, 1, 2, and so on. For example, Daily with days = 2, a start of 1
            // Jan at 08:00 and a last run of 4 Jan at 09:00 gives 1 Jan (not after the last run),
            // then 3 Jan (not after it), then 5 Jan at 08:00, which is returned.
            for (int k = 0; ; k++)
            {
                DateTime next = ScheduleTime(k);
                if (next >= scheduleStart && next > lastSchedule)
                {
                    return next;
                }
            }
        }

        /// <summary>
        /// The k-th period's run; in the first period it may fall before scheduleStart.
        /// </summary>
        DateTime ScheduleTime(int k)
        {
            // The first day of scheduleStart's month, keeping its time of day: a start of 17 Mar
            // at 10:30 gives 1 Mar at 10:30.
            DateTime month = scheduleStart.AddDays(1 - scheduleStart.Day);
            switch (scheduleType)
            {
                case ScheduleType.Hourly:
                    return scheduleStart.AddHours(k * ((HourlySchedule)schedule).hours);
                case ScheduleType.Daily:
                    return scheduleStart.AddDays(k * ((DailySchedule)schedule).days);
                case ScheduleType.Weekly:
                    WeeklySchedule weekly = (WeeklySchedule)schedule;
                    // Days to the next weekDay, numbered as DayOfWeek (0 = Sunday), then k ×
                    // weeksRecurrence weeks: a Wednesday start (3) with weekDay 1 gives (1 − 3 +
                    // 7) % 7 = 5 days to Monday, and k = 1 with recurrence 2 adds 14 days.
                    return scheduleStart.AddDays((weekly.weekDay - (int)scheduleStart.DayOfWeek + 7) % 7 + 7 * k * weekly.weeksRecurrence);
                case ScheduleType.Monthly1:
                    MonthlySchedule1 monthly1 = (MonthlySchedule1)schedule;
                    month = month.AddMonths(k * monthly1.everyMonth);
                    // The day is clamped to the month's length: day 31 in February 2024 gives
                    // min(31, 29) = 29, so 28 days are added to 1 Feb and the result is 29 Feb.
                    return month.AddDays(Math.Min(monthly1.day, DateTime.DaysInMonth(month.Year, month.Month)) - 1);
                case ScheduleType.Monthly2:
                    MonthlySchedule2 monthly2 = (MonthlySchedule2)schedule;
                    month = month.AddMonths(k * monthly2.everyMonth);
                    // The weeksNumber-th weekDay of the month: if the month starts on a Friday
                    // (5), weekDay 2 and weeksNumber 3 give (2 − 5 + 7) % 7 = 4, plus 14, so the
                    // 19th.
                    return month.AddDays((monthly2.weekDay - (int)month.DayOfWeek + 7) % 7 + 7 * (monthly2.weeksNumber - 1));
                default:
                    // ScheduleTypeFromNative yields only the five known values, so this is reached
                    // only for a value assigned here outside the enum.
                    throw new Exception("Invalid ScheduleType");
            }
        }

        /// <summary>
        /// After matching the plain fields and the schedule's class, it compares each public field
        /// by reflection; all Schedule subclasses hold only int fields, so this is a value
        /// comparison.
        /// </summary>
        public bool op_Equality(ScheduleInfo second)
        {
            return scheduleType == second.scheduleType && autoSchedule == second.autoSchedule &&
                scheduleStart == second.scheduleStart && lastSchedule == second.lastSchedule &&
                schedule.GetType() == second.schedule.GetType() &&
                schedule.GetType().GetFields().All(field => field.GetValue(schedule).Equals(field.GetValue(second.schedule)));
        }
    }

    public class HourlySchedule : Schedule
    {
        /// <summary>
        /// Interval in hours between runs.
        /// </summary>
        public int hours;
    }

    public class DailySchedule : Schedule
    {
        /// <summary>
        /// Interval in days between runs.
        /// </summary>
        public int days;
    }

    public class WeeklySchedule : Schedule
    {
        /// <summary>
        /// weekDay uses DayOfWeek numbering, because ScheduleTime subtracts (int)DayOfWeek from it.
        /// </summary>
        public int weeksRecurrence;
        public int weekDay;
    }

    public class MonthlySchedule1 : Schedule
    {
        /// <summary>
        /// A day past the month's end is clamped to the last day by ScheduleTime.
        /// </summary>
        public int day;
        public int everyMonth;
    }

    public class MonthlySchedule2 : Schedule
    {
        /// <summary>
        /// Selects the occurrence of weekDay in the month, starting from 1 for the first.
        /// </summary>
        public int weeksNumber;
        public int weekDay;
        public int everyMonth;
    }
    #endregion
}
