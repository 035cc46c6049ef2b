using System.Net.Sockets;
using Mono.Nat;

namespace Garvira.Launcher.Services.Sharing;

/// <summary>
/// Opens the seeder's TCP port on the home router through UPnP or NAT-PMP (Mono.Nat). The seeder
/// calls <see cref="MapAsync"/> again every 30 minutes to renew the mapping; disposing removes it.
/// </summary>
internal sealed class PortMapper(int port) : IAsyncDisposable
{
    private static readonly TimeSpan Discovery = TimeSpan.FromSeconds(10);
    private INatDevice? device;
    private Mapping? mapping;

    /// <summary>The port the router opened outside, or <c>null</c> when no router mapped it.</summary>
    public async Task<int?> MapAsync(CancellationToken token)
    {
        try
        {
            device ??= await FindAsync(token);
            if (device is null) return null;
            // Lifetime 0 is the protocol's default; a router may pick another outside port.
            mapping = await device.CreatePortMapAsync(new Mapping(Protocol.Tcp, port, port, 0, "GARVIRA"))
                .WaitAsync(Discovery, token);
            return mapping.PublicPort;
        }
        catch (Exception exc) when (exc is MappingException or SocketException or TimeoutException
            or HttpRequestException or InvalidOperationException)
        {
            // The router is looked for again on the next renewal.
            device = null;
            return null;
        }
    }

    private static async Task<INatDevice?> FindAsync(CancellationToken token)
    {
        var found = new TaskCompletionSource<INatDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnFound(object? sender, DeviceEventArgs args) => found.TrySetResult(args.Device);
        NatUtility.DeviceFound += OnFound;
        try
        {
            NatUtility.StartDiscovery();
            return await found.Task.WaitAsync(Discovery, token);
        }
        catch (TimeoutException) { return null; }
        finally
        {
            NatUtility.DeviceFound -= OnFound;
            NatUtility.StopDiscovery();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (device is null || mapping is null) return;
        try { await device.DeletePortMapAsync(mapping).WaitAsync(Discovery); }
        catch (Exception exc) when (exc is MappingException or SocketException or TimeoutException
            or HttpRequestException or InvalidOperationException) { }
        mapping = null;
    }
}
