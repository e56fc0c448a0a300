/*
 * Builds and runs the PelroNo Windows service host. It layers configuration, derives a cleaned
 * version identity and tries to turn the configured server value into a TorvedorServer. If that
 * fails, the host runs with only a status record and ConfigErrorWorker. Otherwise every agent
 * component is registered as a singleton and AgentWorker is the hosted service. Most components
 * are built by factory lambdas, so each object is constructed the first time the container
 * resolves it, not when it is registered.
 */
using System.Net.Http;
using System.Reflection;
using PelroNo.Core.Agent;
using PelroNo.Core.Connection;
using PelroNo.Core.Contract;
using PelroNo.Core.Discovery;
using PelroNo.Core.Jobs;
using PelroNo.Core.Logs;
using PelroNo.Core.Pairing;
using PelroNo.Core.Status;
using PelroNo.Core.Updates;
using PelroNo.Pdf;
using PelroNo.Service;
using PelroNo.Windows;

var builder = Host.CreateApplicationBuilder(args);

// Later configuration sources override earlier ones for the same key, so environment variables win
// over settings.json, which wins over the install-time values.
builder.Configuration.AddInMemoryCollection(InstallSettings.Read());
// Because the file is optional, a missing settings.json is not an error; with reload off, edits
// are only seen after a restart.
builder.Configuration.AddJsonFile(Path.Combine(AgentPaths.Root, "settings.json"), optional: true, reloadOnChange: false);
builder.Configuration.AddEnvironmentVariables();

// Get returns null when the PelroNo section is absent, so a fresh AgentSettings supplies the
// defaults, including an empty Server.
var settings = builder.Configuration.GetSection("PelroNo").Get<AgentSettings>() ?? new AgentSettings();
// The identity is sanitised once, at the source.
var rawVersion = typeof(AgentWorker).Assembly
    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
    ?.InformationalVersion.Split('+')[0]
    ?? "0.0.0";
// rawVersion keeps only the text before the first '+', so "1.4.2+abc123" becomes "1.4.2"; a
// missing attribute makes the chain null and "0.0.0" is used.
var identity = new AgentIdentity(
    AgentIdentity.Clean(rawVersion),
    AgentIdentity.Clean(InstallSettings.WindowsVersion()));

builder.Services.AddWindowsService(options => options.ServiceName = "PelroNo");

// Every component below receives this one TimeProvider from the container.
builder.Services.AddSingleton(TimeProvider.System);

TorvedorServer? server = null;
string? configError = null;
try
{
    server = TorvedorServer.Create(settings.Server);
}
catch (InsecureConnectionException)
{
    configError = "server_insecure";
}
catch (ArgumentException)
{
    // A blank Server maps to server_missing and any other rejected value to server_invalid;
    // exception types other than these two are not caught here and end startup.
    configError = string.IsNullOrWhiteSpace(settings.Server) ? "server_missing" : "server_invalid";
}

if (server is null)
{
    // A broken configuration does not stop the process: the service comes up in inert mode,
    // so a half-written settings.json is something an administrator can find rather than
    // something that silently does nothing.
    builder.Services.AddSingleton(new AgentStatus
    {
        AgentVersion = identity.AgentVersion,
        Server = settings.Server,
        MachineName = Environment.MachineName,
        ConfigError = configError,
    });
    // ConfigErrorWorker is the only hosted service in inert mode, and the return below keeps the
    // registrations that depend on a non-null server from running.
    builder.Services.AddHostedService<ConfigErrorWorker>();
    await builder.Build().RunAsync();
    return;
}

// The filter rules file is read from the executable's directory, not from AgentPaths.Root.
builder.Services.AddSingleton(_ => PrinterFilterRules.LoadOrDefault(
    Path.Combine(AppContext.BaseDirectory, "printer-filter.json")));
builder.Services.AddSingleton<PrinterFilter>();
builder.Services.AddSingleton<PrinterScanner>();
builder.Services.AddSingleton<WmiPrinterSource>();
builder.Services.AddSingleton(sp =>
    new PrinterMonitor(sp.GetRequiredService<WmiPrinterSource>(), sp.GetRequiredService<PrinterScanner>()));
builder.Services.AddSingleton(server);
// Pooled connections are recycled every five minutes, and each request on this shared client times
// out after 30 seconds.
builder.Services.AddSingleton(_ => new HttpClient(new SocketsHttpHandler
{
    PooledConnectionLifetime = TimeSpan.FromMinutes(5),
}) { Timeout = TimeSpan.FromSeconds(30) });
builder.Services.AddSingleton<ITokenStore, DpapiTokenStore>();
// Downloads use a separate client with no overall timeout, so a long transfer is not cut off at
// the shared client's 30 seconds.
var downloads = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
{ Timeout = Timeout.InfiniteTimeSpan };
builder.Services.AddSingleton(sp => new TorvedorApiClient(
    sp.GetRequiredService<HttpClient>(),
    server,
    sp.GetRequiredService<ITokenStore>(),
    sp.GetRequiredService<TimeProvider>(),
    identity,
    downloads));
builder.Services.AddSingleton<IDeviceSocketFactory>(_ => new ClientWebSocketFactory { Identity = identity });
builder.Services.AddSingleton(sp => new LogShipper(
    sp.GetRequiredService<TorvedorApiClient>(),
    sp.GetRequiredService<TimeProvider>()));
builder.Services.AddSingleton(sp => new EventLog(
    sp.GetRequiredService<TimeProvider>(),
    System.Globalization.CultureInfo.CurrentUICulture,
    sp.GetRequiredService<LogShipper>()));
// IEventLog resolves to the same EventLog singleton, so the interface and the concrete type share
// one instance.
builder.Services.AddSingleton<IEventLog>(sp => sp.GetRequiredService<EventLog>());
builder.Services.AddSingleton(sp => new DailyFileLog(
    AgentPaths.EnsureAdminOnlyDirectory(AgentPaths.Logs),
    sp.GetRequiredService<TimeProvider>()));
builder.Services.AddSingleton<IPdfRenderer, PdfiumRenderer>();
builder.Services.AddSingleton<IPrintBackend, WindowsPrintBackend>();
builder.Services.AddSingleton(sp => new JobPipeline(
    sp.GetRequiredService<IPrintBackend>(),
    sp.GetRequiredService<TorvedorApiClient>(),
    sp.GetRequiredService<PrinterMonitor>(),
    sp.GetRequiredService<TimeProvider>()));
builder.Services.AddSingleton(sp => new DeviceConnection(
    sp.GetRequiredService<TorvedorApiClient>(),
    server,
    sp.GetRequiredService<ITokenStore>(),
    sp.GetRequiredService<IDeviceSocketFactory>(),
    sp.GetRequiredService<JobPipeline>(),
    sp.GetRequiredService<PrinterMonitor>(),
    sp.GetRequiredService<IEventLog>(),
    sp.GetRequiredService<TimeProvider>(),
    new DeviceConnectionOptions { AgentVersion = identity.AgentVersion }));
// This delegate builds a new PairingRequest on each call, so the install id is loaded or created
// only when pairing asks for it.
builder.Services.AddSingleton(sp => new PairingService(
    sp.GetRequiredService<TorvedorApiClient>(),
    sp.GetRequiredService<ITokenStore>(),
    sp.GetRequiredService<IEventLog>(),
    sp.GetRequiredService<TimeProvider>(),
    () => new PairingRequest(
        Environment.MachineName,
        identity.WindowsVersion,
        identity.AgentVersion,
        AgentPaths.LoadOrCreateInstallId())));
builder.Services.AddSingleton(sp => new DeviceAgent(
    sp.GetRequiredService<TorvedorApiClient>(),
    sp.GetRequiredService<ITokenStore>(),
    sp.GetRequiredService<PairingService>(),
    sp.GetRequiredService<DeviceConnection>(),
    sp.GetRequiredService<PrinterMonitor>(),
    sp.GetRequiredService<JobPipeline>(),
    sp.GetRequiredService<LogShipper>(),
    sp.GetRequiredService<IEventLog>(),
    sp.GetRequiredService<TimeProvider>()));
// A non-blank UpdateFeedUrl selects a StaticUpdateFeed over the shared HttpClient; otherwise the
// API client itself serves as the feed.
builder.Services.AddSingleton<IUpdateFeed>(sp =>
    !string.IsNullOrWhiteSpace(settings.UpdateFeedUrl)
        ? new StaticUpdateFeed(sp.GetRequiredService<HttpClient>(), settings.UpdateFeedUrl)
        : sp.GetRequiredService<TorvedorApiClient>());
// Versions from the feed are compared against the cleaned agent version, and both the checker and
// the installer use the same pinned signature.
builder.Services.AddSingleton(sp => new UpdateChecker(
    sp.GetRequiredService<IUpdateFeed>(),
    UpdateSignature.Pinned,
    sp.GetRequiredService<TimeProvider>(),
    currentVersion: identity.AgentVersion));
// The update mode is read lazily: the installer is built before AgentController exists,
// but is only asked when a check runs.
builder.Services.AddSingleton(sp => new UpdateInstaller(
    new HttpClient { Timeout = TimeSpan.FromMinutes(10) },
    AgentPaths.EnsureAdminOnlyDirectory(Path.Combine(AgentPaths.Root, "updates")),
    () => sp.GetRequiredService<AgentController>().CurrentUpdateMode,
    launchInstall: SilentSetup.Start,
    eventLog: sp.GetRequiredService<EventLog>(),
    signature: UpdateSignature.Pinned,
    activity: sp.GetRequiredService<JobPipeline>(),
    time: sp.GetRequiredService<TimeProvider>()));
// The controller is given server.BaseUri rather than the raw setting, and a blank
// PairingUrlTemplate is passed as null.
builder.Services.AddSingleton(sp => new AgentController(
    sp.GetRequiredService<DeviceAgent>(),
    sp.GetRequiredService<PairingService>(),
    sp.GetRequiredService<DeviceConnection>(),
    sp.GetRequiredService<TorvedorApiClient>(),
    sp.GetRequiredService<ITokenStore>(),
    sp.GetRequiredService<EventLog>(),
    sp.GetRequiredService<TimeProvider>(),
    new AgentInfo
    {
        AgentVersion = identity.AgentVersion,
        Server = server.BaseUri.ToString(),
        MachineName = Environment.MachineName,
        PairingUrlTemplate = string.IsNullOrWhiteSpace(settings.PairingUrlTemplate)
            ? null
            : settings.PairingUrlTemplate,
    },
    sp.GetRequiredService<UpdateChecker>(),
    sp.GetRequiredService<UpdateInstaller>()));

builder.Services.AddHostedService<AgentWorker>();

// The host runs until the service is stopped; AgentWorker is the entry point that resolves the
// agent graph.
await builder.Build().RunAsync();
