using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;
using Splat;
using Zebra.PrinterSetup.Services;
using Zebra.PrinterSetup.Values;

namespace Zebra.PrinterSetup.Extensions;

public static class DiscoveryExtensions
{
    /// <summary>
    /// Runs every group's discovery at once and ends when all have ended. A group still running after
    /// Durations.FullDiscoveryDuration is cancelled and no longer waited for (a discoverer may never signal
    /// its end); a group that fails is logged and does not stop the others.
    /// </summary>
    public static IObservable<Unit> DiscoverConnectionTypes(this IObservable<Unit> source, DiscoveryTaskGroup[] groups, IFullLogger log) =>
        source.SelectMany(async _ =>
        {
            using var cts = new CancellationTokenSource(Durations.FullDiscoveryDuration);
            await Task.WhenAll(groups.Select(group => Discover(group, cts.Token, log))).ConfigureAwait(false);
            return Unit.Default;
        });

    private static async Task Discover(DiscoveryTaskGroup group, CancellationToken token, IFullLogger log)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            await group.DiscoveryTask(token).WaitAsync(token).ConfigureAwait(false);
            log.Debug($"[discovery] {group.ConnectionType} finished in {stopwatch.Elapsed.ToSecondsDisplay()}");
        }
        catch (OperationCanceledException)
        {
            log.Debug($"[discovery] {group.ConnectionType} stopped waiting after {stopwatch.Elapsed.ToSecondsDisplay()}");
        }
        catch (Exception e)
        {
            log.Debug($"[discovery] {group.ConnectionType} failed: {e.Message}");
        }
    }
}
