using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using PelroNo.Core.Ipc;

namespace PelroNo.Windows;

/// <summary>The service's end of the tray-service pipe, over <see cref="NamedPipeServerStream"/>.</summary>
public static class WindowsPipe
{
    /// <summary>
    /// A listener on the pipe <paramref name="name"/>. On Windows the pipe lets every signed-in
    /// user read and write, and only the service's own account create instances of it.
    /// </summary>
    public static IIpcListener CreateListener(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        return new Listener(name);
    }

    private sealed class Listener(string name) : IIpcListener
    {
        public async Task<IIpcConnection?> AcceptAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                NamedPipeServerStream pipe = OperatingSystem.IsWindows()
                    ? CreateSecured(name)
                    : new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                    return new Connection(pipe);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    return null;
                }
                catch (IOException)
                {
                    // The client left before it was accepted: wait for the next one.
                    await pipe.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static NamedPipeServerStream CreateSecured(string name)
    {
        using WindowsIdentity service = WindowsIdentity.GetCurrent();
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(service.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private sealed class Connection(NamedPipeServerStream pipe) : IIpcConnection
    {
        public Stream Stream => pipe;

        /// <summary>
        /// Windows: the client's token holds the Administrators group (an elevated process).
        /// Elsewhere there are no Windows tokens: the client is an administrator when it runs as root.
        /// </summary>
        public bool IsCallerAdministrator() => OperatingSystem.IsWindows()
            ? HasAdministratorToken()
            : pipe.GetImpersonationUserName() == "root";

        /// <summary>The token is read while impersonating the client, so it is the client's.</summary>
        [SupportedOSPlatform("windows")]
        private bool HasAdministratorToken()
        {
            bool administrator = false;
            pipe.RunAsClient(() =>
            {
                using WindowsIdentity client = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                administrator = new WindowsPrincipal(client).IsInRole(WindowsBuiltInRole.Administrator);
            });
            return administrator;
        }

        public ValueTask DisposeAsync() => pipe.DisposeAsync();
    }
}
