namespace MarkdownReader.Tests;

/// <summary>
/// One GTK thread for the whole test run: GTK, libadwaita, GtkSourceView and WebKit are set up on
/// it once, and tests run their GTK work there, under GLib's main loop, through <see cref="Run"/>.
/// </summary>
internal static class Gui
{
    private static readonly SynchronizationContext Context = Start();

    private static SynchronizationContext Start()
    {
        SynchronizationContext? context = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Adw.Module.Initialize();
            GtkSource.Module.Initialize();
            WebKit.Module.Initialize();
            Adw.Functions.Init();
            GtkSource.Functions.Init();
            context = new GLib.Internal.MainLoopSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            GLib.MainLoop.New(null, false).Run();
        }) { IsBackground = true, Name = "gtk" };
        thread.Start();
        ready.Wait();
        return context!;
    }

    /// <summary>Runs <paramref name="work"/> on the GTK thread and waits for its result.</summary>
    public static T Run<T>(Func<Task<T>> work, int seconds = 60)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Context.Post(async _ =>
        {
            try { done.SetResult(await work()); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        if (!done.Task.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("The GTK work did not finish in time.");
        return done.Task.GetAwaiter().GetResult();
    }

    public static void Run(Func<Task> work, int seconds = 60) => Run(async () => { await work(); return true; }, seconds);

    /// <summary>Lets the main loop run for a while (awaited on the GTK thread).</summary>
    public static Task Wait(int ms) => Task.Delay(ms);

    /// <summary>Waits on the GTK thread until <paramref name="condition"/> holds.</summary>
    public static Task Until(Func<bool> condition, int seconds = 20) => Until(() => Task.FromResult(condition()), seconds);

    /// <summary>Waits on the GTK thread until the awaited <paramref name="condition"/> holds.</summary>
    public static async Task Until(Func<Task<bool>> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The condition did not come true in time.");
            await Task.Delay(20);
        }
    }
}
