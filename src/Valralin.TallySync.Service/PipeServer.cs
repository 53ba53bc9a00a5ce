/*
 * Serves the tray's named pipe: each connection carries one JSON request line and gets back one
 * JSON response line from CommandHandler. ExecuteAsync creates a fresh pipe instance, waits for a
 * client, hands the connected stream to a background task and loops at once, so several clients
 * can be served together. The background task owns and disposes the stream it receives, and the
 * loop disposes only instances it never handed off. Errors creating or waiting on the pipe are
 * logged and retried after two seconds until the service stops.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Valralin.TallySync.Core.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Valralin.TallySync.Service;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class PipeServer : BackgroundService
{
    private static readonly UTF8Encoding Utf8 = new(false);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

    private readonly CommandHandler _handler;
    private readonly ILogger<PipeServer> _logger;

    public PipeServer(CommandHandler handler, ILogger<PipeServer> logger)
    {
        _handler = handler;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            // Set once the stream belongs to HandleClientAsync; from then on the finally block
            // must leave it alone.
            var handedOff = false;
            try
            {
                server = NamedPipeServerStreamAcl.Create(
                    PipeAddress.Name,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    PipeProtocol.MaxRequestBytes,
                    PipeProtocol.MaxRequestBytes,
                    CreateSecurity());

                await server.WaitForConnectionAsync(stoppingToken);
                handedOff = true;
                var client = server;
                // Not awaited, so the next instance is created while this client is served;
                // CancellationToken.None lets the task start even during shutdown, so it still
                // disposes its stream.
                _ = Task.Run(() => HandleClientAsync(client, stoppingToken), CancellationToken.None);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "The tray request channel failed; retrying.");
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
            finally
            {
                if (!handedOff && server != null)
                {
                    await server.DisposeAsync();
                }
            }
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken stoppingToken)
    {
        // Declared first so it is disposed last, after the reader and writer, which leave the
        // stream open.
        await using var _ = server;

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // One 60 second budget covers reading, handling and replying.
            timeout.CancelAfter(RequestTimeout);

            using var reader = new StreamReader(server, Utf8, false, leaveOpen: true);
            await using var writer = new StreamWriter(server, Utf8, leaveOpen: true) { AutoFlush = true };

            var line = await reader.ReadLineAsync(timeout.Token);
            if (string.IsNullOrWhiteSpace(line))
            {
                // An empty line, or a client that closes before sending, gets no reply.
                return;
            }

            PipeRequest? request = null;
            try
            {
                // Malformed JSON, or the literal null, leaves request null and yields a failure
                // reply.
                request = JsonSerializer.Deserialize<PipeRequest>(line, PipeProtocol.Json);
            }
            catch (JsonException)
            {
            }

            PipeResponse response = request is null
                ? PipeResponse.Fail("Request not understood.")
                : await _handler.HandleAsync(request, CallerName(server), timeout.Token);

            await writer.WriteLineAsync(JsonSerializer.Serialize(response, PipeProtocol.Json).AsMemory(), timeout.Token);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            // Disconnects, timeouts and shutdown are dropped silently by the filter above; only
            // other errors reach this log.
            _logger.LogError(ex, "Tray request failed.");
        }
    }

    private static string CallerName(NamedPipeServerStream server)
    {
        try
        {
            return server.GetImpersonationUserName();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Falls back to a generic name when the caller's identity cannot be read.
            return "a user";
        }
    }

    private static PipeSecurity CreateSecurity()
    {
        var security = new PipeSecurity();

        void Allow(SecurityIdentifier sid, PipeAccessRights rights)
        {
            security.AddAccessRule(new PipeAccessRule(sid, rights, AccessControlType.Allow));
        }

        // LocalSystem, Administrators and the service's own account get full control;
        // interactively logged-on users get read/write, enough to exchange requests.
        Allow(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl);
        Allow(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl);
        Allow(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite);

        var current = WindowsIdentity.GetCurrent().User;
        if (current != null)
        {
            Allow(current, PipeAccessRights.FullControl);
        }

        return security;
    }
}
