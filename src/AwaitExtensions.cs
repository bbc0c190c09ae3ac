using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

/// <summary>
/// Task helpers: awaiting without the caller's context, and outcomes bounded by a time limit.
/// </summary>
public static class AwaitExtensions
{
    public static ConfiguredTaskAwaitable WithoutContext(Task task)
    {
        return task.ConfigureAwait(false);
    }

    public static ConfiguredTaskAwaitable<T> WithoutContext<T>(Task<T> task)
    {
        return task.ConfigureAwait(false);
    }

    /// <summary>
    /// Lets the awaiter of a ConfiguredTaskAwaitable be awaited itself.
    /// </summary>
    public static ConfiguredTaskAwaitable<T>.ConfiguredTaskAwaiter GetAwaiter<T>(this ConfiguredTaskAwaitable<T>.ConfiguredTaskAwaiter awaiter)
    {
        return awaiter;
    }

    /// <summary>
    /// The task's own outcome, its exception passed on unchanged, unless it has not finished within
    /// milliseconds: then a new TException.
    /// </summary>
    public static async Task WithTimeout<TException>(Task task, int milliseconds) where TException : Exception, new()
    {
        if (await WithoutContext(Task.WhenAny(task, Task.Delay(milliseconds))) != task)
        {
            throw new TException();
        }
        await WithoutContext(task);
    }

    public static async Task<T> WithTimeout<T, TException>(Task<T> task, int milliseconds) where TException : Exception, new()
    {
        await WithoutContext(WithTimeout<TException>(task, milliseconds));
        return task.Result;
    }
}
