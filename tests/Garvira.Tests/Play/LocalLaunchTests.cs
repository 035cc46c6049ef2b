/*
 * Covers the developer launch on loopback: the build deadline fed by export progress, reading the
 * client build file, the local server status probe and a join through the host service's named
 * pipe. The test plays the server with a TcpListener on an ephemeral port and the host with a pipe
 * server, so each side can check the exact line it receives.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using Garvira.Desktop;
using Garvira.Desktop.Shared;
using Garvira.Launcher.Models;
using Garvira.Launcher.Services;

namespace Garvira.Tests.Play;

/// <summary>
/// The developer's launch: the build watchdog, the client build file, the local server probe and
/// the join through the host service. The server and its host are played by the test on loopback.
/// </summary>
public sealed class LocalLaunchTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("garvira-play-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void BuildDeadlineExtendsWhileExportAdvancesAndExpiresWhenItStops()
    {
        // Time spent in the export window does not count toward the 100-second budget, and the
        // 10-second idle limit applies while exporting.
        var deadline = new CurrentGameBuildDeadline(100, 10);
        var watch = new ExportProgressWatch();
        // The export stage line at 50 s does not open the window; the first exporter output at 58
        // s does.
        deadline.Observe("GARVIRA_PROGRESS {\"schemaVersion\":1,\"stage\":\"export\"}", 50);
        for (int second = 58; second <= 146; second += 8)
        {
            // Lengths grow by 8000 bytes every 8 seconds from 58 to 146, so every event is a real
            // advance.
            watch.ObserveLength("GARVIRA.pck", second * 1000, second);
            deadline.Observe("[export][OUT] " + watch.Event(), second);
        }
        // The first export line opened the window at 58 s; the last advance was 4 s ago.
        Assert.False(deadline.Expired(150));
        // The same counters again are no advance: 11 s idle while exporting.
        deadline.Observe(watch.Event(), 154);
        // The last advance was at 146, so 157 is 11 seconds idle, over the limit of 10.
        Assert.True(deadline.Expired(157));
        // The next stage closes the export window and credits its 102 s.
        deadline.Observe("GARVIRA_PROGRESS {\"schemaVersion\":1,\"stage\":\"publish\"}", 160);
        // The export window 58 to 160 is credited as 102 s: at 200, 200 − 102 = 98 is under 100,
        // while at 210, 108 is over.
        Assert.False(deadline.Expired(200));
        Assert.True(deadline.Expired(210));
    }

    [Fact]
    public void ClientBuildInfoReadsTheBuildFile()
    {
        // With no build file there is no build info.
        Assert.Null(ClientBuildInfo.Read(_root, "GARVIRA.exe"));
        File.WriteAllText(Path.Combine(_root, "garvira-build.json"), """{"version":"1.4.0","protocol":"garvira-7"}""");

        ClientBuildInfo? build = ClientBuildInfo.Read(_root, "GARVIRA.exe");

        // The library path is derived from the executable's name: GARVIRA.exe gives
        // data_GARVIRA_windows_x86_64/GARVIRA.dll.
        Assert.Equal(new ClientBuildInfo("1.4.0", "garvira-7",
            Path.Combine(_root, "data_GARVIRA_windows_x86_64", "GARVIRA.dll")), build);
    }

    [Fact]
    public async Task ProbeReportsAServerThatAnswersAndOneThatDoesNot()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system choose a free port, which is read back here.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Task server = Task.Run(async () =>
        {
            using TcpClient client = await listener.AcceptTcpClientAsync();
            using var reader = new StreamReader(client.GetStream());
            using var writer = new StreamWriter(client.GetStream());
            // The probe must send exactly one status command line before the server answers.
            Assert.Equal("""{"command":"status"}""", await reader.ReadLineAsync());
            await writer.WriteLineAsync("""{"ready":true,"protocolVersion":"garvira-7","accountJoinVersion":1}""");
        });
        var probe = new LocalServerProbe(new DesktopProfileStore(_root));

        ServerProbeResult answered = await probe.CheckAsync(port, default);
        await server;
        listener.Stop();
        // After the listener stops, the same port no longer answers, so the probe reports not
        // ready and no snapshot.
        ServerProbeResult silent = await probe.CheckAsync(port, default);

        Assert.True(answered.Ready);
        Assert.Equal(new ServerSnapshot("garvira-7", 1), answered.Snapshot);
        Assert.NotNull(answered.ResponseMilliseconds);
        Assert.False(silent.Ready);
        Assert.Null(silent.Snapshot);
    }

    [Fact]
    public async Task DeveloperJoinAsksTheHostServiceAndHandsTheTicketToTheGame()
    {
        using var accounts = new LauncherAccountService(new AuthenticationSettings { Mode = "LocalPreview" }, _root);
        await accounts.SignInAsync("Steve", "password-1", "", false);
        // The pipe name is built from "ServerHost" and the root, and only one instance is allowed.
        await using var host = new NamedPipeServerStream(ServerHostClient.PipeName("ServerHost", _root),
            PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Task<string?> request = Task.Run(async () =>
        {
            await host.WaitForConnectionAsync();
            string? line = await new StreamReader(host).ReadLineAsync();
            var writer = new StreamWriter(host);
            await writer.WriteLineAsync("""{"accepted":true,"message":"","ticket":"ticket-1"}""");
            // Without the flush the reply stays in the writer's buffer and the join would wait for
            // it.
            await writer.FlushAsync();
            return line;
        });

        string path = await accounts.PrepareGameCredentialAsync(new DesktopProfileStore(_root), new ServerSnapshot("garvira-7", 1));

        // In LocalPreview mode the join carries port 0, no access token and the signed-in
        // nickname.
        Assert.Equal("""{"command":"join","port":0,"localPreview":true,"accessToken":null,"nickname":"Steve"}""", await request);
        // The ticket from the host is written to the file whose path is returned.
        Assert.Equal("ticket-1", File.ReadAllText(path));
    }
}
