/*
 * Drives discovery, deployment and object lifetimes through their callbacks and Dispose. Each
 * callback is recorded in a list and checked after the call, which works because the answer
 * arrives before Discover or Install returns. Discovery reads the scan area from the shared
 * settings folder, so a test that needs a given area saves it first. The tests with a missing
 * password, double Dispose or undisposed Security check that a failed or repeated release neither
 * throws nor frees a block twice.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using AgentFramework;
using ControllerServiceInterop;
using Xunit;

public class DiscoveryTests
{
    /// <summary>
    /// Returns every callback the discovery made, so callers can check with Assert.Single that
    /// there was exactly one answer.
    /// </summary>
    static List<(ComputerInfo[] devices, int size, DiscoveryException exception, DiscoveryResultDetail detail)> Discover(string user)
    {
        var answers = new List<(ComputerInfo[], int, DiscoveryException, DiscoveryResultDetail)>();
        // Disposing right after Discover is enough, since the answer has already been added to
        // answers.
        using (var discovery = new ComputerDiscovery((devices, size, exception, detail) => answers.Add((devices, size, exception, detail))))
        {
            discovery.Discover(new DiscoveryInfo { user = user, password = "secret" });
        }
        return answers;
    }

    [Fact]
    public void DiscoveryFindsTheResolvableComputersOfTheScanArea()
    {
        DiscoverySettings settings = DiscoverySettingsFactory.Create();
        settings.SetScanArea(new List<AreaDefinition>
        {
            new AreaDefinition { type = AreaType.FQDN, action = AreaAction.IncludeRange, param = "localhost" },
            new AreaDefinition { type = AreaType.FQDN, action = AreaAction.IncludeRange, param = Dns.GetHostName() },
            new AreaDefinition { type = AreaType.FQDN, action = AreaAction.IncludeRange, param = "no-such-computer.invalid" },
            new AreaDefinition { type = AreaType.FQDN, action = AreaAction.IncludeRange, param = "127.0.0.2" },
            new AreaDefinition { type = AreaType.FQDN, action = AreaAction.ExcludeRange, param = "127.0.0.2" },
        });
        settings.Save();

        var answer = Assert.Single(Discover("admin"));
        Assert.Equal(new[] { "localhost", Dns.GetHostName() }, Array.ConvertAll(answer.devices, d => d.name));
        Assert.Equal(2, answer.size);
        // An operating system is filled in only for a name that resolves to a loopback address,
        // and localhost does so through the hosts file.
        Assert.NotEmpty(answer.devices[0].operatingSystem);
        Assert.Null(answer.exception);
        Assert.Equal(DiscoveryResultDetail.None, answer.detail);
    }

    [Fact]
    public void DiscoveryWithoutUserIsRefused()
    {
        // An empty user is refused before any search, with a logon failure and a nonzero system
        // error that the exception carries as its HResult.
        var answer = Assert.Single(Discover(""));
        Assert.Empty(answer.devices);
        Assert.Equal(ControllerErrorCode.LogonFailure, answer.exception.ErrorCode);
        Assert.NotEqual(0, answer.exception.HResult);
    }

    [Fact]
    public void CredentialsThatFailToConvertAreNotFreedTwice()
    {
        var discovery = new ComputerDiscovery((devices, size, exception, detail) => { });
        discovery.Discover(new DiscoveryInfo { user = "admin", password = "secret" });
        // Without a password the call throws ArgumentNullException. The explicit Dispose after it
        // must still release the object exactly once, because the heap throws
        // InvalidOperationException when a block it no longer holds is freed.
        Assert.Throws<ArgumentNullException>(() => discovery.Discover(new DiscoveryInfo { user = "admin" }));
        discovery.Dispose();
    }
}

public class DeploymentTests
{
    /// <summary>
    /// Records what the callback given to the constructor receives; the one-shot callbacks of
    /// Update and Uninstall must not add to it.
    /// </summary>
    readonly List<(DeploymentType type, Agent agent, ControllerErrorCode error, int systemError)> general = new();

    DeploymentComputer Computer() => new DeploymentComputer((type, agent, error, systemError) => general.Add((type, agent, error, systemError)));

    static DeploymentComputerInfo Target(string name) => new DeploymentComputerInfo { computerName = name, user = "admin", password = "secret" };

    [Fact]
    public void InstallReportsTheAgent()
    {
        // A resolvable target is reported as Success with system error 0, and the agent record
        // carries the target's name.
        using (DeploymentComputer computer = Computer()) computer.Install(Target("localhost"));

        var (type, agent, error, systemError) = Assert.Single(general);
        Assert.Equal((DeploymentType.Install, "localhost", ControllerErrorCode.Success, 0), (type, agent.computerName, error, systemError));
        Assert.NotEmpty(agent.uri);
    }

    [Fact]
    public void UpdateAndUninstallReachTheirOneShotCallbacks()
    {
        using DeploymentComputer computer = Computer();
        computer.Install(Target("localhost"));
        Agent agent = general[0].agent;
        var oneShot = new List<(DeploymentType, string)>();

        // Each one-shot callback gets the type and the same agent URI, and general stays at one
        // entry.
        computer.Update(agent, "admin", "secret", (type, a, error, systemError) => oneShot.Add((type, a.uri)));
        computer.Uninstall(agent, "admin", "secret", (type, a, error, systemError) => oneShot.Add((type, a.uri)));

        Assert.Equal(new[] { (DeploymentType.Update, agent.uri), (DeploymentType.Uninstall, agent.uri) }, oneShot);
        Assert.Single(general);
        // With a null one-shot callback, the answer falls back to the constructor's callback and
        // becomes general's second entry.
        computer.Update(agent, "admin", "secret", null);
        Assert.Equal(DeploymentType.Update, general[1].type);
    }

    [Fact]
    public void InstallToAnUnknownComputerFails()
    {
        // A name that does not resolve is reported as not found with a nonzero system error; only
        // those two facts are asserted.
        using (DeploymentComputer computer = Computer()) computer.Install(Target("no-such-computer.invalid"));

        var (_, _, error, systemError) = Assert.Single(general);
        Assert.NotEqual(ControllerErrorCode.Success, error);
        Assert.NotEqual(0, systemError);
    }

    [Fact]
    public void ComputerInfoThatFailsToConvertIsNotFreedTwice()
    {
        DeploymentComputer computer = Computer();
        computer.Install(Target("localhost"));
        // The missing password makes Install throw, and the Dispose that follows must not free
        // anything twice.
        Assert.Throws<ArgumentNullException>(() => computer.Install(new DeploymentComputerInfo { computerName = "localhost", user = "admin" }));
        computer.Dispose();
    }
}

public class LifetimeTests
{
    [Fact]
    public void ProxyServerManagerListensWhileItLives()
    {
        // Binding port 0 lets the system pick a free port. Stopping the probe frees that port so
        // the manager can listen on it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ProxyServerSettings settings = ProxyServerSettingsFactory.Create();
        settings.GetProxyServer().port = port;
        settings.Save();

        // The manager listens only while it lives. After its Dispose stops the listener, a new
        // connection to the port is refused and raises SocketException.
        using (new ProxyServerManager(settings))
        using (TcpClient client = new TcpClient())
        {
            client.Connect(IPAddress.Loopback, port);
        }
        Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
    }

    [Fact]
    public void SecurityIsReleasedOnce()
    {
        // The second Dispose must do nothing, since freeing the native block again would throw.
        Security security = new Security();
        security.Dispose();
        security.Dispose();
    }

    [Fact]
    public void ProcessExitReleasesUndisposedSecurity()
    {
        Security kept = new Security();
        Security disposed = new Security();
        disposed.Dispose();

        // Raise the handlers as the process exit does.
        Type uninitializer = typeof(Security).Assembly.GetType("ModuleUninitializer.ModuleUninitializer");
        // Fetches the private static instance and calls its unload handler with a null sender, as
        // process exit would.
        object instance = uninitializer.GetField("_ModuleUninitializer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        uninitializer.GetMethod("SingletonDomainUnload", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(instance, new object[] { null, EventArgs.Empty });

        // The Security object that was never disposed must have had its native pointer released
        // and set to null by the handler.
        object security = typeof(Security).GetField("security", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(kept);
        unsafe { Assert.True(Pointer.Unbox(security) == null); }
    }
}
