namespace MarkdownReader;

/// <summary>
/// Output from the shell, held bounded for the writer that feeds the view.
/// </summary>
/// <remarks>
/// <para>
/// <c>Append</c> can wait for room rather than discarding, which gives the read thread
/// backpressure. <c>Close</c> wakes any waiter, so shutdown never hangs.
/// </para>
/// <para>
/// Append returns false once the buffer is closed, so the read thread can stop.
/// </para>
/// <para>
/// <c>Take</c> hands back owned bytes, copied out of the buffer.
/// </para>
/// </remarks>
internal sealed class TerminalOutput
{
    readonly object _lock = new();
    readonly int _limit;
    // MemoryStream exposes its buffer, so the remainder can be moved in place.
    readonly MemoryStream _pending = new();
    bool _closed;

    /// <summary>
    /// The default limit is 1,048,576 bytes. It is a threshold, not a cap: an Append that starts
    /// below it writes all its data.
    /// </summary>
    public TerminalOutput(int limit = 1024 * 1024) { _limit = limit; }

    /// <summary>Adds data, waiting for room when <paramref name="wait"/> is set.</summary>
    /// <remarks>
    /// Returns false once the buffer has been closed. Close sets a flag and pulses, so a
    /// waiting writer is always woken.
    /// </remarks>
    public bool Append(ReadOnlySpan<byte> data, bool wait = true)
    {
        lock (_lock)
        {
            while (wait && !_closed && _pending.Length >= _limit) Monitor.Wait(_lock);
            // Checked after the wait, so a writer woken by Close writes nothing.
            if (_closed) return false;
            _pending.Write(data);
            return true;
        }
    }

    /// <summary>
    /// Pending bytes, up to <paramref name="max"/>, or <c>null</c> if there are none.
    /// </summary>
    public byte[]? Take(int max)
    {
        lock (_lock)
        {
            if (_pending.Length == 0) return null;

            // This array can be longer than Length; only the first n bytes hold data.
            var buf = _pending.GetBuffer();
            var n = (int)_pending.Length;
            var take = Math.Min(max, n);
            var chunk = ((ReadOnlySpan<byte>)buf).Slice(0, take).ToArray();

            // Keep the remainder at the front, in order, by moving it in place.
            ((ReadOnlySpan<byte>)buf).Slice(take, n - take).CopyTo(buf);
            // SetLength also pulls Position back to the new end, so the next Write appends after
            // the remainder.
            _pending.SetLength(n - take);
            Monitor.PulseAll(_lock); // room — wake a writer waiting to append
            return chunk;
        }
    }

    /// <summary>
    /// Unread bytes are discarded; afterwards Take returns null.
    /// </summary>
    public void Close() { lock (_lock) { _closed = true; _pending.SetLength(0); Monitor.PulseAll(_lock); } }
}
