/*
 * Runs queued asynchronous work on a fixed number of background workers. Enqueue adds a task to a
 * concurrent queue and releases one semaphore permit. Each worker waits for a permit, takes one
 * task and runs it for up to three attempts before calling its failure callback. Start launches
 * the workers; Stop cancels their shared token and releases permits so blocked workers wake. Tasks
 * enqueued while the queue is stopped stay queued, with their permits, until the next Start.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace PrintScan.Client.Services;

/// <summary>
/// 任务队列（支持多线程并发处理）
/// </summary>
public class TaskQueue
{
    private readonly ConcurrentQueue<QueueTask> _queue = new();
    /// <summary>
    /// Starts at zero. Its count tracks enqueued tasks not yet claimed, plus any permits released
    /// by Stop.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Kept so Stop can release exactly one permit for each worker that Start launched.
    /// </summary>
    private int _workerCount;
    private readonly ILogger<TaskQueue>? _logger;
    
    public TaskQueue(ILogger<TaskQueue>? logger = null)
    {
        _logger = logger;
    }
    
    /// <summary>
    /// This is only a snapshot, because workers may dequeue at the same time.
    /// </summary>
    public int Count => _queue.Count;
    
    public bool IsRunning { get; private set; }
    
    /// <summary>
    /// 入队任务
    /// </summary>
    public void Enqueue(QueueTask task)
    {
        _queue.Enqueue(task);
        // The permit is released after the item is added, so a woken worker does not look at the
        // queue before the item is there.
        _signal.Release();
        
        _logger?.LogInformation("任务已入队: {TaskId}, 当前队列长度: {Count}", task.Id, _queue.Count);
    }
    
    /// <summary>
    /// 启动队列处理
    /// </summary>
    /// <param name="maxConcurrentTasks">最大并发任务数（默认3）</param>
    public void Start(int maxConcurrentTasks = 3)
    {
        if (IsRunning)
        {
            _logger?.LogWarning("任务队列已在运行");
            return;
        }
        
        IsRunning = true;
        // 停止后再次启动时换用新的取消源，否则新的处理线程会立即退出
        if (_cts.IsCancellationRequested)
            _cts = new CancellationTokenSource();
        // Passing 0 launches no workers. Queued tasks then wait until Stop and a new Start.
        _workerCount = maxConcurrentTasks;
        
        // 启动多个并发处理任务
        for (int i = 0; i < maxConcurrentTasks; i++)
        {
            // Workers are neither tracked nor awaited, so Stop signals them and returns at once.
            Task.Run(() => ProcessQueueAsync(_cts.Token));
        }
        
        _logger?.LogInformation("任务队列已启动，并发数: {MaxConcurrent}", maxConcurrentTasks);
    }

    /// <summary>
    /// 停止队列处理
    /// </summary>
    public void Stop()
    {
        if (!IsRunning) return;
        
        IsRunning = false;
        _cts.Cancel();
        
        // 每个处理线程释放一次信号量，让所有等待的线程退出（不能超过信号量上限）
        if (_workerCount > 0)
            _signal.Release(_workerCount);
        
        _logger?.LogInformation("任务队列正在停止...");
    }
    
    /// <summary>
    /// 处理队列任务
    /// </summary>
    private async Task ProcessQueueAsync(CancellationToken cancellationToken)
    {
        _logger?.LogInformation("队列处理线程已启动");
        
        // A permit can exist with no task behind it, for example one left over from Stop after a
        // restart. In that case TryDequeue fails and the loop goes back to waiting.
        while (!cancellationToken.IsCancellationRequested)
        {
            // 等待信号
            await _signal.WaitAsync(cancellationToken);
            
            if (cancellationToken.IsCancellationRequested)
                break;
            
            // 取出任务
            if (_queue.TryDequeue(out var task))
            {
                _logger?.LogInformation("开始处理任务: {TaskId}", task.Id);
                
                // 执行任务（带重试）
                await ProcessTaskWithRetryAsync(task, cancellationToken);
            }
        }
        
        _logger?.LogInformation("队列处理线程已停止");
    }
    
    /// <summary>
    /// 执行任务（带重试机制）
    /// </summary>
    private async Task ProcessTaskWithRetryAsync(QueueTask task, CancellationToken cancellationToken)
    {
        // Three attempts in total. A first failure waits 1 s, a second waits 2 s, and a third
        // calls OnFailedAsync with that last exception and gives up.
        int retryCount = 0;
        
        while (retryCount < 3)
        {
            try
            {
                // The same cancellation token is handed to every attempt, the one Stop cancels.
                await task.ExecuteAsync(cancellationToken);
                _logger?.LogInformation("任务执行成功: {TaskId}", task.Id);
                break;
            }
            catch (Exception ex)
            {
                retryCount++;
                _logger?.LogError(ex, "任务执行失败: {TaskId}, 重试次数: {RetryCount}/{MaxRetries}", 
                    task.Id, retryCount, 3);
                
                if (retryCount >= 3)
                {
                    _logger?.LogError("任务最终失败: {TaskId}", task.Id);
                    try
                    {
                        // Only the final exception is passed here. Exceptions from earlier
                        // attempts are only logged.
                        await task.OnFailedAsync(ex);
                    }
                    catch (Exception callbackEx)
                    {
                        // 失败回调出错不能结束处理线程
                        _logger?.LogError(callbackEx, "任务失败回调出错: {TaskId}", task.Id);
                    }
                }
                else
                {
                    // 递增等待：1秒、2秒
                    await Task.Delay(1000 * retryCount, cancellationToken);
                }
            }
        }
    }
}

/// <summary>
/// 队列任务
/// </summary>
public class QueueTask
{
    /// <summary>
    /// 任务ID（唯一标识）
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    
    /// <summary>
    /// 任务类型（scan/print）
    /// </summary>
    public string Type { get; set; } = string.Empty;
    
    /// <summary>
    /// 关联的作业ID
    /// </summary>
    public string JobId { get; set; } = string.Empty;
    
    /// <summary>
    /// 任务执行委托
    /// </summary>
    public Func<CancellationToken, Task> ExecuteAsync { get; set; } = null!;
    
    /// <summary>
    /// 任务失败回调
    /// </summary>
    public Func<Exception, Task> OnFailedAsync { get; set; } = _ => Task.CompletedTask;
}
