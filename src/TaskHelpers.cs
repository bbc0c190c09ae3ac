using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

/// <summary>
/// Task helpers: awaiting without the caller's context, and outcomes bounded by a time limit.
/// </summary>
public static class am
{
    public static readonly Task gf = Task.CompletedTask;

    public static ConfiguredTaskAwaitable gg(Task task)
    {
        return task.ConfigureAwait(false);
    }

    public static ConfiguredTaskAwaitable<T> gg<T>(Task<T> task)
    {
        return task.ConfigureAwait(false);
    }

    public static ConfiguredTaskAwaitable<T>.ConfiguredTaskAwaiter hq<T>(this ConfiguredTaskAwaitable<T> awaitable)
    {
        return awaitable.GetAwaiter();
    }

    /// <summary>
    /// Lets the awaiter that hq gives be awaited itself.
    /// </summary>
    public static ConfiguredTaskAwaitable<T>.ConfiguredTaskAwaiter GetAwaiter<T>(this ConfiguredTaskAwaitable<T>.ConfiguredTaskAwaiter awaiter)
    {
        return awaiter;
    }

    public static T kn<T>(this ConfiguredTaskAwaitable<T>.ConfiguredTaskAwaiter awaiter)
    {
        return awaiter.GetResult();
    }

    /// <summary>
    /// The task's own outcome, its exception passed on unchanged, unless it has not finished within
    /// milliseconds: then a new TException.
    /// </summary>
    public static async Task gk<TException>(Task task, int milliseconds) where TException : Exception, new()
    {
        if (await gg(Task.WhenAny(task, Task.Delay(milliseconds))) != task)
        {
            throw new TException();
        }
        await gg(task);
    }

    public static async Task<T> gj<T, TException>(Task<T> task, int milliseconds) where TException : Exception, new()
    {
        await gg(gk<TException>(task, milliseconds));
        return task.Result;
    }
}

public static class AwaitExtensions
{
    public static ConfiguredTaskAwaitable WithoutContext(Task task)
    {
        return am.gg(task);
    }

    public static ConfiguredTaskAwaitable<T> WithoutContext<T>(Task<T> task)
    {
        return am.gg(task);
    }
}
