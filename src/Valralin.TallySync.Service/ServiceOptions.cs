using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Valralin.TallySync.Core;

namespace Valralin.TallySync.Service;

/// <summary>Configuration bound from the Windows service's appsettings.json.</summary>
public sealed class ServiceOptions
{
    public const string Section = "TallySync";

    public TallyConnectionSettings Tally { get; set; } = new();
    public List<CompanyOptions> Companies { get; set; } = new();
    public int SyncIntervalMinutes { get; set; } = 30;

    /// <summary>How long to wait before retrying after Tally was unreachable or had no company open.</summary>
    public int TallyRetrySeconds { get; set; } = 60;

    /// <summary>
    /// The daily time (the server's local clock, "HH:mm") at which full-load sync runs to detect records
    /// deleted in Tally.
    /// </summary>
    public string FullDeleteCheckTime { get; set; } = "02:00";

    public InitialLoadOptions InitialLoad { get; set; } = new();

    /// <summary>Where this copy of the service signs in from, maintained by the setup wizard.</summary>
    public AuthOptions Auth { get; set; } = new();

    /// <summary>The SQL Server to mirror into.</summary>
    public DatabaseOptions Database { get; set; } = new();

    /// <summary>
    /// How long one whole sync cycle may run for, expressed in minutes.
    ///
    /// Declared in <see cref="int"/> rather than <see cref="TimeSpan"/> so the value survives the
    /// round-trip through appsettings.json as a plain number.
    /// </summary>
    public int CycleTimeoutMinutes { get; set; } = 30;

    /// <summary>
    /// How long one company's full (watermark-free) load may run for, expressed in minutes.
    ///
    /// A full load reads the company's entire history from Tally and rewrites its mirror, so it is
    /// bounded on its own clock rather than by <see cref="CycleTimeoutMinutes"/>.
    /// </summary>
    public int FullLoadTimeoutMinutes { get; set; } = 360;

    /// <summary>
    /// Out-of-range values are clamped, not rejected, to 5 minutes through one day: 0 gives 5
    /// minutes and 2000 gives 1440.
    /// </summary>
    public TimeSpan CycleTimeout =>
        TimeSpan.FromMinutes(Math.Clamp(CycleTimeoutMinutes, 5, 1440));

    /// <summary>
    /// Clamped to 30 minutes through seven days: 10 gives 30 minutes and 20000 gives 10080.
    /// </summary>
    public TimeSpan FullLoadTimeout =>
        TimeSpan.FromMinutes(Math.Clamp(FullLoadTimeoutMinutes, 30, 10080));

    // Minimum of 1 minute to avoid a tight loop hammering Tally / the database.
    public TimeSpan Interval => TimeSpan.FromMinutes(Math.Max(1, SyncIntervalMinutes));

    /// <summary>
    /// Clamped to 10 seconds through one hour: 0 gives 10 seconds and 7200 gives 3600.
    /// </summary>
    public TimeSpan TallyRetry => TimeSpan.FromSeconds(Math.Clamp(TallyRetrySeconds, 10, 3600));

    /// <summary>
    /// One entry per company to sync from this site's own Tally, with blank names dropped and duplicate
    /// names (ignoring case) kept once.
    /// </summary>
    /// <remarks>
    /// Names are the verbatim company names shown by Tally. An empty array falls back to the top-level
    /// <see cref="Tally"/>.<see cref="TallyConnectionSettings.CompanyName"/> when one is configured, so a
    /// config file written by an older version — or hand-edited for a single company — keeps working
    /// unchanged.
    /// </remarks>
    public IReadOnlyList<CompanyOptions> EffectiveCompanies()
    {
        // Names are compared trimmed and ignoring case, so "Acme" and " acme " collapse into one
        // entry. The first entry in file order wins, along with its TallyUrl and load range. The
        // kept entry's Name is not trimmed here; TallyFor trims it.
        var effective = Companies
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .GroupBy(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        // Back-compat: a file written before multi-company support — or hand-edited for a single company —
        // carries only the top-level CompanyName.
        if (effective.Count == 0 && !string.IsNullOrWhiteSpace(Tally.CompanyName))
            effective.Add(new CompanyOptions
            {
                Name = Tally.CompanyName.Trim(),
                TallyUrl = Tally.Url,
                LoadFrom = InitialLoad.From,
                LoadTo = InitialLoad.To,
            });

        // This can be empty when no company has a name and no top-level CompanyName is set.
        return effective;
    }

    /// <summary>The Tally connection to use for <paramref name="company"/>: Tally for this site.</summary>
    public TallyConnectionSettings TallyFor(CompanyOptions company) => new()
    {
        Url = string.IsNullOrWhiteSpace(company.TallyUrl) ? Tally.Url : company.TallyUrl.Trim(),
        CompanyName = company.Name.Trim(),
        TimeoutSeconds = Tally.TimeoutSeconds,
        UseUtf16 = Tally.UseUtf16,
    };
}

/// <summary>The SQL Server the service mirrors into; defaults come from the build.</summary>
public sealed class DatabaseOptions
{
    /// <summary>
    /// These build defaults apply only where the bound configuration leaves a property unset.
    /// </summary>
    public string Server { get; set; } = BuiltIn.Server;
    public string User { get; set; } = BuiltIn.User;
    public string Password { get; set; } = BuiltIn.Password;
    public bool Encrypt { get; set; } = BuiltIn.Encrypt;
    public bool TrustServerCertificate { get; set; } = BuiltIn.TrustServerCertificate;
    public string NamePrefix { get; set; } = BuiltIn.NamePrefix;

    /// <summary>
    /// The build's own database defaults. A build may carry them as Base64-encoded JSON in an
    /// assembly metadata entry, which replaces the values below.
    /// </summary>
    private static class BuiltIn
    {
        public static readonly string Server;
        public static readonly string User;
        public static readonly string Password;
        public static readonly bool Encrypt;
        public static readonly bool TrustServerCertificate;
        public static readonly string NamePrefix;

        /// <summary>
        /// This runs once, on first use of BuiltIn. An exception here surfaces as a
        /// TypeInitializationException, and every later construction of DatabaseOptions throws
        /// again.
        /// </summary>
        static BuiltIn()
        {
            Server = "203.0.113.10,14333";
            User = "<database-user>";
            Password = "<database-password>";
            Encrypt = true;
            TrustServerCertificate = false;
            NamePrefix = "Tally_";

            // If several entries share the key, the first one found is used.
            var encoded = typeof(DatabaseOptions).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "ValralinDatabase")?.Value;
            // With no entry, or a blank one, the compiled values above stay in force.
            if (string.IsNullOrWhiteSpace(encoded)) return;

            // Malformed Base64 or JSON throws from here, and that fails type initialisation.
            using var document = JsonDocument.Parse(Convert.FromBase64String(encoded));
            var root = document.RootElement;

            // A missing or null property reads as empty. A property that is present but not a
            // string makes GetString throw.
            Server = Text("Server");
            User = Text("User");
            Password = Text("Password");
            // Password is deliberately not checked, so an empty one is accepted.
            if (Server.Length == 0 || User.Length == 0)
                throw new InvalidOperationException("This build's database settings are incomplete (Server and User are required).");

            // Anything other than a JSON true or false, including the string "true", keeps the
            // fallback.
            Encrypt = Flag("Encrypt", true);
            TrustServerCertificate = Flag("TrustServerCertificate", false);
            var prefix = Text("NamePrefix");
            // An empty or missing prefix keeps the "Tally_" default.
            if (prefix.Length > 0)
                NamePrefix = prefix;

            string Text(string name) =>
                root.TryGetProperty(name, out var value) ? value.GetString() ?? string.Empty : string.Empty;

            bool Flag(string name, bool fallback) =>
                root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? value.GetBoolean()
                    : fallback;
        }
    }
}

/// <summary>The control plane the service authenticates against. Empty until the setup wizard fills it in.</summary>
public sealed class AuthOptions
{
    /// <summary>Base API host — the back end that sign-in, enrollment and HQ sync talk to.</summary>
    public string ApiBaseUrl { get; set; } = DefaultApiBaseUrl;

    /// <summary>The web app's own sign-in page.</summary>
    public string WebAppUrl { get; set; } = DefaultWebAppUrl;

    /// <remarks>
    /// The default targets the environment the product ships against at this version — the "<c>dev</c>"
    /// pair are the deployment's own names for it, not a statement that it is for development use.
    /// </remarks>
    public const string DefaultApiBaseUrl = "https://devapi.tallysync.example";
    private const string DefaultWebAppUrl = "https://dev.tallysync.example";
}

public sealed class CompanyOptions
{
    public string Name { get; set; } = string.Empty;

    /// <summary>This company's Tally on this site; empty falls back to the shared <see cref="ServiceOptions.Tally"/> URL.</summary>
    public string TallyUrl { get; set; } = string.Empty;

    public string LoadFrom { get; set; } = string.Empty;
    public string LoadTo { get; set; } = string.Empty;
}

public sealed class InitialLoadOptions
{
    /// <summary>
    /// Run the initial historic load automatically the first time the service syncs a company (one load per company, ever).
    /// </summary>
    public bool AutoRun { get; set; } = true;

    /// <summary>yyyy-MM-dd.</summary>
    public string From { get; set; } = string.Empty;

    /// <summary>yyyy-MM-dd.</summary>
    public string To { get; set; } = string.Empty;
}
