using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// One running Keen. A second launch hands its files to the first and leaves instead of opening
/// a window of its own.
///
/// The lock file is the authority: whoever holds its exclusive lock is the one running. That one
/// listens for later launches — named pipe on Windows, unix-domain socket elsewhere.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    public const string LockFileName = "Keen.lock";
    public const string SocketFileName = "Keen.sock";

    /// <summary>The one answer a later launch reads, and how it knows its file was taken.</summary>
    private const string Reply = "ok\n";

    /// <summary>The largest request the listener reads; a frame that claims more is nobody of ours.</summary>
    private const int MaxRequest = 1048576;

    private readonly FileStream _lock;
    private readonly string _socketPath;
    private readonly string _pipeName;
    private Socket? _listener;      // Unix only
    private NamedPipeServerStream? _waiting; // Windows only: the instance listening right now
    private CancellationTokenSource? _stop;

    private SingleInstance(FileStream lockStream, string socketPath)
    {
        _lock = lockStream;
        _socketPath = socketPath;
        _pipeName = PipeName(Path.GetDirectoryName(socketPath)!);
    }

    /// <summary>The pipe's name in Windows's one namespace. Per data folder, so two folders
    /// never share one.</summary>
    internal static string PipeName(string folder)
    {
        // Full path, trailing separator dropped and upper-cased, so "C:\Data\" and "c:\data" hash
        // to the same pipe name.
        var trimmed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)).ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(trimmed));
        // Only the first 12 bytes of the hash are kept, giving "Keen-" plus 24 hex characters.
        return "Keen-" + Convert.ToHexString(hash, 0, 12);
    }

    /// <summary>
    /// The folder the lock and the socket belong in: this machine's, and one the user owns.
    /// A shared folder like /tmp would hand its name to someone else.
    /// </summary>
    public static string? DefaultFolder()
    {
        // Only a fully qualified runtime folder that exists is used; anything else falls back to
        // local application data.
        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (!OperatingSystem.IsWindows()
            && !string.IsNullOrEmpty(runtime) && Path.IsPathFullyQualified(runtime)
            && Directory.Exists(runtime))
        {
            return runtime;
        }

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.IsPathFullyQualified(local) ? Path.Combine(local, "Keen") : null;
    }

    /// <summary>Takes the instance of this folder, or reports who already holds it.</summary>
    public static Outcome TryAcquire(string folder, out SingleInstance? instance)
    {
        instance = null;
        try
        {
            Directory.CreateDirectory(folder);
            // FileShare.None makes the open itself the lock: a second process fails with
            // IOException, which is reported as Running.
            var lockStream = new FileStream(Path.Combine(folder, LockFileName), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            instance = new SingleInstance(lockStream, Path.Combine(folder, SocketFileName));
            return Outcome.First;
        }
        catch (IOException)
        {
            // the lock is held by the running instance
            return Outcome.Running;
        }
        catch (Exception)
        {
            // no writable folder, or a filesystem that keeps no locks
            return Outcome.Unavailable;
        }
    }

    /// <summary>
    /// Takes the files later launches hand over; the callback says whether they were taken, and
    /// only then is the launch answered.
    /// </summary>
    public void StartListening(Func<IReadOnlyList<string>, bool> take)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // the wait keeps a pipe of its own, so a launch handing over files is answered
                // while one is in flight instead of being refused for want of a free pipe
                _stop = new CancellationTokenSource();
                // FirstPipeInstance makes creation fail if the name is already served, which ends
                // up logged as a failure to listen.
                _waiting = NewPipe(first: true);
                _ = PipeLoopAsync(_waiting, take, _stop.Token);
                return;
            }

            // a socket file left by a crash keeps its name but stops answering
            File.Delete(_socketPath);
            Socket listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(_socketPath));
            // Only the owner may read or write the socket, so other users cannot hand files in.
            File.SetUnixFileMode(_socketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            listener.Listen(8);

            _listener = listener;
            _stop = new CancellationTokenSource();
            _ = AcceptLoopAsync(listener, take, _stop.Token);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Keen: cannot listen for later launches: " + error.Message);
            Serilog.Log.Warning(error, "Single instance: cannot listen for later launches");
        }
    }

    /// <summary>
    /// Hands the paths to the running instance and waits for it to take them. An instance still
    /// starting is waited for until the timeout.
    /// </summary>
    public static async Task<bool> TrySendAsync(string folder, IReadOnlyList<string> paths, TimeSpan timeout)
    {
        if (OperatingSystem.IsWindows()) return await TrySendOverPipeAsync(folder, paths, timeout).ConfigureAwait(false);

        UnixDomainSocketEndPoint endpoint;
        try { endpoint = new UnixDomainSocketEndPoint(Path.Combine(folder, SocketFileName)); }
        catch (ArgumentException) { return false; }

        // One deadline covers every retry, the connect, the send and the wait for the reply.
        using var cts = new CancellationTokenSource(timeout);
        var request = Encode(paths);
        while (true)
        {
            try
            {
                using Socket socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                await socket.ConnectAsync(endpoint, cts.Token).ConfigureAwait(false);
                await socket.SendAsync(request, SocketFlags.None, cts.Token).ConfigureAwait(false);
                // Sixteen bytes is more than the three of the reply; a read that comes back short
                // or different counts as not taken.
                var reply = new byte[16];
                var read = await socket.ReceiveAsync(reply, SocketFlags.None, cts.Token).ConfigureAwait(false);
                return Encoding.ASCII.GetString(reply, 0, read) == Reply;
            }
            // refused while the running instance is still starting; any other failure is final
            catch (SocketException) when (!cts.IsCancellationRequested)
            {
                try { await Task.Delay(100, cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return false; }
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>The paths as JSON behind a little-endian length.</summary>
    internal static byte[] Encode(IReadOnlyList<string> paths)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(paths);
        var frame = new byte[4 + json.Length];
        // The length prefix is little-endian on every platform, matching what AnswerAsync reads.
        BinaryPrimitives.WriteInt32LittleEndian(frame, json.Length);
        json.CopyTo(frame, 4);
        return frame;
    }

    internal static IReadOnlyList<string>? Decode(ReadOnlySpan<byte> payload)
    {
        // An array holding a null, or JSON that is not an array of strings, is refused as a whole.
        try { return JsonSerializer.Deserialize<string[]>(payload) is { } paths && paths.All(p => p is not null) ? paths : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>One pipe at a time: the name stays until the last one is handed away, so a launch
    /// in the gap is made to wait and connects to the next instead of failing.</summary>
    private NamedPipeServerStream NewPipe(bool first) => new(
        _pipeName, PipeDirection.InOut, -1,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly
            | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None));

    private async Task PipeLoopAsync(NamedPipeServerStream pipe,
        Func<IReadOnlyList<string>, bool> take, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try { await pipe.WaitForConnectionAsync(stop).ConfigureAwait(false); }
            catch (Exception wait) when (wait is OperationCanceledException or ObjectDisposedException)
            {
                pipe.Dispose();
                return;
            }
            catch (Exception error)
            {
                // the wait failed, so no later launch can hand files over anymore
                pipe.Dispose();
                Console.Error.WriteLine("Keen: stopped listening for later launches: " + error.Message);
                Serilog.Log.Warning(error, "Single instance: stopped listening for later launches");
                return;
            }

            // The next pipe is created before this connection is answered, so the name is served
            // at every moment.
            var connected = pipe;
            try
            {
                pipe = NewPipe(first: false);
                _waiting = pipe;
            }
            catch (Exception error)
            {
                // the launch already connected is still answered
                Console.Error.WriteLine("Keen: stopped listening for later launches: " + error.Message);
                Serilog.Log.Warning(error, "Single instance: stopped listening for later launches");
                // If no next pipe can be made, the launch already connected is still answered
                // before the loop ends.
                _ = AnswerAsync(connected, take);
                return;
            }
            _ = AnswerAsync(connected, take);
        }
        pipe.Dispose();
    }

    private static async Task<bool> TrySendOverPipeAsync(string folder, IReadOnlyList<string> paths, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            using NamedPipeClientStream pipe = new(".", PipeName(folder), PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(cts.Token).ConfigureAwait(false);
            var request = Encode(paths);
            await pipe.WriteAsync(request, cts.Token).ConfigureAwait(false);
            await pipe.FlushAsync(cts.Token).ConfigureAwait(false);
            var reply = new byte[16];
            var read = await pipe.ReadAsync(reply, cts.Token).ConfigureAwait(false);
            return Encoding.ASCII.GetString(reply, 0, read) == Reply;
        }
        catch (Exception) { return false; }
    }

    private static async Task AcceptLoopAsync(Socket listener, Func<IReadOnlyList<string>, bool> take,
        CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            Socket client;
            try { client = await listener.AcceptAsync(stop).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception error)
            {
                // without this loop no later launch can hand files over anymore; say so once
                Console.Error.WriteLine("Keen: stopped listening for later launches: " + error.Message);
                Serilog.Log.Warning(error, "Single instance: stopped listening for later launches");
                break;
            }
            // The stream owns the socket, so disposing the connection in AnswerAsync closes it
            // too.
            _ = AnswerAsync(new NetworkStream(client, ownsSocket: true), take);
        }
    }

    private static async Task AnswerAsync(Stream client, Func<IReadOnlyList<string>, bool> take)
    {
        using var connection = client;
        // Five seconds bounds the whole exchange, so a client that stalls cannot hold a connection
        // open.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            var head = new byte[4];
            if (!await ReadExactlyAsync(connection, head, deadline.Token).ConfigureAwait(false)) return;
            var length = BinaryPrimitives.ReadInt32LittleEndian(head);
            // A negative or oversized length ends the exchange before any buffer is allocated.
            if (length < 0 || length > MaxRequest) return;

            var payload = new byte[length];
            if (!await ReadExactlyAsync(connection, payload, deadline.Token).ConfigureAwait(false)) return;
            if (Decode(payload) is not { } paths) return;

            // No reply is sent when the files are not taken, so the sender's read sees something
            // other than "ok\n" and reports failure.
            if (!take(paths)) return;

            await connection.WriteAsync(Encoding.ASCII.GetBytes(Reply), deadline.Token).ConfigureAwait(false);
            await connection.FlushAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // the launch that connected is left waiting for an answer that will never come
            Console.Error.WriteLine("Keen: cannot answer a later launch: " + error.Message);
            Serilog.Log.Warning(error, "Single instance: cannot answer a later launch");
        }
    }

    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken token)
    {
        var done = 0;
        while (done < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(done), token).ConfigureAwait(false);
            // Zero bytes means the peer closed before the frame was complete.
            if (read == 0) return false;
            done += read;
        }
        return true;
    }

    public void Dispose()
    {
        // Cancel first, so the loops see the stop when the wait or accept wakes with an error.
        _stop?.Cancel();
        _waiting?.Dispose(); // wakes the wait, so the pipe is released before the files go
        if (_listener is not null)
        {
            _listener.Dispose(); // wakes the blocked accept
            try { File.Delete(_socketPath); } catch { }
        }
        _stop?.Dispose();
        // The lock goes last, so a new instance cannot take it while this one's pipe or socket is
        // still open.
        _lock.Dispose();
    }

    public enum Outcome
    {
        /// <summary>This is the only instance.</summary>
        First,

        /// <summary>Another instance holds the lock.</summary>
        Running,

        /// <summary>No shared folder to coordinate through; start alone.</summary>
        Unavailable
    }
}
