// Stand-in for TallyPrime's XML gateway, for development and tests only. It is not Tally: it
// answers the requests this project sends, from plain TSV files, one folder per open company
// under the data folder (see data/README.md). Every request reads the files again, so editing
// a file is a change made in Tally.
//
//   dotnet run --project stubs/TallyGateway [--urls http://127.0.0.1:9000] [--Data <folder>]
using System.Text;
using TallyGateway;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:9000");
// By default the data folder beside this project (the program runs from its bin/<configuration>/net10.0).
var data = Path.GetFullPath(builder.Configuration["Data"] ?? Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "data"));

var app = builder.Build();
app.Logger.LogInformation("Tally gateway stand-in: companies from {Data}", data);

// What a client's probe reads as "Tally is running".
app.MapGet("/", () => Results.Text("<RESPONSE>Tally gateway stand-in is running</RESPONSE>", "text/xml", Encoding.UTF8));

// One XML request per POST, in the charset its Content-Type names; answered in the same one.
app.MapPost("/", async (HttpRequest request) =>
{
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    var charset = request.GetTypedHeaders().ContentType?.Charset.ToString().Trim('"');
    var encoding = string.IsNullOrEmpty(charset) ? Encoding.UTF8 : Encoding.GetEncoding(charset);
    var reply = Gateway.Answer(encoding.GetString(body.ToArray()), data);
    app.Logger.LogInformation("{Bytes} bytes in, {Reply} characters out", body.Length, reply.Length);
    return Results.Bytes([.. encoding.GetPreamble(), .. encoding.GetBytes(reply)], $"text/xml; charset={encoding.WebName}");
});

app.Run();
