using System;
using System.Threading;
using System.Threading.Tasks;
using Nop.Services.Logging;
using Nop.Services.ScheduleTasks;

namespace Nop.Plugin.Misc.BrariNor.Services;

/// <summary>
/// Short-interval scheduler task. Every tick runs the product sync tick and, when order
/// attributions are pending, flushes them once per connection.
///
/// Exceptions are caught and logged so the scheduler keeps the task enabled.
/// </summary>
public class BrariNorSyncTask : IScheduleTask
{
    /// <summary>
    /// All dependencies are resolved per run by the scheduler.
    /// </summary>
    private readonly ProductSyncService _productSyncService;
    private readonly OrderAttributionService _orderAttribution;
    private readonly ConnectionResolver _connections;
    private readonly ILogger _logger;

    /// <summary>
    /// The scheduler builds the task through the container, so every service here must be
    /// registered.
    /// </summary>
    public BrariNorSyncTask(
        ProductSyncService productSyncService,
        OrderAttributionService orderAttribution,
        ConnectionResolver connections,
        ILogger logger)
    {
        // Stored for use in the single ExecuteAsync call.
        _productSyncService = productSyncService;
        _orderAttribution = orderAttribution;
        _connections = connections;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task ExecuteAsync()
    {
        // Everything runs inside one try so any failure is logged and the task stays enabled.
        try
        {
            // The budget is the interval minus 10 s (120 - 10 = 110 s), so a tick ends before the
            // next one starts.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(BrariNorDefaults.SyncTask.Seconds - 10));

            // Products sync first; attributions run only if time is left.
            await _productSyncService.RunTickAsync(cts.Token);

            // Flush pending order attributions for every connection.
            if (OrderAttributionService.PendingCount > 0 && !cts.IsCancellationRequested)
            {
                // Connections are resolved on each tick, so stores paired or unpaired since the
                // last tick are picked up.
                foreach (var connection in await _connections.GetConnectionsAsync())
                    await _orderAttribution.FlushAsync(connection, cts.Token);
            }
        }
        catch (Exception ex)
        {
            try
            {
                await _logger.ErrorAsync("BrariNor: synchronization task failed", ex);
            }
            catch
            {
                // Never let a logging failure break the scheduler.
            }
        }
    }
}
