using System.Buffers.Binary;
using System.IO.Pipes;

namespace MarkdownReader;

/// <summary>Keeps a second "Open with…" from opening a second WebView2 host over the same user-data folder.</summary>
/// <remarks>A named mutex decides who the first instance is; a named pipe hands each later launch's
/// files to it and then lets that process exit. The pipe carries absolute paths, so it is locked to
/// the current user. The length prefixes are checked before any buffer is sized, so a 4 GiB header cannot
/// allocate 4 GiB.</remarks>
internal sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so each session gets its
    /// own first instance.
    /// </summary>
    private const string MutexName = @"Local\ElvaNor.MarkdownReader.Instance";
    private static readonly TimeSpan ForwardTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Raised with the files forwarded by a later launch.</summary>
    public event Action<IReadOnlyList<string>> Received;

    /// <summary>Per-user and per-session, so two users' instances never serve one pipe.</summary>
    public static string PipeName
    {
        get
        {
            // Process is IDisposable, and only its SessionId is needed here.
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            return $"ElvaNor.MarkdownReader.{process.SessionId}." +
                   $"{Sanitize(Environment.UserDomainName)}.{Sanitize(Environment.UserName)}";
        }
    }

    /// <summary>
    /// Every character other than a letter, digit, '-' or '_' becomes '_', so "CORP.X\ann" gives
    /// "CORP_X_ann".
    /// </summary>
    private static string Sanitize(string s) =>
        new(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstance(Mutex mutex) { _mutex = mutex; }

    /// <returns>Ownership of the single-instance mutex, or null when another instance already runs.</returns>
    public static SingleInstance Claim()
    {
        // With initiallyOwned true, only the creator is granted ownership; a process that merely
        // opened the existing mutex owns nothing and must not release it.
        var mutex = new Mutex(true, MutexName, out var created);
        if (created) return new SingleInstance(mutex);
        mutex.Dispose();
        return null;
    }

    /// One background task accepts forwarded launches for the life of the process, so a second instance
    /// reaches this one instead of opening a second window.
    public void Listen(string pipeName) => ServeAsync(pipeName, _stop.Token);

    private async Task ServeAsync(string pipeName, CancellationToken stop)
    {
        var server = NewServer(pipeName);
        try
        {
            while (true)
            {
                var connection = false;
                // An IOException here leaves this server instance unusable, so it is replaced and
                // the loop keeps listening.
                try { await server.WaitForConnectionAsync(stop); }
                catch (IOException) { connection = true; }
                if (connection)
                {
                    await server.DisposeAsync();
                    server = NewServer(pipeName);
                    continue;
                }
                var client = server;
                // This is why NewServer allows more than one server instance on the same name.
                server = NewServer(pipeName); // the next launch may connect while this one is handled
                // Handled inline, so batches reach Received one at a time, in arrival order.
                await ServeAsync(client, stop);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally { await server.DisposeAsync(); }
    }

    private static NamedPipeServerStream NewServer(string pipeName) => new(
        pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous
    );

    /// Reads a bounded payload; a client that stalls or disconnects mid-write is dropped rather than hanging.
    private async Task ServeAsync(NamedPipeServerStream client, CancellationToken stop)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            timeout.CancelAfter(ForwardTimeout);
            var files = await InstanceMessage.ReadAsync(client, timeout.Token);
            // A malformed message gets no acknowledgement, so the sender's Forward returns false.
            if (files is null) return;
            Received?.Invoke(files);
            // Answer only once Received has handled the batch.
            await client.WriteAsync(new[] { InstanceMessage.Ack }, timeout.Token);
            await client.FlushAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException) { }
        finally { if (client is not null) await client.DisposeAsync(); }
    }

    /// <returns>True if a running instance accepted the handoff and this process should exit.</returns>
    /// <remarks>Waits for the one-byte acknowledgement, so the files have been handled before this returns.</remarks>
    public static bool Forward(string pipeName, IReadOnlyList<string> files)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            // Throws TimeoutException when nothing is listening within 5000 ms.
            client.Connect((int)ForwardTimeout.TotalMilliseconds);
            // One 5-second budget covers both the write and the wait for the acknowledgement.
            using var timeout = new CancellationTokenSource(ForwardTimeout);
            client.WriteAsync(InstanceMessage.Encode(files), timeout.Token).AsTask().GetAwaiter().GetResult();
            client.Flush();
            var ack = new byte[1];
            // A read of 0 bytes means the server closed without acknowledging, which counts as not
            // handled.
            return client.ReadAsync(ack, timeout.Token).AsTask().GetAwaiter().GetResult() == 1
                   && ack[0] == InstanceMessage.Ack;
        }
        catch (Exception ex) when (ex is IOException or System.TimeoutException or UnauthorizedAccessException
                                       or OperationCanceledException) { return false; }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
        // A mutex belongs to the thread that acquired it, so Dispose must run on the thread that
        // called Claim or this throws.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}

/// The forwarding wire protocol: a magic tag, then length-prefixed UTF-8 paths, and in the reverse
/// direction a one-byte acknowledgement. Parsing works on any stream, so the bounds are testable without a pipe.
internal static class InstanceMessage
{
    private static readonly byte[] Magic = "MDR1"u8.ToArray();
    public const byte Ack = 0x06;
    public const int MaxFiles = 1000;
    public const int MaxPathBytes = 32768;

    public static byte[] Encode(IReadOnlyList<string> files)
    {
        using var body = new MemoryStream();
        // BinaryWriter writes Int32 as 4 little-endian bytes, matching ReadInt32LittleEndian on
        // the read side.
        using (var writer = new BinaryWriter(body, System.Text.Encoding.UTF8))
        {
            writer.Write(Magic);
            writer.Write(files.Count);
            foreach (var file in files)
            {
                var path = System.Text.Encoding.UTF8.GetBytes(file);
                writer.Write(path.Length);
                // Raw bytes with no prefix of their own; the length comes from the line above. One
                // path "a.md" encodes as 4 + 4 + 4 + 4 = 16 bytes.
                writer.Write(path);
            }
            writer.Flush();
            return body.ToArray();
        }
    }

    /// <returns>Null for a truncated, oversized, or mistagged message.</returns>
    public static async Task<List<string>> ReadAsync(Stream stream, CancellationToken cancel)
    {
        var header = await ReadExactlyAsync(stream, 8, cancel);
        if (header is null || !header.AsSpan(0, 4).SequenceEqual(Magic)) return null;
        var count = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // Checked before the list capacity is sized from it. The largest accepted message is 8 +
        // 1000 × (4 + 32768) = 32,772,008 bytes.
        if (count is < 0 or > MaxFiles) return null;
        // A count of 0 yields an empty list, which is still raised and acknowledged.
        var files = new List<string>(count);
        for (var i = 0; i < count; i++)
        {
            var length = await ReadExactlyAsync(stream, 4, cancel);
            if (length is null) return null;
            var bytes = BinaryPrimitives.ReadInt32LittleEndian(length);
            if (bytes is < 0 or > MaxPathBytes) return null;
            var path = await ReadExactlyAsync(stream, bytes, cancel);
            if (path is null) return null;
            files.Add(System.Text.Encoding.UTF8.GetString(path));
        }
        return files;
    }

    /// <returns>Null at end of stream.</returns>
    private static async Task<byte[]> ReadExactlyAsync(Stream stream, int count, CancellationToken cancel)
    {
        // A count of 0 returns an empty array without reading, so empty paths are accepted.
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), cancel);
            if (n == 0) return null;
            read += n;
        }
        return buffer;
    }
}
