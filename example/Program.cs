// A caller's part: save settings, read them back through a second object, then run one discovery
// and one deployment against the stand-ins.
using System;
using System.Collections.Generic;
using ControllerServiceInterop;

// Saves the agent-facing addresses and port, builds an IP configuration provider over the saved
// values, then saves a two-name scan area and runs one discovery and one deployment, each callback
// printing before its call returns.
CommSettings comm = CommSettingsFactory.Create();
comm.GetAgentComm().addresses = new List<string> { "127.0.0.1", "::1", "localhost" };
comm.GetAgentComm().port = 8443;
// The save has to come before the second CommSettingsFactory.Create below, because that object is
// filled from the saved file when it is created.
comm.Save();
ProxyServerSettings proxy = ProxyServerSettingsFactory.Create();
IpConfigurationProvider provider = IpConfigurationProviderFactory.Create(proxy, CommSettingsFactory.Create());
// Any filters nothing, so all three configured addresses print, in the order they were set.
foreach (var address in provider.GetAddresses(ConfigurationType.Controller, AddressClass.Any))
    Console.WriteLine($"controller address: {address}");

DiscoverySettings discoverySettings = DiscoverySettingsFactory.Create();
discoverySettings.SetScanArea(new List<AreaDefinition> {
    new AreaDefinition { type = AreaType.FQDN, action = AreaAction.IncludeRange, param = "localhost" },
    new AreaDefinition { type = AreaType.FQDN, action = AreaAction.IncludeRange, param = "no-such-computer" } });
// Discovery reads the scan area from the saved file, so this save sets what it searches;
// no-such-computer is dropped unless this machine's hosts file names it.
discoverySettings.Save();
using (var discovery = new ComputerDiscovery((devices, size, exception, detail) =>
    Console.WriteLine($"discovery: {size} found: {string.Join(", ", Array.ConvertAll(devices, d => d.name + " (" + d.operatingSystem + ")"))}; error: {exception?.Message ?? "none"}")))
    discovery.Discover(new DiscoveryInfo { user = "admin", password = "secret" });

using (var deployment = new DeploymentComputer((type, agent, error, systemError) =>
    Console.WriteLine($"deployment: {type} {agent.computerName} at {agent.uri}: {error} ({systemError})")))
    deployment.Install(new DeploymentComputerInfo { computerName = "localhost", user = "admin", password = "secret" });
