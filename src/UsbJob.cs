using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Evmevik.Application.UploadBadgeOffline;

/// <summary>
/// Runs each added action once, after its delay, on a background timer. Dispose drops what is
/// still waiting.
/// </summary>
public sealed class UsbJob : IDisposable
{
    private readonly ConcurrentDictionary<Guid, (DateTime Due, Action Action)> _tasks = new();
    private readonly ILogger<UsbJob> _logger;
    private readonly Timer _timer;

    public UsbJob(ILogger<UsbJob> logger)
    {
        _logger = logger;
        _timer = new Timer(_ => RunDueTasks());
    }

    public void Start() => _timer.Change(TimeSpan.Zero, TimeSpan.FromMilliseconds(200));

    public void AddTask(Action action, TimeSpan delay) => _tasks[Guid.NewGuid()] = (DateTime.Now + delay, action);

    private void RunDueTasks()
    {
        foreach (var (key, task) in _tasks)
        {
            // TryRemove makes sure a task runs once even when two ticks overlap.
            if (task.Due > DateTime.Now || !_tasks.TryRemove(key, out _)) continue;
            try
            {
                task.Action();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "执行任务失败");
            }
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _tasks.Clear();
    }
}
