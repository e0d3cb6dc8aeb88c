/*
 * Saves each settings object and reads it back through new objects, checks the IP provider's
 * answers and its filtering by address class, and checks how the scan area and the discovery
 * schedule persist and how the next run time is computed. Every file lives in a fresh temporary
 * folder named by CONTROLLER_SETTINGS_DIR, which is set before any test runs. All tests, including
 * those in JobTests, share that one folder. Running them in parallel could let one test's save
 * overwrite another's, so parallel runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using ControllerServiceInterop;
using Xunit;

// The settings files are shared by every test, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class SettingsFolder
{
    /// <summary>
    /// Runs when the test assembly loads, before any test, so every path the settings use points
    /// into a new empty folder and no file from an earlier run is read.
    /// </summary>
    [ModuleInitializer]
    public static void UseFreshFolder() => Environment.SetEnvironmentVariable("CONTROLLER_SETTINGS_DIR", Directory.CreateTempSubdirectory().FullName);
}

public class SettingsTests
{
    [Fact]
    public void ProxyServerSettingsPersistAndReload()
    {
        // older is created and read before the save; it keeps its loaded values until Reload,
        // after which it shows the new port.
        ProxyServerSettings older = ProxyServerSettingsFactory.Create();
        older.GetProxyServer();
        ProxyServerSettings settings = ProxyServerSettingsFactory.Create();
        settings.GetProxyServer().addresses = new List<string> { "10.1.1.1", "proxy.example" };
        settings.GetProxyServer().port = 3128;
        settings.Save();

        // A settings object created after the save reads the address list back whole and in order.
        Assert.Equal(new[] { "10.1.1.1", "proxy.example" }, ProxyServerSettingsFactory.Create().GetProxyServer().addresses);
        older.Reload();
        Assert.Equal(3128, older.GetProxyServer().port);
    }

    [Fact]
    public void CommSettingsPersistAndReload()
    {
        CommSettings older = CommSettingsFactory.Create();
        CommSettings settings = CommSettingsFactory.Create();
        settings.GetIntegratorComm().address = "integrator.example";
        settings.GetIntegratorComm().port = 443;
        settings.GetAgentComm().addresses = new List<string> { "192.0.2.7" };
        settings.GetAgentComm().port = 8443;
        settings.Save();

        CommSettings second = CommSettingsFactory.Create();
        Assert.Equal("integrator.example", second.GetIntegratorComm().address);
        Assert.Equal(443, second.GetIntegratorComm().port);
        older.Reload();
        Assert.Equal(new[] { "192.0.2.7" }, older.GetAgentComm().addresses);
        Assert.Equal(8443, older.GetAgentComm().port);
    }

    [Fact]
    public void GeneralSettingsWriteBackOnDispose()
    {
        // No Save is called; the values reach the second object only because Dispose writes them
        // back.
        using (GeneralSettings settings = new GeneralSettings())
        {
            settings.SetTenantID("tenant-1");
            settings.SetID("controller-1");
        }
        GeneralSettings second = new GeneralSettings();
        Assert.Equal("tenant-1", second.GetTenantID());
        Assert.Equal("controller-1", second.GetID());
    }

    /// <summary>
    /// Saves known proxy and agent settings before building the provider, so the answers do not
    /// depend on what an earlier test left in the shared folder.
    /// </summary>
    static IpConfigurationProvider Provider(int port, params string[] addresses)
    {
        ProxyServerSettings proxy = ProxyServerSettingsFactory.Create();
        proxy.GetProxyServer().addresses = new List<string> { "proxy.example" };
        proxy.GetProxyServer().port = 3128;
        proxy.Save();
        CommSettings comm = CommSettingsFactory.Create();
        comm.GetAgentComm().addresses = addresses.ToList();
        comm.GetAgentComm().port = port;
        comm.Save();
        return IpConfigurationProviderFactory.Create(proxy, comm);
    }

    [Fact]
    public void IpConfigurationProviderAnswersPerType()
    {
        IpConfigurationProvider provider = Provider(8443, "controller.example");

        Assert.Equal(Tuple.Create("controller.example", "FQDN", 8443, "http://controller.example:8443/"),
            Assert.Single(provider.GetAddresses(ConfigurationType.Controller, AddressClass.Any)));
        Assert.Equal(Tuple.Create("proxy.example", "FQDN", 3128, "http://proxy.example:3128/"),
            Assert.Single(provider.GetAddresses(ConfigurationType.BandwidthSaver, AddressClass.Any)));
        Assert.Equal("controller.example", provider.GetAddressString(ConfigurationType.Controller, AddressClass.FQDN));
        // A class with no matching address gives an empty string, not an error.
        Assert.Equal("", provider.GetAddressString(ConfigurationType.Controller, AddressClass.IPv4));
    }

    [Fact]
    public void AddressClassFiltersTheAddresses()
    {
        IpConfigurationProvider provider = Provider(80, "192.0.2.1", "2001:db8::1", "controller.example", "192.0.2.2");
        string[] Addresses(AddressClass addressClass) => provider.GetAddresses(ConfigurationType.Controller, addressClass).Select(a => a.Item1).ToArray();

        // Addresses that parse as IPv4 or IPv6 literals take that class and anything else counts
        // as FQDN; each filter keeps the configured order, and Any keeps all four.
        Assert.Equal(new[] { "192.0.2.1", "192.0.2.2" }, Addresses(AddressClass.IPv4));
        Assert.Equal(new[] { "2001:db8::1" }, Addresses(AddressClass.IPv6));
        Assert.Equal(new[] { "controller.example" }, Addresses(AddressClass.FQDN));
        Assert.Equal(4, Addresses(AddressClass.Any).Length);
    }

    [Fact]
    public void ScanAreaPersistsInOrder()
    {
        // The stub stores each definition as one line of type, action and parameter, split into at
        // most three fields, so a parameter containing spaces comes back whole.
        var area = new List<AreaDefinition>
        {
            new AreaDefinition { type = AreaType.IPRange, action = AreaAction.IncludeRange, param = "192.0.2.1-192.0.2.9" },
            new AreaDefinition { type = AreaType.FQDN, action = AreaAction.ExcludeRange, param = "host with spaces" },
            new AreaDefinition { type = AreaType.LDAP, action = AreaAction.IncludeRange, param = "dc=example" },
        };
        DiscoverySettings settings = DiscoverySettingsFactory.Create();
        settings.SetScanArea(area);
        settings.Save();

        var read = DiscoverySettingsFactory.Create().GetScanArea();
        Assert.Equal(area.Select(a => (a.type, a.action, a.param)), read.Select(a => (a.type, a.action, a.param)));
        var invalid = new List<AreaDefinition> { new AreaDefinition { type = (AreaType)7, param = "x" } };
        // 7 is not a defined area type, so SetScanArea throws a plain Exception with this message.
        Assert.Equal("Invalid AreaType", Assert.Throws<Exception>(() => settings.SetScanArea(invalid)).Message);
    }

    [Fact]
    public void DiscoveryScheduleRoundTripsAndCompares()
    {
        DiscoverySettings settings = DiscoverySettingsFactory.Create();
        // The fields are changed on the object GetDiscoverySchedule returned and then saved
        // through settings, so that object must write through to its settings.
        ScheduleInfo schedule = settings.GetDiscoverySchedule();
        schedule.scheduleType = ScheduleType.Monthly2;
        schedule.schedule = new MonthlySchedule2 { weeksNumber = 2, weekDay = 3, everyMonth = 4 };
        schedule.autoSchedule = "auto";
        schedule.scheduleStart = new DateTime(2026, 1, 5, 10, 30, 0);
        settings.Save();

        ScheduleInfo read = DiscoverySettingsFactory.Create().GetDiscoverySchedule();
        // Equality is checked in both directions, and changing one field of the union breaks it.
        Assert.True(read.op_Equality(schedule));
        ((MonthlySchedule2)read.schedule).weekDay = 4;
        Assert.False(read.op_Equality(schedule));
        Assert.False(schedule.op_Equality(read));
    }

    [Fact]
    public void NextScheduleTimeForEachType()
    {
        // Every case starts on a Monday at 10:30; a null last run leaves lastSchedule at its
        // default, which means no earlier run.
        DateTime Next(ScheduleType type, Schedule schedule, string last)
        {
            ScheduleInfo info = DiscoverySettingsFactory.Create().GetDiscoverySchedule();
            info.scheduleType = type;
            info.schedule = schedule;
            info.scheduleStart = new DateTime(2026, 1, 5, 10, 30, 0); // a Monday
            info.lastSchedule = last == null ? default : DateTime.Parse(last);
            return info.CalculateNextScheduleTime();
        }

        // Hourly steps count from the start, not from the last run: 13:30, then 16:30, the first
        // step after the 14:00 run.
        Assert.Equal(new DateTime(2026, 1, 5, 16, 30, 0), Next(ScheduleType.Hourly, new HourlySchedule { hours = 3 }, "2026-01-05 14:00"));
        // Daily adds its two days to the last run: the 7th gives the 9th.
        Assert.Equal(new DateTime(2026, 1, 9, 10, 30, 0), Next(ScheduleType.Daily, new DailySchedule { days = 2 }, "2026-01-07 10:30"));
        // With no last run, Weekly takes the first Wednesday (weekDay 3) on or after the start,
        // the 7th; after a run, it adds two weeks, giving the 21st.
        Assert.Equal(new DateTime(2026, 1, 7, 10, 30, 0), Next(ScheduleType.Weekly, new WeeklySchedule { weekDay = 3, weeksRecurrence = 2 }, null));
        Assert.Equal(new DateTime(2026, 1, 21, 10, 30, 0), Next(ScheduleType.Weekly, new WeeklySchedule { weekDay = 3, weeksRecurrence = 2 }, "2026-01-07 10:30"));
        // Day 31 is used as is in January. In February it is cut back to the month's last day, the
        // 28th.
        Assert.Equal(new DateTime(2026, 1, 31, 10, 30, 0), Next(ScheduleType.Monthly1, new MonthlySchedule1 { day = 31, everyMonth = 1 }, null));
        Assert.Equal(new DateTime(2026, 2, 28, 10, 30, 0), Next(ScheduleType.Monthly1, new MonthlySchedule1 { day = 31, everyMonth = 1 }, "2026-01-31 10:30"));
        // The second Monday of January is the 12th. Two months on, March begins on a Sunday, so
        // its second Monday is the 9th.
        Assert.Equal(new DateTime(2026, 1, 12, 10, 30, 0), Next(ScheduleType.Monthly2, new MonthlySchedule2 { weeksNumber = 2, weekDay = 1, everyMonth = 2 }, null));
        Assert.Equal(new DateTime(2026, 3, 9, 10, 30, 0), Next(ScheduleType.Monthly2, new MonthlySchedule2 { weeksNumber = 2, weekDay = 1, everyMonth = 2 }, "2026-01-12 10:30"));
    }
}
