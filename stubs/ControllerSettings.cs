// Stand-in for the native ControllerSettings library: the settings objects, each loaded from and
// saved to a file of one value a line in the folder that CONTROLLER_SETTINGS_DIR names (by default
// ControllerSettings in the temporary folder), the IP configuration provider, the agent record and
// the Security object. Address lists are kept as one ';'-separated string.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using std;

namespace ControllerSettings
{
    public enum AreaType { atFQDN, atWorkgroup, atLDAP, atIPRange, atNetworkTable }
    public enum AreaAction { aaIncludeRange, aaExcludeRange }
    public enum ScheduleType { stHourly, stDaily, stWeekly, stMonthly1, stMonthly2 }
    public enum ConfigurationType { ctBandwidthSaver, ctController }
    public enum AddressClass { acAny, acIPv4, acIPv6, acFQDN }

    public interface ISettings : Interop.INativeObject
    {
        void Reload();
        void Save();
    }

    /// <summary>One settings file: its values a line each, read in the order they were written.</summary>
    class Store
    {
        readonly Queue<string> lines;

        Store(Queue<string> lines) => this.lines = lines;

        static string PathOf(string name) => Path.Combine(Environment.GetEnvironmentVariable("CONTROLLER_SETTINGS_DIR") ?? Path.Combine(Path.GetTempPath(), "ControllerSettings"), name + ".txt");

        internal static Store Read(string name) => new Store(new Queue<string>(File.Exists(PathOf(name)) ? File.ReadAllLines(PathOf(name)) : new string[0]));

        internal static void Write(string name, params object[] values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name)));
            File.WriteAllLines(PathOf(name), values.Select(value => value.ToString()));
        }

        internal bool More => lines.Count > 0;
        internal string Next() => More ? lines.Dequeue() : "";
        internal long NextNumber() => long.TryParse(Next(), out long number) ? number : 0;
    }

    public struct ProxyServer
    {
        public wstring addresses;
        public int port;
    }

    public struct ProxyServerSettings : ISettings
    {
        public ProxyServer proxyServer;

        public void Reload()
        {
            Store store = Store.Read("ProxyServerSettings");
            proxyServer.addresses.assign(store.Next());
            proxyServer.port = (int)store.NextNumber();
        }

        public void Save() => Store.Write("ProxyServerSettings", proxyServer.addresses, proxyServer.port);
        public void Destruct() => proxyServer.addresses.assign(null);
    }

    public struct IntegratorComm
    {
        public wstring address;
        public int port;
    }

    public struct AgentComm
    {
        public wstring addresses;
        public int port;
    }

    public struct CommSettings : ISettings
    {
        public IntegratorComm integratorComm;
        public AgentComm agentComm;

        public void Reload()
        {
            Store store = Store.Read("CommSettings");
            integratorComm.address.assign(store.Next());
            integratorComm.port = (int)store.NextNumber();
            agentComm.addresses.assign(store.Next());
            agentComm.port = (int)store.NextNumber();
        }

        public void Save() => Store.Write("CommSettings", integratorComm.address, integratorComm.port, agentComm.addresses, agentComm.port);

        public void Destruct()
        {
            integratorComm.address.assign(null);
            agentComm.addresses.assign(null);
        }
    }

    public struct GeneralSettings : ISettings
    {
        public wstring tenantID;
        public wstring ID;

        public void Reload()
        {
            Store store = Store.Read("GeneralSettings");
            tenantID.assign(store.Next());
            ID.assign(store.Next());
        }

        public void Save() => Store.Write("GeneralSettings", tenantID, ID);

        public void Destruct()
        {
            tenantID.assign(null);
            ID.assign(null);
        }
    }

    public struct AreaDefinition
    {
        public AreaType type;
        public AreaAction action;
        public wstring param;
    }

    public struct HourlySchedule { public int hours; }
    public struct DailySchedule { public int days; }
    public struct WeeklySchedule { public int weeksRecurrence, weekDay; }
    public struct MonthlySchedule1 { public int day, everyMonth; }
    public struct MonthlySchedule2 { public int weeksNumber, weekDay, everyMonth; }

    /// <summary>A union: the member that scheduleType names holds the values.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Schedule
    {
        [FieldOffset(0)] public HourlySchedule hourly;
        [FieldOffset(0)] public DailySchedule daily;
        [FieldOffset(0)] public WeeklySchedule weekly;
        [FieldOffset(0)] public MonthlySchedule1 monthly1;
        [FieldOffset(0)] public MonthlySchedule2 monthly2;
    }

    public struct ScheduleInfo
    {
        public ScheduleType scheduleType;
        public Schedule schedule;
        public wstring autoSchedule;
        /// <summary>DateTime ticks.</summary>
        public long scheduleStart, lastSchedule;
    }

    public unsafe struct DiscoverySettings : ISettings
    {
        public AreaDefinition* scanArea;
        public int scanAreaSize;
        public ScheduleInfo schedule;

        /// <summary>Replaces the scan area with size empty definitions.</summary>
        public void resizeScanArea(int size)
        {
            for (int i = 0; i < scanAreaSize; i++) scanArea[i].param.assign(null);
            if (scanArea != null) Interop.delete(scanArea, 0);
            scanArea = (AreaDefinition*)Interop.@new((ulong)(size * sizeof(AreaDefinition)));
            scanAreaSize = size;
        }

        public void Reload()
        {
            Store store = Store.Read("DiscoverySettings");
            schedule.scheduleType = (ScheduleType)store.NextNumber();
            // The union's values are kept through its largest member.
            schedule.schedule.monthly2.weeksNumber = (int)store.NextNumber();
            schedule.schedule.monthly2.weekDay = (int)store.NextNumber();
            schedule.schedule.monthly2.everyMonth = (int)store.NextNumber();
            schedule.autoSchedule.assign(store.Next());
            schedule.scheduleStart = store.NextNumber();
            schedule.lastSchedule = store.NextNumber();
            List<string[]> area = new List<string[]>();
            while (store.More) area.Add(store.Next().Split(' ', 3));
            resizeScanArea(area.Count);
            for (int i = 0; i < area.Count; i++)
            {
                scanArea[i].type = (AreaType)int.Parse(area[i][0]);
                scanArea[i].action = (AreaAction)int.Parse(area[i][1]);
                scanArea[i].param.assign(area[i][2]);
            }
        }

        public void Save()
        {
            List<object> values = new List<object> { (int)schedule.scheduleType, schedule.schedule.monthly2.weeksNumber, schedule.schedule.monthly2.weekDay,
                schedule.schedule.monthly2.everyMonth, schedule.autoSchedule, schedule.scheduleStart, schedule.lastSchedule };
            for (int i = 0; i < scanAreaSize; i++) values.Add((int)scanArea[i].type + " " + (int)scanArea[i].action + " " + scanArea[i].param);
            Store.Write("DiscoverySettings", values.ToArray());
        }

        public void Destruct()
        {
            resizeScanArea(0);
            Interop.delete(scanArea, 0);
            schedule.autoSchedule.assign(null);
        }
    }

    public struct IpAddress
    {
        public wstring address;
        public AddressClass addressClass;
        public int port;
    }

    /// <summary>Answers from the two settings objects it was given, which it does not own.</summary>
    public unsafe struct IpConfigurationProvider : Interop.INativeObject
    {
        public ProxyServerSettings* proxyServerSettings;
        public CommSettings* commSettings;
        /// <summary>The last answer of getAddresses, valid until the next call.</summary>
        public IpAddress* addresses;
        public int size;

        /// <summary>
        /// The addresses configured for the type, those at which agents reach the controller or the
        /// proxy server's, with that type's port, keeping those of addressClass unless it is acAny.
        /// </summary>
        public void getAddresses(ConfigurationType type, AddressClass addressClass)
        {
            string configured = type == ConfigurationType.ctController ? commSettings->agentComm.addresses.ToString() : proxyServerSettings->proxyServer.addresses.ToString();
            int port = type == ConfigurationType.ctController ? commSettings->agentComm.port : proxyServerSettings->proxyServer.port;
            var found = configured.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(address => (address, addressClass: ClassOf(address)))
                .Where(address => addressClass == AddressClass.acAny || address.addressClass == addressClass).ToList();
            Destruct();
            addresses = (IpAddress*)Interop.@new((ulong)(found.Count * sizeof(IpAddress)));
            size = found.Count;
            for (int i = 0; i < size; i++)
            {
                addresses[i].address.assign(found[i].address);
                addresses[i].addressClass = found[i].addressClass;
                addresses[i].port = port;
            }
        }

        static AddressClass ClassOf(string address) => !IPAddress.TryParse(address, out IPAddress ip) ? AddressClass.acFQDN
            : ip.AddressFamily == AddressFamily.InterNetworkV6 ? AddressClass.acIPv6 : AddressClass.acIPv4;

        public void Destruct()
        {
            for (int i = 0; i < size; i++) addresses[i].address.assign(null);
            if (addresses != null) Interop.delete(addresses, 0);
            addresses = null;
            size = 0;
        }
    }

    public struct AgentInfo
    {
        public wstring computerName;
    }

    public struct Agent
    {
        public AgentInfo info;
    }

    /// <summary>The 4-byte native Security object; the module calls none of its members.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    public struct Security
    {
    }
}
