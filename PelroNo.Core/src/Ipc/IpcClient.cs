using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Security.Principal;
using PelroNo.Core.Logs;
using PelroNo.Core.Status;

namespace PelroNo.Core.Ipc;

/// <summary>
/// A UI's end of the tray-service pipe: keeps a connection up, raises the service's pushes as
/// events and pairs each command with its reply.
/// </summary>
public sealed class IpcClient
{
    /// <summary>How long one connect attempt waits for the service's pipe.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);

    private readonly Func<CancellationToken, Task<Stream>> _connect;
    private readonly IpcClientOptions _options;
    private Session? _session;
    private long _lastRequestId;

    /// <param name="connect">Opens a fresh stream to the service (see <see cref="NamedPipe"/>).</param>
    public IpcClient(Func<CancellationToken, Task<Stream>> connect, IpcClientOptions? options = null)
    {
        _connect = connect ?? throw new ArgumentNullException(nameof(connect));
        _options = options ?? new IpcClientOptions();
    }

    /// <summary>Each status the service pushes, the first one right after connecting.</summary>
    public event EventHandler<AgentStatus>? StatusReceived;

    /// <summary>True when a connection comes up, false when it goes down.</summary>
    public event EventHandler<bool>? ConnectionChanged;

    public event EventHandler<AgentLogEvent>? LogReceived;

    public event EventHandler<JobView>? JobReceived;

    public bool IsConnected => Volatile.Read(ref _session) is not null;

    /// <summary>The client side of the service's named pipe <paramref name="name"/> on this PC.</summary>
    public static Func<CancellationToken, Task<Stream>> NamedPipe(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        return async cancellationToken =>
        {
            // Identification: the service may read the caller's groups, never act as the caller.
            var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous,
                TokenImpersonationLevel.Identification);
            try
            {
                await pipe.ConnectAsync(ConnectTimeout, cancellationToken).ConfigureAwait(false);
                return pipe;
            }
            catch
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        };
    }

    /// <summary>
    /// Connects, reads until the connection drops, and connects again after
    /// <see cref="IpcClientOptions.ReconnectDelay"/>, until <paramref name="cancellationToken"/> fires.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                Stream stream = await _connect(cancellationToken).ConfigureAwait(false);
                await using (stream.ConfigureAwait(false))
                {
                    await ReadAsync(new Session(stream), cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // No service yet, or the connection broke: try again after the delay (the delay
                // also ends the run once it is cancelled).
            }

            try
            {
                await Task.Delay(_options.ReconnectDelay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Sends <paramref name="command"/> and waits for its reply. Without a connection, or when the
    /// connection drops first, the reply is <c>Ok</c> false with <see cref="IpcErrors.ServiceUnavailable"/>.
    /// </summary>
    public async Task<IpcFrame> SendAsync(string command, string? printerId = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(command);
        var frame = new IpcFrame
        {
            RequestId = Interlocked.Increment(ref _lastRequestId),
            Command = command,
            PrinterId = printerId,
        };
        Session? session = Volatile.Read(ref _session);
        if (session is null || !session.TryAdd(frame.RequestId.Value, out Task<IpcFrame?>? reply))
        {
            return Unavailable(frame);
        }

        try
        {
            await session.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return Unavailable(frame);
        }
        IpcFrame? answer = await reply.WaitAsync(cancellationToken).ConfigureAwait(false);
        return answer ?? Unavailable(frame);
    }

    private static IpcFrame Unavailable(IpcFrame command) => new()
    {
        Type = IpcFrameTypes.Reply,
        RequestId = command.RequestId,
        Command = command.Command,
        Ok = false,
        Error = IpcErrors.ServiceUnavailable,
    };

    /// <summary>One connection's life: up, every frame read, down.</summary>
    private async Task ReadAsync(Session session, CancellationToken cancellationToken)
    {
        Volatile.Write(ref _session, session);
        ConnectionChanged?.Invoke(this, true);
        try
        {
            using var reader = new StreamReader(session.Stream, leaveOpen: true);
            while (await IpcWire.ReadAsync(reader, cancellationToken).ConfigureAwait(false) is { } frame)
            {
                switch (frame.Type)
                {
                    case IpcFrameTypes.Status when frame.Status is not null:
                        StatusReceived?.Invoke(this, frame.Status);
                        break;
                    case IpcFrameTypes.Log when frame.Log is not null:
                        LogReceived?.Invoke(this, frame.Log);
                        break;
                    case IpcFrameTypes.Job when frame.Job is not null:
                        JobReceived?.Invoke(this, frame.Job);
                        break;
                    case IpcFrameTypes.Reply when frame.RequestId is { } id:
                        session.Complete(id, frame);
                        break;
                }
            }
        }
        finally
        {
            Volatile.Write(ref _session, null);
            session.Close();
            ConnectionChanged?.Invoke(this, false);
        }
    }

    /// <summary>One connection: its stream, a write lock and the commands awaiting replies.</summary>
    private sealed class Session(Stream stream)
    {
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly Dictionary<long, TaskCompletionSource<IpcFrame?>> _pending = [];
        private bool _closed;

        public Stream Stream { get; } = stream;

        /// <summary>Registers a command; false once the connection is closed.</summary>
        public bool TryAdd(long id, [NotNullWhen(true)] out Task<IpcFrame?>? reply)
        {
            var completion = new TaskCompletionSource<IpcFrame?>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_pending)
            {
                reply = _closed ? null : completion.Task;
                return !_closed && _pending.TryAdd(id, completion);
            }
        }

        public void Complete(long id, IpcFrame reply)
        {
            lock (_pending)
            {
                if (_pending.Remove(id, out var completion))
                {
                    completion.TrySetResult(reply);
                }
            }
        }

        /// <summary>Ends every waiting command with no reply.</summary>
        public void Close()
        {
            lock (_pending)
            {
                _closed = true;
                foreach (var completion in _pending.Values)
                {
                    completion.TrySetResult(null);
                }
                _pending.Clear();
            }
        }

        public async Task WriteAsync(IpcFrame frame, CancellationToken cancellationToken)
        {
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await IpcWire.WriteAsync(Stream, frame, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }
    }
}
