using System.Runtime.InteropServices;

namespace MarkdownReader;

/// <summary>
/// A short, self-stopping timer. A new run finishes the previous one first
/// instead of stacking, and a zero-change run applies its value with no
/// animation at all.
/// </summary>
internal sealed class Animation : IDisposable
{
    /// <summary>
    /// The setting is queried on every Run, so a change in Settings takes effect on the next
    /// animation.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, out bool pvParam, uint fWinIni);

    private const uint SpiGetClientAreaAnimation = 0x1042;

    /// <summary>
    /// False when the user has turned animations off (Settings → Accessibility).
    /// If the query fails, animation stays on.
    /// </summary>
    public static bool Enabled =>
        !SystemParametersInfo(SpiGetClientAreaAnimation, 0, out bool enabled, 0) || enabled;

    /// <summary>
    /// A WinForms timer ticks on the UI thread, so apply can touch controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = AnimationMath.FrameMs };
    private int[] _frames = [];
    private int _next;
    private Action<int>? _apply;
    private Action? _done;

    public Animation() => _timer.Tick += (_, _) => Step();

    public void Run(int from, int to, Action<int> apply, Action? done = null)
    {
        // The previous run lands on its end value and fires its done callback before this run
        // starts.
        Finish();
        if (!Enabled || from == to)
        {
            apply(to);
            done?.Invoke();
            return;
        }
        // Frames always holds at least one value, so _frames[^1] in Finish is valid whenever the
        // timer is running.
        _frames = AnimationMath.Frames(from, to);
        _next = 0;
        _apply = apply;
        _done = done;
        _timer.Start();
    }

    private void Step()
    {
        // The index advances after the read. With 12 frames, the 12th tick applies exactly `to`
        // and completes.
        _apply?.Invoke(_frames[_next++]);
        if (_next >= _frames.Length) Complete();
    }

    /// <summary>
    /// Run out now and land on the last value.
    /// </summary>
    public void Finish()
    {
        if (!_timer.Enabled) return;
        _apply?.Invoke(_frames[^1]);
        Complete();
    }

    private void Complete()
    {
        _timer.Stop();
        // _done is copied before the fields are cleared, so a done callback can start a new Run
        // without its own callback being wiped.
        var done = _done;
        _apply = null;
        _done = null;
        done?.Invoke();
    }

    /// <summary>
    /// Disposing stops the timer without applying the end value or calling done.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}
