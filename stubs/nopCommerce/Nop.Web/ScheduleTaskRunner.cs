// Stands in for nopCommerce's task scheduler: every enabled schedule task runs every Seconds, its
// type found by the full name in ScheduleTask.Type and built in a scope of its own.
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using ILogger = Nop.Services.Logging.ILogger;
using Nop.Services.ScheduleTasks;

namespace Nop.Web;

public class ScheduleTaskRunner(IServiceProvider services) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            List<ScheduleTask> due;
            using (var scope = services.CreateScope())
                due = scope.ServiceProvider.GetRequiredService<IRepository<ScheduleTask>>().Table
                    .Where(t => t.Enabled && DateTime.UtcNow - (t.LastStartUtc ?? t.LastEnabledUtc ?? DateTime.UtcNow) >= TimeSpan.FromSeconds(t.Seconds))
                    .ToList();
            foreach (var task in due)
                await RunAsync(services, task);
        }
    }

    /// <summary>Runs one task now; "Run now" in the admin calls this too.</summary>
    public static async Task RunAsync(IServiceProvider services, ScheduleTask task)
    {
        using var scope = services.CreateScope();
        task.LastStartUtc = DateTime.UtcNow;
        try
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(task.Type)).FirstOrDefault(t => t is not null)
                ?? throw new InvalidOperationException($"Schedule task type {task.Type} not found");
            await ((IScheduleTask)ActivatorUtilities.GetServiceOrCreateInstance(scope.ServiceProvider, type)).ExecuteAsync();
        }
        catch (Exception ex)
        {
            await scope.ServiceProvider.GetRequiredService<ILogger>().ErrorAsync($"Schedule task {task.Name} failed", ex);
            if (task.StopOnError)
                task.Enabled = false;
        }
        task.LastEndUtc = DateTime.UtcNow;
        await scope.ServiceProvider.GetRequiredService<IRepository<ScheduleTask>>().UpdateAsync(task);
    }
}
