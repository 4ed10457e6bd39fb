using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace TortaRio.Tests.Mono;

// Mono's Windows Forms is made for one UI thread: every test that creates a form runs its body here.
internal static class UiThread
{
    private static readonly BlockingCollection<Action> Jobs = Start();

    private static BlockingCollection<Action> Start()
    {
        var jobs = new BlockingCollection<Action>();
        var t = new Thread(() => { foreach (var job in jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return jobs;
    }

    /// <summary>Queues the action without waiting for it.</summary>
    public static void Post(Action action) => Jobs.Add(action);

    /// <summary>Runs the action on the UI thread and rethrows what it throws.</summary>
    public static void Invoke(Action action)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Jobs.Add(() => { try { action(); } catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); } finally { done.Set(); } });
        done.Wait();
        error?.Throw();
    }
}
