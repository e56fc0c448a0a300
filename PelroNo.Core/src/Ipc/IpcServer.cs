using System.Threading.Channels;
using PelroNo.Core.Logs;
using PelroNo.Core.Status;

namespace PelroNo.Core.Ipc;

/// <summary>
/// The service's end of the tray-service pipe: serves every client the listener accepts, at the
/// same time, from one <see cref="IAgentControl"/>.
/// </summary>
public sealed class IpcServer
{
    private readonly IIpcListener _listener;
    private readonly IAgentControl _control;

    public IpcServer(IIpcListener listener, IAgentControl control)
    {
        _listener = listener ?? throw new ArgumentNullException(nameof(listener));
        _control = control ?? throw new ArgumentNullException(nameof(control));
    }

    /// <summary>Accepts and serves clients until <paramref name="cancellationToken"/> fires.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var clients = new List<Task>();
        while (await _listener.AcceptAsync(cancellationToken).ConfigureAwait(false) is { } connection)
        {
            clients.RemoveAll(client => client.IsCompleted);
            clients.Add(ServeAsync(connection, cancellationToken));
        }
        await Task.WhenAll(clients).ConfigureAwait(false);
    }

    /// <summary>
    /// One client: hello and the status, the pushes, and a reply per command. Frames go out through
    /// one queue, so a push raised on another thread never interleaves with a reply.
    /// </summary>
    private async Task ServeAsync(IIpcConnection connection, CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var outbox = Channel.CreateUnbounded<IpcFrame>(new UnboundedChannelOptions { SingleReader = true });

        EventHandler onStatus = (_, _) => outbox.Writer.TryWrite(StatusFrame());
        EventHandler<AgentLogEvent> onLog = (_, e) => outbox.Writer.TryWrite(new IpcFrame { Type = IpcFrameTypes.Log, Log = e });
        EventHandler<JobView> onJob = (_, j) => outbox.Writer.TryWrite(new IpcFrame { Type = IpcFrameTypes.Job, Job = j });

        outbox.Writer.TryWrite(new IpcFrame { Type = IpcFrameTypes.Hello });
        _control.StatusChanged += onStatus;
        _control.LogWritten += onLog;
        _control.JobFinished += onJob;
        // Read after subscribing, so no change between the two is lost.
        outbox.Writer.TryWrite(StatusFrame());
        Task writing = WriteAllAsync(connection.Stream, outbox.Reader, stop);
        try
        {
            using var reader = new StreamReader(connection.Stream, leaveOpen: true);
            while (await IpcWire.ReadAsync(reader, stop.Token).ConfigureAwait(false) is { } frame)
            {
                outbox.Writer.TryWrite(await AnswerAsync(frame, connection, stop.Token).ConfigureAwait(false));
            }
        }
        catch (Exception)
        {
            // A client that left or sent garbage ends only its own session.
        }
        finally
        {
            _control.StatusChanged -= onStatus;
            _control.LogWritten -= onLog;
            _control.JobFinished -= onJob;
            // The replies already queued still go out before the connection closes.
            outbox.Writer.TryComplete();
            await writing.ConfigureAwait(false);
            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    private IpcFrame StatusFrame() => new() { Type = IpcFrameTypes.Status, Status = _control.GetStatus() };

    /// <summary>Writes queued frames until the queue ends; a failed write ends the session.</summary>
    private static async Task WriteAllAsync(Stream stream, ChannelReader<IpcFrame> frames, CancellationTokenSource stop)
    {
        try
        {
            await foreach (IpcFrame frame in frames.ReadAllAsync(stop.Token).ConfigureAwait(false))
            {
                await IpcWire.WriteAsync(stream, frame, stop.Token).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            await stop.CancelAsync().ConfigureAwait(false);
        }
    }

    /// <summary>The reply to one frame; errors are <see cref="IpcErrors"/> codes, never exception text.</summary>
    private async Task<IpcFrame> AnswerAsync(IpcFrame frame, IIpcConnection connection, CancellationToken cancellationToken)
    {
        var reply = new IpcFrame { Type = IpcFrameTypes.Reply, RequestId = frame.RequestId, Command = frame.Command };
        try
        {
            if (frame.Type != IpcFrameTypes.Command || string.IsNullOrEmpty(frame.Command))
            {
                return reply with { Ok = false, Error = IpcErrors.UnknownCommand };
            }
            switch (frame.Command)
            {
                case IpcCommands.GetLogs:
                    return reply with { Ok = true, Logs = _control.GetLogs() };
                case IpcCommands.GetJobs:
                    return reply with { Ok = true, Jobs = _control.GetJobs() };
            }
            IpcCommandResult result = await _control
                .ExecuteAsync(frame, new IpcCaller(connection.IsCallerAdministrator()), cancellationToken)
                .ConfigureAwait(false);
            return reply with { Ok = result.Ok, Error = result.Ok ? null : result.Error ?? IpcErrors.Failed };
        }
        catch (Exception)
        {
            return reply with { Ok = false, Error = IpcErrors.Failed };
        }
    }
}
