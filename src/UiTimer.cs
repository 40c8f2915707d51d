namespace MarkdownReader;

/// <summary>One re-armable <c>GLib.TimeoutAdd</c> — the init-a-field / schedule-a-tick / cancel-on-close pattern that's otherwise repeated for every timer this app runs.</summary>
internal sealed class UiTimer(TimeSpan interval, Action tick, bool repeat = false)
{
    /// <summary>
    /// Zero, negative or sub-millisecond intervals become 1 ms, and fractions are truncated: 1.5 ms
    /// becomes 1.
    /// </summary>
    private readonly uint _interval = (uint)Math.Max(1, interval.TotalMilliseconds);
    private uint _source;

    /// <summary>Schedules the first tick, removing any pending one first, so calling this again is just a re-arm (the "settle me again" timers call it on every change).</summary>
    public void Start()
    {
        Stop();
        _source = GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, _interval, () =>
        {
            // Cleared before tick runs, so the tick can re-arm with Start and a later Stop does
            // not remove a source that has already fired.
            if (!repeat) _source = 0;
            tick();
            return repeat && _source != 0;
        });
    }

    /// <summary>Cancels the pending tick, if any. A no-op once a one-shot timer has fired; called from a repeating timer's own tick, it ends that timer as well.</summary>
    public void Stop()
    {
        if (_source == 0) return;
        GLib.Functions.SourceRemove(_source);
        _source = 0;
    }
}
