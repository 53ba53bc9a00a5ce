/*
 * Holds the constants both ends share: the pipe name PipeClient connects to on the local machine,
 * the serializer options used for every request and response line, and the command strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valralin.TallySync.Core.Ipc;

/// <summary>The pipe between the tray and the service: one JSON line each way.</summary>
public static class PipeAddress
{
    public const string Name = "ValralinTallySync";
}

public static class PipeProtocol
{
    /// <summary>
    /// 64 × 1024, that is 65,536 bytes.
    /// </summary>
    public const int MaxRequestBytes = 64 * 1024;

    /// <summary>
    /// Case-insensitive matching lets either side's property casing bind; omitting nulls keeps
    /// unset optional fields off the line.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>The command names both sides send and read.</summary>
public static class PipeCommands
{
    public const string Login = "login";
    public const string ChangePassword = "change-password";
    public const string ForgotPassword = "forgot-password";
    public const string Signup = "signup";
    public const string Logout = "logout";
    public const string Status = "status";
    public const string SyncNow = "sync-now";
    public const string Pause = "pause";
    public const string Resume = "resume";
    public const string GetSettings = "get-settings";
    public const string SaveSettings = "save-settings";
    /// <summary>
    /// The constant's name differs from its value; only the string "save-company" travels over the
    /// pipe.
    /// </summary>
    public const string AddCompany = "save-company";
    public const string RemoveCompany = "remove-company";
    public const string StartSync = "start-sync";
    public const string Stop = "stop-sync";
    public const string StartSetupDatabase = "setup-database";
}
