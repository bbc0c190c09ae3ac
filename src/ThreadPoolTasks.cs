/*
 * Runs delegates on the .NET thread pool and hands back Tasks for them. Most Run*OnThreadPool
 * helpers queue the delegate with QueueUserWorkItem and complete a TaskCompletionSource with its
 * result or exception, while RunTask and RunAction pass straight to Task.Run. The static
 * constructor runs before any member is first used and asks for the highest pool thread limits.
 * IsThreadPoolLow checks those limits, and the two awaiter structs let an async method move onto a
 * pool thread with `await`.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Various utility methods and types, useful for a variety of other things.
/// </summary>
public static class ThreadPoolTasks
{
    /// <summary>
    /// Default struct value; awaiting it always queues the rest of the method to the pool, even
    /// when already on a pool thread.
    /// </summary>
    public static readonly ThreadPoolYieldAwaiter YieldAwaiter;
    /// <summary>
    /// Default struct value; awaiting it queues only when the caller is not already on a pool
    /// thread.
    /// </summary>
    public static readonly ThreadPoolContinuationAwaiter ContinuationAwaiter;

    static ThreadPoolTasks()
    {
        // Passing false asks for int.MaxValue worker and completion port threads, so the disabled
        // branch is never taken here.
        DisableExpandingThreadPool(false);
    }

    /// <summary>
    /// Sets the upper limit of worker and completion port threads of the <see cref="ThreadPool"/>:
    /// Max(2, numCores) when disabled, otherwise Int32.MaxValue.
    /// </summary>
    private static void DisableExpandingThreadPool(bool disable)
    {
        // Example: disable true on a 1-core machine gives Max(2, 1) = 2; on 8 cores it gives 8.
        var newThreadLimit = disable ? Math.Max(2, Environment.ProcessorCount) : int.MaxValue;

        // The boolean result is ignored, so a refused request leaves the previous limits in place
        // without any error.
        ThreadPool.SetMaxThreads(newThreadLimit, newThreadLimit);
    }

    /// <summary>
    /// Tells whether the maximum of worker or async threads is below 1000.
    /// </summary>
    public static bool IsThreadPoolLow()
    {
        ThreadPool.GetMaxThreads(out int workerThreads, out int asyncThreads);

        // Either limit alone is enough; for example, 32767 worker and 500 async threads returns
        // true.
        return workerThreads < 1000 || asyncThreads < 1000;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task RunTaskOnThreadPool(Func<Task> function)
    {
        // The bool only marks completion, and the false result is not visible through the
        // non-generic Task returned.
        var tcs = new TaskCompletionSource<bool>();

        // The async delegate is async void, so this try/catch is the only path for a fault in
        // function, including one thrown after its first await, to reach the returned Task.
        ThreadPool.QueueUserWorkItem(async delegate
        {
            try
            {
                await function();
                tcs.TrySetResult(false);
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
            }
        });

        // Returned at once, before the work item runs; continuations on it may run inline on the
        // pool thread that completes tcs.
        return tcs.Task;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task<R> RunTaskOnThreadPool<R>(Func<Task<R>> function)
    {
        var tcs = new TaskCompletionSource<R>();

        ThreadPool.QueueUserWorkItem(async delegate
        {
            try
            {
                // The await finishes before TrySetResult, and a faulted task rethrows into the
                // catch below.
                tcs.TrySetResult(await function());
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
            }
        });

        return tcs.Task;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task RunActionWithArgOnThreadPool<P1>(Action<P1> action, P1 argument)
    {
        var tcs = new TaskCompletionSource<bool>();

        // Synchronous delegate: the action runs to the end on the pool thread before tcs
        // completes.
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                action(argument);
                tcs.TrySetResult(false);
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
            }
        });

        return tcs.Task;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task<R> RunFuncArgOnThreadPool<P, R>(Func<P, Task<R>> function, P argument)
    {
        var tcs = new TaskCompletionSource<R>();

        ThreadPool.QueueUserWorkItem(async delegate
        {
            try
            {
                // The argument is captured by the closure, so the value passed at call time is
                // used.
                tcs.TrySetResult(await function(argument));
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
            }
        });

        return tcs.Task;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task<R> RunFuncOnThreadPool<R>(Func<R> function)
    {
        var tcs = new TaskCompletionSource<R>();

        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                tcs.TrySetResult(function());
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
            }
        });

        return tcs.Task;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task RunActionArgsOnThreadPool<P1, P2>(Action<P1, P2> action, P1 argument1, P2 argument2)
    {
        var tcs = new TaskCompletionSource<bool>();

        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                action(argument1, argument2);
                tcs.TrySetResult(false);
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
            }
        });

        return tcs.Task;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Task RunActionOnThreadPool(Action action)
    {
        var tcs = new TaskCompletionSource<bool>();

        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                action();
                tcs.TrySetResult(false);
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Task.Run with a Task-returning delegate unwraps it, so the result tracks function's own
    /// task.
    /// </summary>
    public static Task<R> RunTask<R>(Func<Task<R>> function)
    {
        return Task.Run(function);
    }

    public static Task RunTask(Func<Task> function)
    {
        return Task.Run(function);
    }

    public static Task RunAction(Action action)
    {
        return Task.Run(action);
    }

    public struct ThreadPoolContinuationAwaiter : INotifyCompletion
    {
        /// <summary>
        /// Always false, so every await calls OnCompleted and never takes the synchronous path.
        /// </summary>
        public bool IsCompleted => false;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ThreadPoolContinuationAwaiter GetAwaiter() => this;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void GetResult()
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void OnCompleted(Action continuation)
        {
            // Already on a pool thread: the continuation runs inline, right now, with no queue
            // hop.
            if (Thread.CurrentThread.IsThreadPoolThread)
            {
                continuation();
                return;
            }

            ThreadPool.QueueUserWorkItem(_ => continuation(), false);
        }
    }

    public struct ThreadPoolYieldAwaiter : INotifyCompletion
    {
        public bool IsCompleted => false;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ThreadPoolYieldAwaiter GetAwaiter() => this;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void GetResult()
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void OnCompleted(Action continuation)
        {
            // Always queues, so the current thread is released even if it is a pool thread.
            ThreadPool.QueueUserWorkItem(_ => continuation(), false);
        }
    }
}
