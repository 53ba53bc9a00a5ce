using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Valralin.TallySync.Core.Ipc;

/// <summary>The tray's side of the pipe: sends one request line and reads one answer line.</summary>
public static class PipeClient
{
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>Throws <see cref="ServiceUnavailableException"/> for every failure: no pipe, no answer in time, a broken answer.</summary>
    public static async Task<PipeResponse> SendAsync(PipeRequest request, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        await using var pipe = new NamedPipeClientStream(".", PipeAddress.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // The pipe is there at once when the service runs; a short wait covers a busy listener.
            await pipe.ConnectAsync(TimeSpan.FromSeconds(2), cts.Token);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException)
        {
            throw new ServiceUnavailableException("The TallySync service is not running.", notRunning: true);
        }

        try
        {
            using var reader = new StreamReader(pipe, Utf8, false, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, Utf8, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(request, PipeProtocol.Json).AsMemory(), cts.Token);
            var line = await reader.ReadLineAsync(cts.Token);
            return (line is null ? null : JsonSerializer.Deserialize<PipeResponse>(line, PipeProtocol.Json))
                ?? throw new ServiceUnavailableException("The TallySync service closed the connection without an answer.");
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException)
        {
            throw new ServiceUnavailableException("The TallySync service is not answering.");
        }
    }
}

/// <summary>The service could not be asked: not running (no pipe), or not answering.</summary>
public sealed class ServiceUnavailableException(string message, bool notRunning = false) : Exception(message)
{
    public bool NotRunning { get; } = notRunning;
}
