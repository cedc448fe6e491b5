/*
 * Runs QueueTask delegates on a TaskQueue with one worker. The tests check its retry rule of three
 * attempts, with OnFailedAsync called once and only after the last attempt fails. They also check
 * that a task still queued at Stop runs after the next Start.
 */
using PrintScan.Client.Services;

namespace PrintScan.Client.Tests;

public class TaskQueueTests
{
    [Fact]
    public async Task ATaskThatFailsTwiceSucceedsOnTheThirdTryWithoutOnFailed()
    {
        var queue = new TaskQueue();
        var runs = 0;
        var failed = false;
        var done = new TaskCompletionSource<bool>();
        queue.Start(1);

        queue.Enqueue(new QueueTask
        {
            ExecuteAsync = _ =>
            {
                // Attempts 1 and 2 throw and the third completes done, so the queue is expected to
                // retry failures.
                if (++runs < 3)
                    throw new InvalidOperationException("第 " + runs + " 次失败");
                done.SetResult(true);
                return Task.CompletedTask;
            },
            OnFailedAsync = _ => Task.FromResult(failed = true)
        });

        // The 10-second delay only bounds the wait in case the task never completes.
        Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(10000)));
        queue.Stop();
        Assert.Equal(3, runs);
        Assert.False(failed);
    }

    [Fact]
    public async Task ATaskThatAlwaysFailsCallsOnFailedOnceAfterThreeTries()
    {
        var queue = new TaskQueue();
        var runs = 0;
        var onFailedCalls = 0;
        var failures = new TaskCompletionSource<Exception>();
        queue.Start(1);

        queue.Enqueue(new QueueTask
        {
            ExecuteAsync = _ => throw new InvalidOperationException("第 " + ++runs + " 次失败"),
            OnFailedAsync = ex =>
            {
                onFailedCalls++;
                failures.TrySetResult(ex);
                return Task.CompletedTask;
            }
        });

        Assert.Same(failures.Task, await Task.WhenAny(failures.Task, Task.Delay(10000)));
        // Gives a second OnFailedAsync call time to happen, so the count of 1 is meaningful.
        await Task.Delay(200);
        queue.Stop();
        Assert.Equal(3, runs);
        Assert.Equal(1, onFailedCalls);
        Assert.Equal("第 3 次失败", failures.Task.Result.Message);
    }

    [Fact]
    public async Task StopWithATaskStillQueuedThenStartAgainRunsIt()
    {
        var queue = new TaskQueue();
        var blocker = new TaskCompletionSource<bool>();
        var started = new TaskCompletionSource<bool>();
        var queuedRan = new TaskCompletionSource<bool>();
        queue.Start(1);
        // The returned task stays pending until blocker is set, keeping the single worker busy.
        queue.Enqueue(new QueueTask { ExecuteAsync = _ => { started.SetResult(true); return blocker.Task; } });
        await started.Task;
        queue.Enqueue(new QueueTask { ExecuteAsync = _ => { queuedRan.SetResult(true); return Task.CompletedTask; } });

        // Stop comes while the second task is still queued, and after the restart it must still
        // run.
        queue.Stop();
        blocker.SetResult(true);
        queue.Start(1);

        Assert.Same(queuedRan.Task, await Task.WhenAny(queuedRan.Task, Task.Delay(10000)));
        queue.Stop();
    }
}
