/*
 * Round-trips pipe messages through PipeProtocol.Json: a request must serialize to one line and
 * read back with its command, company and minutes intact, and a reply's status comes back using
 * the tray's name for the state.
 */
using System.Text.Json;
using Valralin.TallySync.Core;
using Valralin.TallySync.Core.Ipc;

namespace Valralin.TallySync.Tests;

public class PipeProtocolTests
{
    [Fact]
    public void A_request_and_its_reply_cross_the_pipe_as_one_json_line_each()
    {
        var request = new PipeRequest { Command = PipeCommands.Pause, Company = "Acme", PauseMinutes = 30 };
        var line = JsonSerializer.Serialize(request, PipeProtocol.Json);
        // A newline inside the JSON would split one message in two for a reader that reads line by
        // line.
        Assert.DoesNotContain('\n', line);
        var read = JsonSerializer.Deserialize<PipeRequest>(line, PipeProtocol.Json)!;
        Assert.Equal(("pause", "Acme", 30), (read.Command, read.Company, read.PauseMinutes));

        var reply = JsonSerializer.Deserialize<PipeResponse>(
            JsonSerializer.Serialize(new PipeResponse { Ok = true, Status = new StatusDto { State = SyncState.Running } }, PipeProtocol.Json),
            PipeProtocol.Json)!;
        // The service's Running is the tray's Syncing.
        Assert.Equal(SyncState.Syncing, reply.Status!.State);
    }
}
